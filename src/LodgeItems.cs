using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The two things this house hands out: an oath ring and a lot twig. Both
    /// are found in the bag by their name token.
    /// </summary>
    public static class LodgeItems
    {
        /// <summary>
        /// The coins a replacement ring costs.
        /// </summary>
        public const int ReissueCoin = 50;

        /// <summary>The two things the twig is made of.</summary>
        public const string FineWood = "$item_finewood";
        public const string Resin = "$item_resin";

        private const string RingBase = "SilverNecklace";
        // The twig is shaped from resin.
        private const string TwigBase = "Resin";

        public static string RingToken
        {
            get { return MidgardPlus.Api.TextApi.Token(LodgeArt.StandIns ? "lodgew_item_ring_dev" : "lodgew_item_ring"); }
        }

        public static string TwigToken
        {
            get { return MidgardPlus.Api.TextApi.Token(LodgeArt.StandIns ? "lodgew_item_twig_dev" : "lodgew_item_twig"); }
        }

        public static bool Ready { get; private set; }

        private static bool _registered;

        private static string T(string key, params object[] args)
        { return MidgardPlus.Api.TextApi.T(key, args); }

        // ------------------------------------------------------------------
        internal static void Register()
        {
            // Runs only once per session, whether or not the items could be registered.
            if (_registered) return;
            _registered = true;

            if (!LodgeArt.Ready)
            {
                // Without the bundle nothing is registered and Ready stays false.
                Plugin.Log.LogInfo("The Lodge has no model bundle in this build, so the oath ring and the lot twig are not registered and progress stays as data only.");
                return;
            }

            try
            {
                bool ring = Add("MPL_Eidbaugr", RingBase, RingToken, MidgardPlus.Api.TextApi.Token(LodgeArt.StandIns ? "lodgew_item_ring_dev_desc" : "lodgew_item_ring_desc"), "MPL_Model_Eidbaugr", "MPL_Icon_Eidbaugr", true);
                bool twig = Add("MPL_Hlautteinn", TwigBase, TwigToken, MidgardPlus.Api.TextApi.Token(LodgeArt.StandIns ? "lodgew_item_twig_dev_desc" : "lodgew_item_twig_desc"), "MPL_Model_Hlautteinn", "MPL_Icon_Hlautteinn", false);
                // Both items have to register; the oath and the omen need ring and twig together.
                Ready = ring && twig;
                if (!Ready)
                    Plugin.Log.LogWarning("The oath ring or the lot twig could not be registered, so the oath and the omen cannot be taken in this session.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not register the Lodge items: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        public static bool HasRing(Player player)
        {
            // Items are counted by their name token, so any item carrying the same token counts.
            return Ready && player != null && player.GetInventory().CountItems(RingToken) > 0;
        }

        public static bool HasTwig(Player player)
        {
            return Ready && player != null && player.GetInventory().CountItems(TwigToken) > 0;
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// Makes sure there is one ring in hand. True when there is one
        /// afterwards; false when there was none and none could be given.
        /// </summary>
        internal static bool EnsureRing(Player player)
        {
            if (!Ready || player == null) return false;
            if (HasRing(player)) return true;
            return Give(player, "MPL_Eidbaugr");
        }

        internal static void TakeTwig(Player player)
        {
            if (HasTwig(player)) player.GetInventory().RemoveItem(TwigToken, 1);
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// Turns one fine wood and one resin into a twig. The materials are
        /// taken only once the twig is in the bag, so a full bag loses nothing.
        /// </summary>
        internal static bool Carve(Player player, out string problem)
        {
            problem = "";
            if (!Ready || player == null) { problem = T("lodgew_no_models"); return false; }

            Inventory bag = player.GetInventory();
            if (bag.CountItems(FineWood) < 1 || bag.CountItems(Resin) < 1)
            {
                problem = T("lodgew_twig_need");
                return false;
            }
            // The twig is given first; if the bag is full, the check in Give has taken nothing
            // yet.
            if (!Give(player, "MPL_Hlautteinn")) { problem = T("lodgew_bag_full"); return false; }

            // Taken after the twig is added; both were counted above, so one of each is there.
            bag.RemoveItem(FineWood, 1);
            bag.RemoveItem(Resin, 1);
            return true;
        }

        /// <summary>
        /// Hands over a new ring for coins to someone who has none. Nothing is
        /// taken until the ring is in the bag.
        /// </summary>
        internal static bool Reissue(Player player, out string problem)
        {
            problem = "";
            if (!Ready || player == null) { problem = T("lodgew_no_models"); return false; }

            // One ring at a time: none is issued while one is held.
            if (HasRing(player)) { problem = T("lodgew_ring_have"); return false; }

            Inventory bag = player.GetInventory();
            if (bag.CountItems("$item_coins") < ReissueCoin) { problem = T("lodgew_ring_coin", ReissueCoin); return false; }

            if (!Give(player, "MPL_Eidbaugr")) { problem = T("lodgew_bag_full"); return false; }

            // Coins are taken only after the ring is added, so a full bag costs no coins.
            bag.RemoveItem("$item_coins", ReissueCoin);
            return true;
        }

        private static bool Give(Player player, string prefabName)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) return false;

            Inventory bag = player.GetInventory();
            // The check comes first so the player is told about a full bag before anything is
            // added.
            if (!bag.CanAddItem(prefab, 1))
            {
                player.Message(MessageHud.MessageType.Center, T("lodgew_bag_full"));
                return false;
            }
            return bag.AddItem(prefab, 1);
        }

        // ------------------------------------------------------------------
        private static bool Add(string name, string baseName, string nameToken, string descriptionToken, string model, string icon, bool ring)
        {
            CustomItem item = new CustomItem(name, baseName);
            if (item.ItemPrefab == null || item.ItemDrop == null)
            {
                Plugin.Log.LogWarning("The game has no '" + baseName + "' to shape " + name + " from.");
                return false;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = nameToken;
            shared.m_description = descriptionToken;
            // No trader value, and one quality level only.
            shared.m_value = 0;
            // Both can be taken through portals.
            shared.m_teleportable = true;
            shared.m_maxQuality = 1;

            if (ring)
            {
                // A weightless, unstackable quest item.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_questItem = true;
                shared.m_weight = 0f;
                shared.m_maxStackSize = 1;
            }
            else
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_questItem = false;
                shared.m_weight = 0.1f;
                shared.m_maxStackSize = 10;
            }

            // The bundle's mesh goes inside the prefab in place of the base's,
            // and its icon replaces the base's. Without the bundle the base's
            // own mesh and icon stand in.
            if (LodgeArt.HasBundle)
            {
                GameObject prefab = LodgeArt.Asset<GameObject>(model);
                Sprite sprite = LodgeArt.Asset<Sprite>(icon);
                if (prefab == null || sprite == null)
                {
                    Plugin.Log.LogWarning("The Lodge bundle lacks " + model + " or " + icon + ", so " + name + " is not registered.");
                    return false;
                }

                Renderer[] renderers = item.ItemPrefab.GetComponentsInChildren<Renderer>(true);
                // The base's renderers are turned off rather than removed, so the rest of the base
                // prefab is left as it is.
                foreach (Renderer renderer in renderers) renderer.enabled = false;

                GameObject look = UnityEngine.Object.Instantiate(prefab, item.ItemPrefab.transform);
                look.name = model;
                look.transform.localPosition = Vector3.zero;
                look.transform.localRotation = Quaternion.identity;
                shared.m_icons = new Sprite[] { sprite };
            }

            ItemManager.Instance.AddItem(item);
            return true;
        }

        // ------------------------------------------------------------------
        internal static void Patch(HarmonyLib.Harmony harmony)
        {
            harmony.PatchAll(typeof(RingTooltip));
            harmony.PatchAll(typeof(RankBesideName));
            MeginCard.Patch(harmony);
        }

        // ------------------------------------------------------------------
        // The ring's tooltip reads out its bearer's record.
        // ------------------------------------------------------------------
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class RingTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    Player player = Player.m_localPlayer;
                    if (!Ready || !Lodge.On || player == null) return;
                    if (item?.m_shared == null || item.m_shared.m_name != LodgeItems.RingToken) return;

                    // The meg card reads the same way wherever it is put up, so it is
                    // one note and not two that can drift apart.
                    __result += "\n\n" + MeginCard.Lines(player);
                    // Quest standing is added only while the quest layer is on and ready.
                    if (QuestSettings.On && QuestNet.Ready)
                    {
                        QuestView mine = QuestNet.View;
                        __result += "\n" + T("lodgeq_ring_standing", mine.standing);
                        if (mine.calling.Length > 0)
                            __result += "\n" + T("lodgeq_ring_calling", QuestText.Title(mine.calling, mine.stars));
                        __result += "\n" + T("lodgeq_ring_marks", mine.done, mine.story, mine.ordeal);
                    }
                }
                catch (Exception) { }
            }
        }

        // ------------------------------------------------------------------
        // The rank tag beside a player's name. Players with no rank get no tag.
        // ------------------------------------------------------------------
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
        private static class RankBesideName
        {
            // One line for every rank there is, held the first time each is asked
            // for rather than built again on every nameplate.
            private static readonly string[] Tags = new string[5];
            // The language the held lines were built in.
            private static string _language;

            private static void Postfix(Player __instance, ZNetView ___m_nview, ref string __result)
            {
                try
                {
                    if (!Lodge.On || __instance == null) return;
                    // Your own record is read directly; everyone else's is the one
                    // their character has been sent.
                    Rank rank = __instance == Player.m_localPlayer ? Lodge.RankOf(__instance) : Lodge.RankSeen(___m_nview);
                    // The lowest rank gets no tag.
                    if (rank > Rank.Gestr) __result = NameTags.Join(__result, Tag(rank));
                }
                catch (Exception) { }
            }

            // The rank's name in colour, rebuilt when the language changes.
            private static string Tag(Rank rank)
            {
                string language = MidgardPlus.Api.TextApi.Current();
                if (!string.Equals(language, _language, StringComparison.Ordinal))
                {
                    _language = language;
                    // A change of language empties every held line so each is built again in the
                    // new language.
                    Array.Clear(Tags, 0, Tags.Length);
                }

                int at = (int)rank;
                // The rank's number is used as the slot, so there are only five slots, numbered 0
                // to 4.
                return Tags[at] ?? (Tags[at] = " <color=#9fd6e8>" + Progression.RankName(rank) + "</color>");
            }
        }
    }
}
