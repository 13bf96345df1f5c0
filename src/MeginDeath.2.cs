using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Megin lost on death, what the server chose. The game takes a share off
    /// every skill when its owner dies, and that includes the hunter's own Megin
    /// skill. This settles the same death after the fact, so a server that wants
    /// a smaller loss, or none, gets it without the game changing for anyone who
    /// keeps the rule the game has now.
    /// </summary>
    internal static class MeginDeath
    {
        private static Harmony _harmony;

        internal static void Hook()
        {
            // Hook is guarded so that patching happens at most once. A failed attempt still leaves
            // _harmony set, so it is not retried.
            if (_harmony != null) { return; }

            try
            {
                _harmony = new Harmony("midgardplus.lodge.death");
                _harmony.PatchAll(typeof(Fallen));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "Megin lost on death cannot reach deaths in this game build, so a death takes " +
                    "Megin as the game does: " + ex.Message);
            }
        }

        internal static string Rule
        {
            get { return DeathRules.Read(LodgeSettings.DeathLoss != null ? LodgeSettings.DeathLoss.Value : "As now"); }
        }

        /// <summary>Remember the level before the game's cut, settle the rest after it.</summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Fallen
        {
            private static void Prefix(Player __instance, out float __state)
            {
                // -1 means "nothing to settle". The postfix skips any non-positive state,
                // including a level of exactly 0.
                __state = -1f;
                try
                {
                    if (__instance != null && __instance == Player.m_localPlayer && Lodge.On)
                    {
                        // The level is read before the game's own death cut runs. The postfix
                        // compares against this.
                        __state = Lodge.MeginSkillLevel(__instance);
                    }
                }
                catch (Exception)
                {
                    __state = -1f;
                }
            }

            private static void Postfix(Player __instance, float __state)
            {
                if (__state <= 0f || __instance == null || __instance != Player.m_localPlayer) { return; }

                try
                {
                    float taken = Mathf.Max(0f, Lodge.MeginSkillLevel(__instance));
                    // "As now" keeps whatever the game left, so that rule never writes the skill
                    // back.
                    float kept = MeginDeath.Rule == "As now"
                        ? taken
                        : DeathRules.Kept(MeginDeath.Rule, __state, taken);

                    // Writes back only when the rule keeps more than the game left. The 0.001
                    // margin stops float noise from triggering a write and a log line. A rule
                    // never lowers the level below the game's result.
                    if (kept > taken + 0.001f && Lodge.KeepMeginSkill(__instance, kept))
                    {
                        Plugin.Log.LogInfo(
                            "Megin lost on death is " + MeginDeath.Rule + ": the Megin skill went from " +
                            __state.ToString("0.##", CultureInfo.InvariantCulture) + " to " +
                            kept.ToString("0.##", CultureInfo.InvariantCulture) + " instead of " +
                            taken.ToString("0.##", CultureInfo.InvariantCulture) + ".");
                    }

                    // Announce the settled state right away so the server sees the level after the
                    // death, not before it.
                    LodgeNet.HelloNow();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Megin lost on death could not settle the Megin skill: " + ex.Message);
                }
            }
        }
    }
}
