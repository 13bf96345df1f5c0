/*
 * Sets up the lodge module. Init binds settings and art, hooks registration to Jotunn's vanilla
 * prefab and location events, adds per-frame steps, applies Harmony patches and adds a console
 * command. WorldStart and WorldEnd pass the world lifecycle on, and WorldEnd resets the talk menu
 * and capitals before Ydalir ends.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using MidgardPlus.Api;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MidgardPlus.Lodge;

internal sealed class WorldModule : ILodgeModule
{
    /// <summary>
    /// Static, so every WorldModule instance shares this one Harmony instance.
    /// </summary>
    private static Harmony _harmony;

    public int Order => 10;

    public void Init(BaseUnityPlugin plugin)
    {
        LodgeSettings.Bind(plugin);
        LodgeArt.Bind(plugin);

        PrefabManager.OnVanillaPrefabsAvailable += Prefabs;
        ZoneManager.OnVanillaLocationsAvailable += Ydalir.Register;

        SettingsApi.Changed += Ydalir.Unsettle;

        Plugin.Frame += Ydalir.Step;
        Plugin.Frame += Capitals.Step;
        Plugin.Frame += TalkMenu.Step;

        // Patching sits in its own try block, so if it fails only a warning is logged and the
        // console command below is still added.
        try
        {
            _harmony = new Harmony("midgardplus.lodge.world");
            LodgeItems.Patch(_harmony);
            LodgeFolk.Patch(_harmony);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The ring tooltip and the rank beside names are off in this session: " + e.Message);
        }

        try
        {
            CommandManager.Instance.AddConsoleCommand(new Ydalir.LodgeCommand());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The mpl_lodge console command could not be added: " + e.Message);
        }
    }

    public void WorldStart() => Ydalir.Start();

    public void WorldEnd()
    {
        TalkMenu.Reset();
        Capitals.Reset();
        Ydalir.End();
    }

    private static void Prefabs()
    {
        LodgeItems.Register();
        LodgePrefabs.Register();
        QuestFolk.Register();
    }
}
