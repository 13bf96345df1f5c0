/*
 * Sets up the player fight when the Lodge loads: it binds the settings, applies the Harmony
 * patches for the victim guard, the structure guard and weapon synergy, and gives the power API
 * the synergy part scale. Guarded records whether both guard patches went in, and WorldEnd clears
 * the victim guard's immunity and burst records.
 */
using MidgardPlus.Api;
using BepInEx;
using HarmonyLib;
using System;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The player fight: binds its settings, patches the guards and the weapon synergy, and hands
    /// the Lodge's part scale to the power API.
    /// </summary>
    internal sealed class PvpModule : ILodgeModule
    {
        internal static bool Guarded { get; private set; }

        private static Harmony _harmony;

        public int Order => 60;

        public void Init(BaseUnityPlugin plugin)
        {
            PvpSettings.Bind(plugin);

            _harmony = new Harmony("midgardplus.lodge.pvp");
            // The single & runs both Patch calls even when the first fails, so Guarded is true
            // only if both succeed.
            Guarded = Patch(typeof(VictimGuard)) & Patch(typeof(StructureGuard));

            // Its result is ignored, so a failed synergy patch leaves Guarded as it is.
            Patch(typeof(Synergy));

            PowerApi.SetPartScale("midgardplus.lodge", (owner, item, part) => Synergy.Part(owner, item, part));
        }

        public void WorldStart()
        {
        }

        public void WorldEnd()
        {
            VictimGuard.Forget();
        }

        private static bool Patch(Type type)
        {
            try
            {
                _harmony.PatchAll(type);
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"The Lodge could not set up {type.Name}, so oath powers cannot harm players: {error.Message}");
                return false;
            }
        }
    }
}
