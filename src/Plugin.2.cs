/*
 * Starts the Lodge once the main mod accepts its registration. It builds an instance of each
 * concrete ILodgeModule type in the assembly, sorts them by Order and starts them in that order.
 * Update then watches whether a world is loaded, tells each module when that changes, and runs the
 * Frame subscribers every frame while in a world. A failure in one module or step is logged, and
 * the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Lodge plugin: registers with the main mod, starts every Lodge module
    /// in order, tells them when a world starts or ends and runs the frame steps.
    /// </summary>
    [BepInPlugin(Guid, Title, Version)]
    [BepInDependency("midgardplus", "1.57.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "midgardplus.lodge";
        public const string Title = "MidgardPlus Lodge";
        public const string Version = "0.4.17";
        public const int ApiMajor = 1;
        public const int ApiVersion = 5;

        /// <summary>
        /// Holds the modules sorted by Order once Awake is done, so Init, WorldStart and WorldEnd
        /// all reach them in that order.
        /// </summary>
        private static readonly List<ILodgeModule> Modules = new List<ILodgeModule>();
        /// <summary>
        /// A snapshot of the Frame subscribers, rebuilt on every add and remove. Update works on
        /// its own copy of the array, so a step that subscribes or unsubscribes during a frame does
        /// not change the loop that is running.
        /// </summary>
        private static Action<float>[] _steps = new Action<float>[0];

        // Config section, key, old default, new default.
        private static readonly string[][] WaitDefaults = new string[][]
        {
            new string[] { "Lodge - Quests", "Trial retry minutes", "20", "2" },
            new string[] { "Lodge - Himinbjorg", "Himinbjorg wait minutes", "10", "2" },
            new string[] { "Lodge - Quests", "Contract refresh minutes", "60", "10" },
            new string[] { "Lodge - Quests", "Contract refresh minutes", "20", "10" },
            new string[] { "Lodge - Paths", "Path change wait days", "3", "1" },
            new string[] { "Lodge - Hamskipti", "Hamskipti wait days", "7", "2" },
        };

        /// <summary>
        /// The world state Update saw last; only a change in it fires WorldStart or WorldEnd.
        /// </summary>
        private static bool _inWorld;
        private static Action<float> _frame;

        public static Plugin Instance { get; private set; }

        public static ManualLogSource Log { get; private set; }

        public static bool Registered { get; private set; }

        public static bool InWorld
        {
            get { return _inWorld; }
        }

        /// <summary>Called every frame while in a world, with the frame's delta time.</summary>
        public static event Action<float> Frame
        {
            add
            {
                _frame += value;
                _steps = Steps();
            }
            remove
            {
                _frame -= value;
                _steps = Steps();
            }
        }

        /// <summary>
        /// Splits the multicast delegate into single delegates, so Update can wrap each step in its
        /// own try and a throwing step does not skip the ones after it.
        /// </summary>
        private static Action<float>[] Steps()
        {
            if (_frame == null)
            {
                return new Action<float>[0];
            }
            return _frame.GetInvocationList().Cast<Action<float>>().ToArray();
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            string refused;
            // If registration is refused, Registered stays false and Update returns at once, so no
            // module is ever created or run.
            if (!MidgardApi.Register(Guid, Title, ApiMajor, ApiVersion, out refused))
            {
                Log.LogWarning("The Lodge stays off: " + refused);
                return;
            }
            Registered = true;
            PowerRules.Bosses = Lodge.BossesBeaten;
            TextApi.AddTranslations(Assembly.GetExecutingAssembly(), "MidgardPlusLodge.Translations.");
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only concrete implementations are created. CreateInstance with true also accepts
                // a non-public parameterless constructor, and a type without one throws, which is
                // logged and skipped.
                if (type.IsAbstract || type.IsInterface || !typeof(ILodgeModule).IsAssignableFrom(type))
                {
                    continue;
                }
                try
                {
                    Modules.Add((ILodgeModule)Activator.CreateInstance(type, true));
                }
                catch (Exception e)
                {
                    Log.LogError("Could not create the Lodge module " + type.Name + ": " + e);
                }
            }
            // OrderBy is stable, so modules with equal Order keep the order reflection gave them.
            List<ILodgeModule> ordered = Modules.OrderBy(m => m.Order).ToList();
            Modules.Clear();
            Modules.AddRange(ordered);
            foreach (ILodgeModule module in Modules)
            {
                try
                {
                    module.Init(this);
                }
                catch (Exception e)
                {
                    Log.LogError("The Lodge module " + module.GetType().Name + " failed to start: " + e);
                }
            }
            // TryGetEntry finds only entries that are already bound, so this runs after the
            // modules' Init; an entry that no module bound is skipped.
            MigrateWaitDefaults();
            LodgeSettings.Publish();
            Words.Forget();
        }

        // Moves wait settings that still hold an old default to the new one, once, marked by a file in the config folder.
        private void MigrateWaitDefaults()
        {
            string marker = Path.Combine(Paths.ConfigPath, "midgardplus.lodge.wait-defaults-040.txt");
            // The marker is written only after the loop finishes. If an exception stops it first,
            // no marker is written and the check runs again on the next start.
            if (File.Exists(marker))
            {
                return;
            }
            try
            {
                foreach (string[] row in WaitDefaults)
                {
                    ConfigEntry<int> entry;
                    if (!Config.TryGetEntry<int>(row[0], row[1], out entry))
                    {
                        continue;
                    }
                    int old = int.Parse(row[2], CultureInfo.InvariantCulture);
                    int now = int.Parse(row[3], CultureInfo.InvariantCulture);
                    // Only a value equal to the old default moves. For Contract refresh minutes,
                    // 60 becomes 10 on the first row; the second row then sees 10, not 20, and
                    // leaves it.
                    if (entry.Value == old)
                    {
                        entry.Value = now;
                        Log.LogInfo(row[1] + " was still " + old + ", the old default, so it is " + now + " now.");
                    }
                }
                File.WriteAllText(marker, "The Lodge wait settings were checked once and moved from the old defaults to the shorter ones of version 0.4.0 if they still held the old values. Delete this file to check again.");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not move the Lodge wait settings to the new defaults: " + e.Message);
            }
        }

        private void Update()
        {
            if (!Registered)
            {
                return;
            }
            // A world counts as loaded only while the network, scene and routed RPC instances all
            // exist.
            bool inWorld = ZNet.instance != null && ZNetScene.instance != null && ZRoutedRpc.instance != null;
            if (inWorld != _inWorld)
            {
                _inWorld = inWorld;
                if (inWorld)
                {
                    Each("WorldStart", m => m.WorldStart());
                }
                else
                {
                    Each("WorldEnd", m => m.WorldEnd());
                }
            }
            // Reading the field once keeps this frame on one array, even if a step changes Frame.
            Action<float>[] steps = _steps;
            if (!_inWorld || steps.Length == 0)
            {
                return;
            }
            float dt = Time.deltaTime;
            foreach (Action<float> step in steps)
            {
                try
                {
                    step(dt);
                }
                catch (Exception e)
                {
                    Log.LogError("A Lodge frame step failed: " + e);
                }
            }
        }

        /// <summary>
        /// Runs one lifecycle call on each module in order, logging a failure with the module's
        /// type name and the call's name and going on to the next module.
        /// </summary>
        private static void Each(string what, Action<ILodgeModule> step)
        {
            foreach (ILodgeModule module in Modules)
            {
                try
                {
                    step(module);
                }
                catch (Exception e)
                {
                    Log.LogError("The Lodge module " + module.GetType().Name + " failed in " + what + ": " + e);
                }
            }
        }
    }
}
