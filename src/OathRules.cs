namespace MidgardPlus.Lodge
{
    using System;
    using System.Collections.Generic;

    /// <summary>The bounds of a cast's oath rules — one live read of the world a
    /// rule is judged against, data in / effect out: kind check / self heal /
    /// owed upkeep / area / target counts / the spent ones.</summary>
    public static class OathRules
    {
        // ---- the shapes.
        public const string Night = "night";
        public const string Day = "day";
        public const string Wounded = "wounded";
        public const string Weapon = "weapon";
        public const string Fasting = "fasting";
        public const string Rooted = "rooted";
        public const string Blood = "blood";
        public const string Spoken = "spoken";
        public const string Single = "single";
        public const string Frith = "frith";
        public const string Wilds = "wilds";
        public const string Bare = "bare";
        public const string Once = "once";
        public const string Doom = "doom";
        public const string Storm = "storm";
        /// <summary>
        /// The stored key is "shore", not "sea"; oath lists and rune prefab names must use that
        /// string.
        /// </summary>
        public const string Sea = "shore";
        public const string Kin = "kin";
        public const string Lone = "lone";

        // ---- the shape params (one definition each).
        /// <summary>A shared oath's radius.</summary>
        public const float KinRange = 20f;

        /// <summary>The climb past reached ground that counts as a shore cast.</summary>
        public const float ShoreHeight = 3f;
        public const float ShoreRange = 12f;

        /// <summary>The Wounded share of max health below which a
        /// Wounded-bound cast fires.</summary>
        public const float WoundedShare = 0.5f;

        /// <summary>The Fasting cap on carried foods.</summary>
        public const int FastingFoods = 1;

        /// <summary>The standing a Rooted cast asks, in seconds.</summary>
        public const float RootedSeconds = 1.5f;

        /// <summary>The Blood share of max health the oath charges on cast.</summary>
        public const float BloodShare = 0.08f;

        /// <summary>The Spoken chant seconds.</summary>
        public const float ChantSeconds = 2f;

        /// <summary>The unmet-rule penalty Spoken charges toward the chant —
        /// half the effect's megins.</summary>
        public const float ChantLossShare = 0.5f;

        /// <summary>The Single hold's span, in seconds.</summary>
        public const float SingleSeconds = 60f;

        /// <summary>The Single well's range (the Workbench's own reach).</summary>
        public const float WorkbenchRange = 30f;

        /// <summary>The Doom fall window — the seconds after a cast within
        /// which a kill still counts.</summary>
        public const float DoomSeconds = 30f;

        /// <summary>The Doom well's wage — levels the killer earns.</summary>
        public const int DoomLevels = 1;

        /// <summary>The rune effects' status-effect name prefix.</summary>
        public const string RunePrefix = "MP_MeginRune_";

        /// <summary>Damage/heal gain per carried Great Rune whose oath rides the cast.</summary>
        public const float RuneMight = 0.20f;

        /// <summary>Owed-upkeep discount per such Great Rune.</summary>
        public const float RuneThrift = 0.15f;

        /// <summary>The Great Runes' floor — the cost never drops below this share.</summary>
        public const float RuneFloor = 0.55f;

        /// <summary>Every oath this mod knows.</summary>
        public static readonly string[] All = new[]
        {
            Night, Day, Wounded, Weapon, Fasting, Rooted, Blood, Spoken,
            Single, Frith, Wilds, Bare, Once, Doom, Storm, Sea, Kin, Lone,
        };

        /// <summary>
        /// Keys compare ordinally, so oath names are case-sensitive. Rules that read always-true
        /// here are judged by other code; Condition may overwrite any entry.
        /// </summary>
        private static readonly Dictionary<string, Func<string, OathFacts, bool>> Conditions =
            new Dictionary<string, Func<string, OathFacts, bool>>(StringComparer.Ordinal)
        {
            { Night, (arg, f) => f.Night },
            { Day, (arg, f) => f.Day && !f.Night },
            { Wounded, (arg, f) => f.MaxHealth > 0f && f.Health < f.MaxHealth * WoundedShare },
            { Weapon, (arg, f) => !string.IsNullOrEmpty(arg)
                && string.Equals(arg.Trim(), f.WeaponSkill ?? "", StringComparison.OrdinalIgnoreCase) },

            // The shapes judged elsewhere read met here.
            { Rooted, (arg, f) => true },
            { Fasting, (arg, f) => f.Foods <= FastingFoods },
            { Blood, (arg, f) => BloodAffordable(f.Health, f.MaxHealth) },
            { Spoken, (arg, f) => true },
            { Single, (arg, f) => true },
            { Frith, (arg, f) => true },
            { Wilds, (arg, f) => !f.InWard && !f.NearWorkbench },
            { Bare, (arg, f) => !f.Shield && !f.ChestArmour },
            { Once, (arg, f) => !f.UsedToday },
            { Doom, (arg, f) => true },

            // The host's own weather, terrain and company.
            { Storm, (arg, f) => f.Wet },
            { Sea, (arg, f) => f.Shore },
            { Kin, (arg, f) => f.Kin > 0 },
            { Lone, (arg, f) => f.Kin <= 0 },
        };

        /// <summary>Does this set name an oath rule at all?</summary>
        public static bool Known(string oath)
        {
            // This checks the fixed list only, so an oath added through Condition still reads
            // unknown here. The match is ordinal and case-sensitive.
            return Array.IndexOf(All, oath) >= 0;
        }

        /// <summary>Is this exact oath in the set?</summary>
        public static bool Has(IList<string> oaths, string oath)
        {
            // A null set holds no oath.
            if (oaths == null)
            {
                return false;
            }
            for (var i = 0; i < oaths.Count; i++)
            {
                if (string.Equals(oaths[i], oath, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Authors (or replaces) the condition for one oath rule.
        /// </summary>
        public static void Condition(string oath, Func<string, OathFacts, bool> met)
        {
            // A null or empty oath or a null condition is ignored without error. Otherwise any
            // built-in rule can be replaced.
            if (!string.IsNullOrEmpty(oath) && met != null)
            {
                Conditions[oath] = met;
            }
        }

        /// <summary>Is one rule satisfied now? Unknown (or unauthored) rules
        /// read unmet — a rule this build can not judge refuses the cast.</summary>
        public static bool Met(string oath, string arg, OathFacts facts)
        {
            Func<string, OathFacts, bool> met;
            // Null facts, a null oath or an oath with no entry all read unmet, which refuses the
            // cast.
            if (facts == null || oath == null || !Conditions.TryGetValue(oath, out met))
            {
                return false;
            }
            return met(arg, facts);
        }

        /// <summary>First unmet rule in the set ("" when all hold).</summary>
        public static string Unmet(IList<string> oaths, string arg, OathFacts facts)
        {
            // A null set reads as all met.
            if (oaths == null)
            {
                return "";
            }
            // Rules are checked in list order, and every rule gets the same argument, so the first
            // failure in the list is the one reported.
            for (var i = 0; i < oaths.Count; i++)
            {
                if (!Met(oaths[i], arg, facts))
                {
                    return oaths[i] ?? "";
                }
            }
            return "";
        }

        // ---- the owed-upkeep arithmetic.

        /// <summary>The Blood share of a player's max health (zero when the
        /// player has no max).</summary>
        public static float BloodPrice(float maxHealth)
        {
            // Max 100 costs 8 health.
            return maxHealth > 0f ? maxHealth * BloodShare : 0f;
        }

        /// <summary>Can the cast be paid in blood? The price may not drop the
        /// body below one point.</summary>
        public static bool BloodAffordable(float health, float maxHealth)
        {
            // With max 100 the price is 8, so health 9 can pay (one point remains) and health 8.5
            // cannot.
            return maxHealth > 0f && health - BloodPrice(maxHealth) >= 1f;
        }

        // ---- the spoken chant.

        /// <summary>The chant's megin penalty for unmet rules: half the effect
        /// cost (zero when the cost is none).</summary>
        public static float ChantLoss(float meginCost)
        {
            // A cost of 40 loses 20 megins. A zero or negative cost loses none.
            return meginCost > 0f ? meginCost * ChantLossShare : 0f;
        }

        // ---- the once-per-day song.

        /// <summary>The slot's saved day key — "slot:day".</summary>
        public static string DayKey(int slot, int day)
        {
            // Slot 3 on day 12 gives "3:12".
            return slot + ":" + day;
        }

        /// <summary>
        /// Was this slot's song spent on this in-game day?
        /// </summary>
        public static bool UsedToday(IList<string> dayUsed, int slot, int day)
        {
            return Has(dayUsed, DayKey(slot, day));
        }

        /// <summary>
        /// Spends the slot's set for the day — one entry per slot: setting
        /// clears any entry the slot held before.
        /// </summary>
        public static void MarkUsed(List<string> dayUsed, int slot, int day)
        {
            if (dayUsed == null) return;
            // The trailing colon keeps slot 1 from clearing entries of slot 12.
            var head = slot + ":";
            // Entries for this slot from any earlier day are removed, so the list holds one entry
            // per slot.
            dayUsed.RemoveAll(entry => entry != null && entry.StartsWith(head, StringComparison.Ordinal));
            dayUsed.Add(DayKey(slot, day));
        }

        // ---- the single oath's binding.

        /// <summary>
        /// The single oath's binding holds — bound, the bound one alive, and
        /// the clock has not run out.
        /// </summary>
        public static bool SingleHolds(bool bound, bool boundAlive, float now, float boundUntil)
        {
            // Strict less-than: at exactly boundUntil the binding has already lapsed.
            return bound && boundAlive && now < boundUntil;
        }

        /// <summary>
        /// May a well fire on this target under a living single binding? Only
        /// on the bound target while the binding holds.
        /// </summary>
        public static bool SingleAllows(bool bound, bool boundAlive, float now, float boundUntil, bool targetIsBound)
        {
            // With no live binding, every target is allowed.
            return !SingleHolds(bound, boundAlive, now, boundUntil) || targetIsBound;
        }

        /// <summary>
        /// Does a kill count under a doom binding? The caster's clock ran
        /// (cast time set) and the body fell within the window.
        /// </summary>
        public static bool DoomFalls(float castAt, float diedAt)
        {
            // A cast time of zero means no cast was recorded, so a cast made at time 0 never
            // counts. The window is inclusive: cast at 10, a death at 40 counts and one at 40.1
            // does not.
            return castAt > 0f && diedAt >= castAt && diedAt - castAt <= DoomSeconds;
        }

        /// <summary>
        /// May a cast damage players? Only with the player-harm setting on,
        /// and never for a set carrying Frith.
        /// </summary>
        public static bool HarmsPlayers(IList<string> oaths, bool settingOn)
        {
            return settingOn && !Has(oaths, Frith);
        }

        // ---- the Great Runes' halves.

        /// <summary>
        /// How many carried Great Runes' oaths this unit's oath set names —
        /// one rune per oath, counted once each (a set carrying one oath
        /// twice lifts the unit once, not twice).
        /// </summary>
        public static int RunesHeld(IList<string> oaths, ICollection<string> carried)
        {
            if (oaths == null || carried == null)
            {
                return 0;
            }

            // The set removes duplicates, so an oath listed twice adds one rune.
            var held = new HashSet<string>(StringComparer.Ordinal);
            foreach (var oath in oaths)
            {
                // The carried name must be the prefix plus the exact oath, e.g.
                // "MP_MeginRune_night".
                if (!string.IsNullOrEmpty(oath) && carried.Contains(RunePrefix + oath))
                {
                    held.Add(oath);
                }
            }
            return held.Count;
        }

        /// <summary>The boost factor the held runes' oaths earn — reads 1 at none.</summary>
        public static float RuneBoost(int runes)
        {
            // Two runes give 1.4. A negative count is treated as zero.
            return 1f + (RuneMight * Math.Max(0, runes));
        }

        /// <summary>The cost multiplier Great Runes earn — floored, never below
        /// <see cref="RuneFloor"/> (no carried rune reads 1).</summary>
        public static float RuneCost(int runes)
        {
            // One rune gives 0.85, two give 0.70, three reach the 0.55 floor, and four or more
            // stay at 0.55.
            return Math.Max(RuneFloor, 1f - (RuneThrift * Math.Max(0, runes)));
        }

        /// <summary>
        /// The experience a cast earns: the paid megins, scaled back up by the
        /// runes' cost cut, over ten.
        /// </summary>
        /// <param name="paid">Megins the effect paid.</param>
        /// <param name="runes">Held runes whose oaths this unit carries.</param>
        public static float CastXp(float paid, int runes)
        {
            // Dividing by the discount restores the full cost, so paying 70 with two runes (0.70)
            // earns 100/10 = 10 XP, the same as an unaided cast. Negative pay earns nothing.
            return Math.Max(0f, paid) / RuneCost(runes) / 10f;
        }

    }
}
