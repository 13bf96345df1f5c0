using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public sealed class LodgeRival : MonoBehaviour, Interactable
    {
        /* Every loaded rival that has a body. */
        internal static readonly List<LodgeRival> Live = new List<LodgeRival>();

        private ZNetView _view;
        private Character _character;
        private MonsterAI _ai;
        private float _next;
        private bool _settled;
        private bool _marked;
        private int[] _hashes;
        private string _wear = "";

        public string Id { get; private set; } = "";
        public string Role { get; private set; } = "";
        public string Mark { get; private set; } = "";
        public long Owner { get; private set; }
        public Character Body { get { return _character; } }
        public bool Yielded
        {
            get { ZDO z = Zdo(); return z != null && z.GetBool("MPL_QYield", false); }
        }
        public bool Hostile { get { return Role == "duel" || Role == "outlaw" || Role == "chaser"; } }

        private ZDO Zdo()
        {
            return _view != null && _view.IsValid() ? _view.GetZDO() : null;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            if (_character != null) { Live.Add(this); }
            Apply();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        /// <summary>Re-read the ZDO and settle every piece of this Npc's state.</summary>
        internal void Apply()
        {
            ZDO z = Zdo();
            if (z == null || _character == null) { return; }
            Id = z.GetString("MPL_QNpc", "");
            Role = z.GetString("MPL_QRole", "");
            Mark = z.GetString("MPL_Mark", "");
            Owner = z.GetLong("MPL_QOwner", 0L);
            if (Id.Length == 0) { return; }
            /* The display name is a text key, resolved here. */
            _character.m_name = TextApi.T("lodgeq_rival_" + Id);
            _character.m_faction = (Role == "ally" || Yielded)
                ? Character.Faction.Players : Character.Faction.Dverger;
            // The marker is built at most once per instance, and only while QuestFolk.Viking
            // holds. Apply runs again from Update and must not stack copies.
            if (_marked || !QuestFolk.Viking)
            {
                return;
            }
            GameObject mesh = LodgeArt.HasBundle
                ? LodgeArt.Asset<GameObject>("MPL_Model_Merki") : null;
            /* Candidates carry the visible quest-contact marker. */
            if (mesh != null && QuestBook.Rival(Id) != null && QuestBook.Rival(Id).candidate)
            {
                _marked = true;
                GameObject marker = UnityEngine.Object.Instantiate(mesh, transform);
                marker.name = "MPL_Model_Merki";
                marker.transform.localPosition = new Vector3(0f, 1.35f, 0.16f);
            }
        }

        /// <summary>
        /// Dress the living mesh in the wear its ZDO names; the hashes are only
        /// rebuilt when the name changed.
        /// </summary>
        private void Dress(ZDO zdo)
        {
            string want = zdo.GetString("MPL_RivalWear", "");
            if (want.Length == 0) { return; }
            // RivalWear.Hashes runs only when the wear name changes or no hashes exist yet,
            // because Dress is reached every throttled pass on the owner.
            if (want != _wear || _hashes == null) { _wear = want; _hashes = RivalWear.Hashes(want); }
            RivalWear.Show(zdo, _hashes);
        }

        /// <summary>
        /// Claim the rival and turn it aggravated. Claiming the ZDO makes this
        /// peer the one that runs its attacks and damage.
        /// </summary>
        public void Provoke()
        {
            // A yielded rival is never provoked again, and without a ZDO or an AI there is nothing
            // to claim or aggravate.
            if (Zdo() == null || _ai == null || Yielded) { return; }
            _view.ClaimOwnership();
            _ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
        }

        /// <summary>
        /// The give-in: claim the rival, mark it yielded and take it out of the fight.
        /// </summary>
        public void GiveIn()
        {
            ZDO z = Zdo();
            // Yielding is one-way. The flag is written once and never cleared here, so a second
            // call is a no-op.
            if (z == null || Yielded) { return; }
            // The ZDO is claimed before it is written, so this peer owns the rival from then on
            // and runs its AI.
            _view.ClaimOwnership();
            z.Set("MPL_QYield", true);
            _character.m_faction = Character.Faction.Players;
            if (_ai != null)
            {
                _ai.SetAggravated(false, BaseAI.AggravatedReason.Damage);
                _ai.SetPatrolPoint();
            }
        }

        private void Update()
        {
            // Throttled to four passes a second. Time.time starts above zero and _next starts at
            // zero, so the first frame always runs.
            if (Time.time < _next || _character == null) { return; }
            _next = Time.time + 0.25f;
            ZDO z = Zdo();
            if (z == null) { return; }
            // Awake may run before the ZDO carries the quest id, so Apply is retried here until
            // MPL_QNpc shows up. Until then the rival stays untouched.
            if (Id.Length == 0) { Apply(); if (Id.Length == 0) { return; } }
            bool yielded = Yielded;

            /* Every copy settles the faction, so an ally or a given-in rival
             * is friendly on every peer. */
            Character.Faction want = (Role == "ally" || yielded)
                ? Character.Faction.Players : Character.Faction.Dverger;
            if (_character.m_faction != want) { _character.m_faction = want; }

            if (_view.IsOwner() && QuestFolk.Viking) { Dress(z); }
            // Only the owning peer drives the AI. Other copies just mirror the faction and leave
            // movement and aggravation to the owner.
            if (!_view.IsOwner() || _ai == null) { return; }

            /* First breath on the owner: a challenger starts aggravated,
             * everyone but an ally starts where they stand. */
            if (!_settled)
            {
                _settled = true;
                if (Hostile) { _ai.SetAggravated(true, BaseAI.AggravatedReason.Damage); }
                else if (Role != "ally") { _ai.SetPatrolPoint(); }
            }

            /* The ally follows its owner and mends between blows. */
            if (Role == "ally")
            {
                Player owner = Player.GetPlayer(Owner);
                if (owner != null && _ai.GetFollowTarget() != owner.gameObject)
                {
                    _ai.SetFollowTarget(owner.gameObject);
                }
                Mend();
                return;
            }

            /* A fighting rival below 30% health gives in. */
            if (!yielded && _ai.IsAggravated() && _character.GetHealth() < _character.GetMaxHealth() * 0.3f)
            {
                GiveIn();
            }
        }

        /* A slow heal once eight seconds have passed without a hit. */
        private float _lastHealth = -1f;
        private float _hurtAt = -100f;

        private void Mend()
        {
            if (_character == null || _character.IsDead()) { return; }
            float h = _character.GetHealth();
            float max = _character.GetMaxHealth();
            // A drop of more than 0.1 since the last pass counts as a hit and restarts the eight
            // second wait. A first pass with _lastHealth at -1 never counts.
            if (_lastHealth >= 0f && h < _lastHealth - 0.1f) { _hurtAt = Time.time; }
            // _hurtAt starts at -100, so a wounded ally mends from its first pass. Each pass heals
            // 0.25% of max; at four passes a second, 1000 max health regains 10 a second.
            if (h < max && Time.time - _hurtAt > 8f)
            {
                _character.Heal(max * 0.0025f, false);
                h = _character.GetHealth();
            }
            _lastHealth = h;
        }

        /* The name, and the talk prompt unless the rival is fighting. */
        public string HoverText()
        {
            if (Id.Length == 0 || !QuestSettings.On) { return ""; }
            // An aggravated rival that has not yielded shows no talk prompt. This matches
            // Interact, which refuses it in the same state.
            if (_ai != null && _ai.IsAggravated() && !Yielded)
            {
                /* A live rival: no verb, just the name. */
                return _character.m_name;
            }
            return Localization.instance.Localize(
                _character.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + TextApi.T("lodgew_master_talk"));
        }

        /* Talking to a rival hands it to the quest runner; never while its
         * blade is out. */
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player me = Player.m_localPlayer;
            // Only the local player's own tap counts. A held use or an interaction by another
            // Humanoid is refused.
            if (hold || me == null || user != me || Id.Length == 0 || !QuestSettings.On) { return false; }
            if (_ai != null && _ai.IsAggravated() && !Yielded) { return false; }
            QuestRunner.Speak(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    /// <summary>
    /// The Lodge diary: finished quests, kept on your own character. Newest
    /// first, at most thirty rows, and no duplicates. A row is the payout id,
    /// the job, and the tier and seed the job was last seen with.
    /// </summary>
    internal static class QuestJournal
    {
        internal const string Key = "MPL_Journal";
        private const int Keep = 30;
        private static bool _hooked;

        /// <summary>
        /// The last state each open job was seen with, keyed on the job key,
        /// so a payout can still name the tier and seed.
        /// </summary>
        private static readonly Dictionary<string, ActiveJob> Seen =
            new Dictionary<string, ActiveJob>(StringComparer.Ordinal);

        /// <summary>
        /// Snapshots every open job in the current view by key, overwriting older snapshots. A job
        /// that has been paid and dropped from the view stays here until Reset.
        /// </summary>
        private static void Remember()
        {
            QuestView view = QuestNet.View;
            if (view == null || view.jobs == null) { return; }

            foreach (ActiveJob job in view.jobs)
            {
                if (job != null && !string.IsNullOrEmpty(job.key)) { Seen[job.key] = job; }
            }
        }

        internal static void Hook()
        {
            // Guards against subscribing twice, which would write every payout into the diary
            // twice.
            if (_hooked) { return; }
            _hooked = true;
            QuestNet.Changed += Remember;
            QuestNet.Paid += Paid;
        }

        internal static void Reset()
        {
            Seen.Clear();
        }

        private static void Paid(Payout pay)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || pay == null || string.IsNullOrEmpty(pay.job)
                    || QuestBook.Job(pay.job) == null)
                {
                    return; // nobody watching, or a job the catalogue does not carry
                }
                // Remembered once more before reading, so a job seen only in the view just
                // received still yields its tier and seed.
                Remember();
                // Fallback when the job was never seen: the world tier, at least 1, with seed 0.
                int tier = QuestNet.View != null ? Math.Max(1, QuestNet.View.worldTier) : 1;
                int seed = 0;
                if (!string.IsNullOrEmpty(pay.key) && Seen.TryGetValue(pay.key, out ActiveJob live))
                {
                    tier = live.tier;
                    seed = live.seed;
                }
                string when = pay.id.ToString(CultureInfo.InvariantCulture);
                List<string> rows = Rows(player);
                // The payout id is the row's first field. The trailing "|" keeps id 12 from
                // matching a row that starts 123.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].StartsWith(when + "|", StringComparison.Ordinal))
                    {
                        return; // paid twice for one quest -- the diary has it once
                    }
                }
                // Newest row goes to the front. A row reads as id|job|tier|seed, for example
                // "42|hunt|3|7", and rows are joined with ";".
                rows.Insert(0, when + "|" + pay.job + "|" + tier.ToString(CultureInfo.InvariantCulture)
                    + "|" + seed.ToString(CultureInfo.InvariantCulture));
                // Trims the oldest rows from the end, so the diary holds 30 rows at most.
                while (rows.Count > Keep)
                {
                    rows.RemoveAt(rows.Count - 1);
                }
                PlayerDataApi.Set(player, Key, string.Join(";", rows.ToArray()));
            }
            catch (Exception e)
            {
                // Diary upkeep never strands a settled quest.
                Plugin.Log.LogWarning("The quest journal could not note a finished quest: " + e.Message);
            }
        }

        /// <summary>
        /// Returns an empty list for a null player or nothing stored. Empty segments, such as from
        /// a trailing ";", are dropped.
        /// </summary>
        private static List<string> Rows(Player player)
        {
            var rows = new List<string>();
            string stored = player != null ? PlayerDataApi.Get(player, Key) : "";
            if (string.IsNullOrEmpty(stored)) { return rows; }
            foreach (string row in stored.Split(';'))
            {
                if (row.Length > 0) { rows.Add(row); }
            }
            return rows;
        }

        /// <summary>
        /// This character's diary as ready lines, newest first, each title
        /// built from the live catalogue with the stored tier and seed. Rows
        /// whose job the catalogue no longer carries are skipped.
        /// </summary>
        internal static List<string> Titles(Player player)
        {
            var lines = new List<string>();
            foreach (string row in Rows(player))
            {
                string[] f = row.Split('|');
                // Rows with fewer than four fields are skipped rather than thrown on.
                if (f.Length < 4) { continue; }
                JobInfo job = QuestBook.Job(f[1]);
                if (job == null) { continue; }
                // A tier that fails to parse reads as 0 and is raised to 1 below. A seed that
                // fails to parse reads as 0.
                int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier);
                int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed);
                lines.Add(QuestText.JobTitle(job, Math.Max(1, tier), seed));
            }
            return lines;
        }
    }

    /// <summary>
    /// The questing config section.
    /// </summary>
    public static class QuestSettings
    {
        public static Synced<bool> Enabled;
        public static Synced<int> Refresh;   // minutes between board refreshes
        public static Synced<int> Retry;     // minutes a failed candidate waits
        public static Synced<float> Reward;  // scales contract payouts
        public static PlayerOption<bool> HideTracker;
        private static bool _bound;

        /// <summary>
        /// "The Quests module is on." Reads false whenever the Lodge itself is
        /// asleep, even with the switch above still set.
        /// </summary>
        public static bool On
        {
            // Null-safe before Bind has run: a missing Enabled entry reads as off.
            get { return Enabled != null && Enabled.Value && Lodge.On; }
        }

        public static int RefreshMinutes
        {
            // The getters clamp again on top of the bound ranges. For refresh the bound floor is 5
            // but the read floor is 15, so a stored 5 behaves as 15. A missing entry reads as 60.
            get { return Refresh == null ? 60 : Mathf.Clamp(Refresh.Value, 15, 1440); }
        }

        public static int RetryMinutes
        {
            // A missing entry reads as 20 minutes, and 0 means an immediate retry.
            get { return Retry == null ? 20 : Mathf.Clamp(Retry.Value, 0, 240); }
        }

        public static float RewardStrength
        {
            get { return Reward == null ? 1f : Mathf.Clamp(Reward.Value, 0f, 5f); }
        }

        internal static void Bind(BaseUnityPlugin plugin)
        {
            // Bind runs at most once, so re-initialising does not register the config entries
            // twice.
            if (_bound) { return; }
            _bound = true;
            ConfigFile cfg = plugin.Config;
            Enabled = SettingsApi.Bind(cfg, "Lodge - Quests", "Lodge quests", false,
                "Turns on the deeper questing of the lodge: the seven staged Raunir with their examiners and rival candidates, the contract board, lodge standing, callings, the lodge's story and the ordeals of Jarnvidr. Off keeps the first plain trials and ranks by level.");
            LodgeSettings.Add("Lodge - Quests", "Lodge quests", "q_on");
            Refresh = SettingsApi.Range(cfg, "Lodge - Quests", "Contract refresh minutes", 10, 5, 1440,
                "How often the contract board shows new work, in real minutes. A relog never changes what the board shows.");
            LodgeSettings.Add("Lodge - Quests", "Contract refresh minutes", "q_refresh");
            Retry = SettingsApi.Range(cfg, "Lodge - Quests", "Trial retry minutes", 2, 0, 240,
                "Real minutes a candidate waits after failing a stage of the Raunir before trying it again.");
            LodgeSettings.Add("Lodge - Quests", "Trial retry minutes", "q_retry");
            Reward = SettingsApi.Range(cfg, "Lodge - Quests", "Contract reward strength", 1f, 0f, 5f,
                "Scales the coin and Megin paid by lodge contracts. Standing is never scaled.");
            LodgeSettings.Add("Lodge - Quests", "Contract reward strength", "q_reward");
            HideTracker = SettingsApi.Option(cfg, "Lodge - Display", "Hide the contract tracker", false,
                "Hides the lines on your screen that follow your lodge contracts and trials.");
            LodgeSettings.Add("Lodge - Display", "Hide the contract tracker", "q_tracker");
        }
    }

    /* ===========================================================================
     *  THE MODULE
     * ===========================================================================
     */
    internal sealed class QuestModule : ILodgeModule
    {
        public const string ZdoCalling = "MPL_Call";
        public const string ZdoStars = "MPL_Stars";
        /* ---------------------------------------------- lifecycle */
        private static Harmony _harmony;
        private static float _stamp;
        private static long _failTold = -1;

        public int Order { get { return 35; } }

        public void Init(BaseUnityPlugin plugin)
        {
            QuestSettings.Bind(plugin);
            // Settings are bound even while the Lodge sleeps, so the config entries always exist.
            // The hooks and patches below are not installed in that case.
            if (Lodge.Asleep)
            {
                return;
            }
            if (!QuestBook.Ready)
            {
                Plugin.Log.LogWarning("The Lodge quest data could not be read, so contracts and the staged trials stay off.");
                return;
            }
            QuestRunner.Hook();
            QuestJournal.Hook();
            QuestNet.Told += OnTold;
            QuestNet.Paid += OnPaid;
            QuestNet.Changed += Stamp;
            LodgeNet.Welcomed += Hello;
            MidgardApi.LocalPlayerReady += Spawned;
            SettingsApi.Changed += Resettle;
            Plugin.Frame += Step;
            Plugin.Frame += QuestTracker.Step;
            // Pending quest state is flushed on quit, because the throttled SaveDue in Step might
            // not get another chance to run.
            Application.quitting += QuestNet.Flush;

            // All patches share one try block, so a failure in one skips the patches after it but
            // the module stays up.
            try
            {
                _harmony = new Harmony("midgardplus.lodge.quests");
                _harmony.PatchAll(typeof(Fallen));
                _harmony.PatchAll(typeof(Struck));
                _harmony.PatchAll(typeof(MarkedName));
                _harmony.PatchAll(typeof(RivalHover));
                _harmony.PatchAll(typeof(TitleBesideName));
                _harmony.PatchAll(typeof(CallingEdge));
                _harmony.PatchAll(typeof(RivalWear.Ragdolls));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Some Lodge quest hooks are off in this session: " + e.Message);
            }
        }

        public void WorldStart()
        {
            QuestNet.Register();
            QuestFolk.WorldStart();
            Stances();
        }

        public void WorldEnd()
        {
            _failTold = -1;
            QuestBoard.Close();
            QuestTracker.Reset();
            QuestRunner.Reset();
            QuestNet.Leave();
        }

        /* ---------------------------------------------- stances */
        /*
         * While Quests is on, the stance rules ask this book whether a
         * training trial is done; anything that isn't a trial of ours
         * answers true.
         */
        private static void Stances()
        {
            if (QuestSettings.On && QuestBook.Ready && !Lodge.Asleep)
            {
                // The hook is installed only while Quests is on. When off, it is removed only if
                // it is still ours, which leaves any other hook in place.
                StanceRules.TaskDone = TrainingDone;
            }
            else if (StanceRules.TaskDone == TrainingDone)
            {
                StanceRules.TaskDone = null;
            }
        }

        private static bool TrainingDone(LodgeState state, long player, string technique)
        {
            // Techniques whose trial is not in the catalogue always count as done, so other stance
            // rules are never blocked.
            if (!QuestSettings.On || QuestBook.Job(StanceRules.TrialOf(technique)) == null)
            {
                return true; // not a trial of ours
            }
            return QuestNet.Trained(player, technique);
        }

        /* ---------------------------------------------- wiring */
        private static void Hello()
        {
            if (Plugin.InWorld && Player.m_localPlayer != null)
            {
                QuestNet.SendHello(true);
            }
        }

        private static void Spawned(Player player)
        {
            if (player != null && player == Player.m_localPlayer && Plugin.InWorld)
            {
                QuestNet.Register();
                if (LodgeNet.Ready)
                {
                    QuestNet.SendHello(false);
                }
            }
        }

        private static void Resettle()
        {
            Stances();
            if (Plugin.InWorld && Player.m_localPlayer != null && LodgeNet.Ready)
            {
                QuestNet.SendHello(false);
            }
        }

        private static void Step(float dt)
        {
            QuestNet.SaveDue();
            QuestFolk.EnsureFixtures();
            // SaveDue and EnsureFixtures run every frame. The hello and the stamp below run at
            // most every ten seconds, and only with a local player.
            if (Player.m_localPlayer == null || Time.time < _stamp)
            {
                return;
            }
            _stamp = Time.time + 10f;
            if (Lodge.On && QuestSettings.On && LodgeNet.Ready)
            {
                // A missing view, or one whose epoch has ended, asks the server again with a fresh
                // hello.
                if (!QuestNet.Ready || QuestNet.Now > QuestNet.View.epochEnds)
                {
                    QuestNet.SendHello(false);
                }
            }
            Stamp();
        }

        /* The calling and its stars ride the local player's ZDO so every
         * peer can read them off a Character. Cleared while Quests is off. */
        private static void Stamp()
        {
            Player player = Player.m_localPlayer;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            // Only the owning peer writes its player ZDO. Values are set only when they change, to
            // avoid needless ZDO revisions.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            bool on = QuestSettings.On && QuestNet.Ready;
            string want = on ? QuestNet.View.calling : "";
            int stars = on ? QuestNet.View.stars : 0;
            if (zdo.GetString(ZdoCalling, "") != want) { zdo.Set(ZdoCalling, want); }
            if (zdo.GetInt(ZdoStars, 0) != stars) { zdo.Set(ZdoStars, stars); }
        }

        /* ---------------------------------------------- verdicts */
        private static void OnTold(string op, bool ok, string reason, string extra)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // TellFail is always called first, even when no failure message follows, so a new
            // failure is marked as told exactly once.
            bool stagedEcho = TellFail(player);
            // The report, ack and hello replies fail silently, and a judged or late rejection that
            // arrives just after a freshly told failure is not shown again.
            if (!ok && op != "report" && op != "ack" && op != "hello")
            {
                /* "judged" and "late" right after a fresh failure are its echo. */
                if (!stagedEcho || (reason != "judged" && reason != "late"))
                {
                    player.Message(MessageHud.MessageType.Center, QuestText.Reason(reason, extra));
                }
            }
            if (op == "calling" && ok)
            {
                int megin;
                // A missing or non-positive Megin amount pays nothing, but the calling message is
                // still shown.
                if (int.TryParse(extra, out megin) && megin > 0)
                {
                    QuestNet.Pay(player, megin);
                }
                player.Message(MessageHud.MessageType.Center,
                    TextApi.T("lodgeq_idn_taken", QuestText.Calling(QuestNet.View.calling)));
            }
            if (op == "rumour" && ok)
            {
                /* extra = megin "|" x "|" z: paid now, and the spot marker is
                 * planted at that point. */
                string[] parts = (extra ?? "").Split('|');
                int megin;
                float sx, sz;
                // A malformed rumour reply is ignored whole: nothing is paid and no marker is
                // planted. Coordinates are parsed with the invariant culture.
                if (parts.Length == 3
                    && int.TryParse(parts[0], out megin)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sx)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out sz))
                {
                    QuestNet.Pay(player, megin);
                    QuestTalk.RumourTold(new Vector3(sx, 0f, sz));
                }
            }
            if (op != "report" && op != "ack")
            {
                QuestBoard.Refresh();
            }
        }

        /// <summary>
        /// Tells the last failure once, when it is new. Returns true when a
        /// failure was told.
        /// </summary>
        private static bool TellFail(Player player)
        {
            QuestView view = QuestNet.View;
            if (!QuestNet.Ready || view == null)
            {
                return false;
            }
            // -1 means unset for this session, and WorldEnd resets it. If the last failure is 120
            // seconds old or less, 0 is stored so that failure still gets told.
            if (_failTold < 0)
            {
                // First sweep this session: a failure older than two minutes
                // is remembered, never replayed.
                _failTold = QuestRules.Seconds(view.now - view.lastFailAt) > 120
                    ? view.lastFailAt : 0;
            }
            if (view.lastFailAt <= _failTold)
            {
                return false;
            }
            _failTold = view.lastFailAt;
            QuestText.FailParts(view.lastFail, out string subject, out _, out _);
            if (QuestRules.ListOf(subject) == "e")
            {
                QuestTalk.Verdict(false, QuestText.FailText(view.lastFail));
                return true;
            }
            player.Message(MessageHud.MessageType.Center,
                QuestText.FailText(view.lastFail));
            return true;
        }

        private static void OnPaid(Payout pay)
        {
            Player player = Player.m_localPlayer;
            if (player == null || pay == null)
                return;
            JobInfo job = QuestBook.Job(pay.job);
            string message = TextApi.T("lodgeq_paid", QuestText.Pay(pay));
            if (pay.star > 0)
            {
                /* A title earned is a title told. */
                message = message + "\n" + TextApi.T("lodgeq_star_earned", QuestText.Title(QuestNet.View.calling, pay.star));
            }
            player.Message(MessageHud.MessageType.Center, message);
            if (job != null && job.list == "story")
            {
                /* The storyline's own chapter card after it. */
                player.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodgeq_job_" + job.id + "_done"));
            }
            ChainInfo chainOfJob = job != null && job.list == "chain" ? QuestBook.ChainOf(job.id) : null;
            // Only the payout for the chain's last step shows the chain card. A job id missing
            // from steps gives -1 and shows nothing.
            if (chainOfJob != null && chainOfJob.steps.IndexOf(job.id) == chainOfJob.steps.Count - 1)
            {
                /* The whole chain finished: one card for the chain itself. */
                player.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodgeq_chain_" + chainOfJob.id + "_done"));
            }
            if (job != null && job.list == "way")
            {
                QuestTalk.Verdict(true, "");
            }
            /* A stance word is asked for only once its own requirement is met. */
            if (!string.IsNullOrEmpty(pay.word)
                && StanceRules.Problem(Lodge.State(player), LodgeNet.Level(player), pay.word).Length == 0)
            {
                Progression.Ask("stance:" + pay.word);
            }
        }

        /// <summary>
        /// Runs on the owner of a non-player creature when it dies.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Fallen
        {
            private static void Prefix(Character __instance, ZNetView ___m_nview, HitData ___m_lastHit)
            {
                try
                {
                    // Only the ZDO owner reports a death, so one kill is sent once rather than
                    // once per peer. Player deaths are ignored.
                    if (__instance == null || __instance.IsPlayer() || !QuestSettings.On
                        || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                    {
                        return;
                    }
                    QuestNet.SendFell(__instance, ___m_lastHit);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Hands every hit on a non-player creature to the quest runner.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Struck
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null || __instance.IsPlayer()
                        || !QuestSettings.On)
                    {
                        return;
                    }
                    QuestRunner.Struck(__instance, hit);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A marked creature shows the name its ZDO mark names.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class MarkedName
        {
            private static readonly int MarkHash = "MPL_MarkName".GetStableHashCode();

            private static void Postfix(Character __instance, ZNetView ___m_nview, ref string __result)
            {
                try
                {
                    if (!QuestSettings.On || __instance == null || __instance.IsPlayer())
                    {
                        return;
                    }
                    ZDO zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
                    string key = zdo != null ? zdo.GetString(MarkHash, "") : "";
                    if (key.Length > 0)
                    {
                        __result = TextApi.T("lodgeq_name_" + key);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A rival's hover text is its own.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class RivalHover
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                try
                {
                    if (!QuestSettings.On || __instance == null || __instance.IsPlayer())
                    {
                        return;
                    }
                    LodgeRival rival = __instance.GetComponent<LodgeRival>();
                    if (rival != null)
                    {
                        __result = rival.HoverText();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>The calling and its stars, beside a player's name.</summary>
        [HarmonyPatch(typeof(Player), "GetHoverName", new Type[] { })]
        private static class TitleBesideName
        {
            private static readonly int CallingHash = "MPL_Call".GetStableHashCode();
            private static readonly int StarsHash = "MPL_Stars".GetStableHashCode();

            /// <summary>
            /// The tag is rebuilt only when its input changed -- star changes,
            /// or the language did. GetHoverName runs on every hover poll.
            /// </summary>
            private static string _language;
            private static readonly Dictionary<string, string[]> Tags =
                new Dictionary<string, string[]>(StringComparer.Ordinal);

            private static string Tag(string calling, int stars)
            {
                string language = TextApi.Current();
                // The cache is cleared on a language switch, or once it holds more than 64
                // callings, which keeps it small.
                if (!string.Equals(language, _language, StringComparison.Ordinal) || Tags.Count > 64)
                {
                    _language = language;
                    Tags.Clear();
                }
                if (!Tags.TryGetValue(calling, out string[] byStars))
                {
                    byStars = new string[4];
                    Tags[calling] = byStars;
                }
                // Stars are clamped to 0 through 3 to index the four cached tags, so 5 stars reads
                // as the 3-star title.
                int index = Mathf.Clamp(stars, 0, 3);
                return byStars[index] ?? (byStars[index] =
                    " <color=#d9a441>" + QuestText.Title(calling, index) + "</color>");
            }

            private static void Postfix(Player __instance, ZNetView ___m_nview, ref string __result)
            {
                try
                {
                    if (!QuestSettings.On || __instance == null) { return; }
                    ZDO zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
                    string calling = zdo != null ? zdo.GetString(CallingHash, "") : "";
                    // A calling the catalogue does not know adds no tag, even if a peer stamped
                    // one on its ZDO.
                    if (calling.Length > 0 && QuestBook.Calling(calling) != null)
                    {
                        __result = NameTags.Join(__result, Tag(calling, zdo.GetInt(StarsHash, 0)));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Calling bonus vs prey: the local player's hits on the calling's
        /// prey are scaled up by the calling's damage bonus.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CallingEdge
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    Player me = Player.m_localPlayer;
                    if (hit == null || me == null || __instance == null || __instance.IsPlayer()
                        || !QuestSettings.On || !QuestNet.Ready || QuestNet.View.calling.Length == 0)
                    {
                        return;
                    }
                    CallingInfo calling = QuestBook.Calling(QuestNet.View.calling);
                    // Only hits by the local player are scaled here, and only when the calling's
                    // bonus is positive.
                    if (calling == null || calling.damage <= 0f || hit.GetAttacker() != me)
                    {
                        return;
                    }
                    if (calling.prey.Contains(Utils.GetPrefabName(__instance.gameObject)))
                    {
                        // A damage bonus of 0.25 multiplies the hit by 1.25. This runs as a Damage
                        // prefix, so the scaled hit is what Damage goes on to process.
                        hit.ApplyModifier(1f + calling.damage);
                    }
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>A creature's death, as reported.</summary>
    public sealed class FellInfo
    {
        public string Prefab = "";
        public UnityEngine.Vector3 At;
        public int Level = 1;
        public bool Boss;
        public string Mark = "";
        public string Folk = "";
        public bool Known;
        public bool ByHunter;
        public ZDOID By = ZDOID.None;
        public long Tamer;
        public string Follow = "";
        public ZDOID Id = ZDOID.None;
    }
}
