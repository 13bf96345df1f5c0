using System;

namespace MidgardPlus.Lodge
{
    public static class LookRules
    {
        // The pacing of cosmetic looks: a window, the most a caster can start
        // within it, the radius around the caster that counts as the caster,
        // and the shortest and longest a stake may last.
        public const float Window = 0.5f;
        public const int MostInWindow = 8;
        public const float SelfReach = 1.5f;
        public const float StakeShortest = 1f;
        public const float StakeLongest = 40f;

        // Counts the starts of one window, resetting whenever a window has
        // run out or time has run backward (a fresh load of the world).
        public static bool Let(float now, ref float since, ref int count)
        {
            // Time running backward, as on a fresh world load, resets the window instead of
            // blocking until the old one ends.
            if (now < since || now - since >= Window)
            {
                since = now;
                count = 0;
            }
            // A refused start does not count, so the ninth attempt and later ones in a window all
            // fail without pushing the window on.
            if (count >= MostInWindow) return false;
            count = count + 1;
            return true;
        }

        // Whether a position lies on the caster, measured on the ground plane.
        public static bool OnCaster(float dx, float dz)
        {
            // Distances are squared to skip the root; the edge itself, 1.5 exactly, is off the
            // caster.
            return dx * dx + dz * dz < SelfReach * SelfReach;
        }

        // How long a stake may last: clamped into the shortest and longest,
        // and a number that is not a number is the shortest.
        public static float StakeTime(float seconds)
        {
            // NaN would slip through Min and Max unclamped, so it is caught first.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) return StakeShortest;
            return Math.Max(StakeShortest, Math.Min(StakeLongest, seconds));
        }
    }
}
