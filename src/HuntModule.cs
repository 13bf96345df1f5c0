/*
 * Sets up the Ullr add-on and its admin console command. Init binds the settings first and stops
 * there when the Lodge is asleep. Otherwise it adds per-frame steps and event handlers, applies
 * the Veiðiþing hooks and registers the command, and each failure is only logged as a warning. The
 * world calls register and leave HuntNet and reset the field and card. Two handlers send the
 * "hello" request, one on spawn and one on welcome, so it goes out whichever of the two events
 * comes last.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
/// <summary>
/// The Ullr module. It wires up the Veiðiþing, Ullr's tablet with its card,
/// the game hooks and the admin command.
/// </summary>
internal sealed class HuntModule : ILodgeModule
{
    public int Order => 45;

    /// <summary>
    /// Kept in a static field so the Harmony instance that applied the hooks outlives Init.
    /// </summary>
    private static Harmony _harmony;

    public void Init(BaseUnityPlugin plugin)
    {
        HuntSettings.Bind(plugin);
        // Settings are bound before this check, so their config entries exist even when the module
        // does nothing else.
        if (Lodge.Asleep) return;

        // Registering the tablet waits until vanilla prefabs are available, and the four Step
        // methods are added to the frame event in this order.
        PrefabManager.OnVanillaPrefabsAvailable += LicenseItem.Register;
        Plugin.Frame += HuntNet.Step;
        Plugin.Frame += HuntField.Step;
        Plugin.Frame += LicenseItem.Step;
        Plugin.Frame += LicenseCard.Step;
        MidgardApi.LocalPlayerReady += Spawned;
        LodgeNet.Welcomed += Hello;

        // The Harmony constructor and every PatchAll call share one try, so an exception stops the
        // remaining patch groups but Init still goes on to add the command.
        try
        {
            _harmony = new Harmony("midgardplus.lodge.hunt");
            HuntHooks.Patch(_harmony);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Some Veiðiþing hooks are off in this session: " + ex.Message); }

        // This has its own try, so a failed command registration leaves the hooks and handlers in
        // place.
        try { CommandManager.Instance.AddConsoleCommand(new ThingCommand()); }
        catch (Exception ex) { Plugin.Log.LogWarning("The mpl_thing console command could not be added: " + ex.Message); }
    }

    public void WorldStart() { HuntNet.Register(); }

    /// <summary>
    /// Clears the field and closes the card before leaving HuntNet.
    /// </summary>
    public void WorldEnd()
    {
        HuntField.Reset();
        LicenseCard.Close();
        HuntNet.Leave();
    }

    /// <summary>
    /// HuntNet is registered here as well as in WorldStart, and "hello" is sent only when LodgeNet
    /// is already ready; otherwise Hello sends it once the welcome arrives.
    /// </summary>
    private static void Spawned(Player player)
    {
        if (player == null || player != Player.m_localPlayer || !Plugin.InWorld) return;
        HuntNet.Register();
        if (LodgeNet.Ready) HuntNet.Ask("hello", "");
    }

    /// <summary>
    /// When the welcome comes before the local player exists, nothing is sent here and Spawned
    /// sends the hello later.
    /// </summary>
    private static void Hello()
    {
        if (Plugin.InWorld && Player.m_localPlayer != null) HuntNet.Ask("hello", "");
    }
}

/// <summary>
/// Ullr's add-on command, admin only: 'mpl_thing start [minutes]' calls a
/// Veiðiþing now with the usual countdown, 'mpl_thing fast' calls one short
/// enough to test, 'skip' ends the current step, 'stop' breaks it off.
/// </summary>
internal sealed class ThingCommand : ConsoleCommand
{
    public override string Name => "mpl_thing";
    public override string Help =>
        "Megin add-on, admin only: 'mpl_thing start [minutes]' calls a Veiðiþing now with a countdown, " +
        "'mpl_thing fast' calls a short one for testing, 'mpl_thing skip' ends the current step, " +
        "'mpl_thing stop' breaks it off, 'mpl_thing revoke' takes your own tablet back, 'mpl_thing status' tells where it stands.";

    /// <summary>
    /// The server host passes without the admin flag. The arguments are joined with spaces and sent
    /// unchecked, so "mpl_thing start 15" asks "admin" with "start 15", and no arguments means
    /// "status".
    /// </summary>
    public override void Run(string[] args)
    {
        if (!Lodge.On) { Console.instance.Print(TextApi.T("lodgew_reason_off")); return; }
        if (ZNet.instance == null || Player.m_localPlayer == null ||
            (!ZNet.instance.IsServer() && !SettingsApi.LocalIsAdmin)) { Console.instance.Print(TextApi.T("lodgew_admin_only")); return; }
        HuntNet.Ask("admin", args != null && args.Length > 0 ? string.Join(" ", args) : "status");
    }

    public override System.Collections.Generic.List<string> CommandOptionList() =>
        new System.Collections.Generic.List<string> { "start", "fast", "skip", "stop", "revoke", "status" };
}
}
