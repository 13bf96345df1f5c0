/*
 * Harmony patches on creature AI apply spell effects. A creature with a "flee" effect runs from
 * the nearest player, "calm" or "flee" creatures treat no one as an enemy, and "frenzy" creatures
 * turn only on other living non-players. A player whose network object carries the hide flag is
 * not seen, heard or counted as an enemy by non-players. Mark writes that flag on the owning
 * client, and Unveil clears it when the local player attacks or uses something.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class SpellIllusion
    {
        internal const string HideKey = "MPL_SpellHide";

        /// <summary>
        /// A stable hash, so every client reads and writes the flag under the same ZDO key.
        /// </summary>
        internal static readonly int HideHash = HideKey.GetStableHashCode();

        /// <summary>
        /// Gates every check so nothing runs until a player has been marked hidden; Mark is the
        /// only place here that sets it.
        /// </summary>
        internal static bool Any;

        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = MakeTarget();

        /// <summary>
        /// Returns null if the field cannot be bound, and the flee patch then leaves the target
        /// alone.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, Character> MakeTarget()
        {
            try { return AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
            catch (Exception) { return null; }
        }

        internal static bool HasKind(Character who, string kind)
        {
            if (who == null) return false;
            var list = who.GetSEMan()?.GetStatusEffects();
            if (list == null) return false;
            foreach (var se in list)
                if (se is SpellEffect spell && spell.Kind == kind) return true;
            return false;
        }

        internal static bool Hidden(Character who)
        {
            // Only players can be hidden, and the flag is read from the replicated ZDO, so remote
            // players' state counts too.
            if (!Any || !(who is Player p)) return false;
            var zn = ViewOf(p);
            return zn != null && zn.IsValid() && zn.GetZDO().GetBool(HideHash, false);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static bool Afraid(MonsterAI __instance, float dt, ref bool __result)
        {
            try
            {
                var self = __instance != null ? __instance.GetComponent<Character>() : null;
                if (!Any || self == null || !HasKind(self, "flee")) return true;
                if (Target != null) Target(__instance) = null;
                var from = self.transform.position;
                var away = from - Nearest(from);
                // Flattened so the creature runs along the ground; with no players, Nearest gives
                // a point one unit ahead and it runs toward world back.
                away.y = 0f;
                // Within 0.1 units of the player the direction is too short to normalise, so it
                // runs along its own facing.
                if (away.sqrMagnitude < 0.01f) away = self.transform.forward;
                __instance.MoveTowards(away.normalized, true);
                __result = true;
                return false;
            }
            catch (Exception) { return true; }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
        private static void Enemy(Character a, Character b, ref bool __result)
        {
            if (!Any || a == null || b == null) return;
            // A veiled player slips the sense of every creature.
            try
            {
                if ((!a.IsPlayer() && Hidden(b)) || (!b.IsPlayer() && Hidden(a))) { __result = false; return; }
                if (a.IsPlayer()) return;
                if (HasKind(a, "calm") || HasKind(a, "flee")) { __result = false; return; }
                // Frenzy rewrites the answer entirely, so a frenzied creature ignores players and
                // hunts other creatures.
                if (HasKind(a, "frenzy")) __result = (a != b && !b.IsPlayer() && !b.IsDead());
            }
            catch (Exception) { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "CanHearTarget", typeof(Transform), typeof(float), typeof(Character))]
        private static void Unheard(Character target, ref bool __result)
        {
            // Only turns a true result false, never grants hearing.
            if (__result && Hidden(target)) __result = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "CanSeeTarget", typeof(Transform), typeof(Vector3),
            typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character))]
        private static void Unseen(Character target, ref bool __result)
        {
            if (__result && Hidden(target)) __result = false;
        }

        // Striking or using something ends the veil at once.
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Struck(Humanoid __instance, bool __result)
        {
            // Only a successful attack start by the local player ends the veil.
            if (__result && __instance != null && __instance == Player.m_localPlayer && Hidden(__instance))
                Unveil(Player.m_localPlayer);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Interact")]
        private static void Used(Player __instance, bool hold)
        {
            // hold is false on the first press, so held interactions do not repeat the unveil.
            if (!hold && __instance != null && __instance == Player.m_localPlayer && Hidden(__instance))
                Unveil(__instance);
        }

        internal static void Unveil(Player player)
        {
            if (player == null) return;
            foreach (var spell in SpellBook.Spells)
                if (spell.kind == "hide") SpellEffects.Drop(player, spell.id);
            Mark(player, false);
        }

        internal static void Mark(Player player, bool hidden)
        {
            var zn = player != null ? player.GetComponent<ZNetView>() : null;
            if (hidden) Any = true;
            // Only the owner writes, and only on change, to avoid redundant ZDO updates; Any is
            // still set even when the write is skipped.
            if (zn != null && zn.IsValid() && zn.IsOwner() && zn.GetZDO().GetBool(HideHash, false) != hidden)
                zn.GetZDO().Set(HideHash, hidden);
        }

        private static Vector3 Nearest(Vector3 at)
        {
            var nearest = at + Vector3.forward;
            float best = float.MaxValue;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = Vector3.Distance(player.transform.position, at);
                if (d < best) { best = d; nearest = player.transform.position; }
            }
            return nearest;
        }
    }
}
