/*
 * Harmony patches that add a player's Lodge path bonuses to the game's own numbers. Each patch
 * gets the live LodgeState from Leidir.Live, stops when it is null, and reads named bonuses from
 * PathRules.Stat.
 */
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The three stat rows go through GetTotalFoodValue, the function the game
    /// uses for maximum health, stamina and eitr. The carry row goes through the
    /// carried weight limit. Weapon damage is raised before the hit lands.
    /// </summary>
    [HarmonyPatch]
    internal static class LeidStats
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static void Vitals(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            LodgeState ld = Leidir.Live(__instance);
            if (ld == null) return;
            // These are flat additions after the game has summed food, so a health stat of 10 on
            // top of 40 health from food gives 50.
            hp += PathRules.Stat(ld, "health");
            stamina += PathRules.Stat(ld, "stamina");
            eitr += PathRules.Stat(ld, "eitr");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static void Carry(Player __instance, ref float __result)
        {
            LodgeState ld = Leidir.Live(__instance);
            if (ld != null) __result += PathRules.Stat(ld, "carry");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weapon(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || hit.m_skill == Skills.SkillType.None) return;
            Player player = Player.m_localPlayer;
            // Only hits dealt by the local player count, never its hits on itself, and hits that
            // Blows.Tagged marks are left unscaled.
            if (player == null || __instance == player || hit.m_attacker.IsNone()
                || hit.m_attacker != player.GetZDOID() || Blows.Tagged(hit)) return;
            LodgeState ld = Leidir.Live(player);
            if (ld == null) return;
            // Creatures take the full bonus, while other players take it scaled by PvpMaths.Share
            // of the PvP synergy setting.
            float scale = __instance.IsPlayer() ? PvpMaths.Share(PvpSettings.PvpSynergy, 0f, 100f) : 1f;
            float kind = PathRules.Stat(ld, hit.m_ranged ? "ranged" : "melee") * scale;
            float element = PathRules.Stat(ld, "elemental") * scale;
            // Only positive bonuses apply, as a multiplier on each damage type, so a kind of 0.2
            // turns 50 slash into 60.
            if (kind > 0f)
            {
                hit.m_damage.m_blunt  *= 1f + kind;
                hit.m_damage.m_slash  *= 1f + kind;
                hit.m_damage.m_pierce *= 1f + kind;
            }
            if (element > 0f)
            {
                hit.m_damage.m_fire       *= 1f + element;
                hit.m_damage.m_frost      *= 1f + element;
                hit.m_damage.m_lightning  *= 1f + element;
                hit.m_damage.m_poison     *= 1f + element;
                hit.m_damage.m_spirit     *= 1f + element;
            }
        }
    }
}
