/*
 * Registers a badge item cloned from Flint and gives one to the local player when a license is
 * granted or recarved. Each badge is bound to its player by writing the player id into
 * m_crafterID. Step polls the card key to open the card of the hovered player, or one's own. Every
 * two seconds it also stamps the license number into the player's ZDO and removes bag tablets made
 * for another id. Other players' status is read from that ZDO value, while the local player's
 * comes straight from HuntNet. Is and Own find nothing until Register has set Ready.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The badge a licensed hunter carries, cloned from the game's own Flint with only its
    // name, icon and stats changed. No recipe makes it.
    internal static class LicenseItem
    {
        internal const string Prefab = "MPL_Ullarspjald";
        /// <summary>
        /// ZDO key holding the license number. An absent key or 0 means no license is shown.
        /// </summary>
        internal const string ZdoLicense = "MPL_Lic";
        private const string Base = "Flint";

        /// <summary>
        /// Set before the attempt, so a failed registration is not retried.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Time.time at which the next stamp and bag sweep may run.
        /// </summary>
        private static float _next;
        private static string _tag;
        /// <summary>
        /// The language _tag was built for. TagText rebuilds the tag when the current language
        /// differs.
        /// </summary>
        private static string _tagLanguage;

        internal static bool Ready { get; private set; }

        /// <summary>
        /// The same token is stored as the item's shared m_name, which is what Is compares against.
        /// </summary>
        internal static string Token => TextApi.Token("lodgeh_item_tablet");

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            try
            {
                CustomItem item = new CustomItem(Prefab, Base);
                if (item.ItemPrefab == null || item.ItemDrop == null)
                {
                    Plugin.Log.LogWarning("The game has no 'Flint' to shape Ullr's tablet from.");
                    return;
                }

                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // The name is the token, not translated text, so the comparison in Is works
                // whatever the language.
                shared.m_name = Token;
                shared.m_description = TextApi.Token("lodgeh_item_tablet_desc");
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_questItem = false;
                shared.m_teleportable = true;
                shared.m_value = 0;
                shared.m_weight = 0.1f;
                // A stack size of 1 keeps each tablet a separate item with its own crafter id.
                shared.m_maxStackSize = 1;
                shared.m_maxQuality = 1;

                // No icon is built headless. When Icon() returns null, the icons cloned from Flint
                // stay.
                Sprite icon = Lodge.Headless ? null : LicenseArt.Icon();
                if (icon != null) shared.m_icons = new[] { icon };

                ItemManager.Instance.AddItem(item);
                // Ready turns true only after AddItem has run without throwing.
                Ready = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not register Ullr's tablet: " + e.Message);
            }
        }

        // The item is recognised by its name.
        internal static bool Is(ItemDrop.ItemData item) =>
            Ready && item?.m_shared != null && item.m_shared.m_name == Token;

        // A tablet counts only while it was cut for this account.
        internal static ItemDrop.ItemData Own(Player player)
        {
            if (player == null || !Ready) return null;
            long id = player.GetPlayerID();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Is(item) && item.m_crafterID == id) return item;
            return null;
        }

        internal static bool Give(Player player, LicenseRec rec)
        {
            // Returns whether the player now holds a tablet. One already owned gives true without
            // adding another; not Ready or a null input gives false.
            if (!Ready || player == null || rec == null || Own(player) != null) return Own(player) != null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(Prefab);
            Inventory bag = player.GetInventory();
            if (prefab == null || !bag.CanAddItem(prefab, 1))
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_bag_full"));
                return false;
            }
            if (!bag.AddItem(prefab, 1)) return false;

            // AddItem leaves the new tablet's crafter id at 0. The first tablet still at 0 is
            // stamped as this player's, and the loop stops there.
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (Is(item) && item.m_crafterID == 0L)
                {
                    item.m_crafterID = player.GetPlayerID();
                    item.m_crafterName = player.GetPlayerName();
                    break;
                }
            }
            return true;
        }

        internal static void Granted(Player player, LicenseRec rec, string reason)
        {
            // "new" shows the granted message, gives a tablet and opens the card. "carve" gives a
            // tablet and reports only if that succeeded. Any other reason does nothing here.
            if (reason == "new")
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_granted", HuntRules.Number(rec.number)));
            // With licensing off, a new license still gets its message but no tablet and no card.
            if (!HuntSettings.LicenseOn) return;
            if (reason == "new" || reason == "carve")
            {
                if (Give(player, rec) && reason == "carve")
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_tablet_carved"));
            }
            if (reason == "new") LicenseCard.Show(rec);
        }

        internal static void Used(ItemDrop.ItemData item)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            if (!HuntSettings.LicenseOn)
            {
                me.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_licence_off"));
                return;
            }
            // A tablet cut for another id shows that crafter's name instead of a card.
            if (item.m_crafterID != me.GetPlayerID())
            {
                me.Message(MessageHud.MessageType.Center,
                    TextApi.T("lodgeh_tablet_not_yours", item.m_crafterName ?? ""));
                return;
            }
            LicenseCard.ShowMine();
        }

        // The tablet's owner, the number on the hunter's own tablet, and how to use it.
        internal static string Lines(ItemDrop.ItemData item)
        {
            Player me = Player.m_localPlayer;
            string tablet = TextApi.T("lodgeh_tablet_owner", item.m_crafterName ?? "");
            // The number line is added only to the reader's own tablet while they are licensed.
            if (me != null && item.m_crafterID == me.GetPlayerID() && HuntNet.Licensed)
                tablet = tablet + "\n" + TextApi.T("lodgeh_card_number", HuntRules.Number(HuntNet.Mine.number));
            return tablet + "\n" + TextApi.T(HuntSettings.LicenseOn ? "lodgeh_tablet_use" : "lodgeh_licence_off");
        }

        // What a hunter shows, kept as a number on their network object so everyone else's
        // tag and card follow from it.
        internal static bool Shows(Player player)
        {
            // The local player answers from HuntNet, not the ZDO, so the result is current even
            // before the next Stamp.
            if (player == Player.m_localPlayer) return HuntNet.Licensed;
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Any positive stored number counts as licensed.
            return zdo != null && zdo.GetInt(ZdoLicense, 0) > 0;
        }

        internal static int NumberOf(Player player)
        {
            if (player == Player.m_localPlayer) return HuntNet.Licensed ? HuntNet.Mine.number : 0;
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetInt(ZdoLicense, 0);
        }

        // The tag under a hunter's name, rebuilt when the language changes.
        internal static string TagText()
        {
            string now = TextApi.Current();
            // The cached tag is reused until TextApi.Current returns a different language,
            // compared ordinally.
            if (_tag == null || !string.Equals(now, _tagLanguage, StringComparison.Ordinal))
            {
                _tagLanguage = now;
                _tag = " <color=#d8c79a>" + TextApi.T("lodgeh_tag") + "</color>";
            }
            return _tag;
        }

        internal static void Step(float dt)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !Plugin.InWorld) return;

            // The key opens a card only while licensing is on, a key is bound, the player isn't
            // typing and no card is open.
            if (HuntSettings.LicenseOn && HuntSettings.CardKey != null
                && !Triggers.Typing() && !LicenseCard.IsOpen
                && Triggers.Down(HuntSettings.CardKey.Value))
                Inspect(me);

            // Stamping and sweeping run at most once every 2 seconds, while the key check above
            // runs every step.
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            Stamp(me);

            // A carried tablet that is not ours goes rather than sitting in the bag.
            if (!HuntSettings.LicenseOn || !Ready) return;
            long me_id = me.GetPlayerID();
            Inventory bag = me.GetInventory();
            // The items are copied with ToArray so RemoveItem inside the loop doesn't change the
            // list being iterated.
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToArray())
            {
                if (Is(item) && item.m_crafterID != me_id)
                {
                    bag.RemoveItem(item);
                    me.Message(MessageHud.MessageType.Center,
                        TextApi.T("lodgeh_tablet_crumbles", item.m_crafterName ?? ""));
                }
            }
        }

        // The card of whoever the hunter is looking at, or their own.
        private static void Inspect(Player player)
        {
            GameObject hover = player.GetHoverObject();
            Player target = hover != null ? hover.GetComponentInParent<Player>() : null;
            // Looking at yourself, or at nothing, falls through to your own card.
            if (target != null && target != player)
            {
                // A player with no license number stamped gets a message, and no request is sent.
                if (!Shows(target))
                {
                    player.Message(MessageHud.MessageType.Center,
                        TextApi.T("lodgeh_card_nobody", target.GetPlayerName()));
                    return;
                }
                LicenseCard.Ask(target.GetPlayerID());
                return;
            }
            LicenseCard.ShowMine();
        }

        private static void Stamp(Player player)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            // Only the owner of the network object writes to its ZDO.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Writes 0 when licensing is off or the player is unlicensed, so Shows turns false for
            // everyone else.
            int wanted = HuntSettings.LicenseOn && HuntNet.Licensed ? HuntNet.Mine.number : 0;
            ZDO zdo = view.GetZDO();
            // Writes only on a change, so an unchanged number costs nothing every two seconds.
            if (zdo.GetInt(ZdoLicense, 0) != wanted) zdo.Set(ZdoLicense, wanted);
        }
    }
}
