using System;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// The personal chest. It is the game's own wooden chest, asked for by name out of ZNetScene, kept out
    /// of the world's save, and then kept careful: it is made unremovable, it does not wear out of its own
    /// accord, and it cannot be broken. Its contents are read in when it is set down and written out on
    /// every change and when it goes, against the character's own player custom data.

    internal static class FormChest
    {
        /// Where the chest's contents are kept.
        internal const string BagKey = "MPL_FA_Chest";

        /// The game's wooden chest.
        internal const string ChestPrefab = "piece_chest_wood";

        /// <summary>
        /// A stash's window takes a moment to show after Place opens it. Until 0.6 seconds have
        /// passed, a shut window does not remove it.
        /// </summary>
        const float ShowGrace = 0.6f;

        static Container        _chest;
        static ZNetView         _view;
        static Inventory         _bag;
        static bool              _stash;
        static float             _stashUntil;
        static float             _shownAt;
        /// <summary>
        /// Guards against re-entry, because Filter changes the inventory and would call Changed
        /// again.
        /// </summary>
        static bool              _saving;
        static Color             _tone;

        /// Whether the chest may be used at all.
        internal static bool Guarded;

        /// Whether one is standing.
        internal static bool Open => _chest != null;

        /// Whether a part hit is the chest that is standing.
        internal static bool Is(Component part)
        {
            return _chest != null && part != null && part.gameObject == _chest.gameObject;
        }

        // ---------------------------------------------------------------------------------------
        //  Standing it up.

        /// Put one down where they cast it. Only one stands at a time, so nothing is placed while another
        /// is up; a stash chest is opened for them straight away.
        internal static bool Place(Player player, Vector3 at, Quaternion turn, bool stash, Color tone)
        {
            if (_chest != null || player == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ChestPrefab) : null;
            ZNetView   link = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (link == null)
            {
                return false;
            }

            GameObject made;
            // Non-persistence is set on the shared prefab only for this one Instantiate, and
            // finally restores it even if Instantiate throws.
            bool       held = link.m_persistent;
            link.m_persistent = false;       // nobody else's world keeps this chest once they are gone
            try
            {
                made = UnityEngine.Object.Instantiate(prefab, at, turn);
            }
            finally
            {
                link.m_persistent = held;
            }
            Container  container = made != null ? made.GetComponent<Container>() : null;
            ZNetView   view = made != null ? made.GetComponent<ZNetView>() : null;
            // A chest missing any of these parts is destroyed rather than kept half-made.
            if (container == null || view == null || !view.IsValid() || container.GetInventory() == null)
            {
                if (made != null)
                {
                    UnityEngine.Object.Destroy(made);
                }
                return false;
            }

            Piece      piece = made.GetComponent<Piece>();
            WearNTear  wear = made.GetComponent<WearNTear>();
            if (piece != null)
            {
                piece.m_canBeRemoved = false;
            }
            if (wear != null)
            {
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }
            // Removal and wear are turned off here; damage and remove calls are refused by
            // FormChestPatch.
            container.m_name = TextApi.T("lodge_fa_chest_name");

            _chest = container;
            _view = view;
            _bag = container.GetInventory();
            _stash = stash;
            _tone = tone;
            // Set for a hall chest too, but only read while _stash is set.
            _stashUntil = Time.time + FormRules.StashSeconds;
            _shownAt = Time.time;

            string raw = PlayerDataApi.Get(player, BagKey);
            // Loading happens before Changed is attached. If the data cannot be read, the chest is
            // still placed.
            _saving = true;
            try
            {
                if (!string.IsNullOrEmpty(raw))
                {
                    _bag.Load(new ZPackage(Convert.FromBase64String(raw)));
                }
            }
            catch (Exception e)
            {
                Forms.Warn("chest load", e);
            }
            finally
            {
                _saving = false;
            }

            // Combined with any handlers already there rather than replacing them; Remove takes it
            // off the same way.
            _bag.m_onChanged = (Action)Delegate.Combine(_bag.m_onChanged, (Action)Changed);
            if (!Lodge.Headless)
            {
                // 60 seconds matches the stash's time; a hall chest glows for 1200.
                FormLooks.Glow(made.transform, tone, stash ? FormRules.StashSeconds : 1200f);
            }

            if (stash)
            {
                container.Interact(player, false, false);   // watched open straight away, because it was asked for
            }
            return true;
        }

        // ---------------------------------------------------------------------------------------
        //  Keeping it.

        /// A change of the chest's own: filed away at once, so a crash costs nothing.
        static void Changed()
        {
            if (_saving || _bag == null)
            {
                return;
            }
            _saving = true;
            try
            {
                // Filtering before saving means an item that may not be stored never reaches the
                // saved data.
                Filter();
                Save();
            }
            catch (Exception e)
            {
                Forms.Warn("chest save", e);
            }
            finally
            {
                _saving = false;
            }
        }

        /// Take everything that may not be stored back out of it and put it in their own pack, or on the
        /// ground in front of them when the pack is full.
        static void Filter()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            bool everything = Forms.TeleportAll();
            // Gathered first, because removing while walking GetAllItems would change the list
            // under the loop.
            var  remove = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData a in _bag.GetAllItems())
            {
                if (a != null && !FormRules.MayStore(a.m_shared.m_teleportable, everything))
                {
                    remove.Add(a);
                }
            }
            foreach (ItemDrop.ItemData a in remove)
            {
                _bag.RemoveItem(a);
                if (!player.GetInventory().AddItem(a))
                {
                    // Dropped one metre ahead and one up when the pack has no room.
                    ItemDrop.DropItem(a, a.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                }
                Forms.Tell(player, "lodge_fa_chest_kept", Localization.instance.Localize(a.m_shared.m_name));
            }
        }

        static void Save()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _bag == null)
            {
                return;
            }
            // The whole inventory replaces whatever was stored under BagKey before.
            var package = new ZPackage();
            _bag.Save(package);
            PlayerDataApi.Set(player, BagKey, Convert.ToBase64String(package.GetArray()));
        }

        /// The chest is put away when its view is gone or the person dies; a stash chest also goes once its
        /// window has been shut, when its time is up, or when they walk away from it.
        internal static void Step(Player player)
        {
            if (_chest == null)
            {
                return;
            }
            // The view goes invalid once the game has destroyed the chest.
            if (_view == null || !_view.IsValid() || player == null || player.IsDead())
            {
                Remove();
                return;
            }

            if (!_stash)
            {
                return;
            }
            bool watched = InventoryGui.IsVisible() && InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen();
            // && binds tighter than ||, so the window test applies only after the grace. The other
            // two tests apply at any time.
            if (Time.time - _shownAt > ShowGrace && !watched ||
                Time.time > _stashUntil || Vector3.Distance(player.transform.position, _chest.transform.position) > FormRules.StashLeash)
            {
                Remove();
            }
        }

        /// Standing it down; contents first, then the view. Also called by the life of the hall itself.
        internal static void Remove()
        {
            if (_chest == null)
            {
                return;
            }
            Vector3 gone = _chest.transform.position;
            try
            {
                if (_bag != null)
                {
                    // The handler comes off before the teardown, so nothing done to the inventory
                    // from here is saved over its contents.
                    _bag.m_onChanged = (Action)Delegate.Remove(_bag.m_onChanged, (Action)Changed);
                    Save();
                }
                if (InventoryGui.instance != null && InventoryGui.IsVisible() && InventoryGui.instance.IsContainerOpen())
                {
                    InventoryGui.instance.Hide();
                }
                if (_view != null && _view.IsValid())
                {
                    // Only the owner of a network object may destroy it.
                    if (!_view.IsOwner())
                    {
                        _view.ClaimOwnership();
                    }
                    _view.Destroy();
                }
            }
            catch (Exception e)
            {
                Forms.Warn("chest close", e);
            }
            FormLooks.Play("fade", gone, Vector3.up, 0.8f, _tone);
            // Cleared even when the teardown threw, so a failed removal never blocks the next
            // Place.
            _chest = null;
            _view = null;
            _bag = null;
        }

        /// Drop the chest, as for a fresh world.
        internal static void Forget()
        {
            // Only the references are dropped; nothing is saved or destroyed here.
            _chest = null;
            _view = null;
            _bag = null;
            _saving = false;
        }
    }

    /// Nothing may be built inside the hall, and a logout from it saves the way home instead.

    [HarmonyPatch]
    static class FormHallPatch
    {
        /// <summary>
        /// Only the local player is refused while inside. Setting __result and returning false
        /// skips the game's placing.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static bool NoBuild(Player __instance, ref bool __result)
        {
            if (!HollowHall.Inside || __instance != Player.m_localPlayer)
            {
                return true;
            }
            Forms.Say(__instance, "lodge_fa_hall_build");
            __result = false;
            return false;
        }

        /// <summary>
        /// A prefix, so they are moved before the profile and its logout point are written. An
        /// error is logged and the save still goes ahead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        static void Out(bool setLogoutPoint)
        {
            if (!setLogoutPoint)
            {
                return;
            }
            try
            {
                HollowHall.BeforeLogout();
            }
            catch (Exception e)
            {
                Forms.Warn("hall logout", e);
            }
        }
    }

    /// Only its owner may open, stack into or empty the chest; anybody else is answered with a refusal.
    /// The chest may not be picked up or broken.
    [HarmonyPatch]
    static class FormChestPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        static bool Open(Container __instance, long uid) { return Mine(__instance, uid, "RPC_OpenResponse"); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        static bool Stack(Container __instance, long uid) { return Mine(__instance, uid, "RPC_StackResponse"); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        static bool TakeAll(Container __instance, long uid) { return Mine(__instance, uid, "RPC_TakeAllResponse"); }

        /// <summary>
        /// Removal and damage calls for the standing chest are dropped before the game handles
        /// them.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        static bool Remove(WearNTear __instance) { return !FormChest.Is(__instance); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        static bool Damage(WearNTear __instance) { return !FormChest.Is(__instance); }

        /// <summary>
        /// Requests from this machine go through. Any other sender gets a false answer, so their
        /// window stays shut and the game's handler is skipped.
        /// </summary>
        static bool Mine(Container chest, long uid, string answer)
        {
            if (!FormChest.Is(chest) || uid == ZNet.GetUID())
            {
                return true;
            }
            ZNetView view = chest.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(uid, answer, false);
            }
            return false;
        }
    }
}
