/*
 * Decides whether two powers cast in quick succession form a combo. Find rejects the pair unless
 * both powers exist, sit in different slots, the caster has Growth.ComboRank and the cast gap fits
 * Window. It then looks up both shapes in the Catalog and passes their families and elements to
 * Pair. Pair tries element combos first, then family combos, then the Odr catch-all.
 */
using System;

namespace MidgardPlus.Lodge
{
    public static class ComboRules
    {
        public const string Burst = "burst", Refund = "refund", Quick = "quick";

        /// <summary>
        /// Odr gets the larger of the two windows, so OdrWindow can only widen it, never shorten
        /// it.
        /// </summary>
        public static float Window(Affinity own)
        {
            if (own != Affinity.Odr)
            {
                return Growth.ComboWindow;
            }
            return Math.Max(Growth.ComboWindow, Growth.OdrWindow);
        }

        // Element pairs win over family pairs; Odr links any two different families.
        public static ComboInfo Pair(Affinity own, string familyA, string elementA, string familyB, string elementB)
        {
            foreach (ComboInfo combo in Growth.Combos)
            {
                if (combo.by == "element" && Both(combo, elementA, elementB))
                {
                    return combo;
                }
            }
            foreach (ComboInfo combo in Growth.Combos)
            {
                if (combo.by == "family" && Both(combo, familyA, familyB))
                {
                    return combo;
                }
            }
            // Only reached when no element or family combo matched, and only for two non-empty,
            // different families. The OdrAny entry is used only if its by is "odr".
            if (own == Affinity.Odr && !string.IsNullOrEmpty(familyA) && !string.IsNullOrEmpty(familyB) && familyA != familyB)
            {
                ComboInfo any = Growth.Combo(Growth.OdrAny);
                if (any != null && any.by == "odr")
                {
                    return any;
                }
            }
            return null;
        }

        public static ComboInfo Find(Affinity own, int rank, PowerDef first, PowerDef second, double gap, double sinceCombo)
        {
            if (first == null || second == null || first.slot == second.slot || rank < Growth.ComboRank)
            {
                return null;
            }
            // A negative gap, a gap past the window or a recent combo all give no combo; for
            // example a gap of 0.3 with a window of 0.5 passes when the cooldown has elapsed.
            if (gap < 0d || gap > Window(own) || sinceCombo < Growth.ComboCooldown)
            {
                return null;
            }
            ShapeInfo shapeA = Catalog.Shape(first.shape);
            ShapeInfo shapeB = Catalog.Shape(second.shape);
            if (shapeA == null || shapeB == null)
            {
                return null;
            }
            // A null element becomes "", which never matches a combo because Both rejects empty
            // sides.
            return Pair(own, shapeA.family, first.element ?? "", shapeB.family, second.element ?? "");
        }

        private static bool Both(ComboInfo pair, string one, string two)
        {
            if (string.IsNullOrEmpty(pair.a) || string.IsNullOrEmpty(pair.b))
            {
                return false;
            }
            // Order does not matter: a combo with a = "fire" and b = "ice" matches the elements in
            // either order.
            return (pair.a == one && pair.b == two) || (pair.a == two && pair.b == one);
        }
    }
}
