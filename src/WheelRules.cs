/*
 * Scores how well an affinity matches a skill family on the six-place Order ring, where each step
 * away costs 20 points, and turns the score into power and cost multipliers. The On, Unbound and
 * Second hooks are optional, and a null or throwing hook reads as off or None. A second affinity
 * that neighbours the first can raise a weaker match, but only to BetweenPercent.
 */
using System;
using BepInEx.Configuration;

namespace MidgardPlus.Lodge
{
    public static class WheelRules
    {
        public const int BetweenPercent = 90, BetweenChance = 10;
        public const float FormFloor = 0.5f, FormCeiling = 1.5f;
        public static Func<bool> On, Unbound;
        public static Func<Affinity, Affinity> Second;
        public static bool Active { get { return Ask(On); } }
        static bool Ask(Func<bool> gate)
        {
            if (gate == null) return false;
            try { return gate(); }
            catch (Exception) { return false; }
        }
        public static Affinity SecondOf(Affinity own)
        {
            Func<Affinity, Affinity> roll = Second;
            if (roll == null) return Affinity.None;
            try { Affinity edge = roll(own); return Adjacent(own, edge) ? edge : Affinity.None; }
            catch (Exception) { return Affinity.None; }
        }
        public static readonly string[] Order = { "styrkr", "hamr", "smid", "odr", "stjorn", "skot" };
        /// <summary>
        /// Gives the shortest distance around the ring, so indexes 0 and 5 are one step apart; it
        /// returns -1 if either name is not on the ring.
        /// </summary>
        public static int Steps(string from, string to)
        {
            int a = Array.IndexOf(Order, from ?? "");
            int b = Array.IndexOf(Order, to ?? "");
            if (a < 0 || b < 0) return -1;
            int around = Math.Abs(a - b);
            return Math.Min(around, Order.Length - around);
        }
        /// <summary>
        /// "all" gives 100 for any affinity except None, and "odr" matches only Odr; otherwise the
        /// score is 100 minus 20 per step, so two steps give 60.
        /// </summary>
        public static int Plain(Affinity own, string family)
        {
            if (family == "all") return own != Affinity.None ? 100 : 0;
            string from = Budget.FamilyOf(own);
            if (from.Length == 0) return 0;
            if (family == "odr" && own != Affinity.Odr) return 0;
            int gap = Steps(from, family);
            return gap < 0 ? 0 : 100 - (gap * 20);
        }
        /// <summary>
        /// Applies only when the own affinity scores above zero and the second one is adjacent.
        /// Each perfect match counts as BetweenPercent, so an own score of 60 with a second score
        /// of 80 gives 80, and an exact own match gives 90.
        /// </summary>
        public static int Percent(Affinity own, Affinity between, string family)
        {
            int primary = Plain(own, family);
            if (primary <= 0 || !Adjacent(own, between)) return primary;
            if (family == "all") return 100;
            int alt = Plain(between, family);
            int high = Math.Max(primary == 100 ? BetweenPercent : primary,
                alt == 100 ? BetweenPercent : alt);
            return Math.Max(0, high);
        }
        /// <summary>
        /// Returns 1 while the wheel is off; with Unbound, any family the own affinity reaches at
        /// all gets full power.
        /// </summary>
        public static float Factor(Affinity own, Affinity between, string family)
        {
            if (!Active) return 1;
            if (Ask(Unbound) && Plain(own, family) > 0) return 1;
            return Percent(own, between, family) / 100f;
        }
        public static float FormPower(Affinity own, string family)
        {
            float value = Factor(own, SecondOf(own), family ?? "");
            if (float.IsNaN(value) || float.IsInfinity(value)) return 1;
            return Math.Max(FormFloor, Math.Min(FormCeiling, value));
        }
        /// <summary>
        /// Cost is the inverse of the factor, clamped: 0.8 gives 1.25, 0.4 gives 2.5 capped to 1.5,
        /// and 0 gives FormCeiling.
        /// </summary>
        public static float FormCost(Affinity own, string family)
        {
            float value = Factor(own, SecondOf(own), family ?? "");
            if (float.IsNaN(value) || float.IsInfinity(value)) return 1;
            if (value <= 0) return FormCeiling;
            return Math.Max(FormFloor, Math.Min(FormCeiling, 1 / value));
        }
        /// <summary>
        /// Accepts enum values from Styrkr through Stjorn inclusive, by underlying value.
        /// </summary>
        public static bool Normal(Affinity affinity) { return affinity >= Affinity.Styrkr && affinity <= Affinity.Stjorn; }
        public static bool Adjacent(Affinity a, Affinity b)
        {
            return Normal(a) && Normal(b) && a != b && Steps(Budget.FamilyOf(a), Budget.FamilyOf(b)) == 1;
        }
        /// <summary>
        /// seed % 100 below BetweenChance gives a 10% chance; when both ring neighbours map to
        /// normal affinities, the parity of seed / 100 picks one. Seed 1203 passes with 3, and 12
        /// is even, so it picks the back neighbour.
        /// </summary>
        public static Affinity Between(uint seed, Affinity own)
        {
            if (!Normal(own) || seed % 100 >= BetweenChance) return Affinity.None;
            int at = Array.IndexOf(Order, Budget.FamilyOf(own));
            string backFamily = Order[(at + Order.Length - 1) % Order.Length];
            string nextFamily = Order[(at + 1) % Order.Length];
            Affinity back = Of(backFamily);
            Affinity next = Of(nextFamily);
            bool first = Normal(back);
            bool second = Normal(next);
            if (first && second) return seed / 100 % 2 == 0 ? back : next;
            return first ? back : (second ? next : Affinity.None);
        }
        public static Affinity Of(string family)
        {
            switch (family)
            {
                case "styrkr": return Affinity.Styrkr;
                case "hamr": return Affinity.Hamr;
                case "skot": return Affinity.Skot;
                case "smid": return Affinity.Smid;
                case "stjorn": return Affinity.Stjorn;
                case "odr": return Affinity.Odr;
                default: return Affinity.None;
            }
        }
    }
}
