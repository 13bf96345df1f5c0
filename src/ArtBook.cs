/*
 * Holds the arts book: a JSON document of powers, techniques, kinds, families, toggles, oath tiers
 * and per-tier coef scales, parsed into static lists with ordinal-keyed lookup maps. Every public
 * read calls Ensure first, which on first use loads the JSON embedded in the assembly under
 * Resource. A direct call to Load replaces whatever is held, and once any load has finished Ensure
 * never loads again. Load clears every table, then reads the sections in a fixed order so the tier
 * scales exist before each art's ShapeInfo is built as it is read. One lock serialises loading,
 * and a volatile flag gives Ensure a fast path without the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace MidgardPlus.Lodge
{
    // --- Arts & techniques ---------------------------------------------------------

    public sealed class ArtToggleInfo
    {
        /// <summary>
        /// The four values ReadToggles writes into sort, one for each toggles section: the single
        /// master object, then the families, masters and special lists.
        /// </summary>
        public const string SortMaster = "master";
        public const string SortFamily = "family";
        public const string SortTeacher = "teacher";
        public const string SortSpecial = "special";

        /// <summary>
        /// Holds the toggle's "default" flag from the book, false when the entry omits it.
        /// </summary>
        public bool fallback;
        public string id = "";
        public string sort = "";
        /// <summary>
        /// family is filled only for family toggles and master only for teacher toggles; every
        /// other toggle keeps "" in both.
        /// </summary>
        public string family = "";
        public string master = "";
    }

    public static class ArtBook
    {
        /// <summary>
        /// Manifest resource name that Ensure opens; if the assembly has nothing under this name,
        /// nothing loads and Ready stays false.
        /// </summary>
        public const string Resource = "MidgardPlusLodge.Data.arts.json";

        // Shape ids that name an art carry this prefix.
        public const string Prefix = "art.";
        // The shape kind every emitted art power declares.
        public const string Kind = "art";
        public const string Lodge = "lodge";

        /// <summary>
        /// Single lock around loading. Load and the slow path of Ensure take it, and because C#
        /// locks are re-entrant, Ensure can call Load while already holding it.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Volatile so Ensure's unlocked check sees the value written inside the lock; once true it
        /// stays true, because nothing in this class sets it back.
        /// </summary>
        static volatile bool _loaded;
        // Set while Load fills the tables, so a nested Ensure on the loading thread returns at once.
        static bool _filling;
        /// <summary>
        /// _hash and _version describe the last loaded book; Clear resets them to "" and 0.
        /// </summary>
        static string _hash = "";
        static int _version;

        /// <summary>
        /// Each table pairs a list, which keeps book order, with an ordinal map for lookup by id.
        /// Every add path checks the map first, so the list and map hold the same entries and the
        /// first entry for an id wins.
        /// </summary>
        static readonly List<ArtInfo> ArtList = new List<ArtInfo>();
        static readonly Dictionary<string, ArtInfo> ArtMap =
            new Dictionary<string, ArtInfo>(StringComparer.Ordinal);

        static readonly List<ArtKindInfo> KindList = new List<ArtKindInfo>();
        static readonly Dictionary<string, ArtKindInfo> KindMap =
            new Dictionary<string, ArtKindInfo>(StringComparer.Ordinal);

        static readonly List<ArtFamilyInfo> FamilyList = new List<ArtFamilyInfo>();
        static readonly Dictionary<string, ArtFamilyInfo> FamilyMap =
            new Dictionary<string, ArtFamilyInfo>(StringComparer.Ordinal);

        static readonly List<ArtToggleInfo> ToggleList = new List<ArtToggleInfo>();
        static readonly Dictionary<string, ArtToggleInfo> ToggleMap =
            new Dictionary<string, ArtToggleInfo>(StringComparer.Ordinal);

        static readonly List<OathTierInfo> TierList = new List<OathTierInfo>();
        static readonly Dictionary<string, OathTierInfo> TierMap =
            new Dictionary<string, OathTierInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a tier number to its coef multiplier, from tierRules.coefScale; a tier with no
        /// entry scales by 1 (see CoefScale).
        /// </summary>
        static readonly Dictionary<int, float> CoefScales = new Dictionary<int, float>();

        // The reader's name for a rank word is its index in the rank ladder.
        static readonly Dictionary<string, int> RankNames = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "gestr", 0 }, { "sveinn", 1 }, { "veidimadr", 2 }, { "drengr", 3 }, { "meistari", 4 }
        };

        /// <summary>
        /// Each of these getters runs Ensure first, so the first access to any of them can trigger
        /// loading of the bundled book.
        /// </summary>
        public static int Version { get { Ensure(); return _version; } }
        public static string Hash { get { Ensure(); return _hash; } }
        /// <summary>
        /// False when loading kept no art with a non-empty, unrepeated id, including when the
        /// bundled resource is missing.
        /// </summary>
        public static bool Ready { get { Ensure(); return ArtList.Count > 0; } }

        /// <summary>
        /// These return the live lists rather than copies; a later Load clears and refills them in
        /// place.
        /// </summary>
        public static IReadOnlyList<ArtInfo> Arts { get { Ensure(); return ArtList; } }
        public static IReadOnlyList<ArtKindInfo> Kinds { get { Ensure(); return KindList; } }
        public static IReadOnlyList<ArtFamilyInfo> Families { get { Ensure(); return FamilyList; } }
        public static IReadOnlyList<ArtToggleInfo> Toggles { get { Ensure(); return ToggleList; } }
        public static IReadOnlyList<OathTierInfo> OathTiers { get { Ensure(); return TierList; } }

        // The master toggle's id, as the book's toggles name it.
        public static string MasterToggle { get; private set; } = "megin_catalog";

        // ---- reads ---------------------------------------------------------------

        public static ArtInfo Art(string id)
        {
            // Lookup is exact and case-sensitive; a null or unknown id gives null.
            Ensure();
            ArtInfo art;
            return id != null && ArtMap.TryGetValue(id, out art) ? art : null;
        }

        // art.<id> names a granted art.
        public static bool IsArt(string shapeId)
        {
            return shapeId != null && shapeId.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// For example "art.fire" gives "fire"; null, or any id without the prefix, gives "".
        /// </summary>
        public static string IdOf(string shapeId)
        {
            return IsArt(shapeId) ? shapeId.Substring(Prefix.Length) : "";
        }

        public static ArtInfo ByShape(string shapeId)
        {
            // Non-art ids return null without touching the tables; art ids go through Art, which
            // may load the book.
            return IsArt(shapeId) ? Art(IdOf(shapeId)) : null;
        }

        // The shape a power art rides on. null for a technique, which casts
        // nothing of its own.
        public static ShapeInfo Shape(string shapeId)
        {
            ArtInfo art = ByShape(shapeId);
            return art != null && !art.technique ? art.shape : null;
        }

        public static ArtKindInfo KindInfo(string id)
        {
            Ensure();
            ArtKindInfo kind;
            return id != null && KindMap.TryGetValue(id, out kind) ? kind : null;
        }

        public static ArtFamilyInfo Family(string id)
        {
            Ensure();
            ArtFamilyInfo family;
            return id != null && FamilyMap.TryGetValue(id, out family) ? family : null;
        }

        public static ArtToggleInfo Toggle(string id)
        {
            Ensure();
            ArtToggleInfo toggle;
            return id != null && ToggleMap.TryGetValue(id, out toggle) ? toggle : null;
        }

        public static OathTierInfo OathTier(string id)
        {
            Ensure();
            OathTierInfo tier;
            return id != null && TierMap.TryGetValue(id, out tier) ? tier : null;
        }

        // The per-master teacher toggle of a master, "" if it has none.
        public static string TeacherToggle(string master)
        {
            // Scans the list in book order, so if two teacher toggles name the same master, the
            // first one listed wins. Family and special toggles never match because their sort
            // differs.
            Ensure();
            foreach (ArtToggleInfo toggle in ToggleList)
            {
                if (toggle.sort == ArtToggleInfo.SortTeacher && toggle.master == master)
                {
                    return toggle.id;
                }
            }
            return "";
        }

        public static float CoefScale(int tier)
        {
            // During Load this Ensure call returns at once because _filling is set, so MakeShape
            // sees the scales ReadRules has just read.
            Ensure();
            float scale;
            return CoefScales.TryGetValue(tier, out scale) ? scale : 1f;
        }

        public static int RankOf(string name)
        {
            int rank;
            // A null or unknown name gives 1, the index of "sveinn", which is also the rank Read
            // falls back to when an unlock gives none.
            return name != null && RankNames.TryGetValue(name, out rank) ? rank : 1;
        }

        // ---- hashing -------------------------------------------------------------

        // 64-bit FNV-1a on the CR/LF-normalised UTF-8 bytes, which keeps the hash
        // identical whatever line ending a checkout or a rebuild used.
        public static string HashOf(string json)
        {
            // Starts from the standard FNV-1a 64-bit offset basis. Each byte is XORed in and the
            // result multiplied by the FNV prime, with ulong arithmetic wrapping on overflow.
            ulong hash = 0xCBF29CE484222325UL;
            // Removing every CR makes "a\r\nb" and "a\nb" hash the same; a null input hashes like
            // the empty string.
            byte[] bytes = Encoding.UTF8.GetBytes((json ?? "").Replace("\r", ""));
            foreach (byte b in bytes)
            {
                hash ^= b;
                hash *= 0x100000001B3UL;
            }
            // Always sixteen lowercase hex digits, zero-padded.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        // ---- loading -------------------------------------------------------------

        public static bool Load(string json)
        {
            // Parsing happens before the lock is taken; only clearing and refilling the tables is
            // serialised.
            Dictionary<string, object> root = MiniJson.Map(MiniJson.Parse(json ?? ""));
            lock (Gate)
            {
                // Clearing first means a new book never mixes with the previous one; after a root
                // that is not a map, every table stays empty.
                Clear();
                // This is set before the readers run. CoefScale, called from MakeShape, goes
                // through Ensure. With _filling set, that call returns at once instead of loading
                // the bundled book inside this load.
                _filling = true;
                // Even a failed parse counts as loaded, so Ensure will not fall back to the
                // bundled book afterwards.
                if (root == null)
                {
                    _filling = false;
                    _loaded = true;
                    return false;
                }

                _version = MiniJson.Whole(root, "v", 0);
                // The hash covers the raw text, so reformatting the JSON changes it even when
                // every value read stays the same.
                _hash = HashOf(json);

                // ReadRules must run before the powers are read, because MakeShape looks up
                // CoefScales as each art is built.
                ReadRules(root);
                ReadKinds(root);
                ReadFamilies(root);
                ReadToggles(root);
                ReadTiers(root);

                // Powers are added before techniques, and Add keeps the first entry for each id,
                // so a technique that reuses a power's id is dropped.
                foreach (object item in MiniJson.Rows(root, "powers"))
                {
                    Add(Read(MiniJson.Map(item), false));
                }
                foreach (object item in MiniJson.Rows(root, "techniques"))
                {
                    Add(Read(MiniJson.Map(item), true));
                }

                _filling = false;
                _loaded = true;
                // Returns true only when at least one art was kept.
                return ArtList.Count > 0;
            }
        }

        /// <summary>
        /// Skips null rows, empty ids and ids already held.
        /// </summary>
        static void Add(ArtInfo art)
        {
            if (art == null || art.id.Length == 0 || ArtMap.ContainsKey(art.id))
            {
                return;
            }
            ArtList.Add(art);
            ArtMap[art.id] = art;
        }

        // The multipliers the coef is scaled by per tier.
        static void ReadRules(Dictionary<string, object> root)
        {
            // Keys under coefScale are tier numbers written as text. A key that is not an
            // invariant-culture integer, or a value that is not a boxed double, is skipped; for
            // example {"3": 1.5} makes CoefScale(3) return 1.5f.
            Dictionary<string, object> rules = MiniJson.Map(root.TryGetValue("tierRules", out object raw) ? raw : null);
            Dictionary<string, object> scales = MiniJson.Map(rules != null && rules.TryGetValue("coefScale", out object inner) ? inner : null);
            if (scales == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> pair in scales)
            {
                int tier;
                if (int.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out tier)
                    && pair.Value is double scale)
                {
                    CoefScales[tier] = (float)scale;
                }
            }
        }

        static void ReadKinds(Dictionary<string, object> root)
        {
            // Each key under kinds is a kind id, and its object supplies cost and cooldown, both 0
            // when missing.
            Dictionary<string, object> kinds = MiniJson.Map(root.TryGetValue("kinds", out object raw) ? raw : null);
            if (kinds == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> pair in kinds)
            {
                Dictionary<string, object> map = MiniJson.Map(pair.Value);
                var kind = new ArtKindInfo
                {
                    id = pair.Key,
                    cost = MiniJson.Number(map, "cost", 0f),
                    cooldown = MiniJson.Number(map, "cooldown", 0f)
                };
                if (KindMap.ContainsKey(kind.id))
                {
                    continue;
                }
                KindList.Add(kind);
                KindMap[kind.id] = kind;
            }
        }

        static void ReadFamilies(Dictionary<string, object> root)
        {
            // Each key under families is a family id; group, branch and master default to "" when
            // the entry omits them.
            Dictionary<string, object> families = MiniJson.Map(root.TryGetValue("families", out object raw) ? raw : null);
            if (families == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> pair in families)
            {
                Dictionary<string, object> map = MiniJson.Map(pair.Value);
                var family = new ArtFamilyInfo
                {
                    id = pair.Key,
                    group = MiniJson.Text(map, "group", ""),
                    branch = MiniJson.Text(map, "branch", ""),
                    master = MiniJson.Text(map, "master", "")
                };
                if (FamilyMap.ContainsKey(family.id))
                {
                    continue;
                }
                FamilyList.Add(family);
                FamilyMap[family.id] = family;
            }
        }

        static void ReadToggles(Dictionary<string, object> root)
        {
            Dictionary<string, object> toggles = MiniJson.Map(root.TryGetValue("toggles", out object raw) ? raw : null);
            if (toggles == null)
            {
                return;
            }

            // The master toggle is a single object, not a list. Its id replaces MasterToggle, and
            // if the id is missing the current MasterToggle is kept.
            Dictionary<string, object> master = MiniJson.Map(toggles.TryGetValue("master", out object masterRaw) ? masterRaw : null);
            if (master != null)
            {
                MasterToggle = MiniJson.Text(master, "id", MasterToggle);
                AddToggle(new ArtToggleInfo { id = MasterToggle, sort = ArtToggleInfo.SortMaster, fallback = MiniJson.Flag(master, "default", false) });
            }

            // The family, teacher and special toggles come from three lists, read in that order.
            // AddToggle drops any entry whose id is empty or already taken, including a clash with
            // the master toggle's id.
            foreach (object item in MiniJson.Rows(toggles, "families"))
            {
                Dictionary<string, object> map = MiniJson.Map(item);
                AddToggle(new ArtToggleInfo
                {
                    id = MiniJson.Text(map, "id", ""),
                    sort = ArtToggleInfo.SortFamily,
                    family = MiniJson.Text(map, "family", ""),
                    fallback = MiniJson.Flag(map, "default", false)
                });
            }
            foreach (object item in MiniJson.Rows(toggles, "masters"))
            {
                Dictionary<string, object> map = MiniJson.Map(item);
                AddToggle(new ArtToggleInfo
                {
                    id = MiniJson.Text(map, "id", ""),
                    sort = ArtToggleInfo.SortTeacher,
                    master = MiniJson.Text(map, "master", ""),
                    fallback = MiniJson.Flag(map, "default", false)
                });
            }
            foreach (object item in MiniJson.Rows(toggles, "special"))
            {
                Dictionary<string, object> map = MiniJson.Map(item);
                AddToggle(new ArtToggleInfo
                {
                    id = MiniJson.Text(map, "id", ""),
                    sort = ArtToggleInfo.SortSpecial,
                    fallback = MiniJson.Flag(map, "default", false)
                });
            }
        }

        static void AddToggle(ArtToggleInfo toggle)
        {
            if (toggle.id.Length == 0 || ToggleMap.ContainsKey(toggle.id))
            {
                return;
            }
            ToggleList.Add(toggle);
            ToggleMap[toggle.id] = toggle;
        }

        static void ReadTiers(Dictionary<string, object> root)
        {
            // Oath tiers are a list of objects keyed by id; numeric fields default to 0 and text
            // fields to "".
            foreach (object item in MiniJson.Rows(root, "oathTiers"))
            {
                Dictionary<string, object> map = MiniJson.Map(item);
                var tier = new OathTierInfo
                {
                    id = MiniJson.Text(map, "id", ""),
                    boost = MiniJson.Number(map, "boost", 0f),
                    costCut = MiniJson.Number(map, "costCut", 0f),
                    onBreak = MiniJson.Text(map, "onBreak", ""),
                    onUse = MiniJson.Text(map, "onUse", ""),
                    uses = MiniJson.Whole(map, "uses", 0),
                    time = MiniJson.Number(map, "time", 0f),
                    toggle = MiniJson.Text(map, "toggle", "")
                };
                // Rows with no id, or with an id seen earlier, are skipped.
                if (tier.id.Length == 0 || TierMap.ContainsKey(tier.id))
                {
                    continue;
                }
                TierList.Add(tier);
                TierMap[tier.id] = tier;
            }
        }

        static ArtInfo Read(Dictionary<string, object> map, bool technique)
        {
            if (map == null)
            {
                return null;
            }

            // Techniques are built as TechInfo so they can carry a stance; the technique field set
            // below records the same choice.
            ArtInfo art = technique ? (ArtInfo)new TechInfo() : new ArtInfo();
            art.id = MiniJson.Text(map, "id", "");
            art.family = MiniJson.Text(map, "family", "");
            art.group = MiniJson.Text(map, "family_group", "");
            art.affinity = MiniJson.Text(map, "affinity", "");
            // The tier is clamped to 1..5: 7 becomes 5, 0 or a negative becomes 1, and a missing
            // tier reads as 1.
            art.tier = Math.Max(1, Math.Min(5, MiniJson.Whole(map, "tier", 1)));
            art.kind = MiniJson.Text(map, "mechanic_kind", "");
            art.cost = MiniJson.Number(map, "cost", 0f);
            art.cooldown = MiniJson.Number(map, "cooldown", 0f);
            art.teacher = MiniJson.Text(map, "teacher", "");
            art.covered = MiniJson.Texts(map, "covered_by");
            art.build = MiniJson.Text(map, "build", "");
            art.toggle = MiniJson.Text(map, "toggle_group", "");
            art.extraToggle = MiniJson.Text(map, "extra_toggle", "");
            art.oaths = MiniJson.Texts(map, "oath_synergies");
            art.visual = MiniJson.Texts(map, "visual");
            art.technique = technique;

            // The unlock object gates the art. bosses defaults to 0, rank to "sveinn" (index 1
            // through RankOf), and license to false.
            Dictionary<string, object> gate = MiniJson.Map(map.TryGetValue("unlock", out object unlockRaw) ? unlockRaw : null);
            art.bosses = MiniJson.Whole(gate, "bosses", 0);
            art.rank = RankOf(MiniJson.Text(gate, "rank", "sveinn"));
            art.license = MiniJson.Flag(gate, "license", false);

            // Each params entry is copied unchanged into art.parameters, keeping the type it was
            // parsed as.
            Dictionary<string, object> parameters = MiniJson.Map(map.TryGetValue("params", out object paramsRaw) ? paramsRaw : null);
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> pair in parameters)
                {
                    art.parameters[pair.Key] = pair.Value;
                }
            }

            // An element that Catalog.Element does not know falls back to "megin", so art.element
            // is either a known element or "megin".
            string element = art.S("element", "megin");
            art.element = Catalog.Element(element) != null ? element : "megin";

            if (art is TechInfo tech)
            {
                tech.stance = StanceOf(art);
            }

            art.shape = MakeShape(art);
            return art;
        }

        // The stance a technique carries, taken from the stance it covers.
        static string StanceOf(ArtInfo art)
        {
            // For example covered_by ["stance:x"] gives "x". With no stance entry, the id "tech_y"
            // gives "y", and any other id is used whole.
            foreach (string cover in art.covered)
            {
                if (cover.StartsWith("stance:", StringComparison.Ordinal))
                {
                    return cover.Substring("stance:".Length);
                }
            }
            return art.id.StartsWith("tech_", StringComparison.Ordinal)
                ? art.id.Substring("tech_".Length)
                : art.id;
        }

        // The shared sizing of a power art, taken from its parameters and its
        // tier rules.
        static ShapeInfo MakeShape(ArtInfo art)
        {
            // cost is the tier's part price from ArtRules.Parts, while megin and cooldown carry
            // the book's values unchanged. The coef passes CoefScale(art.tier) as the default
            // beside the "coefScale" key, so a tier with no scale entry multiplies by 1. count is
            // at least 1, element "megin" becomes "none", and mods is a new list built from
            // ArtKinds.Mods for the art's kind. pvp, strikes, master and sole are fixed false,
            // oath 0, weak 1 and pack "".
            return new ShapeInfo
            {
                id = art.ShapeId,
                family = art.affinity,
                kind = Kind,
                cost = ArtRules.Parts(art.tier),
                megin = art.cost,
                cooldown = art.cooldown,
                coef = art.F("coef", 0f) * art.F("coefScale", CoefScale(art.tier)),
                count = Math.Max(1, art.I("count", 1)),
                spread = art.F("spread", 0f),
                speed = art.F("speed", 0f),
                range = art.F("range", 0f),
                radius = art.F("radius", 0f),
                time = art.F("time", 0f),
                amount = art.F("amount", 0f),
                tick = art.F("tick", 0f),
                push = art.F("push", 0f),
                aim = "aim",
                v1 = true,
                pvp = false,
                strikes = false,
                element = art.element == "megin" ? "none" : art.element,
                mods = new List<string>(ArtKinds.Mods(art.kind)),
                master = false,
                oath = 0,
                weak = 1f,
                pack = "",
                bosses = art.bosses,
                rank = art.rank,
                sole = false
            };
        }

        /// <summary>
        /// Empties every table but leaves MasterToggle, _loaded and _filling alone; both callers
        /// hold Gate.
        /// </summary>
        static void Clear()
        {
            _version = 0;
            _hash = "";
            ArtList.Clear();
            ArtMap.Clear();
            KindList.Clear();
            KindMap.Clear();
            FamilyList.Clear();
            FamilyMap.Clear();
            ToggleList.Clear();
            ToggleMap.Clear();
            TierList.Clear();
            TierMap.Clear();
            CoefScales.Clear();
        }

        // ---- the bundled book ----------------------------------------------------

        static void Ensure()
        {
            // Fast path once any load has finished, taken without the lock.
            if (_loaded)
            {
                return;
            }

            lock (Gate)
            {
                // Checked again under the lock, because another thread may have loaded in the
                // meantime. _filling means this thread is already inside Load, where loading the
                // bundle would wipe the tables being filled.
                if (_loaded || _filling)
                {
                    return;
                }

                string json = null;
                try
                {
                    // A missing resource gives a null stream, which leaves json null. Only
                    // IOException is caught, so any other exception escapes before _loaded is set.
                    using (Stream stream = typeof(ArtBook).Assembly.GetManifestResourceStream(Resource))
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                json = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }

                if (json != null)
                {
                    Load(json);
                }
                // Set even when nothing loaded, so a missing or unreadable bundle is tried only
                // once.
                _loaded = true;
            }
        }
    }
}
