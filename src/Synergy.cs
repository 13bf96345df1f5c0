using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Every figure the orders lend to the local player's swings and shots, only while the bar
    /// holds anything.
    /// </summary>
    [HarmonyPatch]
    internal static class Synergy
    {
        /// <summary>
        /// Only the local player's own hits get a bonus; rank 2 and above with some affinity.
        /// </summary>
        internal static bool Awake(Player player) => Lodge.On && player != null
                && player == Player.m_localPlayer
                && (int)Lodge.RankOf(player) >= 2
                && (int)Lodge.AffinityOf(player) != 0;

        internal static bool TwoHanded(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        internal static float Strength(bool againstPlayer) =>
            SynergyRules.Strength(PvpSettings.Synergy, againstPlayer, PvpSettings.PvpSynergy);

        /// <summary>
        /// The share of its own part a power deals, for a Jarl weapon in the local player's hand.
        /// </summary>
        internal static float Part(Player player, ItemDrop.ItemData item, string part)
        {
            if (!Awake(player) || item == null || item.m_shared == null || !PowerApi.IsJarl(item)) return 1f;

            // A power's "bar" part counts as melee for any Jarl weapon whose skill is not a
            // Skotridel kind when not ranged.
            var melee = !SynergyRules.SkotWeapon(item.m_shared.m_skillType.ToString(), false);
            return SynergyRules.Part((int)Lodge.AffinityOf(player), part, melee, Lodge.Megin, Strength(false));
        }

        /// <summary>
        /// How much longer a weapon or a shield made under a Smidsveit keeps its effects.
        /// </summary>
        internal static float MadeTime(Player player, string family)
        {
            if (!Awake(player)) return 1f;
            return SynergyRules.MadeTime((int)Lodge.AffinityOf(player), family, Lodge.Megin, Strength(false));
        }

        /// <summary>
        /// Adds the order's bonus to the local player's own weapon hits before the game applies
        /// them; a power's hits are left alone.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void WeaponHit(Character __instance, HitData hit)
        {
            // A hit with no skill is not from a weapon, so it is left alone.
            if (hit == null || __instance == null || hit.m_skill == Skills.SkillType.None) return;

            var player = Player.m_localPlayer;
            // Only hits sent by the local player on someone else, and not a power's tagged hits.
            if (player == null || __instance == player || hit.m_attacker.IsNone()
                || hit.m_attacker != player.GetZDOID()
                || Blows.Tagged(hit)
                || !Awake(player))
            {
                return;
            }

            var wielded = player.GetCurrentWeapon();
            var twoHanded = wielded != null && wielded.m_shared != null
                && wielded.m_shared.m_skillType == hit.m_skill && TwoHanded(wielded);
            var damage = hit.m_damage;
            var element = damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
            var gain = SynergyRules.Weapon(
                (int)Lodge.AffinityOf(player),
                hit.m_skill.ToString(),
                twoHanded,
                hit.m_ranged,
                element > 0f,
                Lodge.Megin,
                Lodge.MeginMax(player),
                Strength(__instance.IsPlayer()));

            // Applies the damage gain through ApplyModifier so every damage type scales, then
            // raises only the elements again for the element gain.
            if (!gain.Any) return;

            if (gain.Damage != 1f) hit.ApplyModifier(gain.Damage);
            if (gain.Element != 1f)
            {
                hit.m_damage.m_fire *= gain.Element;
                hit.m_damage.m_frost *= gain.Element;
                hit.m_damage.m_lightning *= gain.Element;
                hit.m_damage.m_poison *= gain.Element;
                hit.m_damage.m_spirit *= gain.Element;
            }
            hit.m_pushForce *= gain.Push;
            hit.m_staggerMultiplier *= gain.Stagger;
        }

        /// <summary>
        /// Speeds up the local player's own shots by the order's speed bonus.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static void ShotSpeed(Character owner, ref Vector3 velocity, HitData hitData, ItemDrop.ItemData item)
        {
            if (owner == null || item == null || item.m_shared == null || hitData == null
                || Blows.Tagged(hitData))
            {
                return;
            }

            var player = Player.m_localPlayer;
            // The shot speed always uses the full strength, since a shot's target is not yet
            // known.
            if (player == null || owner != player || !Awake(player)) return;

            var gain = SynergyRules.Weapon(
                (int)Lodge.AffinityOf(player),
                item.m_shared.m_skillType.ToString(),
                TwoHanded(item),
                true,
                false,
                Lodge.Megin,
                Lodge.MeginMax(player),
                Strength(false));

            if (gain.Speed != 1f) velocity = velocity * gain.Speed;
        }
    }
}
