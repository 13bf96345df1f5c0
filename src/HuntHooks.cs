using System;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
/// <summary>
/// The Veiðiþing's game hooks. They cover fallen creatures, the local
/// player's death, the hunter tag, and the tablet's use, drop and tooltip.
/// </summary>
internal static class HuntHooks
{
    internal static void Patch(Harmony harmony)
    {
        // Each hook class is patched on its own.
        harmony.PatchAll(typeof(Fallen));
        harmony.PatchAll(typeof(PlayerFallen));
        harmony.PatchAll(typeof(Tag));
        harmony.PatchAll(typeof(Use));
        harmony.PatchAll(typeof(Drop));
        harmony.PatchAll(typeof(Tooltip));
    }

    /// <summary>A creature died on its owner's machine: pass it to the field.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class Fallen
    {
        /// <summary>
        /// Exceptions are swallowed so a hunt error never stops the game's own death handling.
        /// </summary>
        private static void Prefix(Character __instance, ZNetView ___m_nview)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer() || !Lodge.On) return;
                // Only the creature's owner reports the kill, so each death reaches the field from
                // one machine. Players are left out here.
                if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
                HuntField.Fell(__instance);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Your own death during a trial you signed up for is reported to the thing.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class PlayerFallen
    {
        private static void Prefix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !Lodge.On) return;
                // Deaths count only while signed up and a trial stage is running. Deaths during
                // the countdown are not sent.
                if (HuntNet.View.signed && HuntNet.View.phase == "stage")
                    HuntNet.Ask("died", "");
            }
            catch (Exception) { }
        }
    }

    /// <summary>Ullr's hunter beside another player's name.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    [HarmonyPriority(Priority.Low)]
    private static class Tag
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            try
            {
                if (!HuntSettings.LicenseOn || !HuntSettings.TagsOn || __instance == null) return;
                if (!LicenseItem.Shows(__instance)) return;
                __result = NameTags.Join(__result, LicenseItem.TagText());
            }
            catch (Exception) { }
        }
    }

    /// <summary>Using the tablet is handled by the tablet instead of the game.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    private static class Use
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                // Returning false skips the game's UseItem. On an exception the game handles the
                // item as usual.
                if (__instance != Player.m_localPlayer || !LicenseItem.Is(item)) return true;
                LicenseItem.Used(item);
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// The tablet is bound to its hunter, so dropping it is stopped.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    private static class Drop
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !LicenseItem.Is(item)) return true;
                __instance.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_tablet_bound"));
                // False tells the caller that nothing was dropped.
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// The explicit parameter types choose one GetTooltip overload. A change to that signature
    /// leaves the tooltip unpatched.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class Tooltip
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                // The tablet lines go below the game's tooltip, after a blank line.
                if (LicenseItem.Is(item)) __result = __result + "\n\n" + LicenseItem.Lines(item);
            }
            catch (Exception) { }
        }
    }
}
}
