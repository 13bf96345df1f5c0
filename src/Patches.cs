using BepInEx;
using HarmonyLib;
using MidgardPlus.Api;
using System;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Sets up the signature powers, their statuses and their hooks.</summary>
    internal sealed class SigModule : ILodgeModule
    {
        public int Order => 56;

        private static Harmony _harmony;

        public void Init(BaseUnityPlugin plugin)
        {
            // RegisterAll guards itself, so a second Init does not register the powers twice.
            SigPowers.RegisterAll();
            SigStatus.Register();
            // This is hooked before patching, so ticks still run if the patches fail.
            Plugin.Frame += Signatures.Tick;

            try
            {
                _harmony = new Harmony("midgardplus.lodge.signatures");
                _harmony.PatchAll(typeof(SigPatches));
            }
            catch (Exception ex)
            {
                // A patch failure only disables the hooks; the powers and statuses stay
                // registered.
                Plugin.Log.LogWarning("Some signature power hooks are off in this session: " + ex.Message);
            }
        }

        public void WorldStart()
        {
            SigStatus.WorldStart();
            Signatures.Forget();
        }

        public void WorldEnd()
        {
            Signatures.Forget();
        }
    }

    /// <summary>Hooks for deaths, hits on the local player, and held attacks.</summary>
    [HarmonyPatch]
    internal static class SigPatches
    {
        // A foe's death is recorded with its last hit, so its killer is known.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Death(Character __instance, HitData ___m_lastHit)
        {
            // A prefix runs before OnDeath, while the body and its last hit are still readable.
            if (Lodge.On) Signatures.Died(__instance, ___m_lastHit);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Damaged(Character __instance, HitData hit)
        {
            // Only hits on the local player reach the listeners, and they see the hit before the
            // original method handles it.
            if (Lodge.On && __instance == Player.m_localPlayer && hit != null) Signatures.Hurt(hit);
        }

        // A creature under the status that holds it does not start an attack.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool Attack(Humanoid __instance, ref bool __result)
        {
            // Returning false skips the original StartAttack and reports no attack started.
            // Players are never held this way.
            if (__instance != null && !__instance.IsPlayer() && SigStatus.Has(__instance, SigStatus.Sealed)) { __result = false; return false; }
            return true;
        }
    }

    /// <summary>One signature power as the registry knows it: its id, its check, its cast and its look.</summary>
    internal interface ISignature
    {
        string Id { get; }

        string Ready(Player player, Live live);

        bool Run(Player player, Live live);

        void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size);
    }

    /// <summary>
    /// The common ground of every signature power.
    /// </summary>
    internal abstract class SigBase : ISignature
    {
        public abstract string Id { get; }

        public abstract bool Run(Player player, Live live);

        public abstract void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size);

        public virtual string Ready(Player player, Live live) { return ""; }

        protected static Color Hue(string element, Color tone) { return Spectacle.Hue(element, tone); }

        protected static string Element(Live live) { return live.Def != null ? live.Def.element : "megin"; }

        protected static void Say(Player player, string key, params object[] args)
        {
            player.Message(MessageHud.MessageType.Center, TextApi.T(key, args));
        }

        /// <summary>
        /// This returns false, so a Run can refuse with one statement while leaving the reason in
        /// Shapes.Problem.
        /// </summary>
        protected static bool Refuse(string key) { Shapes.Problem = key; return false; }

        protected static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            // Below a squared length of 1e-3, world forward is used, so callers never get a zero
            // direction.
            return way.sqrMagnitude > 1e-3f ? way.normalized : Vector3.forward;
        }
    }
}
