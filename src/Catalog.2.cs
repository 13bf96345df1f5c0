/*
 * Holds the mod's doctrine of triggers, elements, shapes, mods, oaths and weapon skills, read from
 * JSON through MiniJson into static lists and id-keyed maps. Every public accessor first calls
 * Ensure, which on first use reads the catalog embedded in the assembly and passes it to Load. If
 * Load is called with other text before any accessor, that text becomes the catalog and the
 * embedded one is never read. Load clears and refills everything while holding one lock, so a
 * reload replaces what came before. Lookups answer null for unknown or null ids instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MidgardPlus.Lodge {
    /// <summary>The doctrine the mod ships with.</summary>
    public static class Catalog {
        /// <summary>
        /// Name of the manifest resource Ensure reads; if no resource has exactly this name, Ensure
        /// gets no stream and the catalog stays empty.
        /// </summary>
        public const string Resource = "MidgardPlusLodge.Data.catalog.json";

        /// <summary>The key a shape's megin cost is read from.</summary>
        public const string Plain = "megin";

        /// <summary>
        /// Guards loading: Load and Ensure both take it, and because C# locks are re-entrant for
        /// the owning thread, Ensure can call Load while already holding it.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Each kind is kept twice: the list keeps file order for enumeration, and the matching map
        /// gives ordinal, case-sensitive lookup by id. Load keeps both in step by adding to each
        /// only entries with a new, non-empty id.
        /// </summary>
        static readonly List<TriggerInfo> TriggerList = new List<TriggerInfo>();
        static readonly List<ElementInfo> ElementList = new List<ElementInfo>();
        static readonly List<ShapeInfo> ShapeList = new List<ShapeInfo>();
        static readonly List<ModInfo> ModList = new List<ModInfo>();
        static readonly List<OathInfo> OathList = new List<OathInfo>();
        /// <summary>
        /// Weapon skill names in file order; unlike the other kinds it has no map and may hold
        /// repeats, since Load copies the array as it stands.
        /// </summary>
        static readonly List<string> WeaponList = new List<string>();
        static readonly Dictionary<string, TriggerInfo> TriggerMap
            = new Dictionary<string, TriggerInfo>(StringComparer.Ordinal);
        static readonly Dictionary<string, ElementInfo> ElementMap
            = new Dictionary<string, ElementInfo>(StringComparer.Ordinal);
        static readonly Dictionary<string, ShapeInfo> ShapeMap
            = new Dictionary<string, ShapeInfo>(StringComparer.Ordinal);
        static readonly Dictionary<string, ModInfo> ModMap
            = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
        static readonly Dictionary<string, OathInfo> OathMap
            = new Dictionary<string, OathInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Becomes true once the first load has been attempted or Load has run; while it is true,
        /// Ensure does no work.
        /// </summary>
        static bool _loaded;
        /// <summary>
        /// Taken from the catalog's "v" key; each Load resets it to zero when that key is missing
        /// or not a number.
        /// </summary>
        static int _version;

        /// <summary>The catalog's version, or zero when there is none.</summary>
        public static int Version { get { Ensure(); return _version; } }
        /// <summary>True once a catalog with shapes in it is in hand.</summary>
        public static bool Ready { get { Ensure(); return ShapeList.Count > 0; } }
        /// <summary>
        /// These return the live lists rather than copies, so a later Load that clears and refills
        /// them changes what an earlier caller is holding.
        /// </summary>
        public static IReadOnlyList<ShapeInfo> Shapes { get { Ensure(); return ShapeList; } }
        public static IReadOnlyList<TriggerInfo> Triggers { get { Ensure(); return TriggerList; } }
        public static IReadOnlyList<ElementInfo> Elements { get { Ensure(); return ElementList; } }
        public static IReadOnlyList<ModInfo> Mods { get { Ensure(); return ModList; } }
        public static IReadOnlyList<OathInfo> Oaths { get { Ensure(); return OathList; } }
        public static IReadOnlyList<string> Weapons { get { Ensure(); return WeaponList; } }

        /// <summary>The shape with the given id, or null when there is none.</summary>
        public static ShapeInfo Shape(string id) {
            // Running Ensure here means a lookup made before any other access still triggers the
            // embedded load.
            Ensure();
            ShapeInfo shape;
            // The null check is needed because Dictionary.TryGetValue throws on a null key; here a
            // null id simply answers null.
            return id != null && ShapeMap.TryGetValue(id, out shape) ? shape : null;
        }

        /// <summary>
        /// Same pattern as Shape, applied to triggers; Element, Mod and Oath below follow it too.
        /// </summary>
        public static TriggerInfo Trigger(string id) {
            Ensure();
            TriggerInfo trigger;
            return id != null && TriggerMap.TryGetValue(id, out trigger) ? trigger : null;
        }

        public static ElementInfo Element(string id) {
            Ensure();
            ElementInfo element;
            return id != null && ElementMap.TryGetValue(id, out element) ? element : null;
        }

        public static ModInfo Mod(string id) {
            Ensure();
            ModInfo mod;
            return id != null && ModMap.TryGetValue(id, out mod) ? mod : null;
        }

        public static OathInfo Oath(string id) {
            Ensure();
            OathInfo oath;
            return id != null && OathMap.TryGetValue(id, out oath) ? oath : null;
        }

        /// <summary>True when the skill is listed as a weapon skill.</summary>
        public static bool Weapon(string skill) {
            Ensure();
            // List.Contains compares strings with ordinal, case-sensitive equality and scans the
            // whole list.
            return skill != null && WeaponList.Contains(skill);
        }

        /// <summary>Reads a catalog, and answers whether it had any shapes in it.</summary>
        public static bool Load(string json) {
            // Parsing happens before the lock and before Clear. Text that is malformed, or whose
            // top level is not an object, returns false and leaves the catalog already in memory
            // untouched.
            Dictionary<string, object> root = MiniJson.Map(MiniJson.Parse(json));
            if (root == null) {
                return false;
            }
            lock (Gate) {
                // From here on the old contents are gone. A catalog missing a section leaves that
                // section empty, because Rows yields an empty list for absent keys.
                Clear();
                // Read with Whole, so 2.6 becomes 3 and a string value falls back to 0.
                _version = MiniJson.Whole(root, "v", 0);
                foreach (object entry in MiniJson.Rows(root, "triggers")) {
                    // An entry that is not an object gives a null map, and every MiniJson reader
                    // then returns its fallback. The entry therefore gets an empty id and is
                    // dropped below.
                    Dictionary<string, object> m = MiniJson.Map(entry);
                    TriggerInfo trigger = new TriggerInfo {
                        id = MiniJson.Text(m, "id", ""),
                        cost = MiniJson.Whole(m, "cost", 0)
                    };
                    // Empty ids are skipped, and the first entry with a given id wins; a later
                    // duplicate is dropped rather than overwriting it.
                    if (trigger.id.Length > 0 && !TriggerMap.ContainsKey(trigger.id)) {
                        TriggerList.Add(trigger);
                        TriggerMap[trigger.id] = trigger;
                    }
                }
                foreach (object entry in MiniJson.Rows(root, "elements")) {
                    Dictionary<string, object> m = MiniJson.Map(entry);
                    ElementInfo element = new ElementInfo {
                        id = MiniJson.Text(m, "id", ""),
                        cost = MiniJson.Whole(m, "cost", 0),
                        type = MiniJson.Text(m, "type", "Blunt")
                    };
                    // hamr defaults to the element's own cost, so an element with cost 4 and no
                    // hamr key gets hamr 4. It is read after the initializer because it needs
                    // cost.
                    element.hamr = MiniJson.Whole(m, "hamr", element.cost);
                    if (element.id.Length > 0 && !ElementMap.ContainsKey(element.id)) {
                        ElementList.Add(element);
                        ElementMap[element.id] = element;
                    }
                }
                foreach (object entry in MiniJson.Rows(root, "shapes")) {
                    Dictionary<string, object> m = MiniJson.Map(entry);
                    // Each fallback matches the ShapeInfo field initializer, so a missing key
                    // gives the same value as a default-constructed shape; count and weak fall
                    // back to 1, not 0. The megin cost is read under the key held in Plain.
                    ShapeInfo shape = new ShapeInfo {
                        id = MiniJson.Text(m, "id", ""),
                        family = MiniJson.Text(m, "family", ""),
                        kind = MiniJson.Text(m, "kind", ""),
                        cost = MiniJson.Whole(m, "cost", 0),
                        megin = MiniJson.Number(m, Plain, 0f),
                        cooldown = MiniJson.Number(m, "cooldown", 0f),
                        coef = MiniJson.Number(m, "coef", 0f),
                        count = MiniJson.Whole(m, "count", 1),
                        spread = MiniJson.Number(m, "spread", 0f),
                        speed = MiniJson.Number(m, "speed", 0f),
                        range = MiniJson.Number(m, "range", 0f),
                        radius = MiniJson.Number(m, "radius", 0f),
                        time = MiniJson.Number(m, "time", 0f),
                        amount = MiniJson.Number(m, "amount", 0f),
                        tick = MiniJson.Number(m, "tick", 0f),
                        push = MiniJson.Number(m, "push", 0f),
                        aim = MiniJson.Text(m, "aim", "aim"),
                        v1 = MiniJson.Flag(m, "v1", false),
                        pvp = MiniJson.Flag(m, "pvp", false),
                        strikes = MiniJson.Flag(m, "strikes", false),
                        element = MiniJson.Text(m, "element", "any"),
                        mods = MiniJson.Texts(m, "mods"),
                        master = MiniJson.Flag(m, "master", false),
                        oath = MiniJson.Whole(m, "oath", 0),
                        weak = MiniJson.Number(m, "weak", 1f),
                        hold = MiniJson.Number(m, "hold", 0f),
                        full = MiniJson.Number(m, "full", 0f),
                        pose = MiniJson.Text(m, "pose", ""),
                        tall = MiniJson.Number(m, "tall", 0f)
                    };
                    // Same first-wins rule as for triggers; Ready and this method's result depend
                    // only on how many shapes survive this check.
                    if (shape.id.Length > 0 && !ShapeMap.ContainsKey(shape.id)) {
                        ShapeList.Add(shape);
                        ShapeMap[shape.id] = shape;
                    }
                }
                foreach (object entry in MiniJson.Rows(root, "mods")) {
                    Dictionary<string, object> m = MiniJson.Map(entry);
                    // ranks falls back to 1, and kinds keeps only the string entries of its array.
                    ModInfo mod = new ModInfo {
                        id = MiniJson.Text(m, "id", ""),
                        cost = MiniJson.Whole(m, "cost", 0),
                        ranks = MiniJson.Whole(m, "ranks", 1),
                        per = MiniJson.Number(m, "per", 0f),
                        alt = MiniJson.Number(m, "alt", 0f),
                        kinds = MiniJson.Texts(m, "kinds")
                    };
                    if (mod.id.Length > 0 && !ModMap.ContainsKey(mod.id)) {
                        ModList.Add(mod);
                        ModMap[mod.id] = mod;
                    }
                }
                foreach (object entry in MiniJson.Rows(root, "oaths")) {
                    Dictionary<string, object> m = MiniJson.Map(entry);
                    // needs is a single string, while excludes and triggers are string lists whose
                    // non-string items are dropped.
                    OathInfo oath = new OathInfo {
                        id = MiniJson.Text(m, "id", ""),
                        refund = MiniJson.Whole(m, "refund", 0),
                        excludes = MiniJson.Texts(m, "excludes"),
                        needs = MiniJson.Text(m, "needs", ""),
                        triggers = MiniJson.Texts(m, "triggers"),
                        arg = MiniJson.Flag(m, "arg", false)
                    };
                    if (oath.id.Length > 0 && !OathMap.ContainsKey(oath.id)) {
                        OathList.Add(oath);
                        OathMap[oath.id] = oath;
                    }
                }
                // Weapon skills are appended as listed, with no check for empty or repeated names.
                WeaponList.AddRange(MiniJson.Texts(root, "weapons"));
                // Setting the flag here matters when Load is called directly before any accessor:
                // Ensure then sees it and never replaces this catalog with the embedded one.
                _loaded = true;
                // The catalog counts as usable only when at least one shape was kept. Triggers or
                // mods alone still give false, though they stay loaded.
                return ShapeList.Count > 0;
            }
        }

        /// <summary>
        /// Empties every list and map but leaves _version, which Load overwrites right after
        /// calling this.
        /// </summary>
        private static void Clear() {
            TriggerList.Clear();
            ElementList.Clear();
            ShapeList.Clear();
            ModList.Clear();
            OathList.Clear();
            WeaponList.Clear();
            TriggerMap.Clear();
            ElementMap.Clear();
            ShapeMap.Clear();
            ModMap.Clear();
            OathMap.Clear();
        }

        /// <summary>On first use, loads the catalog the assembly carries inside itself.</summary>
        private static void Ensure() {
            // Fast path that skips the lock once any load has happened. The second check inside
            // the lock stops two threads that both got past this one from loading twice.
            if (_loaded) {
                return;
            }
            lock (Gate) {
                if (_loaded) {
                    return;
                }
                // The flag is set before reading, so a missing resource or a read error is not
                // retried; later calls find an empty catalog.
                _loaded = true;
                string json = null;
                // Only IOException is swallowed here; a read failure of that kind just leaves json
                // null and the catalog empty.
                try {
                    // A missing resource gives a null stream rather than an exception, which
                    // leaves json null and skips Load.
                    using (Stream stream = typeof(Catalog).Assembly.GetManifestResourceStream(Resource)) {
                        if (stream != null) {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                                json = reader.ReadToEnd();
                            }
                        }
                    }
                } catch (IOException) {
                }
                if (json != null) {
                    // Load takes Gate again, which is the re-entrant case. Its result is ignored
                    // here, so an embedded catalog without shapes only shows up through Ready.
                    Load(json);
                }
            }
        }
    }
}
