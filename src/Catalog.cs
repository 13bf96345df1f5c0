/*
 * Holds the power catalogue read from JSON embedded in the assembly: triggers, elements, shapes,
 * mods, oaths and weapon skill names. The getters and lookups call Ensure before reading, and
 * Shape does so only after ArtBook declines the id. On first use Ensure reads the base resource
 * and then merges each extra catalog resource, all under one lock. Each kind is kept twice: a list
 * in file order for listing, and an ordinal dictionary for lookup by id, and Read keeps the two in
 * step. Load replaces the contents and sets the version, while Extend and Merge only add ids not
 * already present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace MidgardPlus.Lodge
{
    [Serializable]
    public sealed class TriggerInfo
    {
        public string id = "";

        public int cost;
    }

    /// <summary>
    /// One element row. type falls back to Blunt when the row omits it. When hamr is omitted, Read
    /// sets it to the row's cost, so a row with cost 3 and no hamr gets hamr 3.
    /// </summary>
    [Serializable]
    public sealed class ElementInfo
    {
        public string id = "";

        public string type = "Blunt";

        public int cost;

        public int hamr;
    }

    /// <summary>
    /// One shape row as ReadShape fills it. Numbers the row leaves out read as 0, except count and
    /// weak, which read as 1. aim falls back to aim and element to any, and these initialisers
    /// match the fallbacks ReadShape passes.
    /// </summary>
    [Serializable]
    public sealed class ShapeInfo
    {
        public string id = "";

        public string family = "";

        public string kind = "";

        public int cost;

        /// <summary>
        /// Read from the key named by Catalog.Plain.
        /// </summary>
        public float megin;

        public float cooldown;

        public float coef;

        public int count = 1;

        public float spread;

        public float speed;

        public float range;

        public float radius;

        public float time;

        public float amount;

        public float tick;

        public float push;

        public string aim = "aim";

        public bool v1;

        public bool pvp;

        public bool strikes;

        public string element = "any";

        public List<string> mods = new List<string>();

        public bool master;

        public int oath;

        public float weak = 1f;

        public float hold;

        public float full;

        public string pose = "";

        public float tall;

        public string pack = "";

        public int bosses;

        public int rank;

        public bool sole;
    }

    /// <summary>
    /// One mod row. ranks falls back to 1 when missing, and kinds keeps only the string entries of
    /// its array.
    /// </summary>
    [Serializable]
    public sealed class ModInfo
    {
        public string id = "";

        public int cost;

        public int ranks = 1;

        public float per;

        public float alt;

        public List<string> kinds = new List<string>();
    }

    /// <summary>
    /// One oath row. Both lists keep only string items, and arg is true only for a JSON true.
    /// </summary>
    [Serializable]
    public sealed class OathInfo
    {
        public string id = "";

        public int refund;

        public List<string> excludes = new List<string>();

        public string needs = "";

        public List<string> triggers = new List<string>();

        public bool arg;

        public string pack = "";
    }

    public static class Catalog
    {
        /// <summary>
        /// The base resource. Ensure reads it with Load, and MergeExtras skips it by exact name.
        /// </summary>
        public const string Resource = "MidgardPlusLodge.Data.catalog.json";

        /// <summary>
        /// Prefix of the extra resources. A name must start with it and end in .json to be merged,
        /// and the base name matches both tests too, hence its explicit skip.
        /// </summary>
        public const string Extras = "MidgardPlusLodge.Data.catalog.";

        public const string Plain = "megin";

        /// <summary>Shape ids as the catalogue writes them, for the looks that switch on them.</summary>
        public const string Orb = "orb", Ironhide = "ironhide", Mend = "mend", Skin = "skin", Bulwark = "bulwark",
            Foresight = "foresight", Coat = "coat", Strike = "strike", Brand = "brand", Mist = "mist", Snare = "snare",
            Stake = "stake", Rush = "rush", Slip = "slip", Quake = "quake", Hush = "hush", Pull = "pull",
            Thread = "thread", Nova = "nova", Pillar = "pillar", Aurora = "aurora", Spear = "spear", Comet = "comet",
            Mark = "mark", Fetter = "fetter";

        /// <summary>
        /// Guards every list and map. Monitor locks are reentrant, so Merge may hold it while Read
        /// takes it again, and Ensure may hold it while Load and MergeExtras run.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Each list keeps the first row seen for every id, in file order, and the matching map
        /// below indexes the same objects by exact, case-sensitive id.
        /// </summary>
        private static readonly List<TriggerInfo> TriggerList = new List<TriggerInfo>();

        private static readonly List<ElementInfo> ElementList = new List<ElementInfo>();

        private static readonly List<ShapeInfo> ShapeList = new List<ShapeInfo>();

        private static readonly List<ModInfo> ModList = new List<ModInfo>();

        private static readonly List<OathInfo> OathList = new List<OathInfo>();

        /// <summary>
        /// Has no map: AddRange appends every string, duplicates included, and Weapon searches it
        /// linearly.
        /// </summary>
        private static readonly List<string> WeaponList = new List<string>();

        private static readonly Dictionary<string, TriggerInfo> TriggerMap = new Dictionary<string, TriggerInfo>(StringComparer.Ordinal);

        private static readonly Dictionary<string, ElementInfo> ElementMap = new Dictionary<string, ElementInfo>(StringComparer.Ordinal);

        private static readonly Dictionary<string, ShapeInfo> ShapeMap = new Dictionary<string, ShapeInfo>(StringComparer.Ordinal);

        private static readonly Dictionary<string, ModInfo> ModMap = new Dictionary<string, ModInfo>(StringComparer.Ordinal);

        private static readonly Dictionary<string, OathInfo> OathMap = new Dictionary<string, OathInfo>(StringComparer.Ordinal);

        /// <summary>
        /// True once any Read has parsed its text, or once Ensure has begun loading. Ensure reads
        /// the embedded resources only while this is false, so a Load called before the first
        /// getter replaces them entirely.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Set only once the first load, extras included, has finished, so a reader that skips the
        /// lock never sees a half-filled catalogue.
        /// </summary>
        private static volatile bool _ensured;

        /// <summary>
        /// The v number of the last Load. Extend leaves it as it is, and it reads as 0 when the
        /// file has none.
        /// </summary>
        private static int _version;

        public static int Version
        {
            get
            {
                Ensure();

                return _version;
            }
        }

        /// <summary>
        /// True when at least one shape is loaded from any source. A missing base resource, or one
        /// that does not parse and has no extras with shapes, leaves it false.
        /// </summary>
        public static bool Ready
        {
            get
            {
                Ensure();

                return ShapeList.Count > 0;
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so shapes added later by Extend or Merge show
        /// through to a caller already holding it. The getters below do the same.
        /// </summary>
        public static IReadOnlyList<ShapeInfo> Shapes
        {
            get
            {
                Ensure();

                return ShapeList;
            }
        }

        public static IReadOnlyList<TriggerInfo> Triggers
        {
            get
            {
                Ensure();

                return TriggerList;
            }
        }

        public static IReadOnlyList<ElementInfo> Elements
        {
            get
            {
                Ensure();

                return ElementList;
            }
        }

        public static IReadOnlyList<ModInfo> Mods
        {
            get
            {
                Ensure();

                return ModList;
            }
        }

        public static IReadOnlyList<OathInfo> Oaths
        {
            get
            {
                Ensure();

                return OathList;
            }
        }

        public static IReadOnlyList<string> Weapons
        {
            get
            {
                Ensure();

                return WeaponList;
            }
        }

        /// <summary>
        /// Ids that ArtBook claims are answered by ArtBook before the catalogue is loaded or
        /// consulted. A null or unknown id gives null.
        /// </summary>
        public static ShapeInfo Shape(string id)
        {
            if (ArtBook.IsArt(id))
            {
                return ArtBook.Shape(id);
            }

            Ensure();

            ShapeInfo shape;

            return id != null && ShapeMap.TryGetValue(id, out shape) ? shape : null;
        }

        public static TriggerInfo Trigger(string id)
        {
            Ensure();

            TriggerInfo trigger;

            return id != null && TriggerMap.TryGetValue(id, out trigger) ? trigger : null;
        }

        public static ElementInfo Element(string id)
        {
            Ensure();

            ElementInfo element;

            return id != null && ElementMap.TryGetValue(id, out element) ? element : null;
        }

        public static ModInfo Mod(string id)
        {
            Ensure();

            ModInfo mod;

            return id != null && ModMap.TryGetValue(id, out mod) ? mod : null;
        }

        public static OathInfo Oath(string id)
        {
            Ensure();

            OathInfo oath;

            return id != null && OathMap.TryGetValue(id, out oath) ? oath : null;
        }

        /// <summary>
        /// An exact, case-sensitive match against the weapons array. A null skill gives false.
        /// </summary>
        public static bool Weapon(string skill)
        {
            Ensure();

            return skill != null && WeaponList.Contains(skill);
        }

        /// <summary>
        /// Clears everything and reads json as the new base. When the text does not parse, it
        /// returns false and the previous contents stay.
        /// </summary>
        public static bool Load(string json)
        {
            return Read(json, true);
        }

        /// <summary>
        /// Adds only rows whose ids are new, so an existing id keeps its first definition.
        /// </summary>
        public static bool Extend(string json)
        {
            return Read(json, false);
        }

        /// <summary>
        /// Parses before taking the lock, so bad text returns false with nothing cleared. The
        /// result tells whether the catalogue now has any shape at all, so an Extend that adds no
        /// shapes still returns true when earlier shapes exist.
        /// </summary>
        private static bool Read(string json, bool fresh)
        {
            Dictionary<string, object> root = MiniJson.Map(MiniJson.Parse(json));

            if (root == null)
            {
                return false;
            }

            lock (Gate)
            {
                if (fresh)
                {
                    Clear();

                    // Only a fresh load sets the version.
                    _version = MiniJson.Whole(root, "v");
                }

                foreach (object row in MiniJson.Rows(root, "triggers"))
                {
                    Dictionary<string, object> map = MiniJson.Map(row);

                    TriggerInfo info = new TriggerInfo
                    {
                        id = MiniJson.Text(map, "id", ""),

                        cost = MiniJson.Whole(map, "cost")
                    };

                    // A row with an empty or missing id is dropped, and so is a row that is not an
                    // object, whose id reads as empty. A repeated id keeps the row read first,
                    // whether it came from this text or an earlier one.
                    if (info.id.Length > 0 && !TriggerMap.ContainsKey(info.id))
                    {
                        TriggerList.Add(info);

                        TriggerMap[info.id] = info;
                    }
                }

                foreach (object row in MiniJson.Rows(root, "elements"))
                {
                    Dictionary<string, object> map = MiniJson.Map(row);

                    ElementInfo info = new ElementInfo
                    {
                        id = MiniJson.Text(map, "id", ""),

                        cost = MiniJson.Whole(map, "cost"),

                        type = MiniJson.Text(map, "type", "Blunt")
                    };

                    // Set after the initialiser because its fallback is the cost just read.
                    info.hamr = MiniJson.Whole(map, "hamr", info.cost);

                    if (info.id.Length > 0 && !ElementMap.ContainsKey(info.id))
                    {
                        ElementList.Add(info);

                        ElementMap[info.id] = info;
                    }
                }

                foreach (object row in MiniJson.Rows(root, "shapes"))
                {
                    ShapeInfo info = ReadShape(MiniJson.Map(row));

                    if (info.id.Length > 0 && !ShapeMap.ContainsKey(info.id))
                    {
                        ShapeList.Add(info);

                        ShapeMap[info.id] = info;
                    }
                }

                foreach (object row in MiniJson.Rows(root, "mods"))
                {
                    Dictionary<string, object> map = MiniJson.Map(row);

                    ModInfo info = new ModInfo
                    {
                        id = MiniJson.Text(map, "id", ""),

                        cost = MiniJson.Whole(map, "cost"),

                        ranks = MiniJson.Whole(map, "ranks", 1),

                        per = MiniJson.Number(map, "per"),

                        alt = MiniJson.Number(map, "alt"),

                        kinds = MiniJson.Texts(map, "kinds")
                    };

                    if (info.id.Length > 0 && !ModMap.ContainsKey(info.id))
                    {
                        ModList.Add(info);

                        ModMap[info.id] = info;
                    }
                }

                foreach (object row in MiniJson.Rows(root, "oaths"))
                {
                    Dictionary<string, object> map = MiniJson.Map(row);

                    OathInfo info = new OathInfo
                    {
                        id = MiniJson.Text(map, "id", ""),

                        refund = MiniJson.Whole(map, "refund"),

                        excludes = MiniJson.Texts(map, "excludes"),

                        needs = MiniJson.Text(map, "needs", ""),

                        triggers = MiniJson.Texts(map, "triggers"),

                        arg = MiniJson.Flag(map, "arg"),

                        pack = MiniJson.Text(map, "pack", "")
                    };

                    if (info.id.Length > 0 && !OathMap.ContainsKey(info.id))
                    {
                        OathList.Add(info);

                        OathMap[info.id] = info;
                    }
                }

                // Appended without a duplicate check, so an extra that lists names already present
                // repeats them.
                WeaponList.AddRange(MiniJson.Texts(root, "weapons"));

                // Marks the catalogue loaded, which stops a later Ensure from reading the embedded
                // resources over it.
                _loaded = true;

                return ShapeList.Count > 0;
            }
        }

        /// <summary>
        /// Reads every field by its key. A null map yields all fallbacks and an empty id, so Read
        /// drops the row.
        /// </summary>
        private static ShapeInfo ReadShape(Dictionary<string, object> map)
        {
            return new ShapeInfo
            {
                id = MiniJson.Text(map, "id", ""),

                family = MiniJson.Text(map, "family", ""),

                kind = MiniJson.Text(map, "kind", ""),

                cost = MiniJson.Whole(map, "cost"),

                megin = MiniJson.Number(map, Plain),

                cooldown = MiniJson.Number(map, "cooldown"),

                coef = MiniJson.Number(map, "coef"),

                count = MiniJson.Whole(map, "count", 1),

                spread = MiniJson.Number(map, "spread"),

                speed = MiniJson.Number(map, "speed"),

                range = MiniJson.Number(map, "range"),

                radius = MiniJson.Number(map, "radius"),

                time = MiniJson.Number(map, "time"),

                amount = MiniJson.Number(map, "amount"),

                tick = MiniJson.Number(map, "tick"),

                push = MiniJson.Number(map, "push"),

                aim = MiniJson.Text(map, "aim", "aim"),

                v1 = MiniJson.Flag(map, "v1"),

                pvp = MiniJson.Flag(map, "pvp"),

                strikes = MiniJson.Flag(map, "strikes"),

                element = MiniJson.Text(map, "element", "any"),

                mods = MiniJson.Texts(map, "mods"),

                master = MiniJson.Flag(map, "master"),

                oath = MiniJson.Whole(map, "oath"),

                weak = MiniJson.Number(map, "weak", 1f),

                hold = MiniJson.Number(map, "hold"),

                full = MiniJson.Number(map, "full"),

                pose = MiniJson.Text(map, "pose", ""),

                tall = MiniJson.Number(map, "tall"),

                pack = MiniJson.Text(map, "pack", ""),

                bosses = MiniJson.Whole(map, "bosses"),

                rank = MiniJson.Whole(map, "rank"),

                sole = MiniJson.Flag(map, "sole")
            };
        }

        /// <summary>
        /// Counts shapes before and after Extend under the same lock, so the result is only the
        /// shapes this text added. For example, 40 before and 43 after gives 3, and unreadable text
        /// gives 0.
        /// </summary>
        public static int Merge(string json)
        {
            lock (Gate)
            {
                int before = ShapeList.Count;

                Extend(json);

                return ShapeList.Count - before;
            }
        }

        /// <summary>
        /// Empties each list together with its map so each pair stays in step. The version and
        /// _loaded are left to the caller.
        /// </summary>
        private static void Clear()
        {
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

        /// <summary>
        /// A double-checked load: the volatile flag lets later calls skip the lock, and the first
        /// caller to get the lock does the loading.
        /// </summary>
        private static void Ensure()
        {
            if (_ensured)
            {
                return;
            }

            lock (Gate)
            {
                // A Load, or a thread that won the lock first, has already filled the catalogue,
                // so only the fast-path flag remains to set.
                if (_loaded)
                {
                    _ensured = true;

                    return;
                }

                // Set before reading so that a failed read is not retried on every call; the
                // catalogue then stays empty.
                _loaded = true;

                string json = null;

                try
                {
                    // A resource absent from the assembly gives a null stream, which leaves json
                    // null.
                    using (Stream stream = typeof(Catalog).Assembly.GetManifestResourceStream(Resource))
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                json = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }

                // Extras are merged only when the base resource exists. Without it nothing loads
                // and Ready stays false.
                if (json != null)
                {
                    Load(json);

                    MergeExtras();
                }

                _ensured = true;
            }
        }

        // Additions from any embedded Data catalog.*.json resource. A file that does not parse
        // adds nothing, so the base catalogue stands.
        private static void MergeExtras()
        {
            // An IOException on any resource ends the loop. Extras merged before it stay, and
            // those after it are not read.
            try
            {
                Assembly assembly = typeof(Catalog).Assembly;

                // Names come in the order the assembly lists them. Because the first definition of
                // an id wins, an earlier extra shadows a later one with the same id, and no extra
                // can replace a base entry.
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name == Resource || !name.StartsWith(Extras, StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                // Extras go through Merge and so Extend, so they never clear the
                                // base or change the version.
                                Merge(reader.ReadToEnd());
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
