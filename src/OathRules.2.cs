/*
 * Holds the oath words a band may carry, their tuning numbers, and static checks against an
 * OathFacts snapshot. Met reads one word and Unmet walks a band's words in order, stopping at the
 * first that fails. Once-a-day use is kept as "slot:day" strings in a caller's list, which
 * MarkUsed edits in place. The rune helpers turn a count of matching runes into a strength
 * multiplier, a cost multiplier and cast experience.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    /// <summary>The words a band may carry, and the plain rules each is read by.</summary>
    public static class OathRules
    {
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

        public const float WoundedShare = 0.5f;
        public const int FastingFoods = 1;
        public const float RootedSeconds = 1.5f;
        public const float BloodShare = 0.08f;
        public const float ChantSeconds = 2f;
        public const float ChantLossShare = 0.5f;
        public const float SingleSeconds = 60f;
        public const float WorkbenchRange = 30f;
        public const float DoomSeconds = 30f;
        public const int DoomLevels = 1;

        /// <summary>
        /// A word's rune is the item prefab named by this prefix plus the word, for example
        /// MP_MeginRune_night.
        /// </summary>
        public const string RunePrefix = "MP_MeginRune_";
        public const float RuneMight = 0.2f;
        public const float RuneThrift = 0.15f;
        public const float RuneFloor = 0.55f;

        public static bool Known(string oath)
        {
            // A word is known only if it is in All, so a new constant left out of All reads as
            // unknown.
            return Array.IndexOf(All, oath) >= 0;
        }

        public static bool Has(IList<string> oaths, string oath)
        {
            if (oaths == null) return false;
            for (int i = 0; i < oaths.Count; i++)
            {
                if (string.Equals(oaths[i], oath, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Whether one word holds against the facts; words that only shape the cast always hold.</summary>
        public static bool Met(string oath, string arg, OathFacts facts)
        {
            if (facts == null) return false;
            switch (oath)
            {
                case Night: return facts.Night;
                // Day also requires not Night, so when both flags are set only a night oath holds.
                case Day: return facts.Day && !facts.Night;
                // Strictly under half: at 100 max health, 49 holds and 50 fails; a max of zero
                // never counts as wounded.
                case Wounded: return facts.MaxHealth > 0f && facts.Health < facts.MaxHealth * WoundedShare;
                case Weapon:
                    return !string.IsNullOrEmpty(arg) && string.Equals(arg.Trim(), facts.WeaponSkill ?? "", StringComparison.OrdinalIgnoreCase);
                // Holds with no food or one food active; two or more fail.
                case Fasting: return facts.Foods <= FastingFoods;
                case Blood: return BloodAffordable(facts.Health, facts.MaxHealth);
                case Wilds: return !facts.InWard && !facts.NearWorkbench;
                case Bare: return !facts.Shield && !facts.ChestArmour;
                case Once: return !facts.UsedToday;
                case Frith:
                case Rooted:
                case Spoken:
                case Single:
                case Doom:
                    return true;
                // An unrecognised or null word never holds, so it blocks the whole band.
                default: return false;
            }
        }

        /// <summary>The first word that does not hold, or empty.</summary>
        public static string Unmet(IList<string> oaths, string arg, OathFacts facts)
        {
            if (oaths == null) return "";
            for (int i = 0; i < oaths.Count; i++)
            {
                if (!Met(oaths[i], arg, facts)) return oaths[i] ?? "";
            }
            return "";
        }

        public static float BloodPrice(float maxHealth)
        {
            return maxHealth <= 0f ? 0f : maxHealth * BloodShare;
        }

        public static bool BloodAffordable(float health, float maxHealth)
        {
            // At least 1 health must remain after the price: with 200 max the price is 16, so 17
            // health holds and 16.5 fails.
            return maxHealth > 0f && health - BloodPrice(maxHealth) >= 1f;
        }

        public static float ChantLoss(float meginCost)
        {
            return meginCost <= 0f ? 0f : meginCost * ChantLossShare;
        }

        public static string DayKey(int slot, int day)
        {
            // Slot 2 on day 15 gives "2:15".
            return slot.ToString() + ":" + day.ToString();
        }

        public static bool UsedToday(IList<string> dayUsed, int slot, int day)
        {
            return Has(dayUsed, DayKey(slot, day));
        }

        /// <summary>Keeps one used day per slot: the slot's older entries go, the new one is added.</summary>
        public static void MarkUsed(List<string> dayUsed, int slot, int day)
        {
            if (dayUsed == null) return;
            string head = slot.ToString() + ":";
            // The colon in the prefix keeps slot 1 from removing slot 11's entries.
            dayUsed.RemoveAll(entry => entry != null && entry.StartsWith(head, StringComparison.Ordinal));
            dayUsed.Add(DayKey(slot, day));
        }

        public static bool SingleHolds(bool bound, bool boundAlive, float now, float boundUntil)
        {
            return bound && boundAlive && now < boundUntil;
        }

        public static bool SingleAllows(bool bound, bool boundAlive, float now, float boundUntil, bool targetIsBound)
        {
            // While the binding holds only the bound target is allowed; once it lapses, dies or
            // runs out, any target is.
            return !SingleHolds(bound, boundAlive, now, boundUntil) || targetIsBound;
        }

        public static bool DoomFalls(float castAt, float diedAt)
        {
            // A castAt of 0 means no doomed cast. Cast at 100, a death at 129 falls, one at 131
            // does not.
            return castAt > 0f && diedAt >= castAt && diedAt - castAt <= DoomSeconds;
        }

        public static bool HarmsPlayers(IList<string> oaths, bool settingOn)
        {
            return settingOn && !Has(oaths, Frith);
        }

        /// <summary>How many of the band's words have their rune among the carried prefab names, each word counted once.</summary>
        public static int RunesHeld(IList<string> oaths, ICollection<string> carried)
        {
            if (oaths == null || carried == null) return 0;
            HashSet<string> held = new HashSet<string>(StringComparer.Ordinal);
            foreach (string oath in oaths)
            {
                // The set counts a word written twice in the band only once.
                if (!string.IsNullOrEmpty(oath) && carried.Contains(RunePrefix + oath)) held.Add(oath);
            }
            return held.Count;
        }

        public static float RuneBoost(int runes)
        {
            // Each rune adds a fifth: 2 runes give 1.4.
            return 1f + RuneMight * Math.Max(0, runes);
        }

        public static float RuneCost(int runes)
        {
            // Each rune cuts 15 percent down to a floor: 2 runes give 0.7, 3 give 0.55, 4 or more
            // stay at 0.55.
            return Math.Max(RuneFloor, 1f - RuneThrift * Math.Max(0, runes));
        }

        public static float CastXp(float paid, int runes)
        {
            // Dividing by the cost multiplier gives experience as if the full price had been paid:
            // 20 discounted to 14 by 2 runes gives 14 / 0.7 / 10 = 2.
            return Math.Max(0f, paid) / RuneCost(runes) / 10f;
        }

        public static readonly string[] All = { Night, Day, Wounded, Weapon, Fasting, Rooted, Blood, Spoken, Single, Frith, Wilds, Bare, Once, Doom };
    }
}
