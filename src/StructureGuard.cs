/*
 * Harmony prefixes that return false to skip the game's damage on built things when an oath
 * power's tagged hit reaches them; untagged hits always pass. WearNTear damage is skipped for
 * every tagged hit, but Destructible damage only when the object sits under a Piece, WearNTear,
 * Ship or Vagon. Both the direct Damage methods and the RPC_Damage receivers are patched. Spared
 * is called by the victim guard for creatures.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// An oath power's hits do not wear down what was built, and spare tamed creatures and
    /// player-faction creatures struck by a player.
    /// </summary>
    [HarmonyPatch]
    internal static class StructureGuard
    {
        /// <summary>
        /// Players are never spared here; tamed creatures always are, and other creatures only when
        /// they are player faction and the attacker is a player.
        /// </summary>
        internal static bool Spared(Character who, HitData hit)
        {
            if (who == null || who.IsPlayer()) return false;
            if (who.IsTamed()) return true;

            var attacker = hit.GetAttacker();
            return attacker != null && attacker.IsPlayer() && who.GetFaction() == Character.Faction.Players;
        }

        internal static bool Built(Component what) =>
            what != null && (what.GetComponentInParent<Piece>() != null
                || what.GetComponentInParent<WearNTear>() != null
                || what.GetComponentInParent<Ship>() != null
                || what.GetComponentInParent<Vagon>() != null);

        /// <summary>
        /// High priority places this ahead of prefixes at normal priority.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static bool WearOut(HitData hit) => !Blows.Tagged(hit);

        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static bool WearIn(HitData hit) => !Blows.Tagged(hit);

        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static bool BreakOut(Destructible __instance, HitData hit) => !Blows.Tagged(hit) || !Built(__instance);

        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static bool BreakIn(Destructible __instance, HitData hit) => !Blows.Tagged(hit) || !Built(__instance);
    }
}
