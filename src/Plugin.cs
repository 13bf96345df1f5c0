using System;
using System.Collections.Generic;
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
[BepInPlugin(Guid, Title, Version)]
[BepInDependency("midgardplus", "1.63.0")]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "midgardplus.lodge";
    public const string Title = "MidgardPlus Lodge";
    public const string Version = "0.6.4";

    // The contract with MidgardPlus.
    public const int ApiMajor = 1;
    public const int ApiVersion = 5;

    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }
    public static bool Registered { get; private set; }

    // Lodge modules, found in this assembly and run in their order.
    private static readonly List<ILodgeModule> Modules = new List<ILodgeModule>();

    private static bool _inWorld;
    private static Action<float> _frame;
    private static Action<float>[] _steps = new Action<float>[0];

    // The per-frame hooks of the lodge, run only while a world is loaded.
    // The list that runs is rebuilt whenever a hook is added or removed.
    public static event Action<float> Frame
    {
        // Hooks are copied out into _steps here, not in Update, so each frame walks a plain array.
        // A hook added or removed during a frame takes effect on the next frame.
        add { _frame += value; _steps = Steps(); }
        remove { _frame -= value; _steps = Steps(); }
    }

    private static Action<float>[] Steps()
    {
        // With no hooks the delegate is null. The empty array lets Update skip a null check.
        if (_frame == null) return new Action<float>[0];
        Delegate[] all = _frame.GetInvocationList();
        Action<float>[] per = new Action<float>[all.Length];
        // Each hook is kept apart so Update can catch a throw per hook. Invoking _frame itself
        // would stop at the first hook that throws.
        for (int i = 0; i < all.Length; i++) per[i] = (Action<float>)all[i];
        return per;
    }

    public static bool InWorld { get { return _inWorld; } }

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        string refused;
        // When the host refuses, nothing below runs: no module is made, and Update returns at once
        // because Registered stays false.
        if (!MidgardApi.Register(Guid, Title, ApiMajor, ApiVersion, out refused))
        {
            Log.LogWarning("The Lodge stays off: " + refused);
            return;
        }
        Registered = true;

        PowerRules.Bosses = Lodge.BossesBeaten;

        TextApi.AddTranslations(Assembly.GetExecutingAssembly(), "MidgardPlusLodge.Translations.");

        Glossary.Text = (key) => TextApi.T(key);
        Glossary.Known = (key) => Words.Has("English", key);

        foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
        {
            if (type.IsAbstract || type.IsInterface) continue;
            if (!typeof(ILodgeModule).IsAssignableFrom(type)) continue;
            // The true argument allows a non-public constructor. A module that cannot be built is
            // left out, and the rest still load.
            try { Modules.Add((ILodgeModule)Activator.CreateInstance(type, true)); }
            catch (Exception ex) { Log.LogError("Could not create the Lodge module " + type.Name + ": " + ex); }
        }
        // Stable order by each module's Order.
        List<ILodgeModule> ordered = Modules.OrderBy(m => m.Order).ToList();
        Modules.Clear();
        Modules.AddRange(ordered);

        foreach (ILodgeModule m in Modules)
        {
            // A module whose Init throws stays in the list and still hears WorldStart and
            // WorldEnd.
            try { m.Init(this); }
            catch (Exception ex) { Log.LogError("The Lodge module " + m.GetType().Name + " failed to start: " + ex); }
        }

        // This runs after every Init because TryGetEntry finds only settings already bound. A
        // setting that no module bound is skipped.
        MigrateWaitDefaults();

        LodgeSettings.Publish();

        Words.Forget();
    }

    // A wait setting that still holds its old default moves to the shorter
    // default of 0.4.0, once. A player who chose another value keeps it.
    // Once is recorded in a marker file.
    private void MigrateWaitDefaults()
    {
        string mark = Path.Combine(Paths.ConfigPath, "midgardplus.lodge.wait-defaults-040.txt");
        if (File.Exists(mark)) return;
        // The tuples are "section|setting|old|new".
        string[][] olds =
        {
            new[] { "Lodge - Quests", "Trial retry minutes", "20", "2" },
            new[] { "Lodge - Himinbjorg", "Himinbjorg wait minutes", "10", "2" },
            new[] { "Lodge - Quests", "Contract refresh minutes", "60", "10" },
            new[] { "Lodge - Quests", "Contract refresh minutes", "20", "10" },
            new[] { "Lodge - Paths", "Path change wait days", "3", "1" },
            new[] { "Lodge - Hamskipti", "Hamskipti wait days", "7", "2" },
        };
        try
        {
            // Contract refresh has two rows, so either old value, 60 or 20, moves to 10. A value
            // of 10 matches neither row and stays.
            foreach (string[] o in olds)
            {
                ConfigEntry<int> entry;
                if (!Config.TryGetEntry(o[0], o[1], out entry)) continue;
                int was = int.Parse(o[2], System.Globalization.CultureInfo.InvariantCulture);
                // Only an exact match to the old default moves. For example, Hamskipti wait days
                // of 5 stays 5, and 7 becomes 2.
                if (entry.Value != was) continue;
                int to = int.Parse(o[3], System.Globalization.CultureInfo.InvariantCulture);
                entry.Value = to;
                Log.LogInfo(o[1] + " was still " + was + ", the old default, so it is " + to + " now.");
            }
            // The marker is written only when every row was checked without an exception.
            // Otherwise no marker is left, and the check runs again at the next start.
            File.WriteAllText(mark, "The Lodge wait settings were checked once and moved from the old defaults to the shorter ones of version 0.4.0 if they still held the old values. Delete this file to check again.");
        }
        catch (Exception ex)
        {
            Log.LogWarning("Could not move the Lodge wait settings to the new defaults: " + ex.Message);
        }
    }

    // The modules hear when the world opens and when it closes.
    private void Update()
    {
        if (!Registered) return;

        // A world counts as open only while all three exist. WorldStart fires once after the last
        // of them appears, and WorldEnd once after the first is gone.
        bool now = ZNet.instance != null && ZNetScene.instance != null && ZRoutedRpc.instance != null;
        if (now != _inWorld)
        {
            _inWorld = now;
            // This fires only on a change, so modules never hear WorldStart or WorldEnd twice in a
            // row.
            Each(now ? "WorldStart" : "WorldEnd", (m) => { if (now) m.WorldStart(); else m.WorldEnd(); });
        }
        // The per-frame steps, only in the world. They hear how long the
        // last frame took.
        Action<float>[] steps = _steps;
        if (_inWorld && steps.Length > 0)
        {
            float dt = Time.deltaTime;
            foreach (Action<float> step in steps)
            {
                // Each step has its own try, so one that throws does not stop the later ones.
                try { step(dt); }
                catch (Exception ex) { Log.LogError("A Lodge frame step failed: " + ex); }
            }
        }
    }

    // One step of the life of the modules. A module that fails in one step
    // is reported; the modules after it take their turn.
    private static void Each(string what, Action<ILodgeModule> step)
    {
        foreach (ILodgeModule m in Modules)
        {
            try { step(m); }
            catch (Exception ex) { Log.LogError("The Lodge module " + m.GetType().Name + " failed in " + what + ": " + ex); }
        }
    }
}

// One synced on/off setting per Megin art the art book lists.
public static class ArtSettings
{
    public const string Section = "Lodge - Megin arts";

    private static readonly Dictionary<string, Synced<bool>> Toggles = new Dictionary<string, Synced<bool>>();

    // Characters kept out of a setting key.
    private static readonly char[] Banned = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

    // How many art settings are bound.
    public static int Count { get { return Toggles.Count; } }

    // Once, on the given config file.
    internal static void Bind(ConfigFile file)
    {
        // Binding happens once. If the art book lists nothing, though, Count stays 0 and a later
        // call tries again.
        if (Toggles.Count > 0) return;
        foreach (ArtToggleInfo entry in ArtBook.Toggles)
        {
            string key = KeyOf(entry.id);
            // A name made only of banned characters gives an empty key, and that art is not bound.
            if (key.Length == 0) continue;
            // An id listed twice is bound once, from its first entry.
            if (Toggles.ContainsKey(entry.id)) continue;
            string note = Words.In("English", "lodge_set_" + entry.id + "_desc");
            Toggles[entry.id] = SettingsApi.Bind(file, Section, key, entry.fallback,
                note.Length > 0 ? note : key);
            LodgeSettings.Add(Section, key, entry.id);
        }
        ArtRules.Setting = On;
    }

    public static bool On(string id)
    {
        Synced<bool> toggle;
        // Only a bound, non-null toggle set to true gives true. A null id, an unbound id or the
        // Lodge being off gives false.
        return Lodge.On && id != null && Toggles.TryGetValue(id, out toggle) && toggle != null && toggle.Value;
    }

    // The English name is the key, or the id when there is none; what goes
    // to the config file is sanitized.
    private static string KeyOf(string id)
    {
        string name = Words.In("English", "lodge_set_" + id + "_name");
        if (string.IsNullOrEmpty(name)) name = id;
        // For example, a name of Fire [Rune] becomes Fire Rune.
        foreach (char c in Banned) name = name.Replace(c.ToString(), "");
        return name.Trim();
    }
}

// Hooks that hear a death, kept as an ordered list: a hook may spare the
// one who fell, and every hook hears that they fell.
public sealed class DeathHooks<T> where T : class
{
    // The three the Lodge enters with.
    public const int OrderOath = 100;
    public const int OrderRevive = 200;
    public const int OrderLast = 900;

    private sealed class Hook
    {
        internal string Id = "";
        internal int Order;
        internal Func<T, bool> Spare;
        internal Action<T> Fell;
    }

    private readonly List<Hook> _hooks = new List<Hook>();

    public int Count { get { return _hooks.Count; } }

    // A hook is added or replaced under its id. An empty id, or a hook with
    // nothing to run, is refused.
    public bool Register(string id, int order, Func<T, bool> spare, Action<T> fell = null)
    {
        if (string.IsNullOrEmpty(id) || (spare == null && fell == null)) return false;
        // The old hook under this id is dropped first, so an id is never in the list twice.
        _hooks.RemoveAll((h) => h.Id == id);
        _hooks.Add(new Hook { Id = id, Order = order, Spare = spare, Fell = fell });
        // Lower Order runs first, and equal Orders run by ordinal id. The run order therefore does
        // not depend on when hooks were added.
        _hooks.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Id, b.Id));
        return true;
    }

    public bool Remove(string id)
    {
        return _hooks.RemoveAll((h) => h.Id == id) > 0;
    }

    public List<string> Ids() { return _hooks.ConvertAll((h) => h.Id); }

    // The first hook, in turn, that spares the one who fell. A hook that
    // throws is reported and the next one takes over.
    public string Spare(T who)
    {
        // This walks a copy, so a hook that adds or removes hooks while it runs does not break the
        // loop. The change applies from the next death.
        foreach (Hook h in _hooks.ToArray())
        {
            if (h.Spare == null) continue;
            try { if (h.Spare(who)) return h.Id; }
            catch (Exception ex) { if (Warn != null) Warn(h.Id, ex); }
        }
        // An empty string means no hook spared them.
        return "";
    }

    public int Fell(T who)
    {
        int ran = 0;
        foreach (Hook h in _hooks.ToArray())
        {
            if (h.Fell == null) continue;
            try { h.Fell(who); ran++; }
            catch (Exception ex) { if (Warn != null) Warn(h.Id, ex); }
        }
        // This counts only Fell hooks that finished without throwing. Hooks with only Spare are
        // not counted.
        return ran;
    }

    public void Clear() { _hooks.Clear(); }

    // Told which hook failed, and how.
    public Action<string, Exception> Warn;
}
}
