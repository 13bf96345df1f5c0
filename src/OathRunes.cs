namespace MidgardPlus.Lodge
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The Great Runes at the manifest: reads which carried runes' oaths a
    /// cast's oaths name, lifts the damage or healing, and discounts the cost
    /// (the floor is the rule's).
    /// </summary>
    internal static class OathRunes
    {
        /// <summary>
        /// A missing config entry reads as off.
        /// </summary>
        internal static bool On => Lodge.On && LodgeSettings.OathRunes != null && LodgeSettings.OathRunes.Value;

        /// <summary>
        /// Lifts the cast by the runes its oaths earn (damage, or the amount
        /// when it deals none) and discounts its cost.
        /// </summary>
        internal static void Shape(Player player, Live live)
        {
            // With no oaths or no built effect there is nothing to lift, and the cast is left
            // unchanged.
            if (!On || player == null || live?.Def?.oaths == null || live.Def.oaths.Count == 0
                || live.Built == null)
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }
            // One reused scratch set.
            Carried.Clear();
            foreach (var item in inventory.GetAllItems())
            {
                // Runes are identified by their drop prefab name, which must match the prefix
                // OathRules.RunesHeld expects.
                var prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (prefab != null && prefab.StartsWith(OathRules.RunePrefix, StringComparison.Ordinal))
                {
                    Carried.Add(prefab);
                }
            }

            var runes = OathRules.RunesHeld(live.Def.oaths, Carried);
            // With no matching rune, Runes, the effect and the cost all stay as built.
            if (runes <= 0)
            {
                return;
            }

            live.Runes = runes;
            var lift = OathRules.RuneBoost(runes);
            // Damage is lifted first. Amount is lifted only when the cast deals no damage, as a
            // heal does: with two runes a 30 heal becomes 42.
            live.Built.Damage *= lift;
            if (live.Built.Damage <= 0f)
            {
                live.Built.Amount *= lift;
            }
            // With two runes a cost of 40 becomes 28. The cost never goes below zero.
            live.Cost = Mathf.Max(0f, live.Cost * OathRules.RuneCost(runes));
        }

        private static readonly HashSet<string> Carried = new HashSet<string>(StringComparer.Ordinal);
    }
}
