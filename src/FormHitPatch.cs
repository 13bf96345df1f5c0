using HarmonyLib;
using MidgardPlus;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Damage sharing. A hit dealt by a fylgja is multiplied by its share;
    /// players and other fylgjur of ours take nothing from it.
    /// </summary>
    [HarmonyPatch]
    internal static class FormHitPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weaker(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) { return; }
            try
            {
                // A negative share leaves the hit untouched; any share of zero or more scales it.
                float share = FormBeings.ShareOf(hit.GetAttacker());
                if (share < 0f) { return; }
                // Players and our own fylgjur get a zero multiplier, so a fylgja never hurts them.
                hit.ApplyModifier(__instance.IsPlayer() || FormBeings.IsOurs(__instance) ? 0f : share);
            }
            catch (System.Exception ex) { Forms.Warn("hit", ex); }
        }
    }
}
