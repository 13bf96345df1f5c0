using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Conjured items: real weapons and gear built from the game's own prefabs, held for a while and
    // then taken away again.
    internal static class ArtItems
    {
        internal const string Prefix = "MPL_Art_";

        // The custom data key holding the time a conjured item expires at.
        internal const string Marker = "MPL_ArtB_until";

        // The custom data key holding the art a conjured item belongs to.
        private const string ArtKey = "MPL_ArtB_art";

        private sealed class Made
        {
            internal string Art;
            internal string Base;    // the game's prefab it is built from
            internal string Shot;    // the ammo whose projectile it fires
            internal string Heavy;   // a second swing of another weapon, for the two-weapon ones
        }

        /// <summary>
        /// One conjured item per row. When Shot is set, the ammo's projectile is fired; when Heavy
        /// is set, that weapon's attack becomes the secondary attack.
        /// </summary>
        private static readonly Made[] Table = new[]
        {
            new Made { Art = "lasbogi", Base = "CrossbowArbalest", Shot = "BoltBone" },
            new Made { Art = "langbyssa", Base = "CrossbowArbalest", Shot = "BoltIron" },
            new Made { Art = "byssur", Base = "StaffIceShards" },
            new Made { Art = "galdrastafr", Base = "Club", Heavy = "StaffFireball" },
            new Made { Art = "aedileikr", Base = "SwordIron" },
            new Made { Art = "jarnhond", Base = "BeltStrength" },
        };
        private static readonly HashSet<string> Ready = new HashSet<string>(StringComparer.Ordinal);
        private static bool _registered;
        private static float _sweepAt;
        private static float _dropAt;

        internal static string NameOf(string art) { return Prefix + art; }
        internal static bool Has(string art) { return Ready.Contains(art); }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            foreach (Made made in Table)
            {
                // A failing row is logged and skipped. Only items that were built go into Ready.
                try { if (Add(made)) Ready.Add(made.Art); }
                catch (Exception ex) { Plugin.Log.LogWarning("The conjured Megin item for " + made.Art + " could not be made: " + ex.Message); }
            }
        }

        // Each item is a Jotunn clone of the game's own prefab, so type, tags and the rest come from
        // the base item; only what differs is set here.
        private static bool Add(Made made)
        {
            CustomItem item = new CustomItem(NameOf(made.Art), made.Base);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                Plugin.Log.LogWarning("The game has no '" + made.Base + "' to forge " + NameOf(made.Art) + " from.");
                return false;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = TextApi.Token("lodge_arts_b_item_" + made.Art);
            shared.m_description = TextApi.Token("lodge_arts_b_item_" + made.Art + "_desc");
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.1f;

            // A conjured item neither wears out nor can be repaired.
            shared.m_canBeReparied = false;
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;

            if (made.Shot != null)
            {
                // Fires the ammo's projectile without needing any ammo.
                GameObject shotPrefab = PrefabManager.Instance.GetPrefab(made.Shot);
                // The projectile is replaced only if the ammo item and its attack exist; otherwise
                // the base weapon's own stays.
                ItemDrop shot = shotPrefab != null ? shotPrefab.GetComponent<ItemDrop>() : null;
                shared.m_ammoType = "";
                if (shot != null && shot.m_itemData.m_shared.m_attack != null) shared.m_attack.m_attackProjectile = shot.m_itemData.m_shared.m_attack.m_attackProjectile;
            }

            // Attacking costs no eitr and no health.
            if (shared.m_attack != null) { shared.m_attack.m_attackEitr = 0f; shared.m_attack.m_attackHealth = 0f; shared.m_attack.m_attackHealthPercentage = 0f; }
            if (made.Heavy != null)
            {
                GameObject heavyPrefab = PrefabManager.Instance.GetPrefab(made.Heavy);
                ItemDrop heavy = heavyPrefab != null ? heavyPrefab.GetComponent<ItemDrop>() : null;
                if (heavy != null && heavy.m_itemData.m_shared.m_attack != null)
                {
                    // A clone, so the source weapon's attack is left unchanged. It costs 12
                    // stamina and deals half damage.
                    Attack secondary = heavy.m_itemData.m_shared.m_attack.Clone();
                    secondary.m_attackEitr = 0f;
                    secondary.m_attackStamina = 12f;
                    secondary.m_damageMultiplier = 0.5f;
                    shared.m_secondaryAttack = secondary;
                }
            }

            if (made.Art == "jarnhond")
            {
                // Its own status effect under a name of its own, so the base item's is left untouched.
                SE_Stats game = shared.m_equipStatusEffect as SE_Stats;
                if (game != null)
                {
                    SE_Stats own = UnityEngine.Object.Instantiate(game);
                    own.name = "MPL_SE_ArtB_jarnhond";
                    own.m_name = TextApi.Token("lodge_arts_b_item_jarnhond");
                    // Adds 50 carry weight. Every other stat comes from the copied base effect.
                    own.m_addMaxCarryWeight = 50f;
                    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(own, false));
                    shared.m_equipStatusEffect = own;
                }
            }

            ItemManager.Instance.AddItem(item);
            return true;
        }

        // A new world starts with the sweep due straight away.
        internal static void WorldStart()
        {
            _sweepAt = 0f;
        }

        // Puts one in the player's inventory, marked with when it expires and which art it belongs to.
        internal static ItemDrop.ItemData Give(Player player, string prefab, float seconds, string art)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            // Returns null for a missing player or inventory, an unknown prefab, or no free slot.
            if (inventory == null || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) == null) return null;
            if (!inventory.HaveEmptySlot()) return null;
            ItemDrop.ItemData held = inventory.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
            if (held == null) return null;
            if (prefab.StartsWith(Prefix, StringComparison.Ordinal))
            {
                string name = Glossary.Named("lodge_arts_b_item_" + prefab.Substring(Prefix.Length));
                if (!string.IsNullOrEmpty(name)) held.m_shared.m_name = name;
            }
            // Stored as Time.time plus seconds, with one decimal, in invariant culture so it
            // parses back the same in any locale. At Time.time 120 and 60 seconds, it stores
            // "180.0".
            held.m_customData[Marker] = (Time.time + seconds).ToString("0.0", CultureInfo.InvariantCulture);
            // A null art is stored as "", so Held(player, "") would find it.
            held.m_customData[ArtKey] = art ?? "";
            return held;
        }

        internal static bool Conjured(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(Marker);
        }

        // The conjured item of this art the player already holds, if there is one.
        internal static ItemDrop.ItemData Held(Player player, string art)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string own;
                // The first match is returned.
                if (Conjured(item) && item.m_customData.TryGetValue(ArtKey, out own) && own == art) return item;
            }
            return null;
        }

        // Replaces the item's damage with a single damage type of at least one point, with no gain per level.
        internal static void SetDamage(ItemDrop.ItemData item, HitData.DamageType type, float amount)
        {
            if (item == null) return;
            // Never below one point: an amount of 0.4 becomes 1.
            item.m_shared.m_damages = Blows.Bite(type, Mathf.Max(1f, amount));
            item.m_shared.m_damagesPerLevel = new HitData.DamageTypes();
        }

        // Removes every conjured item that has expired or carries an unreadable or implausible expiry,
        // or with all set, every conjured item.
        internal static int Sweep(Player player, bool all)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return 0;
            // Collected first and removed afterwards, so the inventory's item list is not changed
            // while it is being walked.
            List<ItemDrop.ItemData> gone = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!Conjured(item)) continue;
                float until;
                // Kept only if the expiry parses, is still ahead, and is at most 900 s away. At
                // Time.time 100, an expiry of 1100 (1000 s left) is removed. This also drops
                // values that lie implausibly far ahead of the current Time.time.
                if (!all && float.TryParse(item.m_customData[Marker], NumberStyles.Float, CultureInfo.InvariantCulture, out until) && Time.time < until && until - Time.time <= 15 * 60) continue;
                gone.Add(item);
            }
            foreach (ItemDrop.ItemData item in gone)
            {
                // Unequipped before removal.
                if (item.m_equipped) player.UnequipItem(item, false);
                inventory.RemoveItem(item);
            }
            return gone.Count;
        }

        // Sweeps the inventory once a second, and every five seconds destroys any conjured item lying
        // on the ground that this client owns.
        internal static void Tick(Player player)
        {
            // The ground scan is reached only on a sweep tick, so it runs on the first sweep tick
            // at or after five seconds.
            if (Time.time < _sweepAt) return;
            _sweepAt = Time.time + 1f;
            Sweep(player, false);

            if (Time.time < _dropAt) return;
            _dropAt = Time.time + 5f;
            foreach (ItemDrop dropped in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (dropped == null || dropped.m_itemData == null) continue;
                // Matched by the expiry data, or by the prefab-name prefix, which is still the
                // start of a "(Clone)" name.
                if (!Conjured(dropped.m_itemData) && !dropped.name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                ZNetView view = dropped.GetComponent<ZNetView>();
                // Only the owning client destroys the item, so each dropped item is destroyed by
                // one client.
                if (view != null && view.IsValid() && view.IsOwner()) view.Destroy();
            }
        }
    }
}
