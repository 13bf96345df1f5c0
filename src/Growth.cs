/*
 * Parses a JSON book of progression data into static lists and settings that the rest of the code
 * reads through lazy accessors. The first public access runs Ensure, which reads the embedded
 * resource once under a lock and hands the text to Load. If Load is called directly first, the
 * data counts as loaded and the resource is never read. Load clears every list in place and
 * refills it section by section, dropping rows that fail their checks and usually keeping the
 * first of a repeated name. Lookups scan the lists with ordinal string equality and return null on
 * no match.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    // The progression data, read from the embedded growth.json. It holds the
    // tiers and the shape each one lends: size, layers, lights, sounds, aura,
    // aura layers, calm and dense. It also holds the aura itself, the look of
    // each affinity, the decorations, the mastery ranks and their caps, the
    // stances and their rules, the combos, and the paths with their perks.
    public static class Growth
    {
        /// <summary>
        /// The manifest resource name Ensure opens; when the assembly carries no resource by this
        /// name, nothing loads and Ready stays false.
        /// </summary>
        public const string Resource = "MidgardPlusLodge.Data.growth.json";

        /// <summary>
        /// Set once the data counts as loaded, by Ensure before it reads or by Load at its end;
        /// once true, Ensure never reads the resource again, even when the read found nothing.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// The lock shared by Ensure and Load; Ensure calls Load while holding it, which works
        /// because a thread may re-enter a lock it already owns.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Tiers in strictly rising order of their from value, each with an id equal to its 1-based
        /// position in this list.
        /// </summary>
        private static readonly List<TierInfo> TierList = new List<TierInfo>();
        private static readonly List<AffinityLook> AffinityList = new List<AffinityLook>();
        // The decorations, by name. A name given twice keeps its first row.
        private static readonly Dictionary<string, LookInfo> LookMap =
            new Dictionary<string, LookInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Mastery steps in strictly rising order of uses; MasteryRules reads step n at index n -
        /// 1.
        /// </summary>
        private static readonly List<MasteryStep> StepList = new List<MasteryStep>();
        // The mastery cap for each rank. An empty list lets every step count.
        private static readonly List<int> CapList = new List<int>();
        private static readonly List<StanceInfo> StanceList = new List<StanceInfo>();
        private static readonly List<ComboInfo> ComboList = new List<ComboInfo>();
        /// <summary>
        /// Replaced by a new object on each Load, so a caller holding an earlier Aura keeps the old
        /// values.
        /// </summary>
        private static AuraInfo _aura = new AuraInfo();
        // The paths and the points each rank grants. An empty points list
        // grants no points.
        private static readonly List<PathInfo> PathList = new List<PathInfo>();
        private static readonly List<int> RankPointList = new List<int>();

        /// <summary>
        /// These settings hold their declared defaults until a Load, which assigns every one again,
        /// either from the file or back to the same default when the key is absent.
        /// </summary>
        public static int PathRank { get; private set; } = 3;
        public static int LevelStep { get; private set; } = 5;
        public static int ContractStep { get; private set; } = 8;
        public static int ContractCap { get; private set; } = 6;
        public static int BurnCap { get; private set; } = 12;
        public static int PathFeeCap { get; private set; } = 4000;
        public static float MasterworkPace { get; private set; } = 1.5f;
        public static int MasterySlack { get; private set; } = 3;
        public static float StanceSwitch { get; private set; } = 1f;
        public static float FrontAngle { get; private set; } = 60f;
        public static int SenseMarks { get; private set; } = 8;
        public static float SenseFar { get; private set; } = 60f;
        public static float ComboWindow { get; private set; } = 4f;
        public static float ComboCooldown { get; private set; } = 10f;
        public static float OdrWindow { get; private set; } = 6f;
        public static string OdrAny { get; private set; } = "";
        public static int ComboRank { get; private set; } = 2;
        public static float BurstWindow { get; private set; } = 3f;
        public static float BurstFactor { get; private set; } = 2f;

        /// <summary>
        /// True only when at least one tier survived loading, so a missing resource, unreadable
        /// JSON and a file with no valid tier all read as not ready.
        /// </summary>
        public static bool Ready { get { Ensure(); return TierList.Count > 0; } }

        /// <summary>
        /// These return the live lists; a later Load clears and refills them in place, so a held
        /// reference sees the new contents.
        /// </summary>
        public static IReadOnlyList<TierInfo> Tiers { get { Ensure(); return TierList; } }
        public static IReadOnlyList<AffinityLook> Affinities { get { Ensure(); return AffinityList; } }
        public static IReadOnlyList<MasteryStep> MasterySteps { get { Ensure(); return StepList; } }
        public static IReadOnlyList<StanceInfo> Stances { get { Ensure(); return StanceList; } }
        public static IReadOnlyList<ComboInfo> Combos { get { Ensure(); return ComboList; } }
        public static AuraInfo Aura { get { Ensure(); return _aura; } }
        public static IReadOnlyList<PathInfo> Paths { get { Ensure(); return PathList; } }

        // The path named, or null: an id the book does not carry is nothing.
        public static PathInfo Path(string id)
        {
            Ensure();
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var p in PathList) if (p.id == id) return p;
            return null;
        }

        // The points a rank answers to. A rank past the listed ones takes the
        // last entry, and an empty list is no points.
        public static int RankPoints(int rank)
        {
            Ensure();
            // Example: with points [0, 2, 3], rank 1 gives 2, rank 9 falls to index 2 and gives 3,
            // and rank -1 gives 0; a negative entry in the file also reads as 0.
            if (RankPointList.Count == 0 || rank < 0) return 0;
            return Math.Max(0, RankPointList[Math.Min(rank, RankPointList.Count - 1)]);
        }

        // The affinity's look, or null: an id the file does not carry is no affinity.
        public static AffinityLook LookOf(string affinity)
        {
            Ensure();
            // Unlike Path, a null id is not rejected first; it just matches nothing, because Load
            // keeps only affinities with a non-empty id.
            foreach (var a in AffinityList) if (a.id == affinity) return a;
            return null;
        }

        // One decoration, or null: a name the file does not carry is nothing.
        public static LookInfo Look(string id)
        {
            Ensure();
            LookInfo found;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return id != null && LookMap.TryGetValue(id, out found) ? found : null;
        }

        // Every decoration the file carries.
        // Readonly, no allocation.
        public static IEnumerable<string> LookIds { get { Ensure(); return LookMap.Keys; } }

        public static StanceInfo Stance(string id)
        {
            Ensure();
            foreach (var s in StanceList) if (s.id == id) return s;
            return null;
        }

        /// <summary>
        /// Returns the first stance with that order after Load's sort; Load drops orders below 1,
        /// so an order of 0 or less always gives null.
        /// </summary>
        public static StanceInfo StanceAt(int order)
        {
            Ensure();
            foreach (var s in StanceList) if (s.order == order) return s;
            return null;
        }

        public static ComboInfo Combo(string id)
        {
            Ensure();
            foreach (var c in ComboList) if (c.id == id) return c;
            return null;
        }

        // The most mastery steps a rank allows. A rank past the listed caps
        // takes the last one, no cap is above the count of steps, and with no
        // caps loaded every step counts.
        public static int MasteryCap(int rank)
        {
            Ensure();
            if (CapList.Count == 0) return StepList.Count;
            // Example: caps [2, 4, 6] with five steps; rank 1 gives 4, rank 7 falls to index 2 and
            // gives 6 cut to 5, and rank -1 reads index 0 and gives 2.
            int index = Math.Max(0, Math.Min(CapList.Count - 1, rank));
            return Math.Max(0, Math.Min(StepList.Count, CapList[index]));
        }

        // Missing sections fall back to their defaults.
        // Rows without the required fields are skipped.
        public static bool Load(string json)
        {
            // Parsing happens before the lock; if the text is not a JSON object, this returns
            // false and leaves every list and setting as it was.
            var root = MiniJson.Map(MiniJson.Parse(json));
            if (root == null) return false;
            lock (Gate)
            {
                // Each list is cleared rather than replaced, so the references the accessors have
                // handed out stay valid.
                TierList.Clear();
                AffinityList.Clear();
                LookMap.Clear();
                StepList.Clear();
                CapList.Clear();
                StanceList.Clear();
                ComboList.Clear();
                PathList.Clear();
                RankPointList.Clear();
                foreach (var raw in MiniJson.Rows(root, "tiers"))
                {
                    var row = MiniJson.Map(raw);
                    var tier = new TierInfo
                    {
                        from = MiniJson.Whole(row, "from", 0),
                        size = MiniJson.Number(row, "size", 1f),
                        layers = MiniJson.Whole(row, "layers", 1),
                        lights = MiniJson.Whole(row, "lights", 0),
                        sounds = MiniJson.Whole(row, "sounds", 0),
                        aura = MiniJson.Number(row, "aura", 0f),
                        auraLayers = MiniJson.Whole(row, "auraLayers", 1),
                        calm = MiniJson.Number(row, "calm", 1f),
                        dense = MiniJson.Number(row, "dense", 1f)
                    };
                    // Rows must start at 1 or above and rise strictly. Example: from values 1, 5,
                    // 5, 3, 10 keep 1, 5 and 10 with ids 1, 2 and 3; later rows are dropped, not
                    // sorted in.
                    if (tier.from < 1) continue;
                    if (TierList.Count == 0 || tier.from > TierList[TierList.Count - 1].from)
                    {
                        tier.id = TierList.Count + 1;
                        TierList.Add(tier);
                    }
                }
                // Section yields an empty map for a missing or non-object section, so each aura
                // field then takes its default.
                var auraRow = Section(root, "aura");
                _aura = new AuraInfo
                {
                    from = MiniJson.Number(auraRow, "from", 0.20f),
                    range = MiniJson.Number(auraRow, "range", 40f),
                    others = MiniJson.Whole(auraRow, "others", 5),
                    refresh = MiniJson.Number(auraRow, "refresh", 7f),
                    flare = MiniJson.Number(auraRow, "flare", 1.2f),
                    chargeFrom = MiniJson.Number(auraRow, "chargeFrom", 30f),
                    chargeTime = MiniJson.Number(auraRow, "chargeTime", 0.35f),
                    particles = MiniJson.Whole(auraRow, "particles", 36),
                    lightRange = MiniJson.Number(auraRow, "lightRange", 3.5f),
                    lightPower = MiniJson.Number(auraRow, "lightPower", 0.6f)
                };
                foreach (var raw in MiniJson.Rows(root, "affinities"))
                {
                    var row = MiniJson.Map(raw);
                    var look = new AffinityLook
                    {
                        id = MiniJson.Text(row, "id", ""),
                        r = MiniJson.Number(row, "r", 1f),
                        g = MiniJson.Number(row, "g", 1f),
                        b = MiniJson.Number(row, "b", 1f),
                        look = MiniJson.Text(row, "look", ""),
                        speed = MiniJson.Number(row, "speed", 1f),
                        size = MiniJson.Number(row, "size", 1f)
                    };
                    // Only the id is required; repeated ids are all kept, and LookOf returns the
                    // first.
                    if (look.id.Length != 0) AffinityList.Add(look);
                }
                // The decorations. A row without a name is nothing; a name
                // held twice keeps the first.
                foreach (var raw in MiniJson.Rows(root, "looks"))
                {
                    var row = MiniJson.Map(raw);
                    var look = new LookInfo
                    {
                        id = MiniJson.Text(row, "id", ""),
                        prefabs = MiniJson.Texts(row, "prefabs")
                    };
                    if (look.id.Length != 0 && !LookMap.ContainsKey(look.id)) LookMap[look.id] = look;
                }
                var mastery = Section(root, "mastery");
                foreach (var raw in MiniJson.Rows(mastery, "ranks"))
                {
                    var row = MiniJson.Map(raw);
                    var step = new MasteryStep
                    {
                        uses = MiniJson.Whole(row, "uses", 0),
                        cost = MiniJson.Number(row, "cost", 0f),
                        cooldown = MiniJson.Number(row, "cooldown", 0f),
                        reach = MiniJson.Number(row, "reach", 0f)
                    };
                    // Example: uses 10, 25, 25, 0, 40 keep 10, 25 and 40; the zero is skipped and
                    // the second 25 fails the strict rise.
                    if (step.uses <= 0) continue;
                    if (StepList.Count == 0 || step.uses > StepList[StepList.Count - 1].uses)
                        StepList.Add(step);
                }
                foreach (var raw in MiniJson.Rows(mastery, "caps"))
                {
                    // An entry that is not a double becomes a cap of 0, and a fraction is
                    // truncated, so 2.9 gives 2; an entry's position is the rank MasteryCap reads
                    // it for.
                    CapList.Add(raw is double n ? (int)n : 0);
                }
                // Floored at 1, so the masterwork pace can only shorten a step's asking. Slack is
                // floored at 0, so it never lowers what Allowed grants.
                MasterworkPace = Math.Max(1f, MiniJson.Number(mastery, "masterwork", 1.5f));
                MasterySlack = Math.Max(0, MiniJson.Whole(mastery, "slack", 3));
                foreach (var raw in MiniJson.Rows(root, "stances"))
                {
                    var row = MiniJson.Map(raw);
                    var stance = new StanceInfo
                    {
                        id = MiniJson.Text(row, "id", ""),
                        order = MiniJson.Whole(row, "order", 0),
                        megin = MiniJson.Whole(row, "megin", 1),
                        rank = MiniJson.Whole(row, "rank", 2),
                        needs = MiniJson.Texts(row, "needs"),
                        kind = MiniJson.Text(row, "kind", "hold"),
                        drain = MiniJson.Number(row, "drain", 0f),
                        cost = MiniJson.Number(row, "cost", 0f),
                        cooldown = MiniJson.Number(row, "cooldown", 0f),
                        time = MiniJson.Number(row, "time", 0f),
                        guard = MiniJson.Number(row, "guard", 0f),
                        front = MiniJson.Number(row, "front", 0f),
                        rear = MiniJson.Number(row, "rear", 0f),
                        boost = MiniJson.Number(row, "boost", 0f),
                        costTimes = MiniJson.Number(row, "costTimes", 1f),
                        open = MiniJson.Number(row, "open", 0f),
                        openTime = MiniJson.Number(row, "openTime", 0f),
                        regen = MiniJson.Number(row, "regen", 1f),
                        stealth = MiniJson.Number(row, "stealth", 1f),
                        range = MiniJson.Number(row, "range", 0f),
                        look = MiniJson.Text(row, "look", ""),
                        noCast = MiniJson.Flag(row, "noCast", false),
                        hidden = MiniJson.Flag(row, "hidden", false)
                    };
                    // A stance needs an id and an order of at least 1. A repeated id keeps the
                    // first, found through the private overload that skips Ensure while the list
                    // is being filled.
                    if (stance.id.Length == 0 || stance.order < 1) continue;
                    if (Stance(StanceList, stance.id) != null) continue;
                    StanceList.Add(stance);
                }
                // Sorting by order lets Stances list them ascending. List.Sort is not stable, so
                // stances sharing an order have no set relative position.
                StanceList.Sort(delegate(StanceInfo a, StanceInfo b) { return a.order.CompareTo(b.order); });
                var rules = Section(root, "stanceRules");
                // Unlike the path settings below, these rule values are taken as read, with no
                // floor or cap.
                StanceSwitch = MiniJson.Number(rules, "switch", 1f);
                FrontAngle = MiniJson.Number(rules, "frontAngle", 60f);
                SenseMarks = MiniJson.Whole(rules, "senseMarks", 8);
                SenseFar = MiniJson.Number(rules, "senseFar", 60f);
                var combo = Section(root, "combo");
                ComboWindow = MiniJson.Number(combo, "window", 4f);
                ComboCooldown = MiniJson.Number(combo, "cooldown", 10f);
                OdrWindow = MiniJson.Number(combo, "odrWindow", 6f);
                OdrAny = MiniJson.Text(combo, "odrAny", "");
                ComboRank = MiniJson.Whole(combo, "rank", 2);
                foreach (var raw in MiniJson.Rows(combo, "pairs"))
                {
                    var row = MiniJson.Map(raw);
                    var pair = new ComboInfo
                    {
                        id = MiniJson.Text(row, "id", ""),
                        by = MiniJson.Text(row, "by", ""),
                        a = MiniJson.Text(row, "a", ""),
                        b = MiniJson.Text(row, "b", ""),
                        effect = MiniJson.Text(row, "effect", ""),
                        coef = MiniJson.Number(row, "coef", 0f),
                        radius = MiniJson.Number(row, "radius", 0f),
                        element = MiniJson.Text(row, "element", "megin"),
                        pack = MiniJson.Text(row, "pack", ""),
                        share = MiniJson.Number(row, "share", 0f)
                    };
                    // Only the id is required; repeated ids are all kept, and Combo returns the
                    // first.
                    if (pair.id.Length != 0) ComboList.Add(pair);
                }
                var pvp = Section(root, "pvp");
                BurstWindow = MiniJson.Number(pvp, "burstWindow", 3f);
                BurstFactor = MiniJson.Number(pvp, "burstFactor", 2f);
                var paths = Section(root, "paths");
                PathRank = MiniJson.Whole(paths, "rank", 3);
                // LevelStep and ContractStep are floored at 1 and the caps at 0, while PathRank is
                // taken as read.
                LevelStep = Math.Max(1, MiniJson.Whole(paths, "levelStep", 5));
                ContractStep = Math.Max(1, MiniJson.Whole(paths, "contractStep", 8));
                ContractCap = Math.Max(0, MiniJson.Whole(paths, "contractCap", 6));
                BurnCap = Math.Max(0, MiniJson.Whole(paths, "burnCap", 12));
                PathFeeCap = Math.Max(0, MiniJson.Whole(paths, "feeCap", 4000));
                foreach (var raw in MiniJson.Rows(paths, "rankPoints"))
                {
                    // As with the mastery caps, a non-double entry becomes 0 and a fraction is
                    // truncated; an entry's position is the rank RankPoints reads it for.
                    RankPointList.Add(raw is double n ? (int)n : 0);
                }
                foreach (var raw in MiniJson.Rows(paths, "list"))
                {
                    var row = MiniJson.Map(raw);
                    object passiveRow;
                    var p = new PathInfo
                    {
                        id = MiniJson.Text(row, "id", ""),
                        aff = MiniJson.Text(row, "aff", ""),
                        passive = Effect(MiniJson.Map(row != null && row.TryGetValue("passive", out passiveRow) ? passiveRow : null))
                    };
                    foreach (var rawStat in MiniJson.Rows(row, "stats"))
                    {
                        var s = MiniJson.Map(rawStat);
                        var made = new StatLine
                        {
                            id = MiniJson.Text(s, "id", ""),
                            per = MiniJson.Number(s, "per", 0f),
                            ranks = Math.Max(0, MiniJson.Whole(s, "ranks", 5))
                        };
                        // A stat needs an id and at least one rank; ranks default to 5 and
                        // negative ones become 0. A repeated id within one path keeps the first.
                        if (made.id.Length != 0 && made.ranks > 0 && p.stats.Find(delegate(StatLine x) { return x.id == made.id; }) == null)
                            p.stats.Add(made);
                    }
                    foreach (var rawPerk in MiniJson.Rows(row, "perks"))
                    {
                        var k = MiniJson.Map(rawPerk);
                        var made = new PerkInfo
                        {
                            id = MiniJson.Text(k, "id", ""),
                            points = Math.Max(1, MiniJson.Whole(k, "points", 1)),
                            effect = Effect(k)
                        };
                        // Perk ids are unique across the whole book. FindPerk covers paths already
                        // added, but this path is not in PathList yet, so its own perks are
                        // checked separately; the first perk with an id wins.
                        if (made.id.Length != 0 && FindPerk(made.id) == null &&
                            p.perks.Find(delegate(PerkInfo x) { return x.id == made.id; }) == null)
                            p.perks.Add(made);
                    }
                    // A path without an id, or with a repeated id, is dropped with all its stats
                    // and perks, so those perk ids stay free for later paths.
                    if (p.id.Length != 0 && Path(PathList, p.id) == null) PathList.Add(p);
                }
                // Marking loaded here stops a later Ensure from overwriting data passed to Load
                // directly with the embedded file.
                _loaded = true;
                return TierList.Count > 0;
            }
        }

        /// <summary>
        /// This and the other private lookups work on the list directly and skip Ensure, so Load
        /// can use them mid-fill.
        /// </summary>
        private static PathInfo Path(List<PathInfo> list, string id)
        {
            foreach (var p in list) if (p.id == id) return p;
            return null;
        }

        // A perk, found by name across every path.
        public static PerkInfo Perk(string id)
        {
            Ensure();
            return FindPerk(id);
        }

        /// <summary>
        /// Has no Ensure call, so Load can use it while PathList is only partly filled.
        /// </summary>
        private static PerkInfo FindPerk(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var p in PathList)
                foreach (var k in p.perks) if (k.id == id) return k;
            return null;
        }

        /// <summary>
        /// Every number defaults to 0 and every text to empty, so an absent key adds nothing to a
        /// path's passive or a perk.
        /// </summary>
        private static PathEffect Effect(Dictionary<string, object> map)
        {
            if (map == null) return new PathEffect();
            return new PathEffect
            {
                families = MiniJson.Texts(map, "families"),
                when = MiniJson.Text(map, "when", ""),
                megin = MiniJson.Number(map, "megin", 0f),
                cooldown = MiniJson.Number(map, "cooldown", 0f),
                reach = MiniJson.Number(map, "reach", 0f),
                damage = MiniJson.Number(map, "damage", 0f),
                time = MiniJson.Number(map, "time", 0f),
                push = MiniJson.Number(map, "push", 0f),
                regen = MiniJson.Number(map, "regen", 0f),
                stances = MiniJson.Texts(map, "stances"),
                drain = MiniJson.Number(map, "drain", 0f),
                guard = MiniJson.Number(map, "guard", 0f),
                boost = MiniJson.Number(map, "boost", 0f),
                rest = MiniJson.Number(map, "rest", 0f),
                wait = MiniJson.Number(map, "wait", 0f)
            };
        }

        private static StanceInfo Stance(List<StanceInfo> list, string id)
        {
            foreach (var s in list) if (s.id == id) return s;
            return null;
        }

        /// <summary>
        /// A missing key or a value that is not an object both give an empty map. The MiniJson
        /// reads on it then fall back to their defaults instead of facing null.
        /// </summary>
        private static Dictionary<string, object> Section(Dictionary<string, object> root, string key)
        {
            object raw;
            return root != null && root.TryGetValue(key, out raw)
                ? (MiniJson.Map(raw) ?? new Dictionary<string, object>())
                : new Dictionary<string, object>();
        }

        private static void Ensure()
        {
            // Double-checked: the unlocked test keeps later calls cheap, and the second test
            // inside the lock stops a thread that waited from loading again.
            if (_loaded) return;
            lock (Gate)
            {
                if (_loaded) return;
                // Set before reading, so a missing resource or a failed read is not retried and a
                // reentrant call sees the data as loaded.
                _loaded = true;
                string text = null;
                try
                {
                    // GetManifestResourceStream returns null when no resource has this name, and
                    // text then stays null.
                    using (var stream = typeof(Growth).Assembly.GetManifestResourceStream(Resource))
                    {
                        if (stream != null)
                            using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                                text = reader.ReadToEnd();
                    }
                }
                catch (System.IO.IOException) { }
                // Only an IOException is caught; it leaves text null, so Load is skipped and every
                // list stays empty.
                if (text != null) Load(text);
            }
        }
    }
}
