/*
 * Maps a megin level to a tier from Growth.Tiers, scales each tier's visual counts by an effects
 * level, and packs tier, stance and flags into one int. Of returns the id of the last listed tier
 * whose from level is reached, and Info looks tiers up by position.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace MidgardPlus.Lodge
{
    public static class Tiers
    {
        public static int Count { get { return Growth.Tiers.Count; } }
        public static int Of(int meginLevel)
        {
            int tier = 0;
            IReadOnlyList<TierInfo> tiers = Growth.Tiers;
            for (int i = 0; i < tiers.Count; i++) if (meginLevel >= tiers[i].from) tier = tiers[i].id;
            return tier;
        }
        public static TierInfo Info(int tier)
        {
            IReadOnlyList<TierInfo> tiers = Growth.Tiers;
            // Tier numbers above the count clamp to the last tier, and anything below 1 gives
            // null.
            if (tier < 1 || tiers.Count == 0) return null;
            return tiers[Math.Min(tier, tiers.Count) - 1];
        }
        public static TierInfo At(int meginLevel) { return Info(Of(meginLevel)); }
        public static int NextAt(int meginLevel)
        {
            foreach (TierInfo one in Growth.Tiers) if (one.from > meginLevel) return one.from;
            return 0;
        }
        public static string Key(int tier)
        {
            return "lodge_tier_" + Math.Max(1, Math.Min(Math.Max(1, Count), tier)).ToString();
        }
        /// <summary>
        /// An effects level of 0 allows at most 2 layers, 1 allows at most 4, and higher levels
        /// allow the tier's full count.
        /// </summary>
        public static int CastLayers(int tier, int effectsLevel)
        {
            TierInfo one = Info(tier);
            if (one == null) return 0;
            int max = Math.Max(1, one.layers);
            return effectsLevel <= 0 ? Math.Min(max, 2) : (effectsLevel == 1 ? Math.Min(max, 4) : max);
        }
        public static int Lights(int tier, int effectsLevel)
        {
            TierInfo one = Info(tier);
            return one == null || effectsLevel <= 0 ? 0 : (effectsLevel == 1 ? Math.Min(1, one.lights) : one.lights);
        }
        public static int AuraLayers(int tier, int effectsLevel)
        {
            TierInfo one = Info(tier);
            if (one == null) return 0;
            int max = Math.Max(1, one.auraLayers);
            return effectsLevel <= 0 ? 1 : (effectsLevel == 1 ? Math.Min(max, 2) : max);
        }
        /// <summary>
        /// Bits 0-2 hold the tier and 3-5 the stance, each clamped to 0..7; bit 6 is shown, bits
        /// 7-10 the low four bits of flare, and bit 11 master. Tier 2, stance 1 and shown give 2 |
        /// 8 | 64 = 74.
        /// </summary>
        public static int Pack(int tier, int stance, bool shown, int flare, bool master)
        {
            return (Math.Max(0, Math.Min(7, tier)) & 7) | ((Math.Max(0, Math.Min(7, stance)) & 7) << 3)
                | ((shown ? 1 : 0) << 6) | ((flare & 15) << 7) | ((master ? 1 : 0) << 11);
        }
        /// <summary>
        /// The tier read back is capped at Count, and a packed 0 stays 0.
        /// </summary>
        public static int PackedTier(int packed) { return Math.Min(Math.Max(1, Count), packed & 7); }
        public static int PackedStance(int packed) { return (packed >> 3) & 7; }
        public static bool PackedShown(int packed) { return ((packed >> 6) & 1) == 1; }
        public static int PackedFlare(int packed) { return (packed >> 7) & 15; }
        public static bool PackedMaster(int packed) { return ((packed >> 11) & 1) == 1; }
    }
}
