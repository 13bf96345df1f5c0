using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// A weapon the caller conjures for as long as the magic holds, then gone without a
    /// trace. Its damage is taken from whichever weapon of that family the caller could
    /// have had for the number of bosses down, scaled by the spell's share.
    ///
    /// It must never end up kept:
    ///   - it is destroyed the instant it is dropped, and cannot be put into any other
    ///     inventory or moved into one;
    ///   - it is destroyed on the clock, or as soon as it is no longer equipped.
    /// </summary>
    internal static class SpellConjured
    {
        /// <summary>
        /// Conjured items are recognised only by this prefix on their drop prefab's name, compared
        /// ordinally.
        /// </summary>
        internal const string Prefix = "MPL_SpellConj_";
        private static bool _registered;

        internal static bool Is(ItemDrop.ItemData item)
        {
            // Items without a drop prefab never count as conjured.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(Prefix, StringComparison.Ordinal);
        }

        private static string SpellOf(string form)
        {
            foreach (SpellInfo spell in SpellBook.Spells)
            {
                if (spell.kind == "conjure" && spell.form == form)
                    return spell.id;
            }
            // Returns an empty string when no conjure spell uses this form.
            return "";
        }

        internal static void Register()
        {
            // Items are registered once per run; later calls do nothing.
            if (_registered)
                return;
            _registered = true;
            foreach (KeyValuePair<string, string> form in Looks)
            {
                try
                {
                    string spell = SpellOf(form.Key);
                    CustomItem item = new CustomItem(Prefix + form.Key, form.Value);
                    // Skipped when the base prefab could not be cloned.
                    if (item.ItemDrop == null)
                        continue;
                    ItemDrop.ItemData.SharedData sh = item.ItemDrop.m_itemData.m_shared;
                    sh.m_name = MidgardPlus.Api.TextApi.Token("lodge_spell_" + spell + "_name");
                    sh.m_description = MidgardPlus.Api.TextApi.Token("lodge_spell_" + spell + "_desc");
                    // It is not made of metal and a hammer will never take it anywhere.
                    sh.m_useDurability = false;
                    sh.m_canBeReparied = false;
                    // Quality 1 leaves nothing to upgrade.
                    sh.m_maxQuality = 1;
                    sh.m_weight = 0.1f;
                    // Worthless to sell.
                    sh.m_value = 0;
                    // Carrying it never blocks a portal.
                    sh.m_teleportable = true;
                    // One per stack, so each copy is its own ItemData with its own entry in Until.
                    sh.m_maxStackSize = 1;
                    if (form.Key == "bow")
                    {
                        // Fires without ammunition. Tune clears this again on each cast.
                        sh.m_ammoType = "";
                    }
                    SpellInfo info = SpellBook.Spell(spell);
                    if (info != null && !Lodge.Headless)
                        SpellSummons.Spectral(item.ItemPrefab, SpellCasts.ToneOf(info));
                    // Inside the try, so one failing form does not stop the others.
                    ItemManager.Instance.AddItem(item);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Spellcraft could not make the conjured " + form.Key + ": " + e.Message);
                }
            }
        }

        /// <summary>What each weapon family would actually be, from the rough one the moment can reach to the last the game makes.</summary>
        private static readonly Dictionary<string, string[]> Tiers = new Dictionary<string, string[]>
        {
            {
                "sword", new[] {
                    "SwordBronze", "SwordBronze", "SwordIron", "SwordSilver",
                    "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg", "SwordNiedhogg"
                }
            },
            {
                "bow", new[] {
                    "BowFineWood", "BowFineWood", "BowHuntsman", "BowDraugrFang",
                    "BowDraugrFang", "BowSpineSnap", "BowAshlands", "BowAshlands"
                }
            },
            {
                "axe", new[] {
                    "Battleaxe", "Battleaxe", "Battleaxe", "BattleaxeCrystal",
                    "BattleaxeCrystal", "BattleaxeCrystal", "BattleaxeSkullSplittur", "BattleaxeSkullSplittur"
                }
            }
        };

        /// <summary>The arrow whose damage and projectile the conjured bow borrows, per tier.</summary>
        private static readonly string[] Arrows = new[] {
            "ArrowFlint", "ArrowFlint", "ArrowIron", "ArrowSilver",
            "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "ArrowCharred"
        };

        /// <summary>
        /// The model each conjured item is cloned from. Its damage comes from Tiers at cast time,
        /// so every key here needs a Tiers key or Tune throws on the lookup.
        /// </summary>
        private static readonly Dictionary<string, string> Looks = new Dictionary<string, string>
        {
            { "sword", "SwordIron" },
            { "bow", "BowFineWood" },
            { "axe", "Battleaxe" },
        };

        /// <summary>
        /// The highest entry at or below the tier of the moment that the game actually has.
        /// </summary>
        private static GameObject Pick(string[] names, int bosses)
        {
            int tier = SpellRules.Tier(bosses, names.Length);
            // Counts down, so a weapon missing from this game falls back to the next lower tier.
            // Returns null if none exist.
            for (int i = tier; i >= 0; i--)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(names[i]) : null;
                if (prefab != null)
                    return prefab;
            }
            return null;
        }

        private static void Tune(GameObject made, string form, int bosses, float share)
        {
            // Writes onto the registered prefab's own data, so later copies take these numbers.
            ItemDrop mine = made.GetComponent<ItemDrop>();
            GameObject tuned = Pick(Tiers[form], bosses);
            ItemDrop theirs = tuned != null ? tuned.GetComponent<ItemDrop>() : null;
            if (mine == null || theirs == null)
                return;
            ItemDrop.ItemData.SharedData sh = mine.m_itemData.m_shared;
            // A copy, so the scaling below leaves the real weapon untouched.
            HitData.DamageTypes damages = theirs.m_itemData.m_shared.m_damages.Clone();
            if (form == "bow")
            {
                GameObject arrow = Pick(Arrows, bosses);
                ItemDrop arrows = arrow != null ? arrow.GetComponent<ItemDrop>() : null;
                if (arrows != null)
                {
                    // Bow and arrow damage are summed and the arrow's projectile is used, since
                    // the bow carries no arrows.
                    damages.Add(arrows.m_itemData.m_shared.m_damages);
                    sh.m_attack.m_attackProjectile = arrows.m_itemData.m_shared.m_attack.m_attackProjectile;
                }
                sh.m_ammoType = "";
            }
            // Every damage type is multiplied: a share of 0.5 turns 60 slash into 30.
            damages.Modify(share);
            sh.m_damages = damages;
            sh.m_attackForce = theirs.m_itemData.m_shared.m_attackForce;
            sh.m_backstabBonus = theirs.m_itemData.m_shared.m_backstabBonus;
            // Only set when tuning found a weapon; otherwise it keeps the last name.
            Tiered = tuned.name;
        }

        /// <summary>Put the conjured version of whatever fills that hand into it, for the moment's time.</summary>
        internal static string Conjure(Player player, SpellInfo spell, float seconds, float share)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = db != null ? db.GetItemPrefab(Prefix + spell.form) : null;
            if (prefab == null)
                return "lodge_spell_no_change";
            // Tuned on every cast, so damage follows the number of bosses down at that moment.
            Tune(prefab, spell.form, Spellcraft.Bosses, share);
            Inventory inv = player.GetInventory();

            // Only one conjured weapon at a time: any already held is taken away first.
            List<ItemDrop.ItemData> had = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (Is(item))
                    had.Add(item);
            }
            // Removed after the scan, since Vanish changes the inventory being enumerated.
            foreach (ItemDrop.ItemData item in had)
                Vanish(player, item);

            ItemDrop.ItemData made = inv.AddItem(Prefix + spell.form, 1, 1, 0, 0L, "");
            // An empty string means success; any other result is a text key.
            if (made == null)
                return "lodge_spell_bag_full";
            // Local time, since the weapon only ever lives in this machine's inventory.
            Until[made] = Time.time + seconds;
            // Step removes any conjured item that is not equipped, so it is equipped straight
            // away.
            player.EquipItem(made);
            return "";
        }

        /// <summary>Unequip and remove a conjured weapon, and forget its clock.</summary>
        private static void Vanish(Player player, ItemDrop.ItemData item)
        {
            // Unequipped before removal so the hands are not left holding an item the inventory no
            // longer has.
            Until.Remove(item);
            if (player.IsItemEquiped(item))
                player.UnequipItem(item, false);
            player.GetInventory().RemoveItem(item);
        }

        /// <summary>Seconds until a conjured weapon goes, for the icon.</summary>
        internal static float Left(Player player)
        {
            foreach (KeyValuePair<ItemDrop.ItemData, float> kv in Until)
            {
                // Uses the first conjured item the player holds. Returns 0 when there is none.
                if (player != null && player.GetInventory().ContainsItem(kv.Key))
                    return Mathf.Max(0f, kv.Value - Time.time);
            }
            return 0f;
        }

        /// <summary>
        /// The clock in case something slips past the hooks, and the check that nothing
        /// conjured is kept without being the live copy in a caller's hands.
        /// </summary>
        internal static void Step(float dt)
        {
            // Only the local player's inventory is watched.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!Is(item))
                    continue;
                float until;
                // The item goes if it has no clock (as after Forget), its time is up, it is not
                // equipped, or spellcraft is off.
                if (!Until.TryGetValue(item, out until) || Time.time > until || !player.IsItemEquiped(item) || !Spellcraft.On)
                    Spent.Add(item);
            }
            // Vanished after the loop, since removing items changes the list being enumerated.
            foreach (ItemDrop.ItemData item in Spent)
                Vanish(player, item);
            Spent.Clear();
        }

        internal static void Forget()
        {
            Until.Clear();
            Spent.Clear();
        }

        internal static string Tiered { get; private set; } = "";

        /// <summary>When each conjured weapon in the caller's hands runs out.</summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> Until = new Dictionary<ItemDrop.ItemData, float>();

        private static readonly List<ItemDrop.ItemData> Spent = new List<ItemDrop.ItemData>();

        private static bool Mine(Inventory inventory)
        {
            // The local player's own inventory is the only one a conjured item may enter.
            return Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem"), HarmonyPrefix]
        private static bool NoDrop(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Other characters and ordinary items drop as usual.
            if (!Is(item) || __instance != Player.m_localPlayer)
                return true;
            // Dropping makes the item vanish instead. Returning false skips the game's drop and
            // reports that nothing was dropped.
            Vanish(Player.m_localPlayer, item);
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) }), HarmonyPrefix]
        private static bool NoStore(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Any other inventory, such as a chest, refuses the item, and the original method is
            // skipped.
            if (!Is(item) || Mine(__instance))
                return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }), HarmonyPrefix]
        private static bool NoStoreAt(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Is(item) || Mine(__instance))
                return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }), HarmonyPrefix]
        private static bool NoMove(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The receiving inventory is __instance; a move into anything but the local player's
            // inventory is refused.
            if (!Is(item) || Mine(__instance))
                return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) }), HarmonyPrefix]
        private static bool NoMoveAll(Inventory __instance, ItemDrop.ItemData item)
        {
            // The same refusal for the overload that has no result to set.
            return !Is(item) || Mine(__instance);
        }
    }
}
