// Stand-in for the MidgardPlus main mod's patches of the game (the main mod is not available
// here): with Harmony, as the main mod does, it hears a player's swings, hits and kills for
// PowerApi.Triggered, and the saving of the profile for PlayerDataApi.Saving.
using HarmonyLib;

namespace MidgardPlus.Api
{
    /// <summary>The main mod's patches of the game's attack, damage and save code.</summary>
    internal static class MidgardHooks
    {
        private static bool _applied;

        /// <summary>Patches the game once.</summary>
        internal static void Apply()
        {
            if (_applied)
            {
                return;
            }
            _applied = true;
            try
            {
                Patch(new Harmony("midgardplus.api"));
            }
            catch (System.Exception ex)
            {
                MidgardApi.Log.LogError("MidgardPlus could not patch the game, so combat words and saving go unheard: " + ex.Message);
            }
        }

        private static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
                prefix: new HarmonyMethod(typeof(MidgardHooks), nameof(BeforeHit)),
                postfix: new HarmonyMethod(typeof(MidgardHooks), nameof(AfterHit)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack)),
                postfix: new HarmonyMethod(typeof(MidgardHooks), nameof(AfterSwing)));
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.SavePlayerProfile)),
                prefix: new HarmonyMethod(typeof(MidgardHooks), nameof(BeforeSave)));
        }

        private static void BeforeHit(Character __instance, out float __state)
        {
            __state = __instance.IsDead() ? -1f : __instance.GetHealth();
        }

        // A player's own blow that hurt is a hit, and one that felled is a kill too; a power's blows are not.
        private static void AfterHit(Character __instance, HitData hit, float __state)
        {
            Player player = hit != null ? hit.GetAttacker() as Player : null;
            if (PowerApi.Casting > 0 || player == null || __state < 0f)
            {
                return;
            }
            bool dead = __instance.IsDead();
            if (!dead && __instance.GetHealth() >= __state)
            {
                return;
            }
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            PowerApi.Trigger(player, item, "hit", __instance, hit.m_point);
            if (dead)
            {
                PowerApi.Trigger(player, item, "kill", __instance, hit.m_point);
            }
        }

        private static void AfterSwing(Humanoid __instance, Character target, bool __result)
        {
            if (__result && __instance is Player player)
            {
                PowerApi.Trigger(player, player.GetCurrentWeapon(), "swing", target, player.transform.position);
            }
        }

        // Add-ons write their data into the character before the game saves it.
        private static void BeforeSave()
        {
            PlayerDataApi.Save(Player.m_localPlayer);
        }
    }
}
