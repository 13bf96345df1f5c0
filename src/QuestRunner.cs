/*
 * Tracks each accepted Lodge contract on the local client, advances it from what the player does
 * in the world, and reports progress back through QuestNet. Sync rebuilds the Run table from
 * QuestNet.View whenever the shared view changes, and Enter resets per-step state and resolves the
 * current task. Step runs on Plugin.Frame and, every half-second beat, pins sites, sends each task
 * to its kind's handler and queues changed runs for Send. Kill credit arrives both from
 * QuestNet.Fell reports and from the player's own hits kept in Hits, and Heard stops one death
 * from counting twice. Hook must run before any of this fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MidgardPlus.Api;
using Splatform;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Static hub shared by the frame callback, the network and API events, and the talk menu. All
    /// contract state lives in the tables below, which Reset clears.
    /// </summary>
    internal static class QuestRunner
    {
        /// <summary>
        /// Client-side state for one active job, keyed by its job key. Enter resets the progress,
        /// timers and flags tied to a single step, while Broken, Failed, Dirty, the send, hint and
        /// lateness timers and the site cache carry across steps.
        /// </summary>
        internal sealed class Run
        {
            public ActiveJob Job;
            public JobInfo Info;
            /// <summary>
            /// Same key as the job in QuestNet.View and as the key in Runs.
            /// </summary>
            public string Key = "";
            public QuestTask Task;
            /// <summary>
            /// Starts at -1 so the first Sync always differs from the job's step and calls Enter.
            /// </summary>
            public int Step = -1;
            public int Progress;
            /// <summary>
            /// Last progress value reported; Progress != Sent means credit still waiting to be
            /// sent.
            /// </summary>
            public int Sent = -1;
            /// <summary>
            /// Carries seconds under one whole second between beats for Tick.
            /// </summary>
            public float Fraction;
            public bool Broken;
            public bool Failed;
            public bool Done;
            /// <summary>
            /// Forces a report even when Progress equals Sent, for flag, note or lateness changes.
            /// </summary>
            public bool Dirty;
            /// <summary>
            /// Duel sets this once the player steps inside the ring; Provoke uses it so token
            /// helpers spawn only once.
            /// </summary>
            public bool Entered;
            /// <summary>
            /// Reused as a "shown once" flag: the hail in Defend and Escort, the choice prompt in
            /// Duel, and set when a fight choice is picked.
            /// </summary>
            public bool Helped;
            public string Note = "";
            /// <summary>
            /// Id of the choice being channelled, empty when none; Channel holds the seconds still
            /// needed.
            /// </summary>
            public string Channeling = "";
            public float Channel;
            /// <summary>
            /// Earliest Time.time for the next routine report; completion and failure skip this
            /// wait.
            /// </summary>
            public float SendAt;
            public float StepTime;
            public float WaveAt;
            /// <summary>
            /// Shared spawn throttle for Ensure and Hunt, so a failed or slow spawn is not retried
            /// every beat.
            /// </summary>
            public float SpawnAt;
            public float BurnAt;
            public float LateAt;
            public float HintAt;
            /// <summary>
            /// Set when a chaser spawn is tried, even if that spawn returns null, so only one
            /// attempt is made per step.
            /// </summary>
            public bool ChaserOut;
            /// <summary>
            /// Latches true once QuestRules.Steady accepts the player's health, and is then passed
            /// to QuestRules.MerkiTaken on every beat.
            /// </summary>
            public bool Steady;
            /// <summary>
            /// Time the hunted creature's zone was first seen unloaded; 0 means not waiting.
            /// </summary>
            public float AwayAt;
            public bool Lost;
            /// <summary>
            /// ZDOID of the current "mark" target, or None while it has to be found or spawned.
            /// </summary>
            public ZDOID Lead = ZDOID.None;
            public Minimap.PinData Pin;
            /// <summary>
            /// Site index the pin was built for, so a travel or find pin is rebuilt when progress
            /// moves on.
            /// </summary>
            public int PinFor = -1;
            public GameObject Cairn;
            public GameObject Glow;
            public Vector3 GlowAt;
            /// <summary>
            /// Last distance band from QuestBeacon.Band; -1 means no band yet, so the next reading
            /// is stored silently.
            /// </summary>
            public int Band = -1;
            public float BandAt;
            public Vector3 PinAt;
            /// <summary>
            /// Cache of site lists per step, valid only for the origin stored in SitesFrom.
            /// </summary>
            public readonly Dictionary<int, List<Vector3>> Sites = new Dictionary<int, List<Vector3>>();
            public Vector3 SitesFrom;
        }

        /// <summary>
        /// A creature the local player struck; DeadAt stays -1 until Gone sees it dead, and is then
        /// the time of that sighting.
        /// </summary>
        private sealed class Hit
        {
            public Character Body;
            public ZNetView View;
            public FellInfo Info;
            public float At;
            public float DeadAt = -1f;
        }

        /// <summary>
        /// Ordinal comparison, so job keys match byte for byte.
        /// </summary>
        private static readonly Dictionary<string, Run> Runs = new Dictionary<string, Run>(StringComparer.Ordinal);
        private static readonly Dictionary<ZDOID, Hit> Hits = new Dictionary<ZDOID, Hit>();
        /// <summary>
        /// Scratch lists reused each frame by Fallback and Step instead of allocating new ones.
        /// </summary>
        private static readonly List<ZDOID> Dropped = new List<ZDOID>();
        private static readonly List<FellInfo> Fallen = new List<FellInfo>();
        private static readonly List<Run> Due = new List<Run>();
        /// <summary>
        /// ZDOID of each death already handled, with the time it was handled; entries block double
        /// credit for HeardMemory seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Heard = new Dictionary<ZDOID, float>();
        private static bool _hooked;
        private static float _tick;
        /// <summary>
        /// Previous frame's death state, so Died runs once on the alive-to-dead edge.
        /// </summary>
        private static bool _wasDead;
        private static Sprite _pinSprite;
        private static Sprite _trialSprite;
        /// <summary>
        /// Pin sprites are looked up from the bundle once; null sprites leave the default icon.
        /// </summary>
        private static bool _pinSought;
        /// <summary>
        /// The health-growth log line in Toughen is written only once per session.
        /// </summary>
        private static bool _toldTough;

        /// <summary>
        /// Seconds between task updates; Step adds up frame time until this is reached.
        /// </summary>
        private const float Beat = 0.5f;
        /// <summary>
        /// Metres within which rivals and marks are spawned and hints are shown; Token also
        /// compares it to StepTime, as seconds.
        /// </summary>
        private const float Reach = 90f;
        /// <summary>
        /// About 137.5 degrees in radians, the golden angle, so each probe in FindSite turns by it
        /// and the probes spread evenly around the origin.
        /// </summary>
        private const float GoldenTurn = 2.39996f;
        private const float TimedReach = 1.25f;
        private const float SafeSpan = 8f;
        /// <summary>
        /// Largest allowed height change per metre over SafeSpan, so 0.6 × 8 = 4.8 m; also reused
        /// as a pin offset factor and as a helper health factor.
        /// </summary>
        private const float SteepRise = 0.6f;
        /// <summary>
        /// Margin passed to the lava checks; Carry reuses it as the health fraction below which
        /// burning stops.
        /// </summary>
        private const float LavaEdge = 0.30f;
        /// <summary>
        /// Seconds a hunt target may sit in an unloaded zone before it is treated as lost.
        /// </summary>
        private const float LostWait = 300f;
        /// <summary>
        /// Ten: metres and seconds in several places, such as the lateness report spacing, the
        /// smallest survive radius and the duel leave margin.
        /// </summary>
        private const float TalkBreak = 10f;
        private const float HitMemory = 5f;
        private const float ReportWait = 3f;
        /// <summary>
        /// Seconds a handled death stays in Heard; Hunt also uses it as its respawn delay.
        /// </summary>
        private const float HeardMemory = 30f;

        internal static System.Collections.Generic.IEnumerable<Run> All { get { return Runs.Values; } }

        /// <summary>
        /// Subscribes all handlers; the _hooked guard keeps a second call from adding every handler
        /// twice.
        /// </summary>
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            QuestNet.Changed += Sync;
            QuestNet.Fell += OnFell;
            SagaApi.BountyDone += OnBounty;
            SagaApi.ReplayBossFelled += OnReplay;
            PowerApi.Triggered += OnTriggered;
            Plugin.Frame += Step;
        }

        /// <summary>
        /// Unpins every run before clearing, so map pins, cairns and glows are not left behind;
        /// event subscriptions stay in place.
        /// </summary>
        internal static void Reset()
        {
            foreach (var run in Runs.Values) Unpin(run);
            Runs.Clear();
            Hits.Clear();
            Heard.Clear();
            _tick = 0f;
            _wasDead = false;
        }

        /// <summary>
        /// Returns null for a null or unknown key rather than throwing.
        /// </summary>
        internal static Run Find(string key) { Run run; return key != null && Runs.TryGetValue(key, out run) ? run : null; }

        /// <summary>
        /// Builds the tag that spawned folk and kill reports carry to tie them to a run. Group jobs
        /// use the bare key so every member matches the same spawns; solo jobs add the player id,
        /// so key "k" for player 42 gives "k#42", and "k#0" when no player exists.
        /// </summary>
        internal static string MarkOf(Run run)
        {
            var player = Player.m_localPlayer;
            if (run.Job != null && run.Job.group) return run.Key;
            return run.Key + "#" + (player != null ? player.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "0");
        }

        /// <summary>
        /// Centre for all site searches; Vector3.zero until Ydalir.Known is true.
        /// </summary>
        private static Vector3 Origin() { return Ydalir.Known ? Ydalir.Where : Vector3.zero; }

        /// <summary>
        /// Rebuilds Runs from the shared view. A run is recreated when its job id or accepted time
        /// changes, so a job taken again under the same key starts fresh. On the same step,
        /// Progress keeps the larger of local and server values, so unsent credit survives; if the
        /// server is below Sent, Sent drops to match, so with Progress 3, Sent 3 and server 2, Sent
        /// becomes 2 and the next beat reports 3 again.
        /// </summary>
        private static void Sync()
        {
            var view = QuestNet.View;
            var live = new HashSet<string>();
            foreach (var act in view.jobs)
            {
                var info = QuestBook.Job(act.job);
                // Jobs missing from QuestBook are skipped and, not being in live, get dropped
                // below.
                if (info == null) continue;
                live.Add(act.key);
                Run run;
                if (!Runs.TryGetValue(act.key, out run) || run.Job == null || run.Job.job != act.job || run.Job.acceptedAt != act.acceptedAt)
                {
                    if (run != null) Drop(run);
                    run = new Run { Key = act.key };
                    Runs[act.key] = run;
                }
                run.Job = act;
                run.Info = info;
                // Broken is sticky: a local break is never cleared by an older server view.
                run.Broken = run.Broken || act.broken;
                if (act.step != run.Step) Enter(run, act.step);
                else
                {
                    run.Progress = Math.Max(run.Progress, act.progress);
                    if (act.progress < run.Sent) run.Sent = act.progress;
                }
            }

            // Keys are collected first because Runs cannot be changed while it is being
            // enumerated.
            var gone = new List<string>();
            foreach (var key in Runs.Keys) if (!live.Contains(key)) gone.Add(key);
            foreach (var key in gone) { Drop(Runs[key]); Runs.Remove(key); }
        }

        /// <summary>
        /// Moves a run onto a step. A step at or past the end of Info.steps marks the run Done with
        /// no task; otherwise the task is resolved with the current megin from the view.
        /// </summary>
        private static void Enter(Run run, int step)
        {
            // Pins and spawned folk from the previous step are cleared first so they don't linger
            // under the new task.
            Unpin(run);
            Dismiss(run);
            run.Step = step;
            run.Progress = run.Job.progress;
            run.Sent = run.Job.progress;
            run.Fraction = 0f;
            run.Note = "";
            run.Channeling = "";
            run.Channel = 0f;
            run.StepTime = 0f;
            run.WaveAt = 0f;
            run.SpawnAt = 0f;
            run.Entered = false;
            run.Helped = false;
            run.ChaserOut = false;
            run.Steady = false;
            run.Lead = ZDOID.None;
            run.AwayAt = 0f;
            run.Lost = false;
            run.Done = step >= run.Info.steps.Count;
            run.Task = run.Done ? null : QuestRules.Resolve(run.Info, step, run.Job.tier, QuestNet.View.megin, run.Job.seed);
        }

        /// <summary>
        /// Clears a run's world traces without touching Runs; callers remove or replace the entry.
        /// </summary>
        private static void Drop(Run run) { Unpin(run); Dismiss(run); }

        /// <summary>
        /// Dismisses folk tagged with this run's mark or the "+"-prefixed helper mark. Bodies are
        /// gathered into a list before any is dismissed, so QuestFolk.Dismiss never runs while
        /// LodgeRival.Live is being enumerated.
        /// </summary>
        private static void Dismiss(Run run)
        {
            if (Player.m_localPlayer == null || run.Job == null) return;
            var mark = MarkOf(run);
            var bodies = new List<Character>();
            foreach (var rival in LodgeRival.Live)
            {
                var body = rival.Body;
                if (body != null && (rival.Mark == mark || rival.Mark == "+" + mark)) bodies.Add(body);
            }
            foreach (var body in bodies) QuestFolk.Dismiss(body);
        }

        /// <summary>
        /// Removes the map pin, cairn and glow; resetting Band makes Warmth store the next band
        /// silently.
        /// </summary>
        private static void Unpin(Run run)
        {
            if (run.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(run.Pin);
            run.Pin = null;
            run.PinFor = -1;
            if (run.Cairn != null) UnityEngine.Object.Destroy(run.Cairn);
            run.Cairn = null;
            if (run.Glow != null) UnityEngine.Object.Destroy(run.Glow);
            run.Glow = null;
            run.Band = -1;
        }

        /// <summary>
        /// Site list for a step, cached until the origin moves. The task is resolved with megin 0,
        /// so sites depend only on the job, step, tier and seed. A lodge step uses the origin; a
        /// step with distance up to 0.5 reuses the last site of the previous step, recursing back
        /// to step 0 or the origin; otherwise travel and find get Need sites and every other kind
        /// gets one.
        /// </summary>
        internal static List<Vector3> SitesOf(Run run, int step)
        {
            var origin = Origin();
            if (run.SitesFrom != origin) { run.Sites.Clear(); run.SitesFrom = origin; }
            List<Vector3> cached;
            if (run.Sites.TryGetValue(step, out cached)) return cached;
            var list = new List<Vector3>();
            var task = QuestRules.Resolve(run.Info, step, run.Job.tier, 0, run.Job.seed);
            if (task == null) return list;
            var spec = task.Spec;
            if (spec.atLodge) list.Add(Origin());
            else if (spec.distance <= 0.5f)
            {
                var before = step > 0 ? SitesOf(run, step - 1) : null;
                list.Add(before != null && before.Count > 0 ? before[before.Count - 1] : Origin());
            }
            else
            {
                var count = task.Kind == "travel" || task.Kind == "find" ? task.Need : 1;
                var timed = QuestRules.LimitSeconds(run.Job, run.Info) > 0.0;
                // Escort sites are always searched in Meadows, whatever the task's biome.
                for (var i = 0; i < count; i++) list.Add(FindSite(task.Seed, i, spec.distance, task.Kind == "escort" ? "Meadows" : task.Biome, timed));
            }
            run.Sites[step] = list;
            return list;
        }

        /// <summary>
        /// Searches a spiral out from the origin for dry, safe ground in the wanted biome. Probe i
        /// turns by the golden angle and its radius grows 10 m per probe for 30 probes, then 40 m
        /// per probe from near + 300. With distance 1000 and near 1000, probe 29 sits at 1290 m and
        /// probe 40 at 1700 m; a timed job caps the radius at 1250 m. The first safe spot in any
        /// biome is the fallback, then the origin.
        /// </summary>
        private static Vector3 FindSite(uint seed, int index, float distance, string biomeName, bool timed)
        {
            var origin = Origin();
            var land = WorldGenerator.instance;
            if (land == null || ZoneSystem.instance == null) return origin;
            Heightmap.Biome wanted;
            // An unknown biome name falls back to Meadows.
            if (!Enum.TryParse(biomeName, out wanted)) wanted = Heightmap.Biome.Meadows;
            // The seed is mixed with the index so each site of one step starts at its own angle
            // and distance.
            var dice = new Dice(seed ^ (uint)((index + 1) * 40503));
            var turn = dice.Unit() * Mathf.PI * 2f;
            var near = distance * (0.9f + 0.3f * dice.Unit());
            var far = timed ? distance * TimedReach : float.MaxValue;
            var water = ZoneSystem.instance.m_waterLevel;
            var flat = Vector3.zero;
            for (var i = 0; i < 600; i++)
            {
                var heading = turn + i * GoldenTurn;
                var span = Mathf.Min(far, near + (i < 30 ? i * 10f : 300f + (i - 30) * 40f));
                var spot = new Vector3(origin.x + Mathf.Sin(heading) * span, 0f, origin.z + Mathf.Cos(heading) * span);
                // Probes more than 10000 m from the world centre are skipped.
                if (Utils.LengthXZ(spot) > 10000f) continue;
                var height = land.GetHeight(spot.x, spot.z);
                if (height < water + 1.5f || !SafeGround(land, spot, height, water)) continue;
                spot.y = height;
                if (flat == Vector3.zero) flat = spot;
                if (land.GetBiome(spot) == wanted) return spot;
            }
            return flat != Vector3.zero ? flat : origin;
        }

        /// <summary>
        /// Rejects lava at the spot and tests eight points 8 m away at 45° steps. Any point below
        /// water + 0.5, on lava, or more than 4.8 m above or below the spot fails the whole spot.
        /// </summary>
        private static bool SafeGround(WorldGenerator land, Vector3 spot, float height, float water)
        {
            if (ZoneSystem.IsLavaPreHeightmap(spot, LavaEdge)) return false;
            for (var i = 0; i < 8; i++)
            {
                var heading = i * (Mathf.PI / 4f);
                var outer = new Vector3(spot.x + Mathf.Sin(heading) * SafeSpan, 0f, spot.z + Mathf.Cos(heading) * SafeSpan);
                var there = land.GetHeight(outer.x, outer.z);
                if (there < water + 0.5f || Mathf.Abs(there - height) > SteepRise * SafeSpan || ZoneSystem.IsLavaPreHeightmap(outer, LavaEdge)) return false;
            }
            return true;
        }

        /// <summary>
        /// Current target site. Travel and find walk their list by Progress, clamped, so after the
        /// last waypoint the index stays on the final site; other kinds use the first site.
        /// </summary>
        internal static Vector3 SiteNow(Run run)
        {
            var sites = SitesOf(run, run.Step);
            if (sites.Count == 0) return Origin();
            var walking = run.Task != null && (run.Task.Kind == "travel" || run.Task.Kind == "find");
            return sites[Mathf.Clamp(walking ? run.Progress : 0, 0, sites.Count - 1)];
        }

        /// <summary>
        /// Kinds that happen at a world site and so get a pin, a distance and beacon effects.
        /// </summary>
        internal static bool Sited(QuestTask task)
        {
            switch (task.Kind)
            {
                case "travel":
                case "defend":
                case "escort":
                case "find":
                case "mark":
                case "duel":
                case "meet":
                case "survive":
                case "token":
                case "carry":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keeps one map pin on the current site. The pin is rebuilt only when the site index
        /// changes or the site moves at least 1 m.
        /// </summary>
        private static void Mark(Run run)
        {
            if (Minimap.instance == null || run.Task == null || !Sited(run.Task)) return;
            var at = run.Task.Kind == "travel" || run.Task.Kind == "find" ? run.Progress : 0;
            var site = SiteNow(run);
            if (run.Pin != null && run.PinFor == at && Utils.DistanceXZ(run.PinAt, site) < 1f) return;
            Unpin(run);
            run.PinAt = site;
            var title = QuestText.JobTitle(run.Info, run.Job.tier, run.Job.seed);
            // Find tasks show an area pin twice the search radius wide, shifted by up to radius ×
            // 0.6 from the site. The shift comes from the task seed and the index, so every
            // rebuild lands on the same spot.
            if (run.Task.Kind == "find")
            {
                var dice = new Dice(run.Task.Seed ^ (uint)((at + 7) * 977));
                var rise = run.Task.Spec.radius * SteepRise * dice.Unit();
                var heading = dice.Unit() * Mathf.PI * 2f;
                var spot = new Vector3(site.x + Mathf.Sin(heading) * rise, site.y, site.z + Mathf.Cos(heading) * rise);
                run.Pin = Minimap.instance.AddPin(spot, Minimap.PinType.EventArea, title, false, false, 0L, default(PlatformUserID));
                run.Pin.m_worldSize = run.Task.Spec.radius * 2f;
            }
            else
            {
                run.Pin = Minimap.instance.AddPin(site, Minimap.PinType.Icon3, title, false, false, 0L, default(PlatformUserID));
                if (!_pinSought)
                {
                    _pinSought = true;
                    _pinSprite = LodgeArt.HasBundle ? LodgeArt.Asset<Sprite>("MPL_Icon_Pin_Verk") : null;
                    _trialSprite = LodgeArt.HasBundle ? LodgeArt.Asset<Sprite>("MPL_Icon_Pin_Raun") : null;
                }
                // Jobs from the "way" list use the trial sprite; others use the plain pin sprite.
                var art = run.Info.list == "way" ? _trialSprite : _pinSprite;
                if (art != null) run.Pin.m_icon = art;
            }
            run.PinFor = at;
        }

        /// <summary>
        /// Places one cairn model at the site when the player is within 120 m, the zone is loaded
        /// and QuestBeacon.Floor finds ground. It stays until Unpin destroys it.
        /// </summary>
        private static void Cairn(Run run, Player player, Vector3 site)
        {
            if (run.Cairn != null || run.Task.Kind == "find" || !LodgeArt.HasBundle || Utils.DistanceXZ(player.transform.position, site) > 120f) return;
            var pattern = LodgeArt.Asset<GameObject>("MPL_Model_Varda");
            if (pattern == null || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(site)) return;
            float ground;
            if (!QuestBeacon.Floor(site, out ground)) return;
            run.Cairn = UnityEngine.Object.Instantiate(pattern, new Vector3(site.x, ground, site.z), Quaternion.identity);
            run.Cairn.name = "MPL_Model_Varda";
        }

        /// <summary>
        /// Shows the site beacon with hysteresis: it is raised within the shown range and removed
        /// only past 1.15 times it, so with a range of 100 m it appears at 100 m and stays until
        /// 115 m. A site that moved more than 1 m gets a fresh beacon.
        /// </summary>
        private static void Glow(Run run, QuestTask task, Vector3 site, float far)
        {
            var shown = task.Kind == "find" ? QuestBeacon.FindReveal : QuestBeacon.ShowRange;
            if (far > shown * 1.15f)
            {
                if (run.Glow != null) { UnityEngine.Object.Destroy(run.Glow); run.Glow = null; }
                return;
            }
            if (run.Glow != null && Utils.DistanceXZ(run.GlowAt, site) > 1f) { UnityEngine.Object.Destroy(run.Glow); run.Glow = null; }
            if (run.Glow == null)
            {
                if (far > shown) return;
                run.Glow = QuestBeacon.Raise(site);
                run.GlowAt = site;
            }
            else QuestBeacon.Settle(run.Glow, site);
        }

        /// <summary>
        /// Warmer or colder messages for find and travel as the player crosses distance bands. A
        /// lower band than the last one counts as warmer, with band 1 using its own text. Messages
        /// come at most every 8 s, and a change seen inside that wait is not stored, so the next
        /// comparison is against the last announced band.
        /// </summary>
        private static void Warmth(Run run, Player player, QuestTask task, float far)
        {
            if (task.Kind != "find" && task.Kind != "travel") return;
            var band = QuestBeacon.Band(far);
            if (run.Band < 0) { run.Band = band; return; }
            if (band == run.Band || Time.time < run.BandAt) return;
            var key = band < run.Band
                ? (band == 1 ? "lodgeq_find_light" : "lodgeq_find_warmer")
                : "lodgeq_find_colder";
            run.Band = band;
            run.BandAt = Time.time + 8f;
            player.Message(MessageHud.MessageType.TopLeft, TextApi.T(key), 0, null, false);
        }

        /// <summary>
        /// Frame handler. Fallback and death detection run every frame; task handlers run once per
        /// beat with the full elapsed time, which can exceed 0.5 s after a slow frame. While the
        /// player is dead no handler runs, but pending reports are still sent.
        /// </summary>
        private static void Step(float dt)
        {
            var player = Player.m_localPlayer;
            if (player == null || !Lodge.On || !QuestSettings.On || !QuestNet.Ready) return;
            Fallback(player);
            var dead = player.IsDead();
            if (dead && !_wasDead) Died(player);
            _wasDead = dead;
            _tick += dt;
            if (_tick < Beat) return;
            var beat = _tick;
            _tick = 0f;

            // Runs are collected first and sent after the loop, because a host reply during Send
            // can re-enter Sync, which changes Runs.
            var due = Due;
            due.Clear();
            foreach (var run in Runs.Values)
            {
                if (run.Job == null || run.Info == null) continue;
                if (!run.Done && !run.Failed && run.Task != null && !dead)
                {
                    // One run's exception is logged and does not stop the other runs from
                    // updating.
                    try { Mark(run); Advance(run, player, beat); }
                    catch (Exception ex) { Plugin.Log.LogWarning("A Lodge contract step tripped (" + run.Job.job + "): " + ex.Message); }
                    var limit = QuestRules.LimitSeconds(run.Job, run.Info);
                    // Once a timed job passes its limit plus grace plus 2 s, the run is marked
                    // dirty every TalkBreak seconds, so a report goes out even without new
                    // progress.
                    if (limit > 0.0 && QuestRules.Seconds(QuestNet.Now - run.Job.acceptedAt) > limit + QuestRules.GraceSeconds + 2.0 && Time.time >= run.LateAt)
                    {
                        run.LateAt = Time.time + TalkBreak;
                        run.Dirty = true;
                    }
                }
                // Completed and failed runs skip the SendAt wait.
                var complete = run.Task != null && run.Progress >= run.Task.Need;
                if (run.Progress != run.Sent || run.Dirty)
                    if (Time.time >= run.SendAt || complete || run.Failed) due.Add(run);
            }
            foreach (var run in due) Send(run);
        }

        /// <summary>
        /// Reports the run's step, progress, flags and pending note, then clears the note and dirty
        /// flag. The next routine report waits 5 s for timed tasks and 1 s otherwise.
        /// </summary>
        private static void Send(Run run)
        {
            var flags = (run.Broken ? QuestRules.FlagBroken : 0) | (run.Failed ? QuestRules.FlagFailed : 0);
            var note = run.Note;
            // Set before asking: on the host the reply comes during Ask, and a refused report's Sync lowers Sent.
            run.Sent = run.Progress;
            run.Note = "";
            run.Dirty = false;
            run.SendAt = Time.time + (run.Task != null && run.Task.Timed ? 5f : 1f);
            QuestNet.Ask("report", run.Key, note, run.Step, run.Progress, flags);
        }

        /// <summary>
        /// Whether the player is currently breaking a vow: "fast" with any food active, "night"
        /// when it is not night, "alone" with another player within creditRange, "bare" with chest
        /// armour equipped. Any other vow name never breaks.
        /// </summary>
        private static bool Breaks(string vow, Player player)
        {
            switch (vow)
            {
                case "fast":
                    return player.GetFoods().Count > 0;
                case "night":
                    return !EnvMan.IsNight();
                case "alone":
                    foreach (var other in Player.GetAllPlayers())
                        if (other != null && other != player && Vector3.Distance(other.transform.position, player.transform.position) < QuestBook.Rules.creditRange) return true;
                    break;
                case "bare":
                    foreach (var item in player.GetInventory().GetEquippedItems())
                        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Vows listed in Info.vows are required: breaking one marks the run broken and fails it.
        /// Other vows only mark it broken with one message, and once the run is broken they are
        /// ignored.
        /// </summary>
        private static void Break(Run run, Player player, string vow)
        {
            if (run.Broken && !run.Info.vows.Contains(vow)) return;
            var kept = run.Info.vows.Contains(vow);
            if (!run.Broken)
            {
                run.Broken = true;
                run.Dirty = true;
                if (!kept)
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_vow_broke", TextApi.T("lodgeq_vow_" + vow)), 0, null, false);
            }
            if (kept) Fail(run, player, "vow_" + vow, TextApi.T("lodgeq_vow_failed", TextApi.T("lodgeq_vow_" + vow)));
        }

        /// <summary>
        /// Checks every vow taken on the job; this runs only when credit is given, not every beat.
        /// </summary>
        private static void Watch(Run run, Player player)
        {
            foreach (var vow in run.Job.vows)
                if (Breaks(vow, player)) Break(run, player, vow);
        }

        /// <summary>
        /// Adds credit capped at Need, so Need 5, Progress 4, by 3 gives 5. Vows are checked first,
        /// so a required vow broken at this moment fails the run and the credit is lost. Timed
        /// tasks get no count message.
        /// </summary>
        private static void Credit(Run run, Player player, int by)
        {
            if (by <= 0 || run.Task == null || run.Failed || run.Done) return;
            Watch(run, player);
            if (run.Failed) return;
            var before = run.Progress;
            run.Progress = Math.Min(run.Task.Need, run.Progress + by);
            if (run.Progress != before && !run.Task.Timed)
                player.Message(MessageHud.MessageType.TopLeft, QuestText.JobTitle(run.Info, run.Job.tier, run.Job.seed) + ": " + run.Progress + " / " + run.Task.Need, 0, null, false);
        }

        /// <summary>
        /// Turns elapsed time into whole-second credit, so two 0.5 s beats give one point and a
        /// timed task's Need counts seconds.
        /// </summary>
        private static void Tick(Run run, Player player, float beat)
        {
            run.Fraction += beat;
            var whole = Mathf.FloorToInt(run.Fraction);
            if (whole > 0) { run.Fraction -= whole; Credit(run, player, whole); }
        }

        /// <summary>
        /// One hint every 15 s at most, shared by every hint on the run.
        /// </summary>
        private static void Hint(Run run, Player player, string text)
        {
            if (Time.time < run.HintAt) return;
            run.HintAt = Time.time + 15f;
            player.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        /// <summary>
        /// Tells the player why a held task isn't counting, checking in order: outside the ring
        /// (metres left rounded up, 23.2 m against a 20 m ring says 4), not night, then under
        /// shelter when open sky is needed. Beyond Reach it stays silent.
        /// </summary>
        private static void Held(Run run, Player player, float far, float radius, bool night, bool sky)
        {
            if (far > Reach) return;
            if (far > radius) { Hint(run, player, TextApi.T("lodgeq_hint_ring", Mathf.CeilToInt(far - radius))); return; }
            if (night && !EnvMan.IsNight()) { Hint(run, player, TextApi.T("lodgeq_hint_night")); return; }
            if (sky && player.InShelter()) Hint(run, player, TextApi.T("lodgeq_hint_sky"));
        }

        /// <summary>
        /// Fails a run once; the note carries the failure code to the next report.
        /// </summary>
        internal static void Fail(Run run, Player player, string code, string why)
        {
            if (run.Failed) return;
            run.Failed = true;
            run.Dirty = true;
            run.Note = "why:" + QuestRules.FailCode(code);
            if (player != null && !string.IsNullOrEmpty(why)) player.Message(MessageHud.MessageType.Center, why, 0, null, false);
        }

        /// <summary>
        /// Completes the whole task at once. When the task offers choices, the picked id is sent in
        /// the note as "choice:step:id".
        /// </summary>
        private static void Gain(Run run, Player player, string choice)
        {
            if (run.Task == null || run.Failed) return;
            if (run.Task.Spec.choices.Count > 0) run.Note = "choice:" + run.Step + ":" + choice;
            Credit(run, player, run.Task.Need);
            run.Dirty = true;
        }

        /// <summary>
        /// Handles the local player's death: the deathless vow breaks, and token, carry and duel
        /// tasks with role "duel" fail.
        /// </summary>
        private static void Died(Player player)
        {
            foreach (var run in Runs.Values)
            {
                if (run.Done || run.Failed || run.Task == null) continue;
                if (run.Job.vows.Contains("deathless")) Break(run, player, "deathless");
                var kind = run.Task.Kind;
                if (kind == "token" || kind == "carry" || (kind == "duel" && run.Task.Spec.role == "duel"))
                    Fail(run, player, "fell", TextApi.T("lodgeq_fail_fell"));
            }
        }

        /// <summary>
        /// Living rival with this id under the run's exact mark; helpers under the "+" mark are
        /// never returned.
        /// </summary>
        private static LodgeRival Folk(Run run, string id)
        {
            var mark = MarkOf(run);
            foreach (var rival in LodgeRival.Live)
            {
                var body = rival.Body;
                if (body != null && rival.Mark == mark && rival.Id == id && !body.IsDead()) return rival;
            }
            return null;
        }

        /// <summary>
        /// Uses the job's tier for the spawned rival.
        /// </summary>
        private static LodgeRival Ensure(Run run, Player player, string id, string role, Vector3 at, float health) { return Ensure(run, player, id, role, at, health, run.Job.tier); }

        /// <summary>
        /// Returns the living rival or tries to spawn it. Spawns wait for the zone to load and are
        /// spaced 20 s apart through SpawnAt, so null means "not yet" and callers just try again
        /// next beat.
        /// </summary>
        private static LodgeRival Ensure(Run run, Player player, string id, string role, Vector3 at, float health, int tier)
        {
            var rival = Folk(run, id);
            if (rival != null) return rival;
            if (Time.time < run.SpawnAt || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(at)) return null;
            run.SpawnAt = Time.time + 20f;
            var body = QuestFolk.SpawnRival(id, role, at, MarkOf(run), health, tier);
            return body != null ? body.GetComponent<LodgeRival>() : null;
        }

        /// <summary>
        /// Picks a random point between near and far metres from the centre, keeping its height. Up
        /// to 12 tries reject lava and ground below water; if all fail the centre itself is
        /// returned.
        /// </summary>
        private static Vector3 Around(Vector3 centre, float near, float far)
        {
            var at = centre;
            for (var i = 0; i < 12; i++)
            {
                var step = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(near, far);
                at = new Vector3(centre.x + step.x, centre.y, centre.z + step.y);
                if (ZoneSystem.instance != null && (ZoneSystem.instance.IsLava(at, false) || ZoneSystem.IsLavaPreHeightmap(at, LavaEdge) || (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(at.x, at.z) < ZoneSystem.instance.m_waterLevel))) continue;
                return at;
            }
            return centre;
        }

        /// <summary>
        /// Runs one beat of the current task. Unsited tasks use the player's own position as the
        /// site, so their distance is 0. Finished steps return at once, leaving the advance to the
        /// server.
        /// </summary>
        private static void Advance(Run run, Player player, float beat)
        {
            var task = run.Task;
            var spec = task.Spec;
            if (run.Progress >= task.Need) return;
            var place = player.transform.position;
            var site = Sited(task) ? SiteNow(run) : place;
            var far = Utils.DistanceXZ(place, site);
            run.StepTime += beat;
            if (Sited(task) && task.Kind != "find") Cairn(run, player, site);
            if (Sited(task))
            {
                Glow(run, task, site, far);
                Warmth(run, player, task, far);
            }
            switch (task.Kind)
            {
                case "travel":
                    // Arrival within 25 m of the lodge or 12 m elsewhere credits one site, and
                    // SiteNow then moves on to the next one.
                    if (far < (spec.atLodge ? 25f : 12f)) Credit(run, player, 1);
                    break;
                case "find":
                    if (far < 9f && spec.night && !EnvMan.IsNight()) Hint(run, player, TextApi.T("lodgeq_hint_night"));
                    if (far < 9f && (!spec.night || EnvMan.IsNight()))
                    {
                        player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_found"), 0, null, false);
                        Credit(run, player, 1);
                    }
                    break;
                case "survive":
                    // The survive ring is never smaller than 10 m; time counts only inside it, at
                    // night when asked, and outside shelter.
                    var safe = Mathf.Max(TalkBreak, spec.radius);
                    if (far <= safe && (!spec.night || EnvMan.IsNight()) && !player.InShelter()) Tick(run, player, beat);
                    else Held(run, player, far, safe, spec.night, true);
                    break;
                case "sneak":
                    // Counts while crouched, unseen and within 25 m of a living enemy.
                    if (player.IsCrouching() && !player.IsSensed() && FoeNear(player, 25f)) Tick(run, player, beat);
                    break;
                case "defend":
                    Defend(run, player, site, far, beat);
                    break;
                case "mark":
                    Hunt(run, player, site, far);
                    break;
                case "escort":
                    Escort(run, player, site);
                    break;
                case "token":
                    Token(run, player, site, far);
                    break;
                case "duel":
                    Duel(run, player, site, far);
                    break;
                case "meet":
                    Meet(run, player, site, far, beat);
                    break;
                case "carry":
                    Carry(run, player, site, far);
                    break;
            }
        }

        /// <summary>
        /// Whether any living non-player enemy of the player is within range.
        /// </summary>
        private static bool FoeNear(Player player, float range)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer()) continue;
                if (BaseAI.IsEnemy(player, character) && Vector3.Distance(character.transform.position, player.transform.position) < range) return true;
            }
            return false;
        }

        /// <summary>
        /// Holds a site. An ally rival, when set, is spawned near the site within Reach and hails
        /// once. Time counts only within max(8, radius) and at night when asked. Every 25 s a wave
        /// tops up foes: with 3 helpers wanted and 4 present, two spawn (capped at 6 in all); with
        /// none present, three spawn.
        /// </summary>
        private static void Defend(Run run, Player player, Vector3 site, float far, float beat)
        {
            var spec = run.Task.Spec;
            var near = far <= Mathf.Max(8f, spec.radius);
            var asked = !spec.night || EnvMan.IsNight();
            if (spec.rival.Length > 0 && far < Reach && Ensure(run, player, spec.rival, "ally", Around(site, 2f, 4f), 2f) != null && !run.Helped)
            {
                run.Helped = true;
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_rival_" + spec.rival + "_hail"), 0, null, false);
            }
            if (!near || !asked) { Held(run, player, far, Mathf.Max(8f, spec.radius), spec.night, false); return; }
            Tick(run, player, beat);
            if (Time.time < run.WaveAt || run.Task.Targets.Count == 0 || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(site)) return;
            run.WaveAt = Time.time + 25f;
            var mark = "+" + MarkOf(run);
            var need = Mathf.Clamp(spec.helpers, 1, 8);
            var present = QuestFolk.CountMarked(mark, site, 60f);
            for (var i = present; i < need * 2 && i < present + need; i++)
                QuestFolk.SpawnMarked(run.Task.Targets[UnityEngine.Random.Range(0, run.Task.Targets.Count)], Around(site, spec.radius + 6f, spec.radius + 14f), MarkOf(run), "", 0, 1f, false);
        }

        /// <summary>
        /// Tracks a named target. A known target in an unloaded zone is kept for LostWait seconds
        /// and then forgotten as lost; a target whose ZDO is gone is lost at once. Without a lead,
        /// any creature already tagged with the mark is adopted. Otherwise, within Reach and with
        /// the site loaded, the target and its pack spawn, at most once every 30 s.
        /// </summary>
        private static void Hunt(Run run, Player player, Vector3 site, float far)
        {
            if (ZoneSystem.instance == null) return;
            var mark = MarkOf(run);
            if (!run.Lead.IsNone())
            {
                var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(run.Lead) : null;
                if (zdo != null)
                {
                    if (ZoneSystem.instance.IsZoneLoaded(zdo.GetPosition())) { run.AwayAt = 0f; return; }
                    if (run.AwayAt <= 0f) run.AwayAt = Time.time;
                    if (Time.time - run.AwayAt < LostWait) return;
                }
                run.Lead = ZDOID.None;
                run.AwayAt = 0f;
                run.Lost = true;
            }
            else
            {
                var loaded = QuestFolk.FindMarked(mark, site, float.MaxValue);
                if (loaded != null) { run.Lead = loaded.GetZDOID(); return; }
            }
            if (far > Reach || !ZoneSystem.instance.IsZoneLoaded(site) || Time.time < run.SpawnAt) return;
            run.SpawnAt = Time.time + HeardMemory;
            var task = run.Task;
            var body = QuestFolk.SpawnMarked(task.Target, site, mark, task.Spec.name, task.Stars, task.Health, true);
            if (body == null) return;
            run.Lead = body.GetZDOID();
            // Lost is read before clearing so the message says the target was found again rather
            // than found.
            var back = run.Lost;
            run.Lost = false;
            var pack = QuestBook.Land(task.Tier).wave;
            for (var i = 0; i < Mathf.Clamp(task.Helpers, 0, 8) && pack.Count > 0; i++)
                QuestFolk.SpawnMarked(pack[UnityEngine.Random.Range(0, pack.Count)], Around(site, 3f, 7f), mark, "", 0, 1f, false);
            player.Message(MessageHud.MessageType.Center, TextApi.T(back ? "lodgeq_mark_lost" : "lodgeq_mark_found", QuestText.Subject(task)), 0, null, false);
        }

        /// <summary>
        /// Keeps the escorted ally spawned beside the player and credits once when the ally is near
        /// the site and the player within 40 m. Land tier is the harder of the player's and the
        /// site's, which raises spawn health from 1.5 to 2.25 and the tier.
        /// </summary>
        private static void Escort(Run run, Player player, Vector3 site)
        {
            var spec = run.Task.Spec;
            var land = Math.Max(LandAt(player.transform.position), LandAt(site));
            var ally = Ensure(run, player, spec.rival, "ally", Around(player.transform.position, 2f, 4f), land > 1 ? 2.25f : 1.5f, Math.Max(run.Job.tier, land));
            if (ally == null) return;
            Toughen(run, ally, spec.rival);
            if (!run.Helped)
            {
                run.Helped = true;
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_rival_" + spec.rival + "_hail"), 0, null, false);
            }
            var want = spec.atLodge ? 22f : 12f;
            if (Utils.DistanceXZ(ally.transform.position, site) < want && Utils.DistanceXZ(player.transform.position, site) < 40f) Credit(run, player, 1);
        }

        private static int LandAt(Vector3 at) { return QuestRules.LandTier((int)Heightmap.FindBiome(at)); }

        /// <summary>
        /// Raises the ally's maximum health to suit harder land, never lowering it, and only on the
        /// owning client. The health fraction is kept: 150 of 200 with a new maximum of 300 becomes
        /// 225.
        /// </summary>
        private static void Toughen(Run run, LodgeRival ally, string id)
        {
            var body = ally.Body;
            var view = body != null ? body.GetComponent<ZNetView>() : null;
            var who = QuestBook.Rival(id);
            if (body == null || body.IsDead() || view == null || !view.IsValid() || !view.IsOwner() || who == null) return;
            var land = LandAt(body.transform.position);
            var wanted = QuestRules.EscortLife(run.Job.tier, land, who.health, 1.5f);
            var current = body.GetMaxHealth();
            if (current <= 0f || wanted <= current + 1f) return;
            var fraction = Mathf.Clamp01(body.GetHealth() / current);
            body.SetMaxHealth(wanted);
            body.SetHealth(wanted * fraction);
            if (!_toldTough)
            {
                _toldTough = true;
                Plugin.Log.LogInfo("Escort: " + body.m_name + " walked into harder land, so their health grew from " + Mathf.RoundToInt(current) + " to " + Mathf.RoundToInt(wanted) + " to match it.");
            }
        }

        /// <summary>
        /// A holder rival sits at the site. Its yield completes the step; hostile marked folk
        /// within 10 m close the talk menu. After 90 s on the step one chaser is tried and its
        /// yield also completes the step. QuestRules.MerkiTaken then decides each beat whether the
        /// token is lost.
        /// </summary>
        private static void Token(Run run, Player player, Vector3 site, float far)
        {
            var spec = run.Task.Spec;
            // Within Reach the holder is spawned if needed; farther away it is only looked up.
            var target = far < Reach ? Ensure(run, player, spec.rival, "holder", site, 1f) : Folk(run, spec.rival);
            if (target != null && target.Yielded)
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_rival_" + spec.rival + "_yield"), 0, null, false);
                Gain(run, player, FightId(spec));
                return;
            }
            var talking = TalkMenu.IsOpen;
            if (talking && HostileNear(run, player, TalkBreak)) { TalkMenu.Close(); talking = false; }
            if (spec.word.Length > 0 && run.StepTime > Reach)
            {
                var chaser = Folk(run, spec.word);
                if (chaser == null && !run.ChaserOut && !talking && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(player.transform.position))
                {
                    run.ChaserOut = true;
                    if (QuestFolk.SpawnRival(spec.word, "chaser", Around(player.transform.position, 18f, 24f), MarkOf(run), 0.8f, run.Job.tier) != null)
                        player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_token_chased", QuestText.Rival(spec.word)), 0, null, false);
                }
                else if (chaser != null && chaser.Yielded) { Gain(run, player, FightId(spec)); return; }
            }
            var held = player.GetHealth();
            var high = player.GetMaxHealth();
            if (QuestRules.Steady(held, high)) run.Steady = true;
            if (QuestRules.MerkiTaken(held, high, run.Steady, talking, HostileNear(run, player, 8f)))
                Fail(run, player, "token_lost", TextApi.T("lodgeq_token_lost"));
        }

        /// <summary>
        /// Whether an aggravated, unyielded rival under the run's exact mark is within range.
        /// </summary>
        private static bool HostileNear(Run run, Player player, float range)
        {
            var mark = MarkOf(run);
            foreach (var rival in LodgeRival.Live)
            {
                var body = rival.Body;
                if (body == null || rival.Mark != mark || body.IsDead() || rival.Yielded) continue;
                var brain = body.GetBaseAI();
                if (brain != null && brain.IsAggravated() && Vector3.Distance(body.transform.position, player.transform.position) < range) return true;
            }
            return false;
        }

        /// <summary>
        /// Within Reach the rival is spawned. The first spawn in a step, before the ring is
        /// entered, adds up to four outlaw helpers and a hail. A yielded rival either waits for a
        /// spoken choice or completes the step. Only the "duel" role can fail: by leaving more than
        /// 10 m past the ring after entering, or dropping under 20% health.
        /// </summary>
        private static void Duel(Run run, Player player, Vector3 site, float far)
        {
            var spec = run.Task.Spec;
            if (far > Reach) return;
            // Read before Ensure so the first beat that spawns the rival is known to be the first.
            var fresh = Folk(run, spec.rival) == null && !run.Entered;
            var body = Ensure(run, player, spec.rival, spec.role.Length > 0 ? spec.role : "duel", site, run.Task.Health);
            if (body == null) return;
            if (fresh)
            {
                for (var i = 0; i < Mathf.Clamp(spec.helpers, 0, 4); i++) QuestFolk.SpawnRival("utlagi", "outlaw", Around(site, 3f, 6f), "+" + MarkOf(run), 0.7f, run.Job.tier);
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_rival_" + spec.rival + "_hail"), 0, null, false);
            }
            var fight = spec.role == "duel";
            if (far <= spec.radius) run.Entered = true;
            if (body.Yielded)
            {
                if (spec.choices.Count > 0)
                {
                    if (!run.Helped)
                    {
                        run.Helped = true;
                        player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_duel_choose", QuestText.Rival(spec.rival)), 0, null, false);
                    }
                    return;
                }
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_rival_" + spec.rival + "_yield"), 0, null, false);
                Gain(run, player, "fight");
                return;
            }
            if (!fight) return;
            if (run.Entered && far > spec.radius + TalkBreak) { Fail(run, player, "duel_left", TextApi.T("lodgeq_duel_left")); return; }
            if (run.Entered && player.GetHealth() < player.GetMaxHealth() * 0.2f) Fail(run, player, "duel_lost", TextApi.T("lodgeq_duel_lost"));
        }

        /// <summary>
        /// A channelled choice needs the player within 6 m of the rival until Channel runs out;
        /// leaving cancels it with a message. Without a channel, a yielded rival completes the step
        /// with the fight choice's id, or else the last choice's.
        /// </summary>
        private static void Meet(Run run, Player player, Vector3 site, float far, float beat)
        {
            var spec = run.Task.Spec;
            var body = far < Reach ? Ensure(run, player, spec.rival, spec.role, site, 1f) : Folk(run, spec.rival);
            if (body == null) return;
            if (run.Channeling.Length > 0)
            {
                if (Vector3.Distance(body.transform.position, player.transform.position) > 6f) { run.Channeling = ""; player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_meet_left"), 0, null, false); return; }
                run.Channel -= beat;
                if (run.Channel <= 0f) { var id = run.Channeling; run.Channeling = ""; Gain(run, player, id); }
                return;
            }
            if (body.Yielded)
            {
                var held = spec.choices.Find(delegate(ChoiceSpec c) { return c.fight; });
                Gain(run, player, held != null ? held.id : spec.choices[spec.choices.Count - 1].id);
            }
        }

        /// <summary>
        /// Arriving within 12 m credits the delivery. Elsewhere the player burns every 2 s for 1%
        /// of maximum health (at least 1, so 2 for 200), except within 22 m of the origin or at 30%
        /// health or less.
        /// </summary>
        private static void Carry(Run run, Player player, Vector3 site, float far)
        {
            if (far < 12f) { Credit(run, player, 1); return; }
            if (Utils.DistanceXZ(player.transform.position, Origin()) < 22f || Time.time < run.BurnAt || player.GetHealth() <= player.GetMaxHealth() * LavaEdge) return;
            run.BurnAt = Time.time + 2f;
            var pain = new HitData();
            pain.m_damage.m_fire = Mathf.Max(1f, player.GetMaxHealth() * 0.01f);
            pain.m_point = player.GetCenterPoint();
            pain.m_dir = Vector3.up;
            pain.m_hitType = HitData.HitType.Burning;
            player.ApplyDamage(pain, true, false, HitData.DamageModifier.Normal);
        }

        /// <summary>
        /// Whether a reported death credits this player. With an unknown attacker it needs only
        /// distance within creditRange. The player's own kill, by ZDOID, tamer id or followed name,
        /// counts up to creditFar. A hunter's kill counts for a group job within creditRange.
        /// </summary>
        internal static bool Earned(FellInfo info, Player player, float far, bool group)
        {
            if (!info.Known) return far <= QuestBook.Rules.creditRange;
            var mine = info.By == player.GetZDOID() || (info.Tamer != 0L && info.Tamer == player.GetPlayerID()) || (info.Follow.Length > 0 && info.Follow == player.GetPlayerName());
            if (mine) return far <= QuestBook.Rules.creditFar;
            return group && info.ByHunter && far <= QuestBook.Rules.creditRange;
        }

        /// <summary>
        /// Records a hit by the local player on a living creature with a valid ZDO. The first hit
        /// builds the death info from the creature and its ZDO strings; later hits refresh the time
        /// and position.
        /// </summary>
        internal static void Struck(Character body, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (player == null || hit.m_attacker.IsNone() || hit.m_attacker != player.GetZDOID()) return;
            var view = body.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || body.IsDead() || body.GetHealth() <= 0f) return;
            Hit record;
            if (!Hits.TryGetValue(zdo.m_uid, out record))
            {
                record = new Hit { Body = body, View = view, Info = new FellInfo { Prefab = Utils.GetPrefabName(body.gameObject), Level = body.GetLevel(), Mark = zdo.GetString("MPL_Mark", ""), Folk = zdo.GetString("MPL_QNpc", ""), Boss = body.IsBoss(), Known = true, ByHunter = true, By = player.GetZDOID(), Id = zdo.m_uid } };
                Hits[zdo.m_uid] = record;
            }
            record.At = Time.time;
            record.Info.At = body.transform.position;
        }

        /// <summary>
        /// Turns the player's own hits into deaths when no report arrives. A living target is
        /// dropped after HitMemory seconds without a new hit. A dead one waits ReportWait seconds,
        /// so a QuestNet.Fell report within that time lands in Heard and wins. Heard entries older
        /// than HeardMemory are then pruned.
        /// </summary>
        private static void Fallback(Player player)
        {
            if (Hits.Count == 0 && Heard.Count == 0) return;
            var now = Time.time;
            var drop = Dropped;
            var ready = Fallen;
            drop.Clear();
            ready.Clear();
            foreach (var pair in Hits)
            {
                var hit = pair.Value;
                if (Heard.ContainsKey(pair.Key)) { drop.Add(pair.Key); continue; }
                if (hit.DeadAt < 0f)
                {
                    if (Gone(pair.Key, hit)) { hit.DeadAt = now; continue; }
                    if (hit.Body != null) hit.Info.At = hit.Body.transform.position;
                    if (now - hit.At > HitMemory) drop.Add(pair.Key);
                    continue;
                }
                if (now - hit.DeadAt < ReportWait) continue;
                ready.Add(hit.Info);
                drop.Add(pair.Key);
            }
            foreach (var key in drop) Hits.Remove(key);
            drop.Clear();
            var fading = drop;
            foreach (var pair in Heard)
                if (now - pair.Value > HeardMemory) fading.Add(pair.Key);
            foreach (var key in fading) Heard.Remove(key);
            fading.Clear();
            if (ready.Count == 0) return;
            // Fallen is copied and emptied before any handler runs.
            var news = ready.ToArray();
            ready.Clear();
            foreach (var info in news)
            {
                Heard[info.Id] = now;
                Handle(info, player, "own hit");
            }
        }

        /// <summary>
        /// A loaded body with a valid view is judged by its health; otherwise a missing ZDO or a
        /// stored health of 0 or less means dead, and a missing health value reads as 1, alive.
        /// </summary>
        private static bool Gone(ZDOID id, Hit hit)
        {
            if (hit.Body != null)
            {
                var view = hit.View;
                if (view != null && view.IsValid()) return hit.Body.GetHealth() <= 0f;
            }
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            return zdo == null || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f;
        }

        /// <summary>
        /// Handles a network death report. Reports with an id are handled once and also cancel the
        /// matching own-hit record; reports without an id are always handled.
        /// </summary>
        private static void OnFell(FellInfo info)
        {
            var player = Player.m_localPlayer;
            if (player == null || !QuestSettings.On) return;
            if (!info.Id.IsNone())
            {
                if (Heard.ContainsKey(info.Id)) return;
                Heard[info.Id] = Time.time;
                Hits.Remove(info.Id);
            }
            Handle(info, player, "report");
        }

        /// <summary>
        /// One death can feed several runs. Kills need the right prefab, stars and hour and an
        /// earned credit; marks need the run's mark; bosses use QuestRules.BossCounts. Deaths of
        /// escorted or defending allies fail those runs, while rivals dying in token, duel and meet
        /// complete them. The log line appears only when a kill contract was involved.
        /// </summary>
        private static void Handle(FellInfo info, Player player, string via)
        {
            var far = Vector3.Distance(info.At, player.transform.position);
            var mine = info.Known && (info.By == player.GetZDOID() || (info.Tamer != 0L && info.Tamer == player.GetPlayerID()) || (info.Follow.Length > 0 && info.Follow == player.GetPlayerName()));
            var hit = false;
            var wanted = false;
            var why = "no kill contract";
            foreach (var run in Runs.Values)
            {
                if (run.Done || run.Failed || run.Task == null) continue;
                var task = run.Task;
                var mark = MarkOf(run);
                switch (task.Kind)
                {
                    case "kill":
                        wanted = true;
                        // The first reason a kill was refused is kept for the log, unless another
                        // run counted it.
                        if (!QuestRules.Counts(task, info.Prefab, info.Level, EnvMan.IsNight())) { if (!hit) why = "not this contract's beast, stars or hour"; continue; }
                        if (!Earned(info, player, far, run.Job != null && run.Job.group)) { if (!hit) why = info.Known && !mine ? "not your kill" : "too far"; continue; }
                        Credit(run, player, 1);
                        hit = true;
                        break;
                    case "mark":
                        if (info.Mark != mark) continue;
                        if (!Earned(info, player, far, run.Job != null && run.Job.group)) continue;
                        Credit(run, player, 1);
                        break;
                    case "boss":
                    case "replay":
                        if (!QuestRules.BossCounts(task, info.Prefab, info.Boss, far)) continue;
                        Credit(run, player, 1);
                        break;
                    case "escort":
                        if (info.Mark == mark && info.Folk == task.Spec.rival)
                            Fail(run, player, "escort_lost", TextApi.T("lodgeq_escort_lost", QuestText.Rival(task.Spec.rival)));
                        break;
                    case "defend":
                        if (task.Spec.rival.Length > 0 && info.Mark == mark && info.Folk == task.Spec.rival)
                            Fail(run, player, "escort_lost", TextApi.T("lodgeq_escort_lost", QuestText.Rival(task.Spec.rival)));
                        break;
                    case "token":
                        if (info.Mark == mark && (info.Folk == task.Spec.rival || info.Folk == task.Spec.word))
                            Gain(run, player, FightId(task.Spec));
                        break;
                    case "duel":
                        if (info.Mark == mark && info.Folk == task.Spec.rival)
                            Gain(run, player, task.Spec.choices.Count > 0 ? "slay" : "fight");
                        break;
                    case "meet":
                        if (info.Mark == mark && info.Folk == task.Spec.rival) Gain(run, player, FightId(task.Spec));
                        break;
                }
            }
            if (wanted || hit) Plugin.Log.LogInfo("Megin kill seen (" + via + "): " + info.Prefab + ", attacker known " + (info.Known ? "yes" : "no") + ", mine " + (mine ? "yes" : "no") + ", " + far.ToString("0", CultureInfo.InvariantCulture) + " m, counted " + (hit ? "yes" : "no, " + why));
        }

        /// <summary>
        /// Id of the fight choice, or "fight" when no choice is a fight.
        /// </summary>
        private static string FightId(TaskSpec spec)
        {
            var held = spec.choices.Find(delegate(ChoiceSpec c) { return c.fight; });
            return held != null ? held.id : "fight";
        }

        private static void OnBounty(string id, int tier) { Count("bounty"); }

        private static void OnReplay(string boss) { Count("replay"); }

        /// <summary>
        /// Gives one credit to every open run whose task kind matches the event.
        /// </summary>
        private static void Count(string kind)
        {
            var player = Player.m_localPlayer;
            if (player == null || !QuestSettings.On) return;
            foreach (var run in Runs.Values)
                if (!run.Done && !run.Failed && run.Task != null && run.Task.Kind == kind) Credit(run, player, 1);
        }

        /// <summary>
        /// Only the local player's own triggers count, and only on trigger tasks whose word
        /// matches.
        /// </summary>
        private static void OnTriggered(Player who, ItemDrop.ItemData item, string trigger, Character target, Vector3 point)
        {
            var player = Player.m_localPlayer;
            if (player == null || who != player || !QuestSettings.On) return;
            foreach (var run in Runs.Values)
                if (!run.Done && !run.Failed && run.Task != null && run.Task.Kind == "trigger" && run.Task.Spec.word == trigger)
                    Credit(run, player, 1);
        }

        /// <summary>
        /// Delivers items for a bring task. It returns the empty string on success and otherwise a
        /// message for the player. Items are counted before any are removed, and the credit is sent
        /// at once instead of waiting for the next beat.
        /// </summary>
        internal static string HandOver(string key)
        {
            var player = Player.m_localPlayer;
            var run = Find(key);
            if (player == null || run == null || run.Task == null || run.Task.Kind != "bring") return QuestText.Reason("stale");
            var prefab = QuestText.ItemToken(run.Task.Item);
            var need = run.Task.Need;
            var held = prefab.Length > 0 ? player.GetInventory().CountItems(prefab) : 0;
            if (held < need) return TextApi.T("lodgeq_bring_short", held, need, QuestText.Item(run.Task.Item));
            player.GetInventory().RemoveItem(prefab, need);
            Credit(run, player, need);
            run.Dirty = true;
            Send(run);
            return "";
        }

        /// <summary>
        /// Stores the answers in the note, completes a judge task and sends it at once.
        /// </summary>
        internal static void Answer(string key, string answers)
        {
            var player = Player.m_localPlayer;
            var run = Find(key);
            if (player == null || run == null || run.Task == null || run.Task.Kind != "judge") return;
            run.Note = "answers:" + answers;
            Credit(run, player, run.Task.Need);
            run.Dirty = true;
            Send(run);
        }

        /// <summary>
        /// Opens the talk menu for a rival. The run whose mark matches the rival supplies choices
        /// only when its task names this rival, has choices and nothing is being channelled. Duel
        /// choices appear only after the rival yields; other kinds show none once the rival has
        /// yielded. A close button is always added.
        /// </summary>
        internal static void Speak(LodgeRival rival)
        {
            if (Player.m_localPlayer == null || rival == null) return;
            Run held = null;
            foreach (var run in Runs.Values) if (run.Job != null && MarkOf(run) == rival.Mark) held = run;
            var title = QuestText.Rival(rival.Id);
            var buttons = new List<KeyValuePair<string, Action>>();
            var words = TextApi.T("lodgeq_rival_" + rival.Id + "_hail");
            var task = held != null && !held.Done && !held.Failed ? held.Task : null;
            if (task != null && task.Spec.rival == rival.Id && task.Spec.choices.Count > 0 && held.Channeling.Length == 0)
            {
                var yielded = rival.Yielded;
                if (task.Kind == "duel" && !yielded) task = null;
                if (task != null)
                {
                    words = words + "\n\n" + TextApi.T("lodgeq_speak_" + task.Kind);
                    foreach (var choice in task.Spec.choices)
                    {
                        if (yielded && task.Kind != "duel") continue;
                        var picked = choice;
                        var label = TextApi.T("lodgeq_choice_" + choice.id);
                        if (choice.coins > 0) label = label + " (" + TextApi.T("lodgeq_pay_coins", choice.coins) + ")";
                        else if (choice.item.Length > 0) label = label + " (" + choice.count + " " + QuestText.Item(choice.item) + ")";
                        var run = held;
                        // run and picked are fresh locals each pass, so every button keeps its own
                        // choice.
                        buttons.Add(new KeyValuePair<string, Action>(label, delegate { Choose(run, rival, picked); }));
                    }
                }
            }
            buttons.Add(new KeyValuePair<string, Action>(TextApi.T("lodgew_menu_close"), TalkMenu.Close));
            TalkMenu.Say(rival.transform, title, words, buttons.ToArray());
        }

        /// <summary>
        /// Applies a picked choice in order: coins, then items, then the stealth check, then fight,
        /// duel, channel and plain completion. Any failed cost returns with a message before the
        /// later steps.
        /// </summary>
        private static void Choose(Run run, LodgeRival rival, ChoiceSpec choice)
        {
            var player = Player.m_localPlayer;
            TalkMenu.Close();
            if (player == null || run == null || rival == null || run.Task == null || run.Failed || run.Done) return;
            if (choice.coins > 0 && !QuestNet.Pay(player, choice.coins)) { player.Message(MessageHud.MessageType.Center, QuestText.Reason("coin"), 0, null, false); return; }
            if (choice.item.Length > 0)
            {
                var prefab = QuestText.ItemToken(choice.item);
                if (prefab.Length == 0 || player.GetInventory().CountItems(prefab) < choice.count)
                { player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_bring_short", prefab.Length == 0 ? 0 : player.GetInventory().CountItems(prefab), choice.count, QuestText.Item(choice.item)), 0, null, false); return; }
                player.GetInventory().RemoveItem(prefab, choice.count);
            }
            if (choice.unseen)
            {
                // The player must be crouching and behind the rival: the rival's forward and its
                // direction to the player must have a dot product below -0.2.
                var toward = (player.transform.position - rival.transform.position).normalized;
                var facing = Vector3.Dot(rival.transform.forward, toward) < -0.2f;
                if (!player.IsCrouching() || !facing)
                {
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_steal_caught", QuestText.Rival(rival.Id)), 0, null, false);
                    Provoke(run, rival);
                    return;
                }
            }
            if (choice.fight) { run.Helped = true; Provoke(run, rival); return; }
            if (run.Task.Kind == "duel")
            {
                // The slay choice deals 99999 damage to the rival before completing the step.
                if (choice.id == "slay") { var blow = new HitData(); blow.m_damage.m_damage = 99999f; blow.m_point = rival.transform.position; rival.Body.Damage(blow); }
                Gain(run, player, choice.id);
                return;
            }
            // A timed choice starts a channel that Meet counts down each beat.
            if (choice.seconds > 0f)
            {
                run.Channeling = choice.id;
                run.Channel = choice.seconds;
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeq_meet_stay", Mathf.RoundToInt(choice.seconds)), 0, null, false);
                return;
            }
            Gain(run, player, choice.id);
        }

        /// <summary>
        /// Turns the rival hostile. On a token task with helpers, up to three outlaws also spawn
        /// once, guarded by Entered.
        /// </summary>
        private static void Provoke(Run run, LodgeRival rival)
        {
            rival.Provoke();
            var spec = run.Task.Spec;
            if (run.Task.Kind == "token" && spec.helpers > 0 && !run.Entered)
            {
                run.Entered = true;
                for (var i = 0; i < Mathf.Clamp(spec.helpers, 0, 3); i++)
                    QuestFolk.SpawnRival("utlagi", "outlaw", Around(rival.transform.position, 4f, 7f), "+" + MarkOf(run), SteepRise, run.Job.tier);
            }
        }

        /// <summary>
        /// One tracker line for the run. Counts show as progress over need, or as time left for
        /// timed tasks. Find tasks name a band: under 40 m, under 120 m, under 1.2 times the
        /// radius, else farthest. A channel clock, time left on the job and the vow state are
        /// appended.
        /// </summary>
        internal static string Status(Run run)
        {
            if (run.Job == null || run.Info == null) return "";
            var title = QuestText.JobTitle(run.Info, run.Job.tier, run.Job.seed);
            if (run.Failed) return title + ": " + TextApi.T("lodgeq_track_failed");
            if (run.Done || run.Task == null) return title + ": " + TextApi.T("lodgeq_track_done");
            var task = run.Task;
            var line = title + ": " + QuestText.TaskLine(task);
            if (task.Need > 1) line = line + " (" + (task.Timed ? QuestText.Clock(Math.Max(0, task.Need - run.Progress)) : run.Progress + " / " + task.Need) + ")";
            var player = Player.m_localPlayer;
            if (player != null && Sited(task))
            {
                var far = Utils.DistanceXZ(player.transform.position, SiteNow(run));
                if (task.Kind == "find")
                {
                    var word = far < 40f ? "hot" : far < 120f ? "warm" : far < task.Spec.radius * 1.2f ? "cool" : "cold";
                    line = line + " " + TextApi.T("lodgeq_find_" + word);
                }
                else line = line + " " + TextApi.T("lodgeq_track_far", Mathf.RoundToInt(far));
            }
            if (run.Channeling.Length > 0) line = line + " " + QuestText.Clock(run.Channel);
            var limit = QuestRules.LimitSeconds(run.Job, run.Info);
            if (limit > 0.0) line = line + " " + TextApi.T("lodgeq_track_left", QuestText.Clock(limit - QuestRules.Seconds(QuestNet.Now - run.Job.acceptedAt)));
            if (run.Job.vows.Count > 0) line += run.Broken ? " " + TextApi.T("lodgeq_track_broken") : " [" + QuestText.Vows(run.Job.vows) + "]";
            return line;
        }
    }
}
