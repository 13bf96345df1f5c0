using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// What dying does to the Megin skill. The game takes a share out of every skill
    /// a death costs; the rule decides how much of that the Megin skill keeps
    /// (As now leaves it alone, Small takes a quarter, Off takes nothing), and
    /// whatever is spared is given back by setting the skill level again.
    /// Registered death hooks may turn a death aside before it happens.
    /// </summary>
    internal static class MeginDeath
    {
        /// <summary>
        /// A hook that throws is logged under its id.
        /// </summary>
        internal static readonly DeathHooks<Player> Hooks = new DeathHooks<Player>
        {
            Warn = (id, ex) => Plugin.Log.LogWarning("The death hook " + id + " stumbled: " + ex.Message)
        };

        internal static bool Register(string id, int order, Func<Player, bool> spare,
            Action<Player> fell = null)
        {
            return Hooks.Register(id, order, spare, fell);
        }

        private static Harmony _harmony;

        /// <summary>
        /// Patches OnDeath through its own Harmony instance. A failure is
        /// logged and costs only that part.
        /// </summary>
        internal static void Hook()
        {
            if (_harmony != null) return;
            try
            {
                _harmony = new Harmony("midgardplus.lodge.death");
                // If the Harmony instance cannot be made, _harmony stays null. Watch is then
                // skipped, and a later Hook call tries again.
                _harmony.PatchAll(typeof(Fallen));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Megin lost on death cannot reach deaths in this game build, so a death takes" +
                    " Megin as the game does: " + ex.Message);
            }
            try
            {
                _harmony?.PatchAll(typeof(Watch));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Megin death arts cannot watch deaths in this game build, so none of them" +
                    " can spare you: " + ex.Message);
            }
        }

        internal static string Rule
        {
            // Before Bind the rule reads as "As now".
            get { return DeathRules.Read(LodgeSettings.DeathLoss == null
                ? "As now" : LodgeSettings.DeathLoss.Value); }
        }

        /// <summary>
        /// Runs on the local player's OnDeath. The prefix asks the hooks whether the
        /// death is spared and skips it if so; otherwise the postfix tells them the
        /// hunter fell.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Watch
        {
            /// <summary>
            /// The spare decision runs ahead of other prefixes. Returning false skips OnDeath
            /// itself, but postfixes still run.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player __instance, out bool __state)
            {
                // True only for a spared death, so that the postfix reports no fall for it.
                __state = false;
                if (__instance == null || __instance != Player.m_localPlayer
                    || !Lodge.On || Hooks.Count == 0) return true;
                // The hooks that spared the death, empty when none did.
                string saved = Hooks.Spare(__instance);
                if (saved.Length > 0)
                {
                    __state = true;
                    Plugin.Log.LogInfo("A death was turned aside by " + saved + ".");
                    return false;
                }
                return true;
            }

            private static void Postfix(Player __instance, bool __state)
            {
                if (__state || __instance == null || __instance != Player.m_localPlayer
                    || !Lodge.On) return;
                Hooks.Fell(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Fallen
        {
            private static void Prefix(Player __instance, out float __state)
            {
                // -1 means nothing was recorded. The postfix also skips a level of 0, since
                // nothing can be lost from it.
                __state = -1f;
                try
                {
                    if (__instance != null && __instance == Player.m_localPlayer && Lodge.On)
                        __state = Lodge.MeginSkillLevel(__instance);
                }
                catch (Exception) { __state = -1f; }
            }

            private static void Postfix(Player __instance, float __state)
            {
                if (__state <= 0f || __instance == null || __instance != Player.m_localPlayer) return;
                try
                {
                    float after = Mathf.Max(0f, Lodge.MeginSkillLevel(__instance));
                    // "As now" keeps the game's result. Per the setting's words, Small would turn
                    // a fall from 40 to 38 into 39.5.
                    float kept = Rule == "As now"
                        ? after : DeathRules.Kept(Rule, __state, after);
                    // The level is only ever raised, and only by more than 0.001, so rounding
                    // gives no write and no log.
                    if (kept > after + 0.001f && Lodge.KeepMeginSkill(__instance, kept))
                        Plugin.Log.LogInfo("Megin lost on death is " + Rule + ": the Megin skill went from "
                            + __state.ToString("0.##", CultureInfo.InvariantCulture) + " to "
                            + kept.ToString("0.##", CultureInfo.InvariantCulture) + " instead of "
                            + after.ToString("0.##", CultureInfo.InvariantCulture) + ".");
                    // Runs after every recorded death, whether or not the level was raised.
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
