/*
 * Holds quest content as static tables read from one JSON document. QuestBook.Ensure reads the
 * embedded resource once, under a lock, unless a caller has already passed text to Load. Load
 * empties every table and refills it from the document's arrays. It builds JobInfo records through
 * ReadJob and ReadTask, and Keep files each accepted job both in its own list and in one id map
 * shared by all lists. Every public lookup except the Rules property calls Ensure first, so the
 * first lookup is what triggers the load. The plain record classes use field defaults that match
 * the fallbacks the readers pass when a key is absent.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using Jotunn.Utils;

namespace MidgardPlus.Lodge {
    /// <summary>One choice of a leaf kind's scene.</summary>
    public sealed class ChoiceSpec {
        public string id = "";
        public int count;
        public int coins;
        public float seconds;
        public string item = "";
        public bool sound;
        /// <summary>
        /// Defaults to true, and ReadTask passes true as its fallback too, so a choice row that
        /// omits "ends" reads as true.
        /// </summary>
        public bool ends = true;
        public bool unseen;
        public bool fight;
        public int bond;
    }

    /// <summary>Content detail for one leaf kind's scene.</summary>
    public sealed class TaskSpec {
        public string kind = "";
        /// <summary>
        /// The defaults 1, 300 and 25 below match the fallbacks ReadTask passes, so an omitted key
        /// gives the same value whether a spec is built by hand or read from the document.
        /// </summary>
        public int count = 1;
        public int perTier;
        public float seconds;
        public float distance = 300f;
        public float radius = 25f;
        public List<string> targets = new List<string>();
        public string pool = "";
        public int stars;
        /// <summary>
        /// Defaults to 1, the same fallback ReadTask uses for a missing "health".
        /// </summary>
        public float health = 1f;
        public int helpers;
        public string item = "";
        public string rival = "";
        public string role = "";
        public string word = "";
        public string name = "";
        public bool night;
        public bool atLodge;
        /// <summary>
        /// ReadTask adds one entry per row of the task's "choices" array, in document order, and
        /// filters none of them out.
        /// </summary>
        public List<ChoiceSpec> choices = new List<ChoiceSpec>();
    }

    /// <summary>One authored job: its list, kind, tier band, rewards, vows,
    /// and the steps that make it up.</summary>
    public sealed class JobInfo {
        public string id = "";
        /// <summary>
        /// ReadJob sets this to the name of the table the job was read for: "way", "contract",
        /// "story", "ordeal", "training", "chain" or "daily".
        /// </summary>
        public string list = "";
        public string kind = "";
        /// <summary>
        /// The band 1 to 7 spans the seven entries of the tier arrays in QuestRulesInfo. Load cuts
        /// tierMax to at most 2 for stage ways.
        /// </summary>
        public int tierMin = 1;
        public int tierMax = 7;
        /// <summary>
        /// Zero unless the document gives "tier"; ReadJob uses the same fallback.
        /// </summary>
        public int tier;
        public int weight = 10;
        /// <summary>
        /// For chain steps, Load raises this to at least the chain's own minRank.
        /// </summary>
        public int minRank;
        public string calling = "";
        public bool group;
        public bool raceable;
        public float limit;
        public int coins;
        public int standing;
        public float megin;
        public string grants = "";
        public int hours;
        public string gift = "";
        public int giftCount;
        public List<string> vows = new List<string>();
        /// <summary>
        /// ReadJob keeps only steps with a non-empty kind. Keep rejects a job whose list ends up
        /// empty.
        /// </summary>
        public List<TaskSpec> steps = new List<TaskSpec>();
    }

    /// <summary>One calling-chain: its elder, its rank floor, and its step ids in order.</summary>
    public sealed class ChainInfo {
        public string id = "";
        public string elder = "";
        public int minRank = 1;
        /// <summary>
        /// Ids of steps that Keep accepted, in document order. A rejected step is left out, so this
        /// list can be shorter than the document's step rows.
        /// </summary>
        public List<string> steps = new List<string>();
    }

    /// <summary>The flat timing facts one leaf kind's runtime needs.</summary>
    public sealed class TaskKindInfo {
        public string id = "";
        public float minSeconds;
        public float unitSeconds;
        public bool timed;
    }

    /// <summary>One vow of the published book.</summary>
    public sealed class VowInfo {
        public string id = "";
        public List<string> excludes = new List<string>();
        public float bonus;
    }

    /// <summary>The per-kind balance multipliers.</summary>
    public sealed class KindInfo {
        public string id = "";
        public float coin = 1f;
        public float standing = 1f;
        public float megin = 1f;
    }

    /// <summary>One hunting land: the biome it reads, the beast quest work
    /// takes there, the task tiers, the named stories, and what the slain
    /// often yield.</summary>
    public sealed class LandInfo {
        /// <summary>
        /// Land compares this against a requested level to pick the highest land at or below it.
        /// </summary>
        public int tier;
        /// <summary>
        /// Load falls back to "Meadows" when a land row has no biome.
        /// </summary>
        public string biome = "";
        public string key = "";
        public string boss = "";
        public List<string> prey = new List<string>();
        public List<string> elite = new List<string>();
        public List<string> wave = new List<string>();
        public List<string> goods = new List<string>();
        public List<string> relic = new List<string>();
    }

    /// <summary>One recognised external Elder-class census entry.
    /// The adapters themselves stay in the shell.</summary>
    public sealed class ElderInfo {
        public string id = "";
        /// <summary>
        /// Elder searches by this field, not by id.
        /// </summary>
        public string kind = "";
    }

    /// <summary>One spine stage of the big quest: every step may
    /// be done one of the ways named, including calling the named elder.</summary>
    public sealed class StageInfo {
        public string id = "";
        public string kind = "";
        /// <summary>
        /// Holds the prefixed ids that Load builds as stage id, a dot, then way id.
        /// </summary>
        public List<string> ways = new List<string>();
    }

    /// <summary>One group member whose existence and gear die with him, so the
    /// shell can ask a cast the civil way.</summary>
    public sealed class RivalInfo {
        public string id = "";
        public bool candidate;
        public bool woman;
        public string weapon = "";
        public string shield = "";
        public float health = 1f;
        public int pace = 50;
    }

    /// <summary>One reasoning puzzle: how many answers, and which of the
    /// questioner's sounds mark the true one.</summary>
    public sealed class CaseInfo {
        public string id = "";
        public int answers = 3;
        /// <summary>
        /// Load keeps only numeric entries, each rounded to an int.
        /// </summary>
        public List<int> sound = new List<int>();
    }

    /// <summary>One daily calling's multipliers, damage, work pools, and
    /// rumour weight. Its custom step is content; its action is
    /// the shell's to wear.</summary>
    public sealed class CallingInfo {
        public string id = "";
        public float coin = 1f;
        public float standing = 1f;
        public float megin = 1f;
        public float damage;
        public float rumour = 1f;
        public List<string> kinds = new List<string>();
        public List<string> prey = new List<string>();
    }

    /// <summary>A star threshold's tier and ordeal size.</summary>
    public sealed class FeatInfo {
        public int star;
        public int tier;
        public int vows;
        public int ordeal;
    }

    /// <summary>One rumour line.</summary>
    public sealed class RumourInfo {
        public string id = "";
        public int minRank = 1;
        public int hours = 6;
        public int coins;
        public List<string> places = new List<string>();
    }

    /// <summary>One line an Elder, the pall, or a true reckon-up may recite.</summary>
    public sealed class LineInfo {
        public string key = "";
        public int rankMin;
        /// <summary>
        /// The defaults 0 and 4 cover indices 0 through 4 of Ranks, which has five entries.
        /// </summary>
        public int rankMax = 4;
        public string calling = "";
        public string tag = "";
        /// <summary>
        /// Defaults to -1 here and in Load's fallback.
        /// </summary>
        public int story = -1;
    }

    /// <summary>The content of one rank up: megin, standing, coin, and the
    /// every-promotion gates.</summary>
    public sealed class RankNeed {
        public int megin;
        public int standing;
        public int spend;
        public int story;
        public int stars;
        public int ordeal;
        public bool calling;
    }

    /// <summary>Content of the subsystem as data: every setting
    /// number other than the engine's own arithmetic.</summary>
    public sealed class QuestRulesInfo {
        public float creditRange = 60f;
        public float creditFar = 200f;
        public float lodgeRange = 80f;
        /// <summary>
        /// These five arrays each hold five entries by default, as many as Ranks. A document array
        /// of any non-zero length replaces one whole, with no length check.
        /// </summary>
        public int[] offers = { 0, 3, 4, 5, 6 };
        public int[] groupOffers = { 0, 0, 1, 2, 2 };
        public int[] active = { 0, 1, 2, 3, 4 };
        public int[] tierCap = { 0, 2, 4, 6, 7 };
        public int[] maxVows = { 0, 1, 2, 2, 3 };
        /// <summary>
        /// The tier arrays hold seven entries, matching JobInfo's default tierMax of 7. The megin
        /// table holds fractions rising from 0.10 to 0.25.
        /// </summary>
        public int[] coins = { 30, 50, 80, 120, 180, 260, 360 }; // by tier
        public int[] standing = { 10, 15, 22, 30, 40, 52, 65 };
        public float[] megin = { .10f, .12f, .14f, .16f, .18f, .22f, .25f };
        public float groupBonus = 1.3f;
        public float rankCoin = 0.1f;
        public float raceBonus = 1.25f;
        public int racePercent = 25;
        public int callingAt = 100;
        public int callingRank = 2;
        public int callingCoin = 500;
        public int callingHours = 72;
        public int abandonMinutes = 10;
        public int examVow = 15;
        public int examPass = 10;
        public int standingCap = 100000;
        public int chainActive = 2;
        public int dailyActive = 2;
        public int landReach = 2;
        /// <summary>
        /// The defaults for the two highest rank ids. ReadNeed keeps any of these fields that the
        /// document's matching object omits.
        /// </summary>
        public RankNeed drengr = new RankNeed { megin = 45, standing = 600, spend = 300, story = 3, calling = true };
        public RankNeed meistari = new RankNeed { megin = 100, standing = 2500, spend = 1000, story = 7, stars = 3, ordeal = 5, calling = true };
    }

    /// <summary>
    /// Quest content as data: contract kinds and
    /// groups, story stages and ways, ordeal sets, calling chains, dailies,
    /// rivals, band cases, callings, star thresholds, rumour lines, the
    /// external-exam Elders, the land catalogue, and every setting number.
    /// Pure rules only: the shell owns locale keys, icons, the world of monster
    /// and piece prefab names, stances, the band voices, and the JSON file.
    /// One book serves every lodge: a quest names its kind, never a city, so a
    /// package replaces the book's data and keeps the engine.
    /// </summary>
    public static class QuestBook {
        /// <summary>
        /// The manifest resource name Ensure asks this assembly for.
        /// </summary>
        public const string Resource = "MidgardPlusLodge.Data.quests.json";

        // Rank ids, lowest first.
        public static readonly string[] Ranks = { "gestr", "sveinn", "veidimadr", "drengr", "meistari" };

        /// <summary>
        /// Set true by Load after a successful parse, and by Ensure before it reads the resource.
        /// Either way, later Ensure calls return at once.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Replaced wholesale on each Load. This getter does not call Ensure, so it shows the
        /// built-in defaults until something else triggers a load.
        /// </summary>
        public static QuestRulesInfo Rules { get; private set; } = new QuestRulesInfo();
        /// <summary>
        /// These list instances live for the program's lifetime. Clear empties them in place, so a
        /// caller holding a reference sees the new contents after a reload.
        /// </summary>
        public static List<JobInfo> Contracts { get; } = new List<JobInfo>();
        public static List<JobInfo> Story { get; } = new List<JobInfo>();
        public static List<JobInfo> Ordeal { get; } = new List<JobInfo>();
        public static List<JobInfo> Training { get; } = new List<JobInfo>();
        /// <summary>The alternative ways to meet one stage.</summary>
        public static List<JobInfo> Ways { get; } = new List<JobInfo>();
        /// <summary>Calling-chains, each naming its steps by id.</summary>
        public static List<ChainInfo> Chains { get; } = new List<ChainInfo>();
        /// <summary>
        /// The jobs that Chains name by id. Chain finds the chain and Job resolves each step id.
        /// </summary>
        public static List<JobInfo> ChainSteps { get; } = new List<JobInfo>();
        public static List<JobInfo> Daily { get; } = new List<JobInfo>();
        public static List<KindInfo> Kinds { get; } = new List<KindInfo>();
        public static List<TaskKindInfo> TaskKinds { get; } = new List<TaskKindInfo>();
        public static List<VowInfo> Vows { get; } = new List<VowInfo>();
        public static List<LandInfo> Lands { get; } = new List<LandInfo>();
        public static List<ElderInfo> Elders { get; } = new List<ElderInfo>();
        public static List<StageInfo> Stages { get; } = new List<StageInfo>();
        /// <summary>The spine's own order, as the book gives it.</summary>
        public static List<string> StageOrder { get; } = new List<string>();
        public static List<RivalInfo> Rivals { get; } = new List<RivalInfo>();
        public static List<CaseInfo> Cases { get; } = new List<CaseInfo>();
        public static List<CallingInfo> Callings { get; } = new List<CallingInfo>();
        public static List<FeatInfo> Feats { get; } = new List<FeatInfo>();
        public static List<RumourInfo> Rumours { get; } = new List<RumourInfo>();
        public static List<LineInfo> Lines { get; } = new List<LineInfo>();

        /// <summary>Zero until parsed.</summary>
        public static int Version { get; private set; }
        /// <summary>The spine and at least one contract are present.</summary>
        public static bool Ready { get { Ensure(); return Contracts.Count > 0 && Stages.Count > 0; } }

        /// <summary>One authored job by id, from any list, so the shell resolves
        /// records by id and never names a group.</summary>
        public static JobInfo Job(string id) {
            // The null guard matters because Dictionary.TryGetValue throws on a null key. With it,
            // a null id simply yields null.
            Ensure();
            JobInfo info;
            // JobMap spans every job table, since Keep fills it for ways, contracts, story,
            // ordeal, training, chain steps and dailies alike.
            return id != null && JobMap.TryGetValue(id, out info) ? info : null;
        }

        /// <summary>
        /// Serialises Load and Ensure. A C# lock can be re-entered by the thread that holds it, so
        /// Ensure calling Load inside its own lock does not deadlock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Ordinal comparison is case-sensitive, so "Hunt" and "hunt" are distinct ids.
        /// </summary>
        private static readonly Dictionary<string, JobInfo> JobMap =
            new Dictionary<string, JobInfo>(StringComparer.Ordinal);

        /// <summary>One kind's balance multipliers, or null when unlisted.</summary>
        public static KindInfo Kind(string id) {
            Ensure();
            // List.Find returns the first match or null. Load does not drop duplicate kind ids, so
            // the first listed wins; Vow, TaskKind, Rival, Case and Rumour behave the same way.
            return Kinds.Find(delegate (KindInfo k) { return k.id == id; });
        }

        /// <summary>One kind's runtime facts, or null when the book says
        /// nothing for it.</summary>
        public static TaskKindInfo TaskKind(string id) {
            Ensure();
            return TaskKinds.Find(delegate (TaskKindInfo k) { return k.id == id; });
        }

        /// <summary>One vow of the book, by id.</summary>
        public static VowInfo Vow(string id) {
            Ensure();
            return Vows.Find(delegate (VowInfo k) { return k.id == id; });
        }

        /// <summary>The highest land the level reaches, falling back to the
        /// first listed: an empty book still answers with the meadow.</summary>
        public static LandInfo Land(int tier) {
            // Scans every land and keeps the highest tier not above the request. With lands of
            // tiers 1, 3 and 5, a request for 4 returns tier 3 and a request for 9 returns tier 5.
            Ensure();
            LandInfo chosen = null;
            foreach (LandInfo land in Lands)
                if (land.tier <= tier && (chosen == null || land.tier > chosen.tier))
                    chosen = land;
            // When no land qualifies, for example a request for 0, this returns the first listed
            // land even if it is not the lowest. With no lands at all it returns a fresh tier 1
            // "Meadows" record, so callers never get null.
            return chosen ?? (Lands.Count > 0 ? Lands[0] : new LandInfo { tier = 1, biome = "Meadows" });
        }

        /// <summary>One calling by id.</summary>
        public static CallingInfo Calling(string id) {
            Ensure();
            // A null or empty id returns null without a search, so a job whose calling is the
            // default "" never matches a calling row that lacks an id.
            return string.IsNullOrEmpty(id) ? null : Callings.Find(delegate (CallingInfo k) { return k.id == id; });
        }

        /// <summary>One calling-chain by id.</summary>
        public static ChainInfo Chain(string id) {
            Ensure();
            return string.IsNullOrEmpty(id) ? null : Chains.Find(delegate (ChainInfo k) { return k.id == id; });
        }

        /// <summary>The chain a step belongs to, or null for a free-floating step.</summary>
        public static ChainInfo ChainOf(string job) {
            Ensure();
            // Keep accepts each job id only once, so a step id sits in at most one chain's step
            // list and the first match is the only match.
            return string.IsNullOrEmpty(job) ? null : Chains.Find(delegate (ChainInfo k) { return k.steps.Contains(job); });
        }

        /// <summary>One rival by id.</summary>
        public static RivalInfo Rival(string id) {
            Ensure();
            return Rivals.Find(delegate (RivalInfo k) { return k.id == id; });
        }

        /// <summary>The census entry of one Elder kind, or null.</summary>
        public static ElderInfo Elder(string kind) {
            Ensure();
            // Matches on kind rather than id, and returns the first entry of that kind.
            return Elders.Find(delegate (ElderInfo k) { return k.kind == kind; });
        }

        /// <summary>One case by id.</summary>
        public static CaseInfo Case(string id) {
            Ensure();
            return Cases.Find(delegate (CaseInfo k) { return k.id == id; });
        }

        /// <summary>One rumour line by id.</summary>
        public static RumourInfo Rumour(string id) {
            Ensure();
            return Rumours.Find(delegate (RumourInfo k) { return k.id == id; });
        }

        /// <summary>The stages of one kind, from which the shell
        /// derives its mutual exclusions.</summary>
        public static List<StageInfo> Variants(string kind) {
            Ensure();
            // FindAll builds a new list on each call, in the book's stage order, and an empty list
            // when no stage has the kind.
            return Stages.FindAll(delegate (StageInfo s) { return s.kind == kind; });
        }

        /// <summary>One spine stage by id.</summary>
        public static StageInfo Stage(string id) {
            Ensure();
            return Stages.Find(delegate (StageInfo s) { return s.id == id; });
        }

        /// <summary>Parse a complete document. An unreadable document leaves
        /// the current tables untouched.</summary>
        public static bool Load(string json) {
            // The document is parsed before the lock is taken. A null root returns false here,
            // before Clear, which is how an unreadable document leaves the tables as they were.
            Dictionary<string, object> root = MiniJson.Map(MiniJson.Parse(json));
            if (root == null) {
                return false;
            }
            lock (Gate) {
                // Clear runs first so that a reload replaces content rather than adding to it.
                // Emptying JobMap keeps old ids from blocking the new document's jobs through
                // Keep.
                Clear();
                Version = MiniJson.Whole(root, "v", 0);
                // A missing "rules" object makes Sub return null, and ReadRules then returns a
                // fresh QuestRulesInfo with all defaults.
                Rules = ReadRules(Sub(root, "rules"));
                foreach (object row in MiniJson.Rows(root, "kinds")) {
                    Dictionary<string, object> k = MiniJson.Map(row);
                    Kinds.Add(new KindInfo {
                        id = MiniJson.Text(k, "id", ""),
                        coin = MiniJson.Number(k, "coin", 1f),
                        standing = MiniJson.Number(k, "standing", 1f),
                        megin = MiniJson.Number(k, "megin", 1f)
                    });
                }
                // Missing timing keys read as 0 and a missing "timed" reads as false.
                foreach (object row in MiniJson.Rows(root, "tasks")) {
                    Dictionary<string, object> t = MiniJson.Map(row);
                    TaskKinds.Add(new TaskKindInfo {
                        id = MiniJson.Text(t, "id", ""),
                        minSeconds = MiniJson.Number(t, "minSeconds", 0f),
                        unitSeconds = MiniJson.Number(t, "unitSeconds", 0f),
                        timed = MiniJson.Flag(t, "timed", false)
                    });
                }
                foreach (object row in MiniJson.Rows(root, "vows")) {
                    Dictionary<string, object> v = MiniJson.Map(row);
                    Vows.Add(new VowInfo {
                        id = MiniJson.Text(v, "id", ""),
                        excludes = MiniJson.Texts(v, "excludes"),
                        bonus = MiniJson.Number(v, "bonus", 0f)
                    });
                }
                // Missing keys give tier 1, biome "Meadows", empty strings and empty lists.
                foreach (object row in MiniJson.Rows(root, "lands")) {
                    Dictionary<string, object> l = MiniJson.Map(row);
                    Lands.Add(new LandInfo {
                        tier = MiniJson.Whole(l, "tier", 1), biome = MiniJson.Text(l, "biome", "Meadows"),
                        key = MiniJson.Text(l, "key", ""), boss = MiniJson.Text(l, "boss", ""),
                        prey = MiniJson.Texts(l, "prey"), elite = MiniJson.Texts(l, "elite"),
                        wave = MiniJson.Texts(l, "wave"), goods = MiniJson.Texts(l, "goods"),
                        relic = MiniJson.Texts(l, "relic")
                    });
                }
                foreach (object row in MiniJson.Rows(root, "elders")) {
                    Dictionary<string, object> e = MiniJson.Map(row);
                    Elders.Add(new ElderInfo { id = MiniJson.Text(e, "id", ""), kind = MiniJson.Text(e, "kind", "") });
                }
                // Copied as given, without any check against the ids in Stages.
                StageOrder.AddRange(MiniJson.Texts(root, "stageOrder"));
                // Stages are read before the other job tables, so their ways claim ids in JobMap
                // first.
                foreach (object row in MiniJson.Rows(root, "stages")) {
                    Dictionary<string, object> s = MiniJson.Map(row);
                    StageInfo stage = new StageInfo { id = MiniJson.Text(s, "id", ""), kind = MiniJson.Text(s, "kind", "") };
                    foreach (object w in MiniJson.Rows(s, "ways")) {
                        JobInfo way = ReadJob(MiniJson.Map(w), "way");
                        // Prefixes the stage id so ways of different stages can share short ids.
                        // Way "fire" under stage "oath" becomes "oath.fire".
                        way.id = stage.id + "." + way.id;
                        // Every way takes its stage's kind, whatever kind its own row named.
                        way.kind = stage.kind;
                        // Caps the band at tier 2: a default tierMax of 7 becomes 2, while 1 stays
                        // 1.
                        way.tierMax = Math.Min(way.tierMax, 2);
                        // Only ways that Keep accepts are listed on the stage, so a way with no
                        // valid steps or a taken id is skipped.
                        if (Keep(way, Ways))
                            stage.ways.Add(way.id);
                    }
                    // A stage with no id, or none of whose ways survived, is dropped entirely.
                    if (stage.id.Length > 0 && stage.ways.Count > 0)
                        Stages.Add(stage);
                }
                // The job tables are read in a fixed order: ways, contracts, story, ordeal,
                // training, chain steps, daily. Keep rejects any id already seen, so when ids
                // collide the earliest table in this order wins.
                foreach (object row in MiniJson.Rows(root, "contracts"))
                    Keep(ReadJob(MiniJson.Map(row), "contract"), Contracts);
                foreach (object row in MiniJson.Rows(root, "story"))
                    Keep(ReadJob(MiniJson.Map(row), "story"), Story);
                foreach (object row in MiniJson.Rows(root, "ordeal"))
                    Keep(ReadJob(MiniJson.Map(row), "ordeal"), Ordeal);
                foreach (object row in MiniJson.Rows(root, "training"))
                    Keep(ReadJob(MiniJson.Map(row), "training"), Training);
                foreach (object row in MiniJson.Rows(root, "chains")) {
                    Dictionary<string, object> c = MiniJson.Map(row);
                    ChainInfo chain = new ChainInfo {
                        id = MiniJson.Text(c, "id", ""), elder = MiniJson.Text(c, "elder", ""),
                        minRank = MiniJson.Whole(c, "minRank", 1)
                    };
                    // Each step is filed in ChainSteps, and its id is recorded on the chain only
                    // if Keep took it.
                    foreach (object r in MiniJson.Rows(c, "steps")) {
                        JobInfo step = ReadJob(MiniJson.Map(r), "chain");
                        // Raises a step's floor to the chain's. With a chain minRank of 2, a step
                        // that gives 0 or omits minRank gets 2, and a step that gives 3 keeps 3.
                        step.minRank = Math.Max(step.minRank, chain.minRank);
                        if (Keep(step, ChainSteps))
                            chain.steps.Add(step.id);
                    }
                    // A chain needs an id, at least one kept step, and an id not already used by
                    // an earlier chain.
                    if (chain.id.Length > 0 && chain.steps.Count > 0 && Chains.Find(delegate (ChainInfo k) { return k.id == chain.id; }) == null)
                        Chains.Add(chain);
                }
                foreach (object row in MiniJson.Rows(root, "daily"))
                    Keep(ReadJob(MiniJson.Map(row), "daily"), Daily);
                foreach (object row in MiniJson.Rows(root, "rivals")) {
                    Dictionary<string, object> r = MiniJson.Map(row);
                    Rivals.Add(new RivalInfo {
                        id = MiniJson.Text(r, "id", ""), candidate = MiniJson.Flag(r, "candidate", false),
                        woman = MiniJson.Flag(r, "woman", false), weapon = MiniJson.Text(r, "weapon", ""),
                        shield = MiniJson.Text(r, "shield", ""), health = MiniJson.Number(r, "health", 1f),
                        pace = MiniJson.Whole(r, "pace", 50)
                    });
                }
                foreach (object row in MiniJson.Rows(root, "cases")) {
                    Dictionary<string, object> c = MiniJson.Map(row);
                    CaseInfo info = new CaseInfo { id = MiniJson.Text(c, "id", ""), answers = MiniJson.Whole(c, "answers", 3) };
                    foreach (object sound in MiniJson.Rows(c, "sound"))
                        if (sound is double) info.sound.Add((int)Math.Round((double)sound));
                    Cases.Add(info);
                }
                foreach (object row in MiniJson.Rows(root, "callings")) {
                    Dictionary<string, object> c = MiniJson.Map(row);
                    Callings.Add(new CallingInfo {
                        id = MiniJson.Text(c, "id", ""),
                        coin = MiniJson.Number(c, "coin", 1f), standing = MiniJson.Number(c, "standing", 1f),
                        megin = MiniJson.Number(c, "megin", 1f), damage = MiniJson.Number(c, "damage", 0f),
                        rumour = MiniJson.Number(c, "rumour", 1f),
                        kinds = MiniJson.Texts(c, "kinds"), prey = MiniJson.Texts(c, "prey")
                    });
                }
                foreach (object row in MiniJson.Rows(root, "feats")) {
                    Dictionary<string, object> f = MiniJson.Map(row);
                    Feats.Add(new FeatInfo {
                        star = MiniJson.Whole(f, "star", 1), tier = MiniJson.Whole(f, "tier", 1),
                        vows = MiniJson.Whole(f, "vows", 0), ordeal = MiniJson.Whole(f, "ordeal", 0)
                    });
                }
                foreach (object row in MiniJson.Rows(root, "rumours")) {
                    Dictionary<string, object> r = MiniJson.Map(row);
                    Rumours.Add(new RumourInfo {
                        id = MiniJson.Text(r, "id", ""), minRank = MiniJson.Whole(r, "minRank", 1),
                        coins = MiniJson.Whole(r, "coins", 0), hours = MiniJson.Whole(r, "hours", 6),
                        places = MiniJson.Texts(r, "places")
                    });
                }
                foreach (object row in MiniJson.Rows(root, "lines")) {
                    Dictionary<string, object> l = MiniJson.Map(row);
                    Lines.Add(new LineInfo {
                        key = MiniJson.Text(l, "key", ""), rankMin = MiniJson.Whole(l, "rankMin", 0),
                        rankMax = MiniJson.Whole(l, "rankMax", 4), calling = MiniJson.Text(l, "calling", ""),
                        tag = MiniJson.Text(l, "tag", ""), story = MiniJson.Whole(l, "story", -1)
                    });
                }
                // Marks the book loaded so a later Ensure does not overwrite this content with the
                // embedded resource.
                _loaded = true;
                // Reports only whether contracts exist. The tables are already replaced even when
                // this returns false, and Ready additionally needs at least one stage.
                return Contracts.Count > 0;
            }
        }

        /// <summary>
        /// The single gate for every job table. It rejects a job with an empty id, no steps, or an
        /// id already in JobMap, and on acceptance files the job in both the list and the map. The
        /// result tells callers whether to record the id.
        /// </summary>
        private static bool Keep(JobInfo job, List<JobInfo> into) {
            if (job.id.Length == 0 || job.steps.Count == 0 || JobMap.ContainsKey(job.id))
                return false;
            into.Add(job);
            JobMap[job.id] = job;
            return true;
        }

        /// <summary>
        /// Returns the nested object under key, or null when the map is null or the key is absent,
        /// leaving the conversion to MiniJson.Map.
        /// </summary>
        private static Dictionary<string, object> Sub(Dictionary<string, object> map, string key) {
            object found;
            return map != null && map.TryGetValue(key, out found) ? MiniJson.Map(found) : null;
        }

        /// <summary>
        /// An absent or empty array returns the fallback array itself, so Rules keeps its default.
        /// Otherwise the result takes the document's length, not the fallback's.
        /// </summary>
        private static int[] Wholes(Dictionary<string, object> map, string key, int[] fallback) {
            List<object> rows = MiniJson.Rows(map, key);
            if (rows.Count == 0)
                return fallback;
            int[] values = new int[rows.Count];
            for (int i = 0; i < rows.Count; i++)
                values[i] = rows[i] is double ? (int)Math.Round((double)rows[i]) : 0;
            return values;
        }

        /// <summary>
        /// Same pattern as Wholes for float arrays: an empty array keeps the fallback, and a
        /// non-numeric entry becomes 0.
        /// </summary>
        private static float[] Numbers(Dictionary<string, object> map, string key, float[] fallback) {
            List<object> rows = MiniJson.Rows(map, key);
            if (rows.Count == 0)
                return fallback;
            float[] values = new float[rows.Count];
            for (int i = 0; i < rows.Count; i++)
                values[i] = rows[i] is double ? (float)(double)rows[i] : 0f;
            return values;
        }

        /// <summary>
        /// A missing object returns the fallback instance unchanged. Otherwise each field falls
        /// back separately, so a document giving only "megin" keeps the other default needs.
        /// </summary>
        private static RankNeed ReadNeed(Dictionary<string, object> map, RankNeed fallback) {
            if (map == null)
                return fallback;
            return new RankNeed {
                megin = MiniJson.Whole(map, "megin", fallback.megin), standing = MiniJson.Whole(map, "standing", fallback.standing),
                spend = MiniJson.Whole(map, "spend", fallback.spend), story = MiniJson.Whole(map, "story", fallback.story),
                stars = MiniJson.Whole(map, "stars", fallback.stars), ordeal = MiniJson.Whole(map, "ordeal", fallback.ordeal),
                calling = MiniJson.Flag(map, "calling", fallback.calling)
            };
        }

        /// <summary>
        /// Starts from a fresh QuestRulesInfo and overrides only the keys present, so a partial
        /// "rules" object keeps every other default number.
        /// </summary>
        private static QuestRulesInfo ReadRules(Dictionary<string, object> map) {
            QuestRulesInfo r = new QuestRulesInfo();
            if (map == null)
                return r;
            r.creditRange = MiniJson.Number(map, "creditRange", r.creditRange);
            r.creditFar = MiniJson.Number(map, "creditFar", r.creditFar);
            r.lodgeRange = MiniJson.Number(map, "lodgeRange", r.lodgeRange);
            r.offers = Wholes(map, "offers", r.offers);
            r.groupOffers = Wholes(map, "groupOffers", r.groupOffers);
            r.active = Wholes(map, "active", r.active);
            r.tierCap = Wholes(map, "tierCap", r.tierCap);
            r.maxVows = Wholes(map, "maxVows", r.maxVows);
            r.coins = Wholes(map, "coins", r.coins);
            r.standing = Wholes(map, "standing", r.standing);
            r.megin = Numbers(map, "megin", r.megin);
            r.groupBonus = MiniJson.Number(map, "groupBonus", r.groupBonus);
            r.rankCoin = MiniJson.Number(map, "rankCoin", r.rankCoin);
            r.raceBonus = MiniJson.Number(map, "raceBonus", r.raceBonus);
            r.racePercent = MiniJson.Whole(map, "racePercent", r.racePercent);
            r.callingAt = MiniJson.Whole(map, "callingAt", r.callingAt);
            r.callingRank = MiniJson.Whole(map, "callingRank", r.callingRank);
            r.callingCoin = MiniJson.Whole(map, "callingCoin", r.callingCoin);
            r.callingHours = MiniJson.Whole(map, "callingHours", r.callingHours);
            r.abandonMinutes = MiniJson.Whole(map, "abandonMinutes", r.abandonMinutes);
            r.examVow = MiniJson.Whole(map, "examVow", r.examVow);
            r.examPass = MiniJson.Whole(map, "examPass", r.examPass);
            r.standingCap = MiniJson.Whole(map, "standingCap", r.standingCap);
            r.chainActive = MiniJson.Whole(map, "chainActive", r.chainActive);
            r.dailyActive = MiniJson.Whole(map, "dailyActive", r.dailyActive);
            r.landReach = MiniJson.Whole(map, "landReach", r.landReach);
            r.drengr = ReadNeed(Sub(map, "drengr"), r.drengr);
            r.meistari = ReadNeed(Sub(map, "meistari"), r.meistari);
            return r;
        }

        /// <summary>
        /// Builds a job from one row and stamps the table name given in list. Missing keys take the
        /// same defaults as JobInfo's fields, apart from tier and minRank, which read as 0.
        /// </summary>
        private static JobInfo ReadJob(Dictionary<string, object> map, string list) {
            JobInfo j = new JobInfo {
                id = MiniJson.Text(map, "id", ""), list = list, kind = MiniJson.Text(map, "kind", ""),
                tierMin = MiniJson.Whole(map, "tierMin", 1), tierMax = MiniJson.Whole(map, "tierMax", 7),
                tier = MiniJson.Whole(map, "tier", 0), weight = MiniJson.Whole(map, "weight", 10),
                minRank = MiniJson.Whole(map, "minRank", 0), calling = MiniJson.Text(map, "calling", ""),
                group = MiniJson.Flag(map, "group", false), raceable = MiniJson.Flag(map, "raceable", false),
                limit = MiniJson.Number(map, "limit", 0f), coins = MiniJson.Whole(map, "coins", 0),
                standing = MiniJson.Whole(map, "standing", 0), megin = MiniJson.Number(map, "megin", 0f),
                grants = MiniJson.Text(map, "grants", ""),
                hours = MiniJson.Whole(map, "hours", 0), gift = MiniJson.Text(map, "gift", ""),
                giftCount = MiniJson.Whole(map, "giftCount", 0),
                vows = MiniJson.Texts(map, "vows")
            };
            foreach (object row in MiniJson.Rows(map, "steps")) {
                TaskSpec task = ReadTask(MiniJson.Map(row));
                // Drops any step without a kind, which can leave the job with no steps and so make
                // Keep reject it.
                if (task.kind.Length > 0)
                    j.steps.Add(task);
            }
            return j;
        }

        /// <summary>
        /// Reads one step with the same fallbacks as TaskSpec's field defaults, then appends its
        /// choices.
        /// </summary>
        private static TaskSpec ReadTask(Dictionary<string, object> map) {
            TaskSpec task = new TaskSpec {
                kind = MiniJson.Text(map, "kind", ""), count = MiniJson.Whole(map, "count", 1),
                perTier = MiniJson.Whole(map, "perTier", 0), seconds = MiniJson.Number(map, "seconds", 0f),
                distance = MiniJson.Number(map, "distance", 300f), radius = MiniJson.Number(map, "radius", 25f),
                targets = MiniJson.Texts(map, "targets"), pool = MiniJson.Text(map, "pool", ""),
                stars = MiniJson.Whole(map, "stars", 0), health = MiniJson.Number(map, "health", 1f),
                helpers = MiniJson.Whole(map, "helpers", 0), item = MiniJson.Text(map, "item", ""),
                rival = MiniJson.Text(map, "rival", ""), role = MiniJson.Text(map, "role", ""),
                word = MiniJson.Text(map, "word", ""), name = MiniJson.Text(map, "name", ""),
                night = MiniJson.Flag(map, "night", false), atLodge = MiniJson.Flag(map, "atLodge", false)
            };
            foreach (object row in MiniJson.Rows(map, "choices")) {
                Dictionary<string, object> c = MiniJson.Map(row);
                // Choices are read with no id or kind check. Missing numbers read as 0, ends as
                // true and the other flags as false.
                task.choices.Add(new ChoiceSpec {
                    id = MiniJson.Text(c, "id", ""), item = MiniJson.Text(c, "item", ""),
                    count = MiniJson.Whole(c, "count", 0), coins = MiniJson.Whole(c, "coins", 0),
                    seconds = MiniJson.Number(c, "seconds", 0f), sound = MiniJson.Flag(c, "sound", false),
                    ends = MiniJson.Flag(c, "ends", true), unseen = MiniJson.Flag(c, "unseen", false),
                    fight = MiniJson.Flag(c, "fight", false), bond = MiniJson.Whole(c, "bond", 0)
                });
            }
            return task;
        }

        /// <summary>Read and parse the manifest, once. A shell that has the
        /// file calls Load itself first; otherwise the book reads it from its
        /// embedded resource.</summary>
        public static void Ensure() {
            // Double-checked: a fast unlocked test, then a second test under the lock, in case
            // another thread finished loading while this one waited.
            if (_loaded)
                return;
            lock (Gate) {
                if (_loaded)
                    return;
                // Set before the read so that a missing resource or a failed read is not retried
                // on every lookup. The tables then stay empty and Ready stays false.
                _loaded = true;
                string text = null;
                try {
                    // GetManifestResourceStream returns null when the assembly has no resource of
                    // that name, which leaves text null.
                    using (System.IO.Stream stream = typeof(QuestBook).Assembly.GetManifestResourceStream(Resource))
                        if (stream != null)
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                                text = reader.ReadToEnd();
                } catch (System.IO.IOException) {
                }
                // Load's own false result is ignored here; whatever the document filled stays in
                // the tables.
                if (text != null)
                    Load(text);
            }
        }

        /// <summary>
        /// Rules and Version are not reset here, because Load assigns both right after calling
        /// this.
        /// </summary>
        private static void Clear() {
            JobMap.Clear();
            Contracts.Clear();
            Story.Clear();
            Ordeal.Clear();
            Training.Clear();
            Ways.Clear();
            Chains.Clear(); ChainSteps.Clear();
            Daily.Clear();
            Kinds.Clear(); TaskKinds.Clear(); Vows.Clear(); Lands.Clear(); Elders.Clear();
            Stages.Clear(); StageOrder.Clear();
            Rivals.Clear(); Cases.Clear(); Callings.Clear(); Feats.Clear(); Rumours.Clear(); Lines.Clear();
        }
    }
}
