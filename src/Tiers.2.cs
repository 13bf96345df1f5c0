using System;

namespace MidgardPlus.Lodge
{
    /// <summary>How the power band of a cast reaches the eyes and the hand: the tier numbering, the wire word and the layers.</summary>
    /// <remarks>The bands and the megin each one waits for come from the file.</remarks>
    public static class Tiers
    {
        /// <summary>How many bands the file sets.</summary>
        public static int Count { get { return Growth.Tiers.Count; } }

        /// <summary>The band a character reached by their megin: the last one whose start the level meets, zero below the first.</summary>
        public static int Of(int meginLevel)
        {
            // The bands are read in file order, so when the file lists them in rising from, the
            // last one met is the highest.
            int band = 0;
            foreach (TierInfo tier in Growth.Tiers)
                if (meginLevel >= tier.from) band = tier.id;
            return band;
        }

        /// <summary>The file's band of a number, a clamp to its list. Null below one or on a file that sets no bands at all.</summary>
        public static TierInfo Info(int tier)
        {
            if (tier < 1 || Growth.Tiers.Count == 0) return null;
            // A number above the count gives the top band rather than null.
            return Growth.Tiers[Math.Min(tier, Growth.Tiers.Count) - 1];
        }

        /// <summary>The file's band of a level.</summary>
        public static TierInfo At(int meginLevel) { return Info(Of(meginLevel)); }

        /// <summary>The megin the next band waits for, zero at the top.</summary>
        public static int NextAt(int meginLevel)
        {
            foreach (TierInfo tier in Growth.Tiers)
                if (tier.from > meginLevel) return tier.from;
            return 0;
        }

        /// <summary>The wire word of a band: lodge tier n.</summary>
        public static string Key(int tier) { return "lodge_tier_" + Math.Max(1, Math.Min(Math.Max(1, Count), tier)); }

        /// <summary>The effect layers a band casts, by the effects setting: at most two when off, at most four on half,
        /// the band's own count on full.</summary>
        public static int CastLayers(int tier, int effectsLevel)
        {
            TierInfo t = Info(tier);
            if (t == null) return 0;
            int layers = Math.Max(1, t.layers);
            // Setting 0 is off and 1 is half; any value above 1 counts as full.
            if (effectsLevel <= 0) return Math.Min(layers, 2);
            return effectsLevel == 1 ? Math.Min(layers, 4) : layers;
        }

        /// <summary>The light lines on a stroke of a band, by the effects setting: none, or one on half, the band's all.</summary>
        public static int Lights(int tier, int effectsLevel)
        {
            TierInfo t = Info(tier);
            if (t == null || effectsLevel <= 0) return 0;
            return effectsLevel == 1 ? Math.Min(1, t.lights) : t.lights;
        }

        /// <summary>The aura layers a band shows, by the effects setting: one when off, at most two on half, the band's own
        /// count on full.</summary>
        public static int AuraLayers(int tier, int effectsLevel)
        {
            TierInfo t = Info(tier);
            if (t == null) return 0;
            int layers = Math.Max(1, t.auraLayers);
            if (effectsLevel <= 0) return 1;
            return effectsLevel == 1 ? Math.Min(layers, 2) : layers;
        }

        /// <summary>Pack a rite's cue: three bits of tier, three of stance, one shown, four of flare, one master.</summary>
        // Each field is clamped or masked to its own width before it joins, so an out of range value cannot spill into
        // the field above it.
        public static int Pack(int tier, int stance, bool shown, int flare, bool master)
        {
            // Worked example: tier 3, stance 2, shown, flare 5, not master gives 3 | 16 | 64 | 640
            // = 723, which uses 12 bits in all.
            return Math.Max(0, Math.Min(7, tier)) | (Math.Max(0, Math.Min(7, stance)) << 3) | ((shown ? 1 : 0) << 6)
                | ((flare & 15) << 7) | ((master ? 1 : 0) << 11);
        }

        /// <summary>The tier bits of a packed cue, clamped to the count.</summary>
        public static int PackedTier(int packed) { return Math.Min(Math.Max(1, Count), packed & 7); }

        /// <summary>The stance bits of a packed cue.</summary>
        public static int PackedStance(int packed) { return (packed >> 3) & 7; }

        /// <summary>The shown bit of a packed cue.</summary>
        public static bool PackedShown(int packed) { return ((packed >> 6) & 1) != 0; }

        /// <summary>The flare bits of a packed cue.</summary>
        public static int PackedFlare(int packed) { return (packed >> 7) & 15; }

        /// <summary>The master bit of a packed cue.</summary>
        public static bool PackedMaster(int packed) { return ((packed >> 11) & 1) != 0; }
    }
}
