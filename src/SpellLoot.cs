/*
 * Adds a spell tome to chests when the game fills them with default loot. The chest prefab's name
 * prefix picks a rank and chance from Finds, a roll against that chance decides whether to add
 * anything, and a second roll picks one spell of that rank whose tome item is then added.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class SpellLoot
    {
        private sealed class Find
        {
            internal string Chest = "";
            internal int Rank;
            internal float Chance;
        }

        internal static int RankOf(string chest)
        {
            // Rank 0 means no tome; later code treats it as "not a loot chest".
            if (string.IsNullOrEmpty(chest)) return 0;
            foreach (var f in Finds)
                if (chest.StartsWith(f.Chest, StringComparison.Ordinal)) return f.Rank;
            return 0;
        }

        private static readonly Find[] Finds =
        {
            new Find{Chest="TreasureChest_forestcrypt", Rank=2, Chance=0.05f},
            new Find{Chest="TreasureChest_sunkencrypt", Rank=3, Chance=0.05f},
            new Find{Chest="TreasureChest_mountaincave", Rank=4, Chance=0.03f},
            new Find{Chest="TreasureChest_plains", Rank=4, Chance=0.03f},
            new Find{Chest="TreasureChest_dvergr", Rank=5, Chance=0.02f},
            new Find{Chest="TreasureChest_charred", Rank=5, Chance=0.02f},
        };

        /// <summary>
        /// No null guard; it is only called after RankOf has found a match.
        /// </summary>
        private static float ChanceOf(string chest)
        {
            foreach (var f in Finds)
                if (chest.StartsWith(f.Chest, StringComparison.Ordinal)) return f.Chance;
            return 0f;
        }

        /// <summary>
        /// A shared buffer, cleared before and after each pick, so Pick must not be reentered.
        /// </summary>
        private static readonly List<SpellInfo> Pool = new List<SpellInfo>();

        internal static string Pick(int rank, float roll)
        {
            Pool.Clear();
            foreach (var spell in SpellBook.Spells)
                if (spell.rank == rank && SpellRules.Open(spell) && SpellTomes.Has(spell.id)) Pool.Add(spell);
            if (Pool.Count == 0) return "";
            // Roll 0.7 with 3 spells gives floor(2.1) = 2; a roll of exactly 1 gives 3, clamped to
            // the last index 2.
            var chosen = Pool[Mathf.Clamp(Mathf.FloorToInt(roll * Pool.Count), 0, Pool.Count - 1)].id;
            Pool.Clear();
            return chosen;
        }

        internal static bool Stock(Container chest, string source, float chance, float roll)
        {
            int rank = RankOf(source);
            // A chance of 0.05 adds a tome on roughly one fill in twenty.
            if (rank == 0 || chest == null || UnityEngine.Random.value > chance) return false;
            var id = Pick(rank, roll);
            var prefab = id.Length > 0 && ObjectDB.instance != null
                       ? ObjectDB.instance.GetItemPrefab(SpellTomes.NameOf(id)) : null;
            // An empty pick or an unknown tome prefab adds nothing.
            if (prefab == null) return false;
            var inv = chest.GetInventory();
            return inv != null && inv.AddItem(prefab, 1);
        }

        // Randomised find at fill time. Chests the player built are skipped.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static void Filled(Container __instance)
        {
            try
            {
                if (__instance == null || !Spellcraft.On) return;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                if (RankOf(prefab) == 0) return;
                var placed = __instance.GetComponentInParent<Piece>();
                if (placed != null && placed.IsPlacedByPlayer()) return;
                Stock(__instance, prefab, ChanceOf(prefab), UnityEngine.Random.value);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Spellcraft could not hide a tome in a chest: " + e.Message); }
        }
    }

}
