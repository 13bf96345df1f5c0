using System;
using HarmonyLib;

namespace MidgardPlus.Lodge;

/// <summary>The owner's side of the bond: a bound creature whose bond has run out, or whose
/// feature was switched off, is released and goes back to its own mind.</summary>
[HarmonyPatch]
internal static class BoundWatch
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static void Watch(MonsterAI __instance)
    {
        try
        {
            // Stays idle when the view field could not be reached.
            if (BoundWill.ViewOf == null) return;
            ZNetView view = BoundWill.ViewOf(__instance);
            // Only the owner releases, since the bond was applied on the owner's side.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            long until = zdo.GetLong(BoundWill.UntilHash, 0L);
            // 0 means never bound or already released, so most creatures leave here.
            if (until <= 0L) return;
            if (FormsBRules.Expired(until, BoundWill.NowMs()) || !FormsBSettings.Open("forms_bind"))
            {
                BoundWill.Release(__instance, zdo);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("A bound creature could not be checked: " + ex.Message);
        }
    }
}
