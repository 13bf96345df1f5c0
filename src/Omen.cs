/*
 * Picks an affinity deterministically from a stable hash of a fixed prefix, the player id and a
 * salt, so the same inputs always draw the same omen.
 */
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // One omen per character, drawn from the player's id and a salt.

    public static class Omen
    {
        public const string SeedPrefix = "MPL_omen|";

        public static Affinity Draw(long playerId, string salt, int rarePercent)
        {
            uint seed = Seed(playerId, salt);
            // The seed's last four decimal digits decide the rare draw. The chance is clamped to
            // 0..25 and times 100 gives the threshold. With 5, threshold 500, remainders 0..499
            // (5%) give Odr.
            if (seed % 10000u < (uint)(Mathf.Clamp(rarePercent, 0, 25) * 100))
            {
                return Affinity.Odr;
            }
            // Otherwise the next digits choose among values 1..5. Seed 1234567 has remainder 4567
            // (not rare), and 123 % 5 = 3, plus 1, gives affinity value 4.
            return (Affinity)(1 + (int)((seed / 10000u) % 5u));
        }

        public static uint Seed(long playerId, string salt)
        {
            // The int hash is cast to uint, so negative hashes wrap into the upper range rather
            // than failing.
            return (uint)StringExtensionMethods.GetStableHashCode(
                SeedPrefix + playerId.ToString(CultureInfo.InvariantCulture) + "|" + salt);
        }

        public static string Id(Affinity affinity)
        {
            switch (affinity)
            {
                case Affinity.Styrkr: return "styrkr";
                case Affinity.Hamr: return "hamr";
                case Affinity.Skot: return "skot";
                case Affinity.Smid: return "smid";
                case Affinity.Stjorn: return "stjorn";
                case Affinity.Odr: return "odr";
                // Unlisted values map to "none", which AffinityName then uses as a text key
                // suffix.
                default: return "none";
            }
        }

        // The five common paths.
        public static bool Common(Affinity affinity)
        {
            return (int)affinity >= 1 && (int)affinity <= 5;
        }
    }
}
