/*
 * Turns a text setting into one of three death-loss rules and applies it to a value before and
 * after a death. Read normalises the setting, and Kept uses it to return the value that should
 * remain.
 */
using System;

namespace MidgardPlus.Lodge
{
    public static class DeathRules
    {
        public const string Off = "Off", Small = "Small", AsNow = "As now";

        public const float SmallShare = 0.25f;

        public static readonly string[] Options = new string[] { Off, Small, AsNow };

        // Matches a setting case-insensitively; anything unknown reads as "As now".
        public static string Read(string rule)
        {
            // Null or padded input is trimmed before the case-insensitive match.
            string wanted = rule == null ? "" : rule.Trim();
            foreach (string option in Options)
            {
                if (string.Equals(option, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return option;
                }
            }
            return AsNow;
        }

        // How much of a loss a death keeps under the chosen rule.
        public static float Kept(string rule, float before, float after)
        {
            // NaN values, a non-positive value before death, or no drop at all return after
            // unchanged, whatever the rule.
            if (float.IsNaN(before) || float.IsNaN(after) || before <= 0f || after >= before)
            {
                return after;
            }
            switch (Read(rule))
            {
                case Off:
                    return before;
                case Small:
                    // Small keeps a quarter of the loss: before 100, after 40 loses 60, so the
                    // result is 100 - 15 = 85. A negative after counts as 0, so 100 and -20 give
                    // 75.
                    return before - (before - Math.Max(0f, after)) * SmallShare;
                default:
                    return after;
            }
        }
    }
}
