/*
 * Helpers for player-versus-player tuning that keep no state. They scale hits against a share of
 * maximum health, lengthen cooldowns, and shorten or cap control effects. They also decide whether
 * one player may harm another and size a pull. Percent inputs are clamped into a fixed range
 * before Share turns them into a fraction.
 */
using System;

namespace MidgardPlus.Lodge
{
	public static class PvpMaths
	{
		public const float PushDecay = 100f;

		public const float PushGain = 2.5f;

		public const float ImmuneSeconds = 6f;

		public const float ControlPushFloor = 20f;

		public const float ControlStaggerFloor = 1.5f;

		public const float BindCeiling = 1.2f;

		public static float Clamp(float value, float min, float max)
		{
			if (!(value < min))
			{
				if (!(value > max))
				{
					return value;
				}
				return max;
			}
			return min;
		}

		public static float Share(float percent, float min, float max)
		{
			return Clamp(percent, min, max) / 100f;
		}

		/// <summary>
		/// Example: scale 50 gives 0.5, and 100 health with cap 30 gives a limit of 30. A 100 hit
		/// scales to 50, which is over that limit, so the factor becomes 30/100 = 0.3.
		/// </summary>
		public static float HitFactor(float total, float maxHealth, float scalePercent, float capPercent)
		{
			float num = Share(scalePercent, 10f, 200f);
			if (total <= 0f)
			{
				return num;
			}
			if (maxHealth <= 0f)
			{
				return num;
			}
			float num2 = maxHealth * Share(capPercent, 5f, 100f);
			if (!(total * num > num2))
			{
				return num;
			}
			return num2 / total;
		}

		/// <summary>
		/// With 100 health, cap 30 and factor 2 the budget is 60, and taking 25 leaves 35. The
		/// result never goes below 0, and no health means no limit.
		/// </summary>
		public static float BurstLeft(float taken, float maxHealth, float capPercent, float factor)
		{
			if (maxHealth <= 0f)
			{
				return float.MaxValue;
			}
			float num = maxHealth * Share(capPercent, 5f, 100f) * Clamp(factor, 1f, 10f) - ((taken > 0f) ? taken : 0f);
			if (!(num > 0f))
			{
				return 0f;
			}
			return num;
		}

		public static float HitAfter(float total, float maxHealth, float scalePercent, float capPercent)
		{
			if (!(total <= 0f))
			{
				return total * HitFactor(total, maxHealth, scalePercent, capPercent);
			}
			return 0f;
		}

		public static float Cooldown(float seconds, bool pvpOn, float percent)
		{
			if (seconds <= 0f)
			{
				return 0f;
			}
			if (!pvpOn)
			{
				return seconds;
			}
			// The share is clamped to 100..400 percent, so a pvp cooldown only stays the same or
			// grows.
			return seconds * Share(percent, 100f, 400f);
		}

		public static float ControlSeconds(float seconds, float percent, float ceiling)
		{
			if (seconds <= 0f)
			{
				return 0f;
			}
			float num = seconds * Share(percent, 0f, 100f);
			// A ceiling of zero or less means no cap.
			if (ceiling > 0f && num > ceiling)
			{
				return ceiling;
			}
			return num;
		}

		public static float ControlPush(float push, float percent)
		{
			if (push <= 0f)
			{
				return 0f;
			}
			// The square root softens the cut: 25 percent keeps half the push.
			return push * (float)Math.Sqrt(Share(percent, 0f, 100f));
		}

		public static float ControlStagger(float stagger, float percent)
		{
			if (stagger <= 0f)
			{
				return 0f;
			}
			return stagger * Share(percent, 0f, 100f);
		}

		public static bool Immune(float now, float until)
		{
			if (until > 0f)
			{
				return now < until;
			}
			return false;
		}

		public static bool IsControl(float push, float stagger)
		{
			if (!(push >= 20f))
			{
				return stagger >= 1.5f;
			}
			return true;
		}

		public static bool MayHarm(bool settingOn, bool frith, bool casterPvp, bool victimPvp, bool sameBand, bool spareInWard, bool victimInOwnWard)
		{
			if ((!settingOn | frith || !casterPvp || !victimPvp) | sameBand)
			{
				return false;
			}
			// Past the earlier checks, the victim is spared only when spareInWard is set and they
			// stand in their own ward.
			return !(spareInWard & victimInOwnWard);
		}

		public static bool SameTag(int seen, int megin)
		{
			if (megin != 0)
			{
				// Only the low 16 bits are compared, so 65537 matches 1, and a megin of 0 never
				// matches.
				return (short)seen == (short)megin;
			}
			return false;
		}

		public static float PullForce(float metres, float mass)
		{
			if (metres <= 0f || mass <= 0f)
			{
				return 0f;
			}
			// Example: 2 metres with mass 1 gives sqrt(400) = 20, which divided by 2.5 is 8.
			return (float)Math.Sqrt(200f * metres) * mass / 2.5f;
		}

		public static float PullMetres(float want, float gap, float keep)
		{
			// Example: gap 10 and keep 3 allow 7, so want 5 gives 5 and want 9 gives 7.
			float num = gap - keep;
			if (!(num <= 0f))
			{
				if (!(want < num))
				{
					return num;
				}
				return want;
			}
			return 0f;
		}
	}
}
