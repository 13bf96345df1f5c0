/*
 * Checks the plug-in's start against the main mod: registration starts every ILodgeModule in
 * ascending Order and their console commands reach the game, an API version one below the required
 * one leaves the Lodge unregistered, the one-time wait-defaults migration keeps values chosen
 * after its marker is written, and a closed and reopened world brings back the same record.
 * Private members are reached through reflection: the static Modules list, the Registered and
 * Instance properties and the MigrateWaitDefaults method. Capture swaps Console.Out for a
 * StringWriter and is also used by RoadTests to read console and log output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The start: registering with the main mod, the modules in order, the wait defaults.</summary>
    [Collection("world")]
    public class StartTests
    {
        private readonly World _world;
        public StartTests(World world) { _world = world; }

        private static List<ILodgeModule> Modules()
        {
            // The non-public static Modules field holds the started modules and is read through
            // reflection.
            return (List<ILodgeModule>)typeof(Plugin).GetField("Modules", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void Registered_plugin_starts_every_module_in_order()
        {
            Assert.True(Plugin.Registered);
            List<ILodgeModule> modules = Modules();
            // Every concrete ILodgeModule type in the plug-in's assembly must be started once, so
            // their count equals the list's length.
            int made = typeof(Plugin).Assembly.GetTypes().Count(t => !t.IsAbstract && !t.IsInterface && typeof(ILodgeModule).IsAssignableFrom(t));
            Assert.Equal(made, modules.Count);
            // Comparing the Order values with their sorted copy checks ascending order; equal
            // Orders still pass.
            Assert.Equal(modules.Select(m => m.Order).OrderBy(o => o), modules.Select(m => m.Order));
            // Init ran: the modules' console commands reach the game's console.
            string help = _world.Run("help");
            Assert.Contains("mpl_lodge", help);
            Assert.Contains("mpl_admin", help);
        }

        [Fact]
        public void Refused_version_leaves_the_lodge_off_and_says_why()
        {
            PropertyInfo registered = typeof(Plugin).GetProperty("Registered");
            PropertyInfo instance = typeof(Plugin).GetProperty("Instance");
            object was = instance.GetValue(null);
            int count = Modules().Count;
            // Registered is cleared and the version set one below ApiVersion, so the new Plugin
            // component starts, meets the mismatch and must leave the module list as it was.
            registered.SetValue(null, false);
            MidgardApi.Version = Plugin.ApiVersion - 1;
            try
            {
                string shown = Capture(() => new GameObject("refused").AddComponent<Plugin>());
                Assert.False(Plugin.Registered);
                Assert.Equal(count, Modules().Count);
                Assert.Contains("The Lodge stays off", shown);
            }
            finally
            {
                // The finally restores the version, Registered and the original Instance, which
                // the new component may have replaced.
                MidgardApi.Version = Plugin.ApiVersion;
                registered.SetValue(null, true);
                instance.SetValue(null, was);
                // A second plug-in left alive would run every frame step twice.
                UnityEngine.Object.DestroyImmediate(GameObject.Find("refused"));
            }
        }

        [Fact]
        public void Old_wait_defaults_move_once_and_chosen_values_stay()
        {
            ConfigFile config = Host.Plugin.Config;
            Assert.True(config.TryGetEntry("Lodge - Hamskipti", "Hamskipti wait days", out ConfigEntry<int> hamskipti));
            Assert.True(config.TryGetEntry("Lodge - Paths", "Path change wait days", out ConfigEntry<int> paths));
            // The waits read 2 and 5 after the migration, and the marker file in the config folder
            // shows it ran.
            Assert.Equal(2, hamskipti.Value);
            Assert.Equal(5, paths.Value);
            Assert.True(File.Exists(Path.Combine(World.Config, "midgardplus.lodge.wait-defaults-040.txt")));
            // With the marker written, an old value set again is the player's choice and stays.
            hamskipti.Value = 7;
            typeof(Plugin).GetMethod("MigrateWaitDefaults", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Host.Plugin, null);
            Assert.Equal(7, hamskipti.Value);
            hamskipti.Value = 2;
        }

        [Fact]
        public void Second_start_goes_on_with_the_same_character_in_the_same_world()
        {
            Player me = Player.m_localPlayer;
            _world.Run("mpl_admin max", "!wait 2");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            // A global key, coins and an approved power in slot 0 give the reopened world one of
            // each kind of state to bring back.
            me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 600);
            LodgeNet.SendSubmit(new PowerDef { slot = 0, name = "Kept", shape = "bolt", trigger = "key", element = "megin" });
            _world.Run("!wait 0.5");
            // The server's approval must arrive within the half-second wait, or the saved power is
            // not the one checked later.
            Assert.True(LodgeNet.Approved(0));
            int coins = LodgeNet.Coins(me);
            // The player leaves (the game saves the character) and starts again on the same config folder.
            ValheimHost.CloseWorld();
            ValheimHost.OpenWorld();
            _world.Run("!wait 1");
            // The local player is read again after the world reopens rather than reusing the
            // earlier reference.
            me = Player.m_localPlayer;
            // Rank, megin and coins are compared as one tuple, so a failure shows all three.
            Assert.Equal((Rank.Meistari, 100, coins), (Lodge.RankOf(me), Lodge.MeginLevel(me), LodgeNet.Coins(me)));
            Assert.Contains(Lodge.Powers(me).slots, d => d.slot == 0 && d.name == "Kept");
            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        }

        internal static string Capture(Action act)
        {
            // Console.Out is restored in finally even when act throws, so later output does not
            // keep going into the StringWriter.
            TextWriter was = System.Console.Out;
            StringWriter into = new StringWriter();
            System.Console.SetOut(into);
            try { act(); }
            finally { System.Console.SetOut(was); }
            return into.ToString();
        }
    }
}
