/*
 * Runs a timed hunt event between a server and its clients over three routed RPCs. On the server,
 * Step is ticked from outside and moves one set of static fields through idle, muster, stage and
 * rest phases. It judges each candidate every quarter second and writes licenses into a per-world
 * JSON book when the last stage closes. Clients send requests through Ask, get private answers
 * through Tell and shared announcements through Say. Incoming views and licenses are stored in
 * View and Mine, and Changed is then raised. Register must run once per session, and Online also
 * calls it on demand; Leave drops every piece of session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // ---------------------------------------------------------------- the book
    //
    // The keeper's book, on the server: everyone licensed, number for number,
    // with the trials they passed and how fast.

    /// <summary>
    /// The Veiðiþing feature on the two ends of the wire. On the server it owns
    /// the book, the horn and the field; on every client it keeps an answered copy
    /// of the field up front and asks for what happens to the player: to sign, to
    /// leave, to answer a trial, to carve a stroke.
    /// </summary>
    public static class HuntNet
    {
        // A request's op, and its answers. Every RPC sent is tallied by name.
        public const string RpcAsk = "MPL_HAsk";
        /// <summary>
        /// RpcAsk carries op, argument and claimed player id from a client to the server; RpcTell
        /// carries op, ok flag, reason and JSON to one peer; RpcSay carries a text key and its
        /// arguments to every peer.
        /// </summary>
        public const string RpcTell = "MPL_HTell";
        public const string RpcSay = "MPL_HSay";

        /// <summary>
        /// Request ops that Handle switches on run from hello to admin. Answers reuse sign, leave,
        /// card and admin, and add view, lic, pass, fail, felled and refuse. The ops "lost" and
        /// "died" also serve as failure reasons.
        /// </summary>
        public const string OpHello = "hello";
        public const string OpSign = "sign";
        public const string OpLeave = "leave";
        public const string OpFell = "fell";
        public const string OpWon = "won";
        public const string OpLost = "lost";
        public const string OpDied = "died";
        public const string OpCard = "card";
        public const string OpCarve = "carve";
        public const string OpAdmin = "admin";
        public const string OpView = "view";
        public const string OpLicense = "lic";
        public const string OpPass = "pass";
        public const string OpFail = "fail";
        public const string OpFelled = "felled";
        public const string OpRefuse = "refuse";

        /// <summary>
        /// Stored inside Ledger.Folder(), next to the other lodge files.
        /// </summary>
        private const string FileName = "veidithing.json";
        /// <summary>
        /// OnAsk drops any request whose argument is longer than this; the op itself is capped at
        /// 16 characters.
        /// </summary>
        private const int TextLimit = 200;
        /// <summary>
        /// Separates the text key from each argument in an admin answer built by Pack and split by
        /// Unpack.
        /// </summary>
        private const char Cut = '\u0001';

        /// <summary>
        /// Registration is keyed on the ZRoutedRpc instance itself, so a new session's instance
        /// registers again while repeat calls in one session do nothing.
        /// </summary>
        internal static void Register()
        {
            var z = ZRoutedRpc.instance;
            if (z == null || z == _registered) return;
            _registered = z;
            z.Register<ZPackage>(RpcAsk, OnAsk);
            z.Register<ZPackage>(RpcTell, OnTell);
            z.Register<ZPackage>(RpcSay, OnSay);
        }

        /// <summary>
        /// A running hunt is ended first on the server so clients get a final broadcast with an
        /// empty phase. After that every cache is dropped, including the book, so the next world
        /// reloads its own.
        /// </summary>
        internal static void Leave()
        {
            if (_phase.Length > 0 && Server()) End();
            Cands.Clear();
            Asked.Clear();
            _registered = null;
            _book = null;
            _bookWorld = 0;
            _written = null;
            _phase = "";
            _index = -1;
            _fast = false;
            View = new HuntView();
            Ready = false;
            Mine = null;
        }

        // ------------------------------------------------------------- the view

        /// <summary>The last view the server sent.</summary>
        public static HuntView View { get; private set; } = new HuntView();

        /// <summary>
        /// Time.unscaledTime when View arrived; Left counts down from here.
        /// </summary>
        public static float ViewAt { get; private set; }
        /// <summary>
        /// Turns true on the first view received and false again on Leave.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>What this player holds, also answered up front.</summary>
        public static LicenseRec Mine { get; private set; }

        /// <summary>
        /// Changed follows each new view or license; CardCame hands any card answer to its
        /// listeners, whoever the card belongs to.
        /// </summary>
        public static event Action Changed;
        public static event Action<LicenseRec> CardCame;

        /// <summary>
        /// Both read the server-side phase field, so on a client that is not the host they stay
        /// empty; the field's phase as a client sees it is View.phase.
        /// </summary>
        public static string Phase => _phase;
        public static bool Running => _phase.Length > 0;

        /// <summary>Seconds to the next step, counted down from the last reply.</summary>
        public static float Left => Mathf.Max(0f, View.left - (Time.unscaledTime - ViewAt));
        public static bool Licensed => Mine != null && Mine.number > 0;

        // --------------------------------------------------------------- helpers

        /// <summary>The wall clock, unscaled, in seconds.</summary>
        private static double Clock() => DateTime.UtcNow.Ticks / 10_000_000.0;

        private static bool Server() => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Also registers the handlers, so a request sent before Register has run still wires up
        /// the answers.
        /// </summary>
        private static bool Online()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            Register();
            return true;
        }

        /// <summary>
        /// The host answers with its own UID and a client with the server peer's uid. A client with
        /// no server peer gets 0, which Ask treats as nowhere to send and OnTell/OnSay as a sender
        /// that never matches.
        /// </summary>
        private static long ServerId()
        {
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server == null ? 0 : server.m_uid;
        }

        // ------------------------------------------------------------- requests

        /// <summary>Ask the server to act for this player. Never trusted as given.</summary>
        public static void Ask(string op, string a = "")
        {
            var player = Player.m_localPlayer;
            if (player == null || !Online()) return;
            var pkg = new ZPackage();
            pkg.Write(op ?? "");
            pkg.Write(a ?? "");
            // The claimed id only matters for the host's own requests when it has no local player;
            // TruePlayer resolves everyone else from their character object.
            pkg.Write(player.GetPlayerID());
            long target = ServerId();
            // Nothing is sent or tallied without a server peer.
            if (target == 0) return;
            RpcTally.Count(RpcAsk);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcAsk, pkg);
        }

        /// <summary>
        /// Refuses peer 0, since that target is what Say uses to reach every peer, so a private
        /// answer never goes out to all.
        /// </summary>
        private static void Tell(long peer, string op, bool ok, string reason, string json)
        {
            if (ZRoutedRpc.instance == null || peer == 0) return;
            var pkg = new ZPackage();
            pkg.Write(op ?? "");
            pkg.Write(ok);
            pkg.Write(reason ?? "");
            pkg.Write(json ?? "");
            RpcTally.Count(RpcTell);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcTell, pkg);
        }

        /// <summary>
        /// Writes the argument count before the arguments; the receiver clamps that count to 8. The
        /// server also logs the translated line for itself.
        /// </summary>
        private static void Say(string key, params string[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(key ?? "");
            pkg.Write(args.Length);
            foreach (string a in args) pkg.Write(a ?? "");
            RpcTally.Count(RpcSay);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcSay, pkg);
            Plugin.Log.LogInfo("Veiðiþing: " + TextApi.T(key, args));
        }

        // ----------------------------------------------------------- BOOK FILE

        private static string BookPath() => Path.Combine(Ledger.Folder(), FileName);

        /// <summary>
        /// The book is cached per world UID, so a different world forces a reload. The raw file
        /// text is kept in _written so Save can tell whether anything changed. A read that fails or
        /// yields nothing starts an empty book, and HuntRules.Mend runs on both kinds.
        /// </summary>
        private static HuntBook Book()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            if (_book != null && _bookWorld == world) return _book;

            HuntBook loaded = null;
            try
            {
                loaded = SafeFile.Read(BookPath(), Wire.FromJson<HuntBook>,
                    line => Plugin.Log.LogWarning("Veiðiþing book: " + line), out string raw);
                if (loaded != null) _written = raw;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the Veiðiþing book: " + e.Message); }

            _book = loaded ?? new HuntBook();
            HuntRules.Mend(_book);
            _bookWorld = world;
            return _book;
        }

        /// <summary>Only when the book changed.</summary>
        private static void Save()
        {
            if (_book == null) return;
            try
            {
                string json = Wire.ToJson(_book, true);
                if (json == _written) return;
                Directory.CreateDirectory(Ledger.Folder());
                SafeFile.Write(BookPath(), json);
                _written = json;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write the Veiðiþing book: " + e.Message); }
        }

        // ------------------------------------------------------------ helpers

        internal static bool LicensedOnServer(long player) => Server() && HuntRules.Find(Book(), player) != null;

        /// <summary>
        /// Who is really asking, given who the sender claims to be: their character's
        /// player id from the world where it can be found, else 0. A sender with no
        /// peer is not handled.
        /// </summary>
        private static long TruePlayer(long sender, long claimed, out string name, out Vector3 at)
        {
            name = ""; at = Vector3.zero;
            // The host's own requests use the local player's id and only fall back to the claimed
            // id when the host has no player.
            if (sender == ZNet.GetUID())
            {
                Player me = Player.m_localPlayer;
                if (me != null) { name = me.GetPlayerName(); at = me.transform.position; return me.GetPlayerID(); }
                return claimed;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return 0;
            name = peer.m_playerName ?? "";
            at = peer.m_refPos;
            var zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // Once found, the character object's position replaces the peer's reference position.
            if (zdo != null) at = zdo.GetPosition();
            // Only the id stored on the character object counts. Without it the result is 0, and
            // the request is dropped.
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>Where a candidate is: (position, dead, gone).</summary>
        private static bool Where(Cand c, out Vector3 at, out bool dead, out bool gone)
        {
            at = Vector3.zero; dead = false; gone = false;
            if (c.Peer == ZNet.GetUID())
            {
                Player me = Player.m_localPlayer;
                if (me == null || me.GetPlayerID() != c.Player) { gone = me == null; return false; }
                at = me.transform.position; dead = me.IsDead();
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(c.Peer);
            if (peer == null) { gone = true; return false; }
            var zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (zdo == null) return false;
            at = zdo.GetPosition();
            dead = zdo.GetBool(ZDOVars.s_dead, false);
            return true;
        }

        /// <summary>
        /// Looks at the live lodge record first, then the ledger file; no record counts as rank 0,
        /// and stored ranks are clamped to 0–4.
        /// </summary>
        private static int RankOf(long player)
        {
            var rec = LodgeNet.Held(player) ?? Ledger.Load(player);
            return rec == null ? 0 : Mathf.Clamp(rec.rank, 0, 4);
        }

        /// <summary>
        /// Game seconds divided by day length, with 1800 when no environment is set. Example: 5400
        /// seconds at the default gives day 3. Any exception yields day 0.
        /// </summary>
        private static int GameDay()
        {
            try
            {
                double s = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
                long len = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
                    ? EnvMan.instance.m_dayLengthSec : 1800;
                return (int)(s / len);
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Height and Water are handed to HuntRules as terrain callbacks; 40 and 30 are used when
        /// the world generator or zone system is missing.
        /// </summary>
        private static float Height(float x, float z)
        {
            return WorldGenerator.instance == null ? 40f : WorldGenerator.instance.GetHeight(x, z);
        }

        private static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>
        /// Dice seeds the field layout; tickets come from the cryptographic generator instead, so
        /// they do not follow from the seed.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();
        private static readonly RandomNumberGenerator Secure = RandomNumberGenerator.Create();

        /// <summary>
        /// The sign bit is masked to keep tickets positive, and 0 is drawn again because 0 means no
        /// ticket: resets, OpFell's check and finished views all use it that way.
        /// </summary>
        private static long NewTicket()
        {
            var bytes = new byte[8];
            long t = 0;
            while (t == 0)
            {
                Secure.GetBytes(bytes);
                t = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
            }
            return t;
        }

        private static Cand Find(long player) => Cands.Find(c => c.Player == player);

        private static int Standing()
        {
            int n = 0;
            foreach (Cand c in Cands) if (!c.Out) n++;
            return n;
        }

        // ------------------------------------------------------------- the horn

        /// <summary>The keeper's horn. Returns "" or the answer's reason word.</summary>
        internal static string Start(int seconds, bool fast, string key)
        {
            if (!Server()) return "server";
            if (_phase.Length > 0) return "busy";
            if (!Lodge.On || !HuntSettings.ThingOn) return "off";
            if (!Ydalir.Known) return "hall";

            // The held count and the schedule key are saved before the field is built, so
            // Schedule's check against lastKey will not start the same slot twice.
            HuntBook book = Book();
            book.held++;
            if (key.Length > 0) book.lastKey = key;
            Save();

            Cands.Clear();
            _fast = fast;
            // This one seed decides the prey, the route, the ring, each beast and area, the duel
            // centre and the champion order.
            _seed = Dice.Next();
            _tier = Mathf.Clamp(ArenaNet.WorldTier(), 1, 7);
            _home = new HuntSpot { x = Ydalir.Where.x, y = Ydalir.Where.y, z = Ydalir.Where.z, r = 30f };
            _route = new List<HuntSpot>();
            _ring = new HuntSpot();
            _prey = PickPrey();
            _phase = "muster";
            _index = -1;
            double now = Clock();
            // Example: 600 seconds puts the end at now+600 and the first reminder at now+300; 60
            // seconds gives max(now-240, now+30), so the reminder comes at now+30.
            _endsAt = now + Math.Max(5, seconds);
            _remindAt = Math.Max(_endsAt - 300, now + 30);
            _dirty = true;

            Say("lodgeh_say_muster", HuntRules.Clock(_endsAt - now));
            return "";
        }

        /// <summary>Which of this land's beasts the hunt is after, the keeper's own pick.</summary>
        private static string PickPrey()
        {
            var land = QuestBook.Ready ? QuestBook.Land(_tier) : null;
            var pool = land != null && land.elite.Count > 0 ? land.elite : land?.prey;
            return pool != null && pool.Count > 0 ? pool[Mathf.Abs(_seed) % pool.Count] : "Boar";
        }

        /// <summary>
        /// Clears the field but not the book, then broadcasts the empty phase so every client drops
        /// it.
        /// </summary>
        private static void End()
        {
            _phase = "";
            _index = -1;
            _route = new List<HuntSpot>();
            _ring = new HuntSpot();
            Cands.Clear();
            _fast = false;
            Broadcast();
        }

        // ------------------------------------------------------------ the field

        /// <summary>Server tick; acts at most every quarter second.</summary>
        internal static void Step(float dt)
        {
            if (!Server() || ZNet.instance == null) return;
            double now = Clock();
            if (now < _stepAt) return;
            // beat is the time since the last acting step: _stepAt is that step's time plus 0.25,
            // so 0.25 is added back. The value is capped at 2 so one stall cannot charge a
            // candidate a long absence. The first step ever uses 0.25.
            float beat = _stepAt <= 0 ? 0.25f : (float)Math.Min(2.0, now - _stepAt + 0.25);
            _stepAt = now + 0.25;

            try
            {
                // While idle the only work is checking the schedule.
                if (_phase.Length == 0) { Schedule(now); return; }
                if (!Lodge.On || !HuntSettings.ThingOn) { Say("lodgeh_say_stopped"); End(); return; }

                if (_phase == "muster")
                {
                    // Example: with 300 seconds left the next reminder is set for 60 before the
                    // end. With 90 or fewer left it moves past the end, so no more come, and none
                    // fire in the last 30 seconds.
                    if (now >= _remindAt && _endsAt - now > 30)
                    {
                        _remindAt = (_endsAt - now > 90) ? _endsAt - 60 : _endsAt + 1;
                        Say("lodgeh_say_soon", HuntRules.Clock(_endsAt - now));
                    }
                    if (now >= _endsAt)
                    {
                        // A muster with nobody signed ends without any stage.
                        if (Cands.Count == 0) { Say("lodgeh_say_none"); End(); }
                        else StartStage(0, now);
                    }
                }
                else if (_phase == "stage")
                {
                    Judge(beat, now);
                    // Judge may already have pulled the deadline in, which lets the stage close on
                    // this same beat.
                    if (now >= _endsAt) CloseStage(now);
                }
                else if (_phase == "rest")
                {
                    // StartStage itself finishes the hunt when there is no next stage or nobody is
                    // standing.
                    if (now >= _endsAt) StartStage(_index + 1, now);
                }

                // Views go out at once after any change, or otherwise every 3 seconds.
                if (_phase.Length > 0 && (_dirty || now >= _sendAt)) Broadcast();
            }
            catch (Exception e) { Plugin.Log.LogError("A Veiðiþing step failed: " + e); _sendAt = now + 3; }
        }

        /// <summary>An unforced hunt's horn, checked every 10 seconds.</summary>
        private static void Schedule(double now)
        {
            if (now < _scheduleAt) return;
            _scheduleAt = now + 10;
            if (!Lodge.On || !HuntSettings.ThingOn || !Ydalir.Known) return;
            // Settings for days, dates and time are read against local time. The countdown runs to
            // the due moment but lasts at least 30 seconds, and the slot's key is stored by Start.
            DateTime local = DateTime.Now;
            if (!HuntRules.Due(local, HuntSettings.DaysText, HuntSettings.DatesText, HuntSettings.TimeText,
                               HuntSettings.CountdownMinutes, Book().lastKey, out DateTime due)) return;
            Start((int)Math.Max(30, (due - local).TotalSeconds), false, HuntRules.Key(due));
        }

        /// <summary>A stage's clock: the route, the ring, the beasts and the tickets.</summary>
        private static void StartStage(int index, double now)
        {
            // Running past the last stage, or having nobody standing, goes straight to the
            // licensing.
            if (index >= HuntRules.Stages.Length || Standing() == 0) { Finish(); return; }
            _index = index;
            _phase = "stage";
            _stageStart = now;
            string stage = HuntRules.Stages[index];
            _endsAt = now + HuntRules.StageSeconds(stage, HuntSettings.LengthScale, _fast);
            int standing = Standing();
            int duelN = 0;
            var champions = ArenaNet.Champions();
            HuntSpot centre = DuelCentre();

            // HuntRules.Route gets 2 rather than 4 in fast mode; the ring is sized by how many are
            // standing.
            if (stage == "skeid")
                _route = HuntRules.Route(_seed, _home.x, _home.z, _fast ? 2 : 4, Height, Water);
            if (stage == "vaka")
                _ring = HuntRules.Ring(_seed, _home.x, _home.z, standing, Height, Water);

            foreach (Cand c in Cands)
            {
                if (c.Out) continue;
                // Only per-stage progress is reset here; Passed and Times carry over between
                // stages.
                c.Done = false; c.Have = 0; c.Felled = false; c.Entered = false; c.Outside = 0f; c.Ticket = 0;
                if (stage == "spor")
                {
                    // Mixing the seed with the low 31 bits of the player id gives each candidate
                    // an own beast and area that the same seed reproduces.
                    int hint = _seed ^ (int)(c.Player & 0x7fffffff);
                    c.Beast = HuntRules.Beast(hint, _home.x, _home.z, Height, Water);
                    c.Area = HuntRules.Area(hint, c.Beast);
                    c.Ticket = NewTicket();
                    c.TicketAt = now;
                }
                else if (stage == "holm")
                {
                    c.Duel = HuntRules.DuelSpot(centre.x, centre.y, centre.z, duelN, standing);
                    // Champions rotate from a seed offset. Example: three champions and seed 4
                    // give the first duelist index 1, the next 2, then 0.
                    c.Champion = champions.Count > 0
                        ? champions[(duelN + Mathf.Abs(_seed)) % champions.Count] : "thorgils";
                    c.Ticket = NewTicket();
                    c.TicketAt = now;
                    duelN++;
                }
            }
            _dirty = true;
            Say("lodgeh_say_stage_" + stage, HuntRules.Clock(_endsAt - now), standing.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Uses the arena site when the arena is on and its place is known. Otherwise it picks a
        /// spot near home from a generator seeded by _seed ^ 119, so the same hunt gets the same
        /// spot, and sets y to the terrain height there.
        /// </summary>
        private static HuntSpot DuelCentre()
        {
            if (ArenaSettings.On && Himinbjorg.Registered && Himinbjorg.Known)
            {
                var w = Himinbjorg.Where;
                return new HuntSpot { x = w.x, y = w.y, z = w.z, r = 1f };
            }
            var spot = HuntRules.Pick(new System.Random(_seed ^ 119), _home.x, _home.z, 34f, 46f, Height, Water, -1f, 0f);
            spot.y = Height(spot.x, spot.z);
            spot.r = 0f;
            return spot;
        }

        /// <summary>One beat's judging of the live stage.</summary>
        private static void Judge(float beat, double now)
        {
            string stage = HuntRules.Stages[_index];
            bool moving = false;
            foreach (Cand c in Cands)
            {
                if (c.Out || c.Done) continue;
                // Without a position, only time with the peer gone adds up. After 60 such seconds
                // the candidate is out with "left"; until then they still count as active so the
                // stage is not cut short.
                if (!Where(c, out Vector3 at, out bool dead, out bool gone))
                {
                    c.Gone += gone ? beat : 0f;
                    if (c.Gone > 60f) Fail(c, "left"); else moving = true;
                    continue;
                }
                c.Gone = 0f;
                if (dead) { Fail(c, OpDied); continue; }

                if (stage == "skeid")
                {
                    int before = c.Have;
                    int n = c.Have;
                    // Repeats RouteStep until it stops advancing, so checkpoints that are all
                    // satisfied at the current position are counted in one beat.
                    do { c.Have = n; n = HuntRules.RouteStep(_route, c.Have, at.x, at.z); } while (n != c.Have);
                    if (c.Have != before) _dirty = true;
                    if (c.Have >= _route.Count) Pass(c, now);
                }
                else if (stage == "spor")
                {
                    // Passing needs both the kill report from OpFell and a return to within 30 of
                    // home.
                    if (c.Felled && HuntRules.Inside(_home, at.x, at.z, 30f)) Pass(c, now);
                }
                else if (stage == "vaka")
                {
                    var ring = _ring;
                    bool inside = HuntRules.Inside(ring, at.x, at.z, ring.r);
                    if (!c.Entered && inside) { c.Entered = true; _dirty = true; }
                    // Missing the entry window fails the candidate with "late". After entering,
                    // WatchOutside adds up time outside the ring, and more than 12 seconds fails
                    // them with "left".
                    if (!c.Entered && now - _stageStart > HuntRules.EnterSeconds(_fast)) Fail(c, "late");
                    else if (c.Entered)
                    {
                        c.Outside = HuntRules.WatchOutside(c.Outside, inside, beat);
                        if (c.Outside > 12f) Fail(c, "left");
                    }
                }
                if (!c.Done) moving = true;
            }
            // When nobody is still active, a non-vaka stage closes within a second; vaka keeps its
            // full time, because those still inside pass only when it closes.
            if (!moving && stage != "vaka") _endsAt = Math.Min(_endsAt, now + 1);
            if (Standing() == 0) _endsAt = Math.Min(_endsAt, now);
        }

        /// <summary>
        /// Runs once per stage per candidate. A stage is recorded only the first time, with whole
        /// seconds since the stage began, so Passed and Times stay index-aligned.
        /// </summary>
        private static void Pass(Cand c, double now)
        {
            if (c.Done || c.Out) return;
            string stage = HuntRules.Stages[_index];
            c.Done = true;
            if (!c.Passed.Contains(stage))
            {
                c.Passed.Add(stage);
                c.Times.Add((int)Math.Max(0, now - _stageStart));
            }
            _dirty = true;
            Tell(c.Peer, OpPass, true, stage, "");
            Plugin.Log.LogInfo("Veiðiþing: " + c.Name + " passed " + stage + ".");
        }

        /// <summary>
        /// Runs once. The stage name travels in the JSON slot of the answer, or nothing when no
        /// stage has begun.
        /// </summary>
        private static void Fail(Cand c, string why)
        {
            if (c.Out) return;
            c.Out = true; c.Done = true; c.Why = why;
            _dirty = true;
            Tell(c.Peer, OpFail, false, why, _index >= 0 ? HuntRules.Stages[_index] : "");
            Plugin.Log.LogInfo("Veiðiþing: " + c.Name + " is out (" + why + ").");
        }

        /// <summary>
        /// Closing vaka passes those who entered and are still standing; in every other case
        /// someone unfinished fails with "time".
        /// </summary>
        private static void CloseStage(double now)
        {
            string stage = HuntRules.Stages[_index];
            foreach (Cand c in Cands)
            {
                if (c.Out || c.Done) continue;
                if (stage == "vaka" && c.Entered) Pass(c, now);
                else Fail(c, "time");
            }
            int standing = Standing();
            if (_index >= HuntRules.Stages.Length - 1 || standing == 0) { Finish(); return; }
            _phase = "rest";
            _endsAt = now + HuntRules.RestSeconds(_fast);
            _dirty = true;
            Say("lodgeh_say_rest", standing.ToString(CultureInfo.InvariantCulture), HuntRules.Clock(_endsAt - now));
        }

        /// <summary>The hunt's end: the book entry, and every keeper's number.</summary>
        private static void Finish()
        {
            HuntBook book = Book();
            int made = 0;
            foreach (Cand c in Cands)
            {
                // Only candidates still standing with every trial passed are granted; a null grant
                // from HuntRules.Grant is skipped.
                if (c.Out || !HuntRules.PassedAll(c.Passed)) continue;
                LicenseRec rec = HuntRules.Grant(book, c.Player, c.Name, GameDay(), DateTime.UtcNow.Ticks,
                                                 c.Passed, c.Times);
                if (rec == null) continue;
                Fill(rec);
                made++;
                Tell(c.Peer, OpLicense, true, "new", Wire.ToJson(rec));
                Say("lodgeh_say_licensed", c.Name, HuntRules.Number(rec.number));
            }
            // The book is saved once, after every grant.
            Save();
            if (made == 0) Say("lodgeh_say_no_pass");
            else Say("lodgeh_say_over", made.ToString(CultureInfo.InvariantCulture));
            End();
        }

        /// <summary>Fill a record's rank, affinity and path before it is sent; the book keeps none.</summary>
        private static void Fill(LicenseRec rec)
        {
            var his = LodgeNet.Held(rec.player) ?? Ledger.Load(rec.player);
            // rank is clamped to 0–4 as in RankOf and a null path becomes empty; with no live or
            // ledger record the fields are left as they came.
            if (his != null) { rec.rank = Mathf.Clamp(his.rank, 0, 4); rec.aff = his.aff; rec.path = his.path ?? ""; }
        }

        // ------------------------------------------------------------ broadcast

        private static void Broadcast()
        {
            _dirty = false;
            _sendAt = Clock() + 3;
            if (ZNet.instance == null) return;
            if (Player.m_localPlayer != null) SendView(ZNet.GetUID(), Player.m_localPlayer.GetPlayerID());
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                var zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                    ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                long player = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                SendView(peer.m_uid, player);
            }
        }

        private static void SendView(long peer, long player) => Tell(peer, OpView, true, "", Wire.ToJson(ViewFor(player)));

        /// <summary>
        /// What one player sees: the field itself, and only their own book entry and
        /// this stage's privates. A candidate's ticket, beast and champion are not
        /// public, so nobody learns another's number by asking.
        /// </summary>
        private static HuntView ViewFor(long player)
        {
            double now = Clock();
            var v = new HuntView
            {
                phase = _phase,
                index = _index,
                stage = _index >= 0 && _index < HuntRules.Stages.Length ? HuntRules.Stages[_index] : "",
                left = (float)Math.Max(0, _endsAt - now),
                candidates = Cands.Count,
                standing = Standing(),
                fast = _fast,
                tier = _tier,
                home = _home
            };
            // The route goes out only during skeid and the ring only during vaka.
            if (_phase == "stage" && v.stage == "skeid") { v.route = _route; v.need = _route.Count; }
            if (_phase == "stage" && v.stage == "vaka") v.ring = _ring;

            LicenseRec rec = HuntRules.Find(Book(), player);
            v.number = rec != null ? rec.number : 0;
            // The time until the next scheduled hunt is filled in only while idle and enabled.
            if (_phase.Length == 0 && HuntSettings.ThingOn)
                v.nextIn = (float)HuntRules.NextIn(DateTime.Now, HuntSettings.DaysText,
                                                   HuntSettings.DatesText, HuntSettings.TimeText);

            Cand mine = Find(player);
            if (mine == null) return v;
            v.signed = true;
            v.outed = mine.Out;
            v.why = mine.Why;
            // passed means done this stage without being out.
            v.passed = mine.Done && !mine.Out;
            v.have = mine.Have;
            v.felled = mine.Felled;
            v.entered = mine.Entered;
            v.trials = new List<string>(mine.Passed);

            if (_phase == "stage" && !mine.Out)
            {
                if (v.stage == "spor")
                {
                    v.beast = mine.Beast;
                    v.area = mine.Area;
                    v.prey = _prey;
                    v.stars = 1;
                    v.health = 1.5f;
                    // Once the candidate is done the ticket is sent as 0, so it cannot be reported
                    // again. The beast's stars and health are fixed here.
                    v.ticket = mine.Done ? 0 : mine.Ticket;
                }
                else if (v.stage == "holm")
                {
                    v.duel = mine.Duel;
                    v.champion = mine.Champion;
                    // Example: tier 4 gives health 1.6.
                    v.health = 1.0f + 0.15f * _tier;
                    v.ticket = mine.Done ? 0 : mine.Ticket;
                }
            }
            return v;
        }

        // ------------------------------------------------------------- incoming

        private static void OnAsk(long sender, ZPackage package)
        {
            if (!Server()) return;
            string op, a;
            long claimed;
            // A package that cannot be read is dropped without an answer.
            try { op = package.ReadString() ?? ""; a = package.ReadString() ?? ""; claimed = package.ReadLong(); }
            catch (Exception) { return; }
            if (op.Length > 16 || a.Length > TextLimit) return;

            float rt = Time.unscaledTime;
            // Each sender gets one request per 0.2 seconds, with hello and admin exempt; the time
            // of every accepted request is stored, including those two.
            if (op != OpHello && op != OpAdmin && Asked.TryGetValue(sender, out float last) && rt - last < 0.2f) return;
            Asked[sender] = rt;

            long player = TruePlayer(sender, claimed, out string name, out Vector3 at);
            // Requests with no character id found in the world are dropped.
            if (player == 0) return;
            try { Handle(sender, player, name, at, op, a); }
            catch (Exception e) { Plugin.Log.LogError("A Veiðiþing request failed (" + op + "): " + e); }
        }

        private static void Handle(long sender, long player, string name, Vector3 at, string op, string a)
        {
            Cand c = Find(player);
            // A candidate who reconnects under a new peer id keeps getting answers at the new one.
            if (c != null && c.Peer != sender) c.Peer = sender;
            double now = Clock();

            switch (op)
            {
                case OpHello:
                {
                    SendView(sender, player);
                    LicenseRec rec = HuntRules.Find(Book(), player);
                    if (rec != null) { Fill(rec); Tell(sender, OpLicense, true, "", Wire.ToJson(rec)); }
                    return;
                }
                case OpSign:
                {
                    // Signing needs the player within 80 of the hall on the ground plane.
                    // HuntRules.SignBlock returns an empty word to allow, or the refusal reason.
                    bool near = Ydalir.Known && Utils.DistanceXZ(at, Ydalir.Where) <= 80f;
                    string why = !Lodge.On || !HuntSettings.ThingOn ? "off"
                        : HuntRules.SignBlock(_phase, near, RankOf(player), HuntRules.Find(Book(), player) != null,
                                              c != null, Cands.Count);
                    if (why.Length > 0) { Tell(sender, OpRefuse, false, why, ""); return; }
                    Cands.Add(new Cand { Player = player, Peer = sender, Name = name });
                    _dirty = true;
                    Tell(sender, OpSign, true, "", "");
                    Say("lodgeh_say_signed", name, Cands.Count.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                case OpLeave:
                {
                    if (c == null) return;
                    // During muster the candidate is removed outright; once stages run they stay
                    // listed as out with "left".
                    if (_phase == "muster") Cands.Remove(c); else Fail(c, "left");
                    _dirty = true;
                    Tell(sender, OpLeave, true, "", "");
                    return;
                }
                case OpFell:
                {
                    // The candidate is looked up by ticket alone, replacing the one found by
                    // sender, and only during spor with a parsable non-zero ticket.
                    c = _phase == "stage" && HuntRules.Stages[_index] == "spor"
                        && long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t) && t != 0
                        ? Cands.Find(x => x.Ticket == t) : null;
                    // A kill reported sooner after the ticket than TrackMinSeconds allows is
                    // ignored.
                    if (c == null || c.Out || c.Felled || now - c.TicketAt < HuntRules.TrackMinSeconds(_fast)) return;
                    c.Felled = true; _dirty = true;
                    Tell(c.Peer, OpFelled, true, "", "");
                    Plugin.Log.LogInfo("Veiðiþing: " + c.Name + " felled the marked beast.");
                    return;
                }
                case OpWon:
                {
                    // A win must match the candidate's own ticket and come no sooner after it than
                    // DuelMinSeconds.
                    if (c == null || c.Out || c.Done || _phase != "stage" || HuntRules.Stages[_index] != "holm"
                        || !long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t)
                        || t != c.Ticket || now - c.TicketAt < HuntRules.DuelMinSeconds(_fast)) return;
                    Pass(c, now);
                    return;
                }
                case OpLost:
                {
                    if (c == null || c.Out || _phase != "stage" || HuntRules.Stages[_index] != "holm"
                        || !long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out long t) || t != c.Ticket) return;
                    Fail(c, OpLost);
                    return;
                }
                case OpDied:
                {
                    if (c == null || c.Out || _phase != "stage") return;
                    Fail(c, OpDied);
                    return;
                }
                case OpCard:
                {
                    // A numeric argument picks whose card to read; anything else reads the asker's
                    // own.
                    long subject = long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : player;
                    LicenseRec rec = HuntRules.Find(Book(), subject);
                    if (rec == null) { Tell(sender, OpRefuse, false, "unlicensed", ""); return; }
                    Fill(rec);
                    Tell(sender, OpCard, true, "", Wire.ToJson(rec));
                    return;
                }
                case OpCarve:
                {
                    LicenseRec rec = HuntRules.Find(Book(), player);
                    if (rec == null) { Tell(sender, OpRefuse, false, "unlicensed", ""); return; }
                    Fill(rec);
                    // Sent as a license answer with reason "carve", which reaches
                    // LicenseItem.Granted on the client.
                    Tell(sender, OpLicense, true, OpCarve, Wire.ToJson(rec));
                    return;
                }
                case OpAdmin:
                {
                    string reason = Admin(sender, player, a);
                    Plugin.Log.LogInfo("Veiðiþing admin " + a + ": " + Unpack(reason));
                    Tell(sender, OpAdmin, true, "", reason);
                    return;
                }
            }
        }

        private static string Admin(long sender, long player, string word)
        {
            // Only the host itself or a player that SettingsApi reports as admin gets past here;
            // an empty word means "status".
            if (sender != ZNet.GetUID() && !MidgardPlus.Api.SettingsApi.IsAdmin(sender)) return Pack("lodgew_admin_only");
            string[] w = (word ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string sub = w.Length > 0 ? w[0].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "start":
                {
                    // Example: "start 90" is clamped to 60 minutes, and "start" alone uses the
                    // configured countdown.
                    int minutes = w.Length > 1 && int.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m)
                        ? Mathf.Clamp(m, 1, 60) : HuntSettings.CountdownMinutes;
                    string why = Start(minutes * 60, false, "");
                    return why.Length > 0 ? Pack("lodgeh_reason_" + why) : Status();
                }
                case "fast":
                {
                    string why = Start(HuntRules.CountdownSeconds(0, true), true, "");
                    return why.Length > 0 ? Pack("lodgeh_reason_" + why) : Status();
                }
                case "stop": if (_phase.Length == 0) return Status(); Say("lodgeh_say_stopped"); End(); return Status();
                case "revoke":
                {
                    // Removes every book entry for the player who sent the command, saves, and
                    // resends their view so the client's number drops to 0.
                    int removed = Book().licenses.RemoveAll(l => l.player == player);
                    Save();
                    SendView(sender, player);
                    return removed > 0 ? Pack("lodgeh_admin_revoked") : Status();
                }
                // Setting the deadline to now makes the next step advance the current phase.
                case "skip": if (_phase.Length == 0) return Status(); _endsAt = Clock(); return Status();
                default: return Status();
            }
        }

        /// <summary>
        /// Example: Pack("k", 3, "x") gives "k", Cut, "3", Cut, "x"; numbers use the invariant
        /// culture.
        /// </summary>
        private static string Pack(string key, params object[] args)
        {
            string s = key;
            foreach (object a in args) s += Cut + Convert.ToString(a, CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>Undo only the host's pack here; everything else is already text.</summary>
        internal static string Unpack(string packed)
        {
            string[] p = (packed ?? "").Split(Cut);
            // Only texts whose first part begins with "lodge" are translated. Arguments that are
            // themselves "lodgeh_" keys, such as Status's stage name, are translated first.
            return p.Length == 0 || !p[0].StartsWith("lodge", StringComparison.Ordinal)
                ? (packed ?? "")
                : TextApi.T(p[0], Array.ConvertAll(p.Length > 1 ? p[1..]
                    : Array.Empty<string>(), a => a.StartsWith("lodgeh_", StringComparison.Ordinal)
                        ? TextApi.T(a) : (object)a));
        }

        private static string Status()
        {
            // A negative due means nothing is scheduled or the event is off. Example: due 5400
            // seconds packs as 1 hour 30 minutes, along with the license count.
            if (_phase.Length == 0)
            {
                double due = HuntSettings.ThingOn ? HuntRules.NextIn(DateTime.Now, HuntSettings.DaysText,
                    HuntSettings.DatesText, HuntSettings.TimeText) : -1;
                int licensed = Book().licenses.Count;
                if (due < 0) return Pack("lodgeh_admin_idle_none", licensed);
                long s = (long)due;
                return Pack("lodgeh_admin_idle", licensed, s / 3600, (s % 3600) / 60);
            }
            if (_phase == "muster") return Pack("lodgeh_admin_muster", Cands.Count, HuntRules.Clock(_endsAt - Clock()));
            string stage = _index >= 0 ? HuntRules.Stages[_index] : HuntRules.Stages[0];
            return Pack("lodgeh_admin_stage", "lodgeh_stage_" + stage, Cands.Count, Standing(), HuntRules.Clock(_endsAt - Clock()));
        }

        private static void OnTell(long sender, ZPackage package)
        {
            Player me = Player.m_localPlayer;
            // Answers count only when they come from the server and a local player exists.
            if (me == null || ZNet.instance == null || sender != ServerId()) return;
            string op, reason, json;
            bool ok;
            try { op = package.ReadString() ?? ""; ok = package.ReadBool(); reason = package.ReadString() ?? ""; json = package.ReadString() ?? ""; }
            catch (Exception) { return; }
            try
            {
                switch (op)
                {
                    case OpView:
                        // Null lists become empty so readers of View need not check them.
                        View = Wire.FromJson<HuntView>(json) ?? new HuntView();
                        if (View.route == null) View.route = new List<HuntSpot>();
                        if (View.trials == null) View.trials = new List<string>();
                        ViewAt = Time.unscaledTime; Ready = true;
                        // A view without a number clears the held license, which is how a
                        // revocation reaches the client.
                        if (View.number <= 0 && Mine != null) Mine = null;
                        Raise(); break;
                    case OpLicense:
                    {
                        LicenseRec rec = Wire.FromJson<LicenseRec>(json);
                        // A license for another player is ignored.
                        if (rec == null || rec.player != me.GetPlayerID()) break;
                        Mine = rec;
                        LicenseItem.Granted(me, rec, reason);
                        Raise();
                        break;
                    }
                    case OpCard:
                    {
                        LicenseRec rec = Wire.FromJson<LicenseRec>(json);
                        if (rec == null) break;
                        var handler = CardCame;
                        if (handler != null) { handler(rec); }
                        break;
                    }
                    case OpAdmin:
                    {
                        // Admin answers print to the console when it exists, else in the top-left
                        // message area.
                        string text = Unpack(json);
                        var console = Console.instance;
                        if (console != null) console.Print(text);
                        else me.Message(MessageHud.MessageType.TopLeft, text);
                        break;
                    }
                    // Every other op, such as pass, fail, felled, sign, leave and refuse, goes to
                    // HuntField.
                    default: HuntField.Told(op, ok, reason, json); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("A Veiðiþing answer could not be read (" + op + "): " + e.Message); }
        }

        private static void OnSay(long sender, ZPackage package)
        {
            if (ZNet.instance == null || sender != ServerId() || Player.m_localPlayer == null || !Lodge.On) return;
            string key;
            var args = new List<object>();
            // The argument count is clamped to 0–8 before reading, and only keys starting with
            // "lodgeh_say_" are passed on.
            try { key = package.ReadString() ?? ""; int n = Mathf.Clamp(package.ReadInt(), 0, 8); for (int i = 0; i < n; i++) args.Add(package.ReadString() ?? ""); }
            catch (Exception) { return; }
            if (!key.StartsWith("lodgeh_say_", StringComparison.Ordinal)) return;
            HuntField.Heard(key, args.ToArray());
        }

        /// <summary>Each listener on its own, so one that fails does not stop the rest.</summary>
        private static void Raise()
        {
            // The delegate is read into a local once, so listeners added or removed during the
            // loop do not change this round.
            var handler = Changed;
            if (handler == null) return;
            foreach (Delegate d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception e) { Plugin.Log.LogError("A Veiðiþing listener failed: " + e); }
            }
        }

        // ---------------------------------------------------------------- state

        private sealed class Cand
        {
            public long Player;
            public long Peer;
            public string Name = "";
            public bool Out;
            public bool Done;
            public string Why = "";
            /// <summary>
            /// Route checkpoints reached in skeid.
            /// </summary>
            public int Have;
            public bool Felled;
            public bool Entered;
            /// <summary>
            /// Seconds counted outside the vaka ring; more than 12 means out.
            /// </summary>
            public float Outside;
            /// <summary>
            /// Seconds with the peer gone; more than 60 means out.
            /// </summary>
            public float Gone;
            /// <summary>
            /// Passed and Times are index-aligned: trial name and its whole seconds.
            /// </summary>
            public List<string> Passed = new List<string>();
            public List<int> Times = new List<int>();
            public HuntSpot Beast = new HuntSpot();
            public HuntSpot Area = new HuntSpot();
            public HuntSpot Duel = new HuntSpot();
            public string Champion = "";
            /// <summary>
            /// 0 means no live ticket; TicketAt is when it was issued, for the minimum-time checks.
            /// </summary>
            public long Ticket;
            public double TicketAt;
        }

        private static readonly List<Cand> Cands = new List<Cand>();
        /// <summary>
        /// Last accepted request time per sender, used by the rate limit; cleared on Leave.
        /// </summary>
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();
        private static ZRoutedRpc _registered;
        private static HuntBook _book;
        /// <summary>
        /// World UID the cached book belongs to; _written is the text last read or saved.
        /// </summary>
        private static long _bookWorld;
        private static string _written;
        /// <summary>
        /// "" when idle, then "muster", "stage" or "rest".
        /// </summary>
        private static string _phase = "";
        /// <summary>
        /// Index into HuntRules.Stages, or -1 before the first stage.
        /// </summary>
        private static int _index = -1;
        private static int _tier = 1;
        private static int _seed;
        private static string _prey = "";
        private static bool _fast;
        private static List<HuntSpot> _route = new List<HuntSpot>();
        private static HuntSpot _ring = new HuntSpot();
        private static HuntSpot _home = new HuntSpot();
        /// <summary>
        /// Deadline of the current phase on the Clock scale.
        /// </summary>
        private static double _endsAt;
        private static double _stageStart;
        /// <summary>
        /// _sendAt is the next forced broadcast, _stepAt the next acting tick, _scheduleAt the next
        /// schedule check and _remindAt the next muster reminder.
        /// </summary>
        private static double _sendAt;
        private static double _stepAt;
        private static double _scheduleAt;
        private static double _remindAt;
        /// <summary>
        /// Set by anything clients should see at once; cleared by Broadcast.
        /// </summary>
        private static bool _dirty;
    }
}
