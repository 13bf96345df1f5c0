using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Runes for the band's words, read at the cast: each carried rune that matches one of the band's words makes the cast stronger and its Megin cost lower.
    /// </summary>
    internal static class OathRunes
    {
        /// <summary>On while the setting stands.</summary>
        internal static bool On
        {
            get { return Lodge.On && LodgeSettings.OathRunes != null && LodgeSettings.OathRunes.Value; }
        }

        /// <summary>
        /// Counts the cast's runes in what the player carries and boosts the cast: its damage, or its amount when it deals none, grows, and its cost shrinks.
        /// </summary>
        internal static void Shape(Player player, Live live)
        {
            if (!On || player == null || live?.Def?.oaths == null || live.Def.oaths.Count == 0 || live.Built == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;
            // The set is shared and reused, so it is emptied before each count.
            Carried.Clear();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (name != null && name.StartsWith(OathRules.RunePrefix, StringComparison.Ordinal)) Carried.Add(name);
            }
            int runes = OathRules.RunesHeld(live.Def.oaths, Carried);
            // A cast with no matching rune keeps its values, and its rune count is left unset.
            if (runes <= 0) return;
            live.Runes = runes;
            float boost = OathRules.RuneBoost(runes);
            live.Built.Damage *= boost;
            // Amount grows only for a cast whose damage, after boosting, is still zero or less.
            if (live.Built.Damage <= 0f) live.Built.Amount *= boost;
            // The cost never drops below zero.
            live.Cost = Mathf.Max(0f, live.Cost * OathRules.RuneCost(runes));
        }

        /// <summary>The prefab names of the items carried, gathered anew at each read.</summary>
        private static readonly HashSet<string> Carried = new HashSet<string>(StringComparer.Ordinal);
    }
}
