using System;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Every number the player fight uses, worked out without touching the game.
    ///
    /// Whether an oath power may hurt a player at all, how hard it lands when it does, how the
    /// settings read in straight percentages, and how much a string of blows may take. None of it
    /// needs the game's own types, so none of it needs the game to run.
    /// </summary>
    public static class PvpMaths
    {
        /// <summary>
        /// Seconds a player cannot be held again after a control hit ends, matching the 6 seconds
        /// named in the setting's description.
        /// </summary>
        public const float ImmuneSeconds = 6f;
        /// <summary>
        /// A push of at least this, or a stagger of at least the next value, counts as control.
        /// </summary>
        public const float ControlPushFloor = 20f;
        public const float ControlStaggerFloor = 1.5f;
        public const float BindCeiling = 1.2f;
        /// <summary>
        /// Also the divisor that turns a percent setting into a share, as in Share.
        /// </summary>
        public const float PushDecay = 100f;
        public const float PushGain = 2.5f;

        /// <summary>A number held inside a range.</summary>
        public static float Clamp(float value, float min, float max) =>
            value < min ? min : value > max ? max : value;

        /// <summary>The share a percentage setting stands for, held inside its range first.</summary>
        public static float Share(float percent, float min, float max) =>
            Clamp(percent, min, max) / PushDecay;

        /// <summary>
        /// What one hit is scaled by: the power scale, lowered where the scaled hit would take more
        /// than the cap's share of full health.
        /// </summary>
        public static float HitFactor(float total, float maxHealth, float scalePercent, float capPercent)
        {
            // Scale 50 gives 0.5; the share is clamped to 0.1 to 2 whatever the setting holds.
            var factor = Share(scalePercent, 10f, 200f);
            if (total <= 0f) return factor;
            if (maxHealth <= 0f) return factor;
            var cap = maxHealth * Share(capPercent, 5f, 100f);
            // Worked: total 80, max health 200, scale 50, cap 25 gives a cap of 50; 80 × 0.5 = 40
            // stays under, so 0.5. With total 200, 100 passes 50, so the factor becomes 50 / 200 =
            // 0.25.
            return total * factor > cap ? cap / total : factor;
        }

        /// <summary>
        /// What a string of blows may still take, so it cannot stack past the cap times the burst
        /// factor.
        /// </summary>
        public static float BurstLeft(float taken, float maxHealth, float capPercent, float factor)
        {
            // With no known health there is nothing to cap against, so a burst is never limited.
            if (maxHealth <= 0f) return float.MaxValue;
            // Worked: health 200, cap 25, factor 2 allows 100 in a burst; after 60 taken, 40 is
            // left. Negative taken counts as zero.
            var left = maxHealth * Share(capPercent, 5f, 100f) * Clamp(factor, 1f, 10f) - (taken > 0f ? taken : 0f);
            return left > 0f ? left : 0f;
        }

        /// <summary>What those blows would take once scaled, for checking a result.</summary>
        public static float HitAfter(float total, float maxHealth, float scalePercent, float capPercent)
        {
            if (total <= 0f) return 0f;
            return total * HitFactor(total, maxHealth, scalePercent, capPercent);
        }

        /// <summary>How long a power takes to come back, stretched by the cooldown scale while PvP is on.</summary>
        public static float Cooldown(float seconds, bool pvpOn, float percent)
        {
            if (seconds <= 0f) return 0f;
            if (!pvpOn) return seconds;
            // Share here is clamped to 1 to 4, so PvP never shortens a cooldown.
            return seconds * Share(percent, 100f, 400f);
        }

        /// <summary>How long a bind, slow, pull or stagger lasts on a player, no longer than a given ceiling.</summary>
        public static float ControlSeconds(float seconds, float percent, float ceiling)
        {
            if (seconds <= 0f) return 0f;
            var scaled = seconds * Share(percent, 0f, 100f);
            // A ceiling of zero or less means no ceiling.
            if (ceiling > 0f && scaled > ceiling) return ceiling;
            return scaled;
        }

        /// <summary>What a hit keeps of its push, by the square root of the control share.</summary>
        public static float ControlPush(float push, float percent)
        {
            if (push <= 0f) return 0f;
            // The square root keeps more push than the plain share: control 25 keeps 0.5 of the
            // push rather than 0.25.
            return push * (float)Math.Sqrt(Share(percent, 0f, 100f));
        }

        /// <summary>What a hit keeps of its stagger, by the control share.</summary>
        public static float ControlStagger(float stagger, float percent)
        {
            if (stagger <= 0f) return 0f;
            return stagger * Share(percent, 0f, 100f);
        }

        /// <summary>Whether a player is still spared from being held again.</summary>
        public static bool Immune(float now, float until) => until > 0f && now < until;

        /// <summary>Whether a hit pushes or staggers hard enough to count as control.</summary>
        public static bool IsControl(float push, float stagger) =>
            push >= ControlPushFloor || stagger >= ControlStaggerFloor;

        /// <summary>
        /// Whether a power may harm a player: the setting on, no frith, PvP on for both, not in the
        /// same band, and not spared by a ward the struck player may use.
        /// </summary>
        public static bool MayHarm(
            bool settingOn,
            bool frith,
            bool casterPvp,
            bool victimPvp,
            bool sameBand,
            bool spareInWard,
            bool victimInOwnWard)
        {
            // Any one failing condition blocks harm; sameBand here is whatever the caller treats
            // as allied.
            if (!settingOn || frith || !casterPvp || !victimPvp || sameBand) return false;
            return !(spareInWard && victimInOwnWard);
        }

        /// <summary>Whether two tags agree in their low 16 bits; an empty tag never agrees.</summary>
        public static bool SameTag(int seen, int megin) => megin != 0 && (short)seen == (short)megin;

        /// <summary>The push that carries a body of that mass the given metres.</summary>
        public static float PullForce(float metres, float mass)
        {
            if (metres <= 0f || mass <= 0f) return 0f;
            // Worked: 5 metres at mass 10 gives sqrt(1000) × 10 / 2.5, about 126.5.
            return (float)Math.Sqrt(200f * metres) * mass / PushGain;
        }

        /// <summary>How far a pull may close a gap while keeping the given distance.</summary>
        public static float PullMetres(float want, float gap, float keep)
        {
            var close = gap - keep;
            if (close <= 0f) return 0f;
            // Never pulls closer than keep, and never further than wanted.
            return want < close ? want : close;
        }
    }
}
