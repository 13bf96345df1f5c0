/*
 * Declares the four synced config entries for Himinbjörg and the accessors the arena reads, each
 * clamped to its range. Bind runs at most once, guarded by _bound. Each entry is also passed to
 * LodgeSettings.Add with its section, key and a short id. Before Bind runs, the accessors return
 * fixed fallbacks: On is false, Fee 25, Wait 10 and Strength 1.
 */
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public static class ArenaSettings
    {
        public const string Section = "Lodge - Himinbjorg";

        public static Synced<bool> Enabled;
        public static Synced<int> EntryFee;
        public static Synced<int> WaitMinutes;
        public static Synced<float> Reward;

        private static bool _bound;

        public static bool On
        {
            // The tower counts as on only when the lodge is on and the entry is bound and true.
            get { return Lodge.On && Enabled != null && Enabled.Value; }
        }

        public static int Fee
        {
            // The value is clamped again on read, so a stored 1500 reads as 1000.
            get { return EntryFee == null ? 25 : Mathf.Clamp(EntryFee.Value, 0, 1000); }
        }

        public static int Wait
        {
            // Clamped to 0..240 minutes. The fallback of 10 applies only before Bind, and the
            // bound entry defaults to 2.
            get { return WaitMinutes == null ? 10 : Mathf.Clamp(WaitMinutes.Value, 0, 240); }
        }

        // A multiplier on the coin and Megin a fight pays.
        public static float Strength
        {
            // A stored 7 reads as 5, and 0 turns the scaled coin and Megin off.
            get { return Reward == null ? 1f : Mathf.Clamp(Reward.Value, 0f, 5f); }
        }

        internal static void Bind(BaseUnityPlugin plugin)
        {
            // Later calls, for example from a second Init, change nothing.
            if (_bound)
            {
                return;
            }
            _bound = true;

            ConfigFile config = plugin.Config;

            // Defaults to false, so the tower stays down until the setting is switched on.
            Enabled = SettingsApi.Bind(config, Section, "Himinbjorg", false,
                "Raises Himinbjörg, the arena tower at the edge of the sky, once in the world while "
                + "The Lodge is on. Hunters climb its 200 floors by winning fights for coin, Virðing "
                + "and Megin. Off means no tower is placed, its keeper stays silent and nothing saved "
                + "is lost.");
            LodgeSettings.Add(Section, "Himinbjorg", "arena_on");

            // Range 0..1000 with a default of 25, matching the clamp in Fee.
            EntryFee = SettingsApi.Range(config, Section, "Himinbjorg entry fee", 25, 0, 1000,
                "Coins a hunter pays the keeper for each fight in the ring. Floor 50 halves it, and "
                + "the holder of the high seat pays nothing.");
            LodgeSettings.Add(Section, "Himinbjorg entry fee", "arena_fee");

            WaitMinutes = SettingsApi.Range(config, Section, "Himinbjorg wait minutes", 2, 0, 240,
                "Real minutes a hunter waits after a fight, won or lost, before the next one. Floor "
                + "100 halves it.");
            LodgeSettings.Add(Section, "Himinbjorg wait minutes", "arena_wait");

            // Range 0..5 with a default of 1, matching the clamp in Strength.
            Reward = SettingsApi.Range(config, Section, "Himinbjorg reward strength", 1f, 0f, 5f,
                "Scales the coin and Megin paid for each floor won. Virðing and the milestone gifts "
                + "are never scaled.");
            LodgeSettings.Add(Section, "Himinbjorg reward strength", "arena_reward");
        }
    }
}
