/*
 * Connects the Himinbjörg arena to the lodge's lifecycle. Init binds the settings first and then,
 * only when the lodge is awake, subscribes the registration callbacks, the per-frame steps, the
 * three listeners for keeper answers and the settings-change handler. It then patches the hooks
 * and adds the console command, and a failure in either of those is only logged. WorldStart
 * registers the arena RPCs before the tower starts. WorldEnd resets fight and trial state before
 * ArenaNet leaves, and leaving judges a running bout on a host.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using MidgardPlus.Quest;

namespace MidgardPlus.Lodge
{
    // The Himinbjörg arena.
    internal sealed class ArenaModule : ILodgeModule
    {
        private static Harmony _harmony;

        public int Order
        {
            get { return 40; }
        }

        public void Init(BaseUnityPlugin plugin)
        {
            // Binding comes before the Asleep check, so the config entries exist even when the
            // rest of Init is skipped.
            ArenaSettings.Bind(plugin);

            if (Lodge.Asleep)
            {
                return;
            }

            PrefabManager.OnVanillaPrefabsAvailable += delegate() { ArenaKeeper.Register(); };

            ZoneManager.OnVanillaLocationsAvailable += delegate() { Himinbjorg.Register(); };
            Plugin.Frame += Himinbjorg.Step;
            Plugin.Frame += ArenaNet.Step;
            Plugin.Frame += ArenaFight.Step;
            Plugin.Frame += TrialRoad.Step;

            // Keeper answers go to these listeners in subscription order. ArenaNet.OnTell wraps
            // the whole invocation in one try, so an exception in one listener stops the ones
            // after it.
            ArenaNet.Told += ArenaFight.OnTold;
            ArenaNet.Told += ArenaTalk.OnTold;
            ArenaNet.Told += TrialRoad.OnTold;

            SettingsApi.Changed += Himinbjorg.Unsettle;

            // A failed patch is logged as a warning and Init carries on to the console command.
            try
            {
                _harmony = new Harmony("midgardplus.lodge.arena");
                _harmony.PatchAll(typeof(ArenaHooks));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Some Himinbjorg hooks are off in this session: " + e.Message);
            }

            try
            {
                CommandManager.Instance.AddConsoleCommand(new Himinbjorg.ArenaCommand());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The mpl_arena console command could not be added: " + e.Message);
            }
        }

        public void WorldStart()
        {
            // Register does nothing if the handlers are already on the current routed RPC
            // instance, so calling it here and again lazily from ArenaNet.Online is harmless.
            ArenaNet.Register();
            Himinbjorg.Start();
        }

        public void WorldEnd()
        {
            // ArenaNet.Leave runs after these two resets and still finds its own bout, because it
            // settles that bout as "left" before clearing its state.
            ArenaFight.Reset();
            TrialRoad.Reset();
            ArenaNet.Leave();
            Himinbjorg.End();
        }
    }
}
