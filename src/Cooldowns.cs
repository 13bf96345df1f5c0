/*
 * Keeps the real-time moment each player's slot becomes ready, under the key "playerID:slot".
 * Time.realtimeSinceStartup ignores Time.timeScale. Start only ever extends that moment, Cut
 * shortens it, and Clear removes it.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // A power's own cooldown, per player and slot, counted in real time.
    internal static class Cooldowns
    {
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();

        private static string Id(Player player, int slot)
        {
            return player.GetPlayerID() + ":" + slot;
        }

        internal static float Left(Player player, int slot)
        {
            if (player == null || !ReadyAt.TryGetValue(Id(player, slot), out float ready)) return 0f;
            // Entries stay after they expire; any negative remainder reads as 0.
            float left = ready - Time.realtimeSinceStartup;
            return left > 0f ? left : 0f;
        }

        internal static void Start(Player player, int slot, float seconds)
        {
            if (player == null || seconds <= 0f) return;
            string id = Id(player, slot);
            float until = Time.realtimeSinceStartup + seconds;
            // The later ready time wins: with 10 s left, Start for 2 s changes nothing.
            if (!ReadyAt.TryGetValue(id, out float ready) || ready < until) ReadyAt[id] = until;
        }

        // Some combos only shorten a cooldown, by an exact share of what is left.
        internal static void Cut(Player player, int slot, float share)
        {
            if (player == null || share <= 0f) return;
            string id = Id(player, slot);
            if (ReadyAt.TryGetValue(id, out float ready))
            {
                float left = ready - Time.realtimeSinceStartup;
                // With 8 s left and a share of 0.25, 6 s remain.
                if (left > 0f) ReadyAt[id] = Time.realtimeSinceStartup + left * Mathf.Clamp01(1f - share);
            }
        }

        internal static void Clear(Player player, int slot)
        {
            if (player != null) ReadyAt.Remove(Id(player, slot));
        }
    }
}
