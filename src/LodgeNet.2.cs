/*
 * Carries a character progression system between game clients and the server over the engine's
 * routed RPCs, where each message is a ZPackage whose fields are read in the order they were
 * written. Each client request has a Send method that throttles it, packs it and sends it to the
 * server. A matching server handler resolves the sending peer to a per-peer Session, judges the
 * request through Validation, ServerSteps and the rule classes, saves to the Ledger, and replies.
 * The client handler for the reply only accepts packages from the server, adopts the returned
 * state, updates its caches and raises a C# event. Register must run once per RPC instance before
 * any handler fires, and Online() triggers it lazily. Looks are instead broadcast to every peer
 * and rate-limited both when sent and when received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The server decides the rank, the slots and the powers; clients ask and
    // are told where they stand.
    public static class LodgeNet
    {
        /// <summary>
        /// Server side only. Keyed by the sender's peer id, not the player id, so a reply can go
        /// straight back with ToPeer. OnHello adds entries, while Settle, Prune, Reset and Leave
        /// remove them.
        /// </summary>
        private static readonly Dictionary<long, Session> Sessions = new Dictionary<long, Session>();

        /// <summary>
        /// Client side. Maps a slot to the hash of the power the server last accepted there.
        /// Approved compares it with the hash of the power held now, so any local edit to a power
        /// drops its approval until it is accepted again.
        /// </summary>
        private static readonly Dictionary<int, string> ApprovedHash = new Dictionary<int, string>();
        /// <summary>
        /// Client side. Filled from the "slot:text" lines of the last welcome and cleared on each
        /// new welcome, on a change of affinity and on an admin reset.
        /// </summary>
        private static readonly Dictionary<int, string> Refusals = new Dictionary<int, string>();
        /// <summary>
        /// Client side. Holds powers submitted and still waiting for a verdict, keyed by slot. A
        /// second submit to the same slot overwrites the first, so OnVerdict installs whichever
        /// copy is held when the answer lands.
        /// </summary>
        private static readonly Dictionary<int, PowerDef> Sent = new Dictionary<int, PowerDef>();
        /// <summary>
        /// Compared by reference in Register. A new RPC instance after a reconnect therefore
        /// registers the handlers again and resets every cache.
        /// </summary>
        private static ZRoutedRpc _registered;

        /// <summary>
        /// Per-peer server state built in OnHello. It holds the judged state, the accepted powers,
        /// the ledger record and the use log. Dirty marks a record changed by OnUse but not yet
        /// written. Flush, Prune and Settle write dirty records before they are dropped or
        /// replaced.
        /// </summary>
        private sealed class Session
        {
            public long Player;
            public string Name = "";
            public LodgeState State = new LodgeState();
            public PowerSet Powers = new PowerSet();
            /// <summary>
            /// Starts in the past so the first submit or path step passes the 0.25 second throttle.
            /// Submits and path steps share this one stamp.
            /// </summary>
            public float LastSubmit = -10f;
            public float LastLook = -10f;
            public LedgerRecord Record;
            public UseLog Uses = new UseLog();
            public bool Dirty;
            /// <summary>
            /// Starts 100 seconds in the past, so the first accepted use already exceeds SaveEvery
            /// and is written at once.
            /// </summary>
            public float SavedAt = -100f;
        }
        // How many looks this peer has sent in the current window, so one
        // peer cannot flood the others without end.
        private sealed class LookGate
        {
            /// <summary>
            /// Passed by reference to LookRules.Let, which updates it together with Since for each
            /// incoming look from this peer.
            /// </summary>
            internal int Count;
            internal float Since = -10f;
        }
        /// <summary>
        /// Receive-side gates keyed by sender peer id. A gate is created on the first look from a
        /// peer and cleared only by Reset.
        /// </summary>
        private static readonly Dictionary<long, LookGate> LookedAt = new Dictionary<long, LookGate>();
        /// <summary>
        /// Send-side counterparts of a LookGate, used for this client's own looks before they are
        /// broadcast.
        /// </summary>
        private static float _lookSince = -10f;
        private static int _lookCount;
        /// <summary>
        /// Holds the marks of the look being raised only while the Looked event runs, so listeners
        /// can read it. It is set back to 0 right after.
        /// </summary>
        public static int LookedMarks;

        /// <summary>
        /// The results of the last change of affinity, written in OnChanged before Changed is
        /// raised so listeners can read them. The refund and coin fields are derived there from the
        /// server's numbers.
        /// </summary>
        public static int ChangedLevelsLost;
        public static int ChangedCoin;
        public static int ChangedRefund;
        public static int ChangedLevel;
        /// <summary>
        /// The cost and fee of the last verdict, set in OnVerdict before the Verdict event, whether
        /// the submit was accepted or refused.
        /// </summary>
        public static int VerdictCost;
        public static int VerdictFee;

        public static event Action Welcomed;
        /// <summary>
        /// Arguments are the slot, whether it was accepted, and the reason (empty when accepted).
        /// </summary>
        public static event Action<int, bool, string> Verdict;
        public static event Action<string, bool, string> Sworn;
        public static event Action<bool, string> Changed;
        /// <summary>
        /// Arguments are the caster's ZDOID, the shape, the element, the position and the direction
        /// of a look that passed every check in OnLook.
        /// </summary>
        public static event Action<ZDOID, string, string, Vector3, Vector3> Looked;
        public static event Action<int, int, string> Used;
        /// <summary>
        /// Arguments are the op, its argument, whether a state was adopted, the reason, and the fee
        /// (never negative).
        /// </summary>
        public static event Action<string, string, bool, string, int> Pathed;

        /// <summary>
        /// Becomes true once a welcome has been processed, and false again on Reset. Approved and
        /// SendUse both require it.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// The text of a welcome line that carries a negative slot number. While it is non-empty,
        /// no level is acknowledged.
        /// </summary>
        public static string Problem { get; private set; } = "";
        public static int ApprovedLevel => _approvedLevel;
        /// <summary>
        /// A value of -1 means no level is acknowledged, and Level then returns the character's own
        /// level unclamped.
        /// </summary>
        private static int _approvedLevel = -1;
        /// <summary>
        /// Limits SendHello to one call per 2 seconds of unscaled time. Setting it to -10 lets the
        /// next hello through immediately.
        /// </summary>
        private static float _helloAt = -10f;
        /// <summary>
        /// Shapes starting with this prefix skip the catalog lookup in OnLook. They must still pass
        /// the length, element and range checks.
        /// </summary>
        public const string FreeLook = "fx.";
        /// <summary>
        /// Text() reads any string longer than this as empty, so an oversized field becomes an
        /// empty value rather than an exception.
        /// </summary>
        private const int TextLimit = 16000;
        /// <summary>
        /// Distance check in OnLook, compared squared: 120 × 120 = 14400 against sqrMagnitude.
        /// </summary>
        private const float LookRange = 120f;

        /// <summary>
        /// Returns true only when a welcome has arrived, a local player exists, the system is on,
        /// the server approved the slot, and the power held now hashes to the approved value.
        /// </summary>
        public static bool Approved(int slot)
        {
            var me = Player.m_localPlayer;
            if (!Ready || me == null || !Lodge.On
                || !ApprovedHash.TryGetValue(slot, out var hash)) return false;
            var held = Find(Lodge.Powers(me), slot);
            return held != null && Validation.Hash(held) == hash;
        }

        /// <summary>
        /// Returns an empty string for a slot with no refusal.
        /// </summary>
        public static string Refusal(int slot) => Refusals.TryGetValue(slot, out var text) ? text : "";

        // Never above what the server acknowledged.
        public static int Level(Player player)
        {
            var own = Lodge.MeginLevel(player);
            // A level above the acknowledged one is asked for again.
            if (_approvedLevel >= 0 && own > _approvedLevel) SendHello();
            if (_approvedLevel < 0) return own;
            return Math.Min(own, _approvedLevel);
        }

        // What the character holds, not what a power costs.
        private const string CoinName = "$item_coins";
        /// <summary>
        /// Counts the coin items in the inventory. A null player counts as 0.
        /// </summary>
        public static int Coins(Player player) => player == null ? 0 : player.GetInventory().CountItems(CoinName);

        /// <summary>
        /// Returns the first power whose slot matches, or null when the set or its slot list is
        /// null or no power matches.
        /// </summary>
        public static PowerDef Find(PowerSet set, int slot)
        {
            if (set == null || set.slots == null) return null;
            foreach (var power in set.slots) if (power != null && power.slot == slot) return power;
            return null;
        }

        /// <summary>
        /// Clears the throttle first, so the hello goes out unless the player or the connection is
        /// missing.
        /// </summary>
        internal static void HelloNow() { _helloAt = -10f; SendHello(); }

        // Asks for the standing and the powers the ledger holds. Sent again
        // if the level climbs, because stats arrive after the first hello.
        public static void SendHello()
        {
            var me = Player.m_localPlayer;
            if (me == null || !Online() || Time.unscaledTime - _helloAt < 2f) return;
            _helloAt = Time.unscaledTime;
            var package = new ZPackage();
            package.Write(me.GetPlayerID());
            package.Write(Lodge.MeginLevel(me));
            package.Write(Wire.ToJson(Lodge.State(me)));
            package.Write(Wire.ToJson(Lodge.Powers(me)));
            ToServer("MPL_Hello", package);
        }

        /// <summary>
        /// Stores the definition in Sent before sending, so OnVerdict can install this exact object
        /// when the answer is ok. The package order is slot, JSON, level, coins, matching OnSubmit.
        /// </summary>
        public static void SendSubmit(PowerDef def)
        {
            var me = Player.m_localPlayer;
            if (me == null || def == null || !Online()) return;
            Sent[def.slot] = def;
            var package = new ZPackage();
            package.Write(def.slot);
            package.Write(Wire.ToJson(def));
            package.Write(Lodge.MeginLevel(me));
            package.Write(Coins(me));
            ToServer("MPL_Submit", package);
        }

        // Only the word. What was said, how much power stood behind it and
        // whether anything is owed come from the server.
        public static void SendSwear(string kind)
        {
            var me = Player.m_localPlayer;
            if (me == null || string.IsNullOrEmpty(kind) || !Online()) return;
            var steps = ServerSteps.Proof(me) ?? new int[0];
            var package = new ZPackage();
            package.Write(kind);
            package.Write(Lodge.MeginLevel(me));
            package.Write(steps.Length);
            foreach (var step in steps) package.Write(step);
            ToServer("MPL_Swear", package);
        }

        /// <summary>
        /// Optional hook that returns a reason the change is blocked. If it throws, the error is
        /// logged and treated as no block. With no block and PvP enabled, the reason becomes
        /// "fight". The server refuses only "fight" and "trial" and lets any other value pass this
        /// check.
        /// </summary>
        public static Func<string> ChangeBlock;
        public static void SendChange(Affinity to)
        {
            var me = Player.m_localPlayer;
            if (me == null || !Online()) return;
            var block = "";
            if (ChangeBlock != null) { try { block = ChangeBlock() ?? ""; } catch (Exception e) { Plugin.Log.LogWarning("A Lodge change check failed: " + e.Message); } }
            if (block.Length == 0 && me.IsPVPEnabled()) block = "fight";
            var package = new ZPackage();
            package.Write((int)to);
            package.Write(Lodge.MeginLevel(me));
            package.Write(Coins(me));
            package.Write(block);
            ToServer("MPL_Change", package);
        }

        /// <summary>
        /// Refused locally until a welcome has arrived, because the server keeps no session before
        /// that and would drop the use silently.
        /// </summary>
        public static void SendUse(int slot, bool struck)
        {
            var me = Player.m_localPlayer;
            if (me == null || !Online() || !Ready) return;
            var package = new ZPackage();
            package.Write(slot);
            package.Write(struck);
            package.Write(Lodge.MeginLevel(me));
            ToServer("MPL_Use", package);
        }

        // One step along a Leidir.
        public static void SendPath(string op, string arg)
        {
            var me = Player.m_localPlayer;
            if (me == null || string.IsNullOrEmpty(op) || !Online()) return;
            var package = new ZPackage();
            package.Write(op);
            package.Write(arg ?? "");
            package.Write(Lodge.MeginLevel(me));
            package.Write(Coins(me));
            ToServer("MPL_Path", package);
        }

        /// <summary>
        /// The player id in the package only matters on a listen-server host, where TruePlayer
        /// falls back to it. Any argument travels inside op and is split out on the server by
        /// AdminRules.BaseOp.
        /// </summary>
        public static void SendAdmin(string op)
        {
            var me = Player.m_localPlayer;
            if (me == null || string.IsNullOrEmpty(op) || !Online()) return;
            var package = new ZPackage();
            package.Write(op);
            package.Write(me.GetPlayerID());
            ToServer("MPL_Admin", package);
        }

        /// <summary>
        /// Same as the five-argument form with no marks.
        /// </summary>
        public static void SendLook(string shape, string element, Vector3 at, Vector3 dir)
        {
            SendLook(shape, element, at, dir, 0);
        }

        /// <summary>
        /// Broadcast to every peer (target 0) rather than to the server, and received in OnLook.
        /// When the local rate limit refuses the look, RpcTally.Hold is called instead of sending.
        /// A null element goes out as "megin", and marks are written last.
        /// </summary>
        public static void SendLook(string shape, string element, Vector3 at, Vector3 dir, int marks)
        {
            var me = Player.m_localPlayer;
            if (me == null || !Online() || string.IsNullOrEmpty(shape)) return;
            if (!LookRules.Let(Time.unscaledTime, ref _lookSince, ref _lookCount)) { RpcTally.Hold(); return; }
            var package = new ZPackage();
            package.Write(me.GetZDOID());
            package.Write(shape);
            package.Write(element ?? "megin");
            package.Write(at);
            package.Write(dir);
            package.Write(marks);
            RpcTally.Count("MPL_Look");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MPL_Look", package);
        }

        // The wall clock, because nothing else is shared between machines.
        private static long Now() => DateTime.UtcNow.Ticks;

        // ---- plumbing -------------------------------------------------

        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registered)) return;
            _registered = rpc;
            Reset();
            rpc.Register<ZPackage>("MPL_Hello", OnHello);
            rpc.Register<ZPackage>("MPL_Welcome", OnWelcome);
            rpc.Register<ZPackage>("MPL_Submit", OnSubmit);
            rpc.Register<ZPackage>("MPL_Verdict", OnVerdict);
            rpc.Register<ZPackage>("MPL_Swear", OnSwear);
            rpc.Register<ZPackage>("MPL_Sworn", OnSworn);
            rpc.Register<ZPackage>("MPL_Change", OnChange);
            rpc.Register<ZPackage>("MPL_Changed", OnChanged);
            rpc.Register<ZPackage>("MPL_Look", OnLook);
            rpc.Register<ZPackage>("MPL_Use", OnUse);
            rpc.Register<ZPackage>("MPL_Used", OnUsed);
            rpc.Register<ZPackage>("MPL_Path", OnPath);
            rpc.Register<ZPackage>("MPL_Pathed", OnPathed);
            rpc.Register<ZPackage>("MPL_Admin", OnAdmin);
            rpc.Register<ZPackage>("MPL_Admined", OnAdmined);
        }

        /// <summary>
        /// Clears both the server sessions and the client caches, drops the acknowledged level and
        /// the hello throttle, and tells the Ledger to forget what it holds.
        /// </summary>
        internal static void Reset()
        {
            Sessions.Clear();
            ApprovedHash.Clear();
            Refusals.Clear();
            Sent.Clear();
            LookedAt.Clear();
            _lookSince = -10f;
            _lookCount = 0;
            Ready = false; Problem = ""; _approvedLevel = -1;
            _helloAt = -10f;
            Ledger.Forget();
        }

        /// <summary>
        /// Also forgets the registered instance, so the next Online() registers again even if the
        /// same instance returns.
        /// </summary>
        internal static void Leave() { Reset(); _registered = null; }

        /// <summary>
        /// Every Send method goes through this check, which is what registers the handlers lazily
        /// on first use.
        /// </summary>
        private static bool Online()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            Register();
            return true;
        }

        private static bool Server() => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// The host uses its own UID. A client uses the server peer's UID, or 0 when there is no
        /// server peer. The client handlers reject any reply whose sender differs from this value.
        /// </summary>
        private static long ServerId()
        {
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer == null ? 0L : peer.m_uid;
        }

        /// <summary>
        /// Drops the message silently when no server id is known.
        /// </summary>
        private static void ToServer(string call, ZPackage package)
        {
            var to = ServerId();
            if (to == 0L) return;
            RpcTally.Count(call);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, call, package);
        }

        private static void ToPeer(long peer, string call, ZPackage package)
        {
            RpcTally.Count(call);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, call, package);
        }

        /// <summary>
        /// A fresh snapshot of the settings is taken on every request. Slots defaults to 4 when the
        /// setting is missing. ServerRecord is true only when the Record setting is exactly
        /// "Server".
        /// </summary>
        private static ServerRules Rules() => new ServerRules
        {
            On = Lodge.On,
            Slots = LodgeSettings.PowerSlots != null ? LodgeSettings.PowerSlots.Value : 4,
            Growth = Lodge.CheckedGrowth(),
            ServerRecord = LodgeSettings.Record != null && LodgeSettings.Record.Value == "Server",
            Paths = Leidir.On,
            PathCoin = Leidir.CoinBase,
            PathWait = Leidir.WaitSeconds(),
            PathBurn = Leidir.Burn
        };

        /// <summary>
        /// A null string or one over TextLimit comes back as "", so the handler goes on with an
        /// empty field.
        /// </summary>
        private static string Text(ZPackage package)
        {
            var text = package.ReadString();
            return text == null || text.Length > TextLimit ? "" : text;
        }

        // The name comes from the peer the engine attaches, the player id
        // from the character that peer owns. Falling back to what the
        // package says keeps a listen-server host, whose own RPCs do not
        // arrive with a sender, working. A remote peer whose character
        // cannot be found yet gets no player at all.
        private static long TruePlayer(long sender, long claimed, out string name)
        {
            name = "";
            if (sender == ZNet.GetUID())
            {
                var me = Player.m_localPlayer;
                if (me != null) { name = me.GetPlayerName(); return me.GetPlayerID(); }
                return claimed;
            }
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return 0L;
            name = peer.m_playerName ?? "";
            // The player id is read from the character ZDO the peer owns. With no character yet,
            // or no ZDOMan, the result is 0, and callers then refuse or ignore the request.
            var zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            var owned = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            return owned;
        }

        /// <summary>
        /// Drops the sessions of peers no longer connected, keeping the host's own entry, and saves
        /// a dirty record first so unsaved uses are not lost. The keys are collected first because
        /// the dictionary cannot change while it is being enumerated.
        /// </summary>
        private static void Prune()
        {
            var gone = new List<long>();
            foreach (var key in Sessions.Keys)
            {
                if (key == ZNet.GetUID()) continue;
                if (ZNet.instance.GetPeer(key) == null) gone.Add(key);
            }
            foreach (var key in gone)
            {
                if (Sessions[key].Dirty && Sessions[key].Record != null) Ledger.Save(Sessions[key].Record);
                Sessions.Remove(key);
            }
        }

        // A second Hello for one character, whichever peer it arrived on,
        // settles the sessions held for it before the new one is judged.
        private static void Settle(long sender, long player, Session next)
        {
            var olds = new List<long>();
            foreach (var pair in Sessions)
                if (pair.Value.Player == player) olds.Add(pair.Key);
            foreach (var old in olds)
            {
                var held = Sessions[old];
                if (held.Dirty && held.Record != null) { held.Dirty = false; Ledger.Save(held.Record); }
                // Only a session on the same peer hands on its use log, save clock and throttle
                // stamps, so repeating a hello cannot reset them. A session from another peer is
                // saved and dropped, and the new one starts with defaults.
                if (old == sender)
                {
                    next.Uses = held.Uses;
                    next.SavedAt = held.SavedAt;
                    next.LastSubmit = held.LastSubmit;
                    next.LastLook = held.LastLook;
                }
                Sessions.Remove(old);
            }
        }

        /// <summary>
        /// Returns the record of the first session for this player that has one, or null.
        /// </summary>
        internal static LedgerRecord Held(long player)
        {
            foreach (var held in Sessions.Values)
                if (held.Player == player && held.Record != null) return held.Record;
            return null;
        }

        private static void Note(Session session, string text)
        {
            Plugin.Log.LogWarning("Lodge ledger, " + session.Name + " ("
                + session.Player.ToString(CultureInfo.InvariantCulture) + "): " + text);
        }

        // ---- server ---------------------------------------------------

        private static void OnHello(long sender, ZPackage package)
        {
            if (!Server()) return;
            long claimed;
            int level;
            string stateJson, powersJson;
            try
            {
                claimed = package.ReadLong();
                level = package.ReadInt();
                stateJson = Text(package);
                powersJson = Text(package);
            }
            catch (Exception) { return; }

            Prune();
            var rules = Rules();
            long player = TruePlayer(sender, claimed, out var name);
            if (player == 0L) return;

            var session = new Session { Player = player, Name = name };
            Settle(sender, player, session);
            var record = rules.On ? Ledger.Load(player) : null;
            var state = Lodge.Parse(stateJson);
            var judged = rules.On ? ServerSteps.Omen(player, Ledger.Salt(rules.ServerRecord), state.aff) : Affinity.Honn;
            var verdict = Validation.Hello(rules, record, player, level, state,
                Lodge.ParsePowers(powersJson), judged, Now(), rules.On ? QuestNet.Done(player) : 0);
            foreach (var line in verdict.Notes) Note(session, line);

            var package = new ZPackage();
            // When the system is off or there is no record, any session on this peer is removed
            // and the welcome carries an empty state, empty powers, the refusals and level 0.
            if (!rules.On || verdict.Record == null)
            {
                Sessions.Remove(sender);
                package.Write("");
                package.Write("");
                package.Write(verdict.Refused.Count);
                foreach (var line in verdict.Refused) package.Write(line);
                package.Write(0);
                ToPeer(sender, "MPL_Welcome", package);
                return;
            }

            record = verdict.Record;
            record.name = name;
            // A pending change is settled here. The noticed level is at least 1, and the claimed
            // level is clamped to 0..100 before counting losses. Example: lastLevel 0 gives
            // noticed 1, and a claim of 40 gives LevelsLost(40, 1). MPL_Changed is sent before the
            // welcome.
            if (verdict.Pending)
            {
                var noticed = Math.Max(1, record.lastLevel);
                var lost = Validation.LevelsLost(Math.Max(0, Math.Min(100, level)), noticed);
                verdict.Level = Math.Min(verdict.Level, noticed);
                record.level = verdict.Level;
                Ledger.Save(record);
                SendChanged(sender, true, verdict.State, lost, record.lastCoin, record.lastRefund, noticed, "");
            }
            else Ledger.Save(record);

            session.State = verdict.State;
            session.Powers = verdict.Powers;
            session.Record = record;
            // The session is stored only after the record has been written, replacing whatever
            // Settle left for this peer.
            Sessions[sender] = session;

            package.Write(Wire.ToJson(verdict.State));
            package.Write(Wire.ToJson(verdict.Powers));
            package.Write(verdict.Refused.Count);
            foreach (var line in verdict.Refused) package.Write(line);
            package.Write(verdict.Level);
            ToPeer(sender, "MPL_Welcome", package);
        }

        private static void OnWelcome(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            string stateJson, powersJson;
            var lines = new List<string>();
            int level;
            try
            {
                stateJson = package.ReadString();
                powersJson = package.ReadString();
                // A count above 16 is cut to 16. A negative count reads no lines at all.
                var count = Math.Min(16, package.ReadInt());
                for (var i = 0; i < count; i++) lines.Add(package.ReadString());
                level = package.ReadInt();
            }
            catch (Exception) { return; }

            ApprovedHash.Clear(); Refusals.Clear(); Problem = "";
            // Each line is "number:text". Example: "2:text" sets Refusals[2], and "-1:text" sets
            // Problem. Lines that are null, start with a colon, lack a colon, or have a non-number
            // before it are skipped.
            foreach (var line in lines)
            {
                var colon = line == null ? -1 : line.IndexOf(':');
                if (colon <= 0 || !int.TryParse(line.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) continue;
                if (n < 0) Problem = line.Substring(colon + 1);
                else Refusals[n] = line.Substring(colon + 1);
            }

            // While the server reports a problem, no level is acknowledged, and Level returns the
            // character's own level.
            _approvedLevel = Problem.Length == 0 ? level : -1;

            if (!string.IsNullOrEmpty(stateJson)) Lodge.Adopt(me, stateJson);
            // A slot is approved only when the live power hashes the same as the server's copy.
            // The server's cost is then copied onto the live power, and the powers are saved only
            // if some cost changed.
            if (!string.IsNullOrEmpty(powersJson))
            {
                var held = Lodge.Powers(me);
                var restored = false;
                foreach (var power in Lodge.ParsePowers(powersJson).slots)
                {
                    var live = Find(held, power.slot);
                    if (live == null || Validation.Hash(live) != Validation.Hash(power)) continue;
                    ApprovedHash[power.slot] = Validation.Hash(power);
                    if (live.cost != power.cost) { live.cost = power.cost; restored = true; }
                }
                if (restored) Lodge.SavePowers(me, held);
            }

            // Set only after the caches are rebuilt, so listeners of Welcomed see the new
            // approvals.
            Ready = true;
            Raise("Welcomed", () => Welcomed?.Invoke());
        }

        /// <summary>
        /// Refusal reasons are "off" when the system is off and there is no session, "rank" when it
        /// is on with no session, and "wait" within 0.25 seconds of the last submit. Otherwise
        /// Validation.Submit decides. Whatever the outcome, a verdict is always sent back.
        /// </summary>
        private static void OnSubmit(long sender, ZPackage package)
        {
            if (!Server()) return;
            int slot;
            string json;
            int level, coins;
            try
            {
                slot = package.ReadInt();
                json = Text(package);
                level = package.ReadInt();
                coins = package.ReadInt();
            }
            catch (Exception) { return; }

            int cost = 0, fee = 0;
            string reason;
            var rules = Rules();
            Session session;
            if (!Sessions.TryGetValue(sender, out session)) reason = rules.On ? "rank" : "off";
            else if (Time.unscaledTime - session.LastSubmit < 0.25f) reason = "wait";
            else
            {
                session.LastSubmit = Time.unscaledTime;
                PowerDef def = null;
                // JSON that fails to parse leaves def null, which is handed to Validation.Submit
                // to judge.
                try { def = Wire.FromJson<PowerDef>(json); }
                catch (Exception) { }
                if (def != null) def.slot = slot;
                // The slot named in the package is the one trusted, so a
                // character cannot send a power into another slot.
                reason = Validation.Submit(rules, session.Record, session.State, def, level, Math.Max(0, coins), Now(), out cost, out fee);
                if (reason.Length == 0)
                {
                    // Clears null entries and the old power in this slot. A definition with an
                    // empty shape only clears the slot and adds nothing.
                    session.Powers.slots.RemoveAll(old => old == null || old.slot == slot);
                    if (!string.IsNullOrEmpty(def.shape)) session.Powers.slots.Add(def);
                    Ledger.Save(session.Record);
                }
            }

            var package2 = new ZPackage();
            package2.Write(slot);
            package2.Write(reason.Length == 0);
            package2.Write(cost);
            package2.Write(reason);
            package2.Write(fee);
            ToPeer(sender, "MPL_Verdict", package2);
        }

        /// <summary>
        /// On ok, the power waiting in Sent for this slot is installed with the server's cost. Its
        /// slot bit is set in paidSlots (slot 3 sets bit value 8), and the fee is removed but never
        /// more than the coins held. A power with an empty shape clears the slot and its approval
        /// instead. A refused verdict just drops the waiting power.
        /// </summary>
        private static void OnVerdict(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            int slot, cost, fee;
            bool ok;
            string reason;
            try
            {
                slot = package.ReadInt();
                ok = package.ReadBool();
                cost = package.ReadInt();
                reason = package.ReadString();
                fee = package.ReadInt();
            }
            catch (Exception) { return; }
            VerdictCost = cost;
            VerdictFee = fee;

            // The server saved before answering, so by the time this lands the
            // ledger already holds what the client is about to show.
            PowerDef power;
            // An ok verdict with nothing waiting in Sent changes nothing locally, but the event is
            // still raised.
            if (ok && Sent.TryGetValue(slot, out power))
            {
                Sent.Remove(slot);
                var set = Lodge.Powers(me);
                set.slots.RemoveAll(old => old == null || old.slot == slot);
                Refusals.Remove(slot);
                if (string.IsNullOrEmpty(power.shape))
                {
                    ApprovedHash.Remove(slot);
                }
                else
                {
                    power.cost = cost;
                    set.slots.Add(power);
                    set.slots.Sort((a, b) => a.slot.CompareTo(b.slot));
                    ApprovedHash[slot] = Validation.Hash(power);
                    Lodge.State(me).paidSlots |= 1 << slot;
                    if (fee > 0) me.GetInventory().RemoveItem(CoinName, Math.Min(fee, Coins(me)));
                }
                Lodge.SavePowers(me, set);
                Lodge.SaveState(me);
            }
            else if (!ok) Sent.Remove(slot);

            Raise("Verdict", () => Verdict?.Invoke(slot, ok, reason ?? ""));
        }

        /// <summary>
        /// The proof count is clamped to 0..32. The oath is judged on a JSON round-trip copy of the
        /// session state, so a refused oath leaves the session untouched. Only a sworn oath
        /// replaces the state and saves the record.
        /// </summary>
        private static void OnSwear(long sender, ZPackage package)
        {
            if (!Server()) return;
            string kind;
            int level;
            int[] proof;
            try
            {
                kind = Text(package);
                level = package.ReadInt();
                var count = Math.Max(0, Math.Min(32, package.ReadInt()));
                proof = new int[count];
                for (var i = 0; i < count; i++) proof[i] = package.ReadInt();
            }
            catch (Exception) { return; }

            var rules = Rules();
            var reason = "";
            var sworn = false;
            LodgeState state = null;
            if (!rules.On) reason = "off";
            else
            {
                Session session;
                if (!Sessions.TryGetValue(sender, out session)) reason = "rank";
                else
                {
                    var now = Now();
                    var working = Lodge.Parse(Wire.ToJson(session.State));
                    bool unseen;
                    // Accept is run first to get the level the record stands at now, which
                    // ServerSteps.Swear uses. After AfterSwear updates the record, Accept runs
                    // again against it.
                    var current = Validation.Accept(session.Record, working, level, now, rules.Growth, out unseen);
                    sworn = ServerSteps.Swear(working, kind, session.Player,
                        Ledger.Salt(rules.ServerRecord), proof, current, now, out reason);
                    if (sworn)
                    {
                        session.State = working;
                        Validation.AfterSwear(session.Record, working);
                        Validation.Accept(session.Record, working, level, now, rules.Growth, out unseen);
                        Ledger.Save(session.Record);
                    }
                    state = session.State;
                }
            }

            var package = new ZPackage();
            package.Write(kind);
            package.Write(sworn);
            package.Write(sworn && state != null ? Wire.ToJson(state) : "");
            package.Write(reason);
            ToPeer(sender, "MPL_Sworn", package);
        }

        /// <summary>
        /// After a successful oath, the throttle is cleared and a hello is sent at once, so
        /// approvals and the acknowledged level are rebuilt.
        /// </summary>
        private static void OnSworn(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            string kind, stateJson, reason;
            bool ok;
            try
            {
                kind = package.ReadString();
                ok = package.ReadBool();
                stateJson = package.ReadString();
                reason = package.ReadString();
            }
            catch (Exception) { return; }

            if (ok && !string.IsNullOrEmpty(stateJson)) Lodge.Adopt(me, stateJson);
            Raise("Sworn", () => Sworn?.Invoke(kind ?? "", ok, reason ?? ""));
            if (ok) { _helloAt = -10f; SendHello(); }
        }

        /// <summary>
        /// Checks are made in this order: off, rank, "fight" or "trial", family, coin, then
        /// ServerSteps.Change, whose empty reason becomes "wait". Each refusal answers through
        /// SendChanged and leaves the session unchanged, because the work is done on a JSON copy.
        /// </summary>
        private static void OnChange(long sender, ZPackage package)
        {
            if (!Server()) return;
            int to, level, coins;
            string block;
            try
            {
                to = package.ReadInt();
                level = package.ReadInt();
                coins = Math.Max(0, package.ReadInt());
                block = Text(package);
            }
            catch (Exception) { return; }

            var rules = Rules();
            if (!rules.On || !ServerSteps.ChangeOn())
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, "off");
                return;
            }
            Session session;
            if (!Sessions.TryGetValue(sender, out session) || session.Record == null)
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, "rank");
                return;
            }
            if (block == "fight" || block == "trial")
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, block);
                return;
            }
            if (!Validation.Common(to))
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, "family");
                return;
            }

            var now = Now();
            var record = session.Record;
            var working = Lodge.Parse(Wire.ToJson(session.State));
            Validation.BeforeChange(record, working);
            bool unseen;
            var stood = Validation.Accept(record, working, level, now, rules.Growth, out unseen);
            var fee = Math.Max(0, ServerSteps.Fee(working.changes));
            var refund = Validation.Refund(record);
            // Example: fee 500, refund 200, coins 250 gives 450, which is below 500, so the change
            // is refused with "coin". The fee and refund still travel back so the client can show
            // them.
            if (coins + refund < fee)
            {
                SendChanged(sender, false, null, 0, fee, refund, 0, "coin");
                return;
            }
            string why;
            if (!ServerSteps.Change(working, (Affinity)to, now, out why))
            {
                SendChanged(sender, false, null, 0, fee, refund, 0, string.IsNullOrEmpty(why) ? "wait" : why);
                return;
            }

            // The new level never exceeds the level the character stood at and is at least 1.
            // Example: stood 40 with LevelAfter giving 25 results in 25, and 15 levels are counted
            // as lost.
            var level2 = Math.Max(1, Math.Min(stood, ServerSteps.LevelAfter(Math.Max(record.peak, stood))));
            var lost = Validation.LevelsLost(stood, level2);
            Validation.AfterChange(record, working, level2, lost, fee, refund, now);
            if (rules.Paths && PathRules.Sift(working, level2, QuestNet.Done(session.Player)) > 0)
                Note(session, "path steps were taken back after the change of affinity, the points no longer covered them");
            Validation.KeepPath(record, working);
            if (!Ledger.Save(record))
            {
                // The change is refused when it cannot be written, and the
                // record is read back from the ledger.
                Note(session, "the change of affinity could not be written, so it was refused");
                session.Record = Ledger.Load(session.Player) ?? record;
                SendChanged(sender, false, null, 0, 0, 0, 0, "off");
                return;
            }
            // The server forgets every accepted power after a change, and the client clears its
            // approvals in OnChanged to match.
            session.State = working;
            session.Powers = new PowerSet();
            Note(session, "changed affinity to " + ((Affinity)to) + ", change " + working.changes + ", Megin "
                + stood + " to " + level2 + ", " + fee + " coin, " + refund + " returned");
            SendChanged(sender, true, working, lost, fee, refund, level2, "");
        }

        /// <summary>
        /// The order is ok, state JSON (sent only when ok), lost, coin, reason, refund, level,
        /// which OnChanged reads in that order.
        /// </summary>
        private static void SendChanged(long peer, bool ok, LodgeState state, int lost, int coin, int refund, int level, string reason)
        {
            var package = new ZPackage();
            package.Write(ok);
            package.Write(ok && state != null ? Wire.ToJson(state) : "");
            package.Write(lost);
            package.Write(coin);
            package.Write(reason ?? "");
            package.Write(refund);
            package.Write(level);
            ToPeer(peer, "MPL_Changed", package);
        }

        /// <summary>
        /// Example: coin 500 and refund 200 give ChangedCoin 300 and ChangedRefund 0. Coin 100 and
        /// refund 300 give ChangedCoin 0 and ChangedRefund 200, and on success those 200 coins are
        /// handed out. These fields are set even when the change is refused.
        /// </summary>
        private static void OnChanged(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            bool ok;
            string stateJson, reason;
            int lost, coin, refund, level;
            try
            {
                ok = package.ReadBool();
                stateJson = package.ReadString();
                lost = package.ReadInt();
                coin = package.ReadInt();
                reason = package.ReadString();
                refund = package.ReadInt();
                level = package.ReadInt();
            }
            catch (Exception) { return; }
            // The coin is told as the difference between what the change
            // costs and what is given back.
            var net = coin - refund;
            ChangedLevelsLost = ok ? Math.Max(0, lost) : 0;
            ChangedCoin = Math.Max(0, net);
            ChangedRefund = Math.Max(0, -net);
            ChangedLevel = level;

            if (ok)
            {
                var changed = Lodge.Parse(stateJson);
                // An answer duplicated by a retry or arriving after a newer
                // one never steps the state back.
                if (string.IsNullOrEmpty(stateJson) || changed.changes <= Lodge.State(me).changes) return;
                ApprovedHash.Clear(); Refusals.Clear(); Sent.Clear();
                Lodge.Adopt(me, stateJson);
                if (ChangedRefund > 0) GiveCoins(me, ChangedRefund);
            }
            Raise("Changed", () => Changed?.Invoke(ok, reason ?? ""));
        }

        private static void GiveCoins(Player player, int amount) { QuestNet.GiveCoins(player, amount); }

        /// <summary>
        /// Runs on every peer the broadcast reaches. The caster's own copy is ignored. A peer over
        /// its rate limit is dropped before any other check.
        /// </summary>
        private static void OnLook(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (sender == ZNet.GetUID() || !Lodge.On) return;

            ZDOID caster;
            string shape, element;
            Vector3 at, dir;
            var marks = 0;
            try
            {
                caster = package.ReadZDOID();
                shape = package.ReadString();
                element = package.ReadString();
                at = package.ReadVector3();
                dir = package.ReadVector3();
            }
            catch (Exception) { return; }
            // Read apart from the rest: a message that ends before it counts
            // as no marks.
            try { marks = package.ReadInt(); }
            catch (Exception) { marks = 0; }

            LookGate gate;
            if (!LookedAt.TryGetValue(sender, out gate)) { gate = new LookGate(); LookedAt[sender] = gate; }
            if (!LookRules.Let(Time.unscaledTime, ref gate.Since, ref gate.Count)) return;

            // The shape must be at most 48 characters and the element must be known. The shape
            // must also carry the FreeLook prefix or exist in the catalog, and the look must start
            // within LookRange of this player.
            if (shape == null || shape.Length > 48 || Catalog.Element(element) == null) return;
            if (!shape.StartsWith(FreeLook, StringComparison.Ordinal) && Catalog.Shape(shape) == null) return;
            var distance = at - me.transform.position;
            if (distance.sqrMagnitude > LookRange * LookRange) return;
            LookedMarks = marks;
            Raise("Looked", () => Looked?.Invoke(caster, shape, element, at, dir));
            // Runs even when a listener throws, because Raise catches the exception.
            LookedMarks = 0;
        }

        // Held in memory and written now and then and whenever something
        // else saves, so a steady visit is a handful of writes.
        private const float SaveEvery = 30f;

        /// <summary>
        /// A use without a session, or one refused by Validation.Use, is dropped silently with no
        /// reply. The level is clamped between 1 and the record's level. Example: a claim of 80
        /// against record 50 gives 50, and a claim of -5 gives 1.
        /// </summary>
        private static void OnUse(long sender, ZPackage package)
        {
            if (!Server()) return;
            int slot, level;
            bool struck;
            try
            {
                slot = package.ReadInt();
                struck = package.ReadBool();
                level = package.ReadInt();
            }
            catch (Exception) { return; }

            Session session;
            if (!Sessions.TryGetValue(sender, out session) || session.Record == null) return;

            var rules = Rules();
            var current = Math.Max(1, Math.Min(Math.Max(0, level), session.Record.level));
            int uses;
            string why;
            var refused = Validation.Use(rules, session.Record, session.State, session.Powers,
                slot, current, Time.realtimeSinceStartupAsDouble, session.Uses, struck, out uses, out why);
            if (refused.Length > 0) return;

            // The record is marked dirty on every accepted use but written at most every 30
            // seconds here. Flush, Prune and Settle write whatever is left.
            session.Dirty = true;
            if (Time.unscaledTime - session.SavedAt > SaveEvery)
            {
                session.SavedAt = Time.unscaledTime;
                session.Dirty = false;
                Ledger.Save(session.Record);
            }

            var package2 = new ZPackage();
            package2.Write(slot);
            package2.Write(uses);
            package2.Write(why);
            ToPeer(sender, "MPL_Used", package2);
        }

        /// <summary>
        /// Mastery is stored against the hash of the power held now, so it follows that exact
        /// power. A negative use count skips mastery, but the event is still raised.
        /// </summary>
        private static void OnUsed(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            int slot, uses;
            string combo;
            try
            {
                slot = package.ReadInt();
                uses = package.ReadInt();
                combo = package.ReadString();
            }
            catch (Exception) { return; }

            var power = Find(Lodge.Powers(me), slot);
            if (power != null && uses >= 0)
            {
                var state = Lodge.State(me);
                state.mastery = state.mastery ?? new List<string>();
                MasteryRules.Set(state.mastery, slot, Validation.Hash(power), uses);
            }
            Raise("Used", () => Used?.Invoke(slot, uses, combo ?? ""));
        }

        // ---- the Leidir -----------------------------------------------

        private static void OnPath(long sender, ZPackage package)
        {
            if (!Server()) return;
            string op, arg;
            int level, coins;
            try
            {
                op = Text(package);
                arg = Text(package);
                level = package.ReadInt();
                coins = Math.Max(0, package.ReadInt());
            }
            catch (Exception) { return; }
            if (op.Length > 16 || arg.Length > 48) return;

            var rules = Rules();
            string refused;
            var fee = 0;
            LodgeState state = null;
            if (!rules.On || !rules.Paths) refused = "off";
            else
            {
                Session session;
                if (!Sessions.TryGetValue(sender, out session) || session.Record == null) refused = "rank";
                else if (Time.unscaledTime - session.LastSubmit < 0.25f) refused = "wait";
                else
                {
                    session.LastSubmit = Time.unscaledTime;
                    var now = Now();
                    var working = Lodge.Parse(Wire.ToJson(session.State));
                    // A copy taken before the step, so a failed write can put the record back as
                    // it was.
                    var previous = Wire.Copy(session.Record);
                    bool unseen;
                    var level2 = Validation.Accept(session.Record, working, level, now, rules.Growth, out unseen);

                    refused = Validation.PathStep(rules, session.Record, working, op, arg, level2,
                        QuestNet.Done(session.Player), coins, now, out fee);
                    if (refused.Length == 0 && !Ledger.Save(session.Record))
                    {
                        Note(session, "the path step could not be written, so it was refused");
                        session.Record = previous ?? session.Record;
                        refused = "off";
                        fee = 0;
                    }

                    // The session takes the new state only for a step that was both accepted and
                    // written. Only "choose" is logged.
                    if (refused.Length == 0)
                    {
                        session.State = working;
                        state = working;
                        if (op == "choose")
                            Note(session, "walks the path " + working.path + ", change "
                                + working.pathChanges + ", " + fee + " coin, "
                                + working.burned + " point(s) lost in all");
                    }
                }
            }

            var package2 = new ZPackage();
            package2.Write(op);
            package2.Write(arg);
            package2.Write(refused.Length == 0);
            package2.Write(state != null ? Wire.ToJson(state) : "");
            package2.Write(refused);
            package2.Write(fee);
            ToPeer(sender, "MPL_Pathed", package2);
        }

        /// <summary>
        /// On success, the state is adopted and the fee is removed, never more than the coins held.
        /// The event reports ok only when a state actually came back.
        /// </summary>
        private static void OnPathed(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            string op, arg, stateJson, reason;
            bool ok;
            int fee;
            try
            {
                op = package.ReadString();
                arg = package.ReadString();
                ok = package.ReadBool();
                stateJson = package.ReadString();
                reason = package.ReadString();
                fee = package.ReadInt();
            }
            catch (Exception) { return; }

            if (ok && !string.IsNullOrEmpty(stateJson))
            {
                Lodge.Adopt(me, stateJson);
                if (fee > 0) me.GetInventory().RemoveItem(CoinName, Math.Min(fee, Coins(me)));
            }
            Raise("Pathed", () => Pathed?.Invoke(op ?? "", arg ?? "", ok && !string.IsNullOrEmpty(stateJson), reason ?? "", Math.Max(0, fee)));
        }

        // ---- admin commands -------------------------------------------
        //
        // Trusted on the peer the engine attaches, never on anything the
        // package claims.
        private static void OnAdmin(long sender, ZPackage package)
        {
            if (!Server()) return;
            string op, argument;
            long claimed;
            try
            {
                op = AdminRules.BaseOp(Text(package), out argument);
                claimed = package.ReadLong();
            }
            catch (Exception) { return; }
            // An unknown op is dropped without any reply.
            if (!AdminRules.Known(op) && !AdminRules.Targeted(op)) return;

            var rules = Rules();
            string reason = "", refusedBy = "";
            LodgeState answer = null;
            var whom = 0L;
            Session held;
            Sessions.TryGetValue(sender, out held);
            if (!MidgardPlus.Api.SettingsApi.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Peer " + sender + " asked for mpl_admin " + op + " without being an admin. Nothing was done.");
                reason = "admin";
            }
            else if (!rules.On) reason = "off";
            else
            {
                whom = TruePlayer(sender, claimed, out refusedBy);
                // "max" also needs the sender's own session to belong to the resolved player and
                // to hold a record. Targeted ops are handed to AdminTargeted, which sends its own
                // replies.
                if (whom == 0L || (op == "max" && (held == null || held.Player != whom || held.Record == null))) reason = "rank";
                else if (AdminRules.Targeted(op)) { AdminTargeted(sender, op, argument, whom, refusedBy, held, rules); return; }
                else if (op == "cleartimers")
                {
                    var answerTo = whom;
                    var relay = sender;
                    Session target = held != null && held.Player == whom ? held : null;
                    // With a name given, the reply goes to the matching session instead. Every
                    // session is checked, so when names repeat the last match wins. When none
                    // matches, the reason is "no_player".
                    if (argument.Length > 0)
                    {
                        answerTo = 0L;
                        foreach (var pair in Sessions)
                        {
                            if (pair.Value == null) continue;
                            if (!string.Equals(pair.Value.Name, argument, StringComparison.OrdinalIgnoreCase)) continue;
                            answerTo = pair.Value.Player;
                            relay = pair.Key;
                            target = pair.Value;
                            refusedBy = pair.Value.Name;
                        }
                    }
                    if (answerTo == 0L) reason = "no_player";
                    else
                    {
                        // Without a session for the target, only the quest and arena timers are
                        // cleared, because there is no state or record to touch.
                        if (target != null)
                        {
                            AdminRules.ClearTimers(target.State);
                            if (target.Record != null)
                            {
                                target.Record.changedAt = 0L;
                                Validation.KeepPath(target.Record, target.State);
                                Ledger.Save(target.Record);
                            }
                        }
                        QuestNet.AdminClearTimers(answerTo);
                        ArenaNet.Admin(answerTo, true);
                        Plugin.Log.LogInfo("Lodge ledger, " + refusedBy + " (" + answerTo.ToString(CultureInfo.InvariantCulture) + "): an admin cleared the trial, arena, path, affinity and contract timers");
                        // These replies carry no numbers after the reason. OnAdmined reads as many
                        // ints as AdminRules.Numbers gives for the op.
                        var gave = new ZPackage();
                        gave.Write("cleartimers"); gave.Write(true);
                        gave.Write(refusedBy); gave.Write("");
                        ToPeer(relay, "MPL_Admined", gave);
                        // And back to whoever threw the command when it was
                        // for somebody else, so the thrower knows it landed.
                        if (relay != sender)
                        {
                            var noted = new ZPackage();
                            noted.Write("cleared_for"); noted.Write(true);
                            noted.Write(refusedBy); noted.Write("");
                            ToPeer(sender, "MPL_Admined", noted);
                        }
                        return;
                    }
                }
                else if (op == "max")
                {
                    // Builds on a JSON copy of the session state, sifts stances and paths at level
                    // 100, and keeps the result in the record. It then saves, and replaces the
                    // session state only after that.
                    var now = Now();
                    QuestNet.AdminMax(whom, refusedBy, now);
                    var state = Lodge.Parse(Wire.ToJson(held.State));
                    AdminRules.Max(state, held.Powers, ServerSteps.Omen(whom, Ledger.Salt(rules.ServerRecord), state.aff), now);
                    StanceRules.Sift(state, 100);
                    PathRules.Sift(state, 100, QuestNet.Done(whom));
                    AdminRules.Keep(held.Record, state, 100, now);
                    held.Record.name = refusedBy;
                    Ledger.Save(held.Record);
                    held.State = state;
                    ArenaNet.Admin(whom, true);
                    answer = state;
                    Note(held, "an admin gave this character full Megin power");
                }
                else
                {
                    // Every other known op resets the sender's own character to a fresh record,
                    // and resets its session when it belongs to the same player.
                    var record = AdminRules.Fresh(whom, refusedBy, rules.ServerRecord, Now());
                    Ledger.Save(record);
                    if (held != null && held.Player == whom)
                    {
                        held.State = new LodgeState();
                        held.Powers = new PowerSet();
                        held.Record = record;
                    }
                    QuestNet.AdminReset(whom, refusedBy);
                    ArenaNet.Admin(whom, false);
                    answer = new LodgeState();
                    Plugin.Log.LogWarning("Lodge ledger, " + refusedBy + " (" + whom.ToString(CultureInfo.InvariantCulture)
                        + "): an admin put this character back to a fresh Megin state");
                }
            }

            // The state is sent back only for "max" and the reset. Refusals and "no_player" go
            // back with an empty state and a reason.
            var package2 = new ZPackage();
            package2.Write(op);
            package2.Write(answer != null);
            package2.Write(answer != null ? Wire.ToJson(answer) : "");
            package2.Write(reason);
            ToPeer(sender, "MPL_Admined", package2);
        }

        // Finds a character by name, first among the server's own sessions,
        // then among whoever is connected, then the local player.
        private static bool FindOnline(string target, out long whom, out long peer, out Session held, out string name)
        {
            whom = 0L; peer = 0L; held = null; name = "";
            foreach (var pair in Sessions)
            {
                if (pair.Value == null || !string.Equals(pair.Value.Name, target, StringComparison.OrdinalIgnoreCase)) continue;
                whom = pair.Value.Player; peer = pair.Key; held = pair.Value; name = pair.Value.Name;
                return true;
            }
            foreach (var connected in ZNet.instance.GetPeers())
            {
                if (connected == null || !string.Equals(connected.m_playerName, target, StringComparison.OrdinalIgnoreCase)) continue;
                // A connected peer whose character cannot be resolved yet is skipped. A match
                // found here or through the local player has no session.
                var id = TruePlayer(connected.m_uid, 0L, out name);
                if (id != 0L) { whom = id; peer = connected.m_uid; return true; }
            }
            var local = Player.m_localPlayer;
            if (local != null && string.Equals(local.GetPlayerName(), target, StringComparison.OrdinalIgnoreCase))
            {
                whom = local.GetPlayerID(); peer = ZNet.GetUID(); name = local.GetPlayerName();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the op, ok, text, reason, then any numbers. The receiver knows how many numbers to
        /// read only from AdminRules.Numbers(op).
        /// </summary>
        private static void TellAdmined(long peer, string op, bool ok, string text, string reason, params int[] numbers)
        {
            var package = new ZPackage();
            package.Write(op); package.Write(ok);
            package.Write(text ?? ""); package.Write(reason ?? "");
            foreach (var number in numbers) package.Write(number);
            ToPeer(peer, "MPL_Admined", package);
        }

        /// <summary>
        /// The record comes from the target's session, then the ledger, then a fresh one. Replies
        /// go to the target's peer, and when the command was run for somebody else, the sender also
        /// gets a "_for" reply. Any targeted op other than state, level, add and rank resets the
        /// character.
        /// </summary>
        private static void AdminTargeted(long sender, string op, string rest, long self, string selfName, Session own, ServerRules rules)
        {
            int value; string target;
            // A failed parse answers "args", which the client shows as the help text.
            if (!AdminRules.ParseTarget(rest, AdminRules.Numbered(op), out value, out target)) { TellAdmined(sender, op, false, "", "args"); return; }
            var whom = self;
            var peer = sender;
            var name = selfName;
            Session held = own != null && own.Player == self ? own : null;
            if (target.Length > 0 && !FindOnline(target, out whom, out peer, out held, out name))
            { TellAdmined(sender, op, false, "", "no_player"); return; }
            var now = Now();
            LedgerRecord record;
            if (held == null || held.Record == null)
                record = Ledger.Load(whom) ?? AdminRules.Fresh(whom, name, rules.ServerRecord, now);
            else record = held.Record;
            record.player = whom;

            var state = held != null ? held.State : AdminRules.StateOf(record);
            var label = name + " (" + whom.ToString(CultureInfo.InvariantCulture) + ")";
            var by = selfName.Length == 0 ? sender.ToString(CultureInfo.InvariantCulture) : selfName;
            var elsewhere = peer != sender;

            if (op == "state")
            {
                // A negative level counts as 0. The reply goes to the sender only, with rank,
                // affinity, level and open slots.
                var passed = Math.Max(0, record.level);
                TellAdmined(sender, op, true, name, "", state.rank, state.aff, passed, Validation.SlotsOpen(state, passed, rules.Slots));
                return;
            }
            if (op == "level" || op == "add")
            {
                var before = record.level;
                var to = op == "add" ? AdminRules.AddLevel(record.level, value) : AdminRules.ClampLevel(value);
                AdminRules.SetLevel(record, to, now);
                Ledger.Save(record);
                Plugin.Log.LogInfo("Lodge ledger, " + label + ": admin " + by + " set the Megin level from " + before + " to " + to);
                TellAdmined(peer, "level", true, "", "", to);
                if (elsewhere) TellAdmined(sender, "level_for", true, name, "", to);
                return;
            }
            if (op == "rank")
            {
                var before = state.rank;
                AdminRules.SetRank(state, value, now);
                AdminRules.KeepRank(record, state);
                Ledger.Save(record);
                Plugin.Log.LogInfo("Lodge ledger, " + label + ": admin " + by + " set the rank from " + before + " to " + state.rank);
                TellAdmined(peer, "rank", true, "", "", state.rank);
                if (elsewhere) TellAdmined(sender, "rank_for", true, name, "", state.rank);
                return;
            }

            // Puts the character back to a fresh record. The logged-in copy
            // is replaced too, so the next save from that client cannot
            // write the old state back over it.
            var wiped = AdminRules.Fresh(whom, name, rules.ServerRecord, now);
            Ledger.Save(wiped);
            if (held != null) { held.State = new LodgeState(); held.Powers = new PowerSet(); held.Record = wiped; held.Dirty = false; }
            QuestNet.AdminReset(whom, name);
            ArenaNet.Admin(whom, false);
            Plugin.Log.LogWarning("Lodge ledger, " + label + ": admin " + by + " put this character back to a fresh Megin state");
            TellAdmined(peer, "reset", true, "", "");
            if (elsewhere) TellAdmined(sender, "reset_for", true, name, "");
        }

        /// <summary>
        /// The ints after the reason are read by count from AdminRules.Numbers(op), and a package
        /// that ends early is ignored. Level and rank are applied to the local character. Every op
        /// not marked info-only triggers fresh hellos for the lodge, the quests and the arena.
        /// </summary>
        private static void OnAdmined(long sender, ZPackage package)
        {
            var me = Player.m_localPlayer;
            if (me == null || sender != ServerId()) return;
            string op, json, reason;
            bool ok;
            try
            {
                op = package.ReadString();
                ok = package.ReadBool();
                json = package.ReadString();
                reason = package.ReadString();
            }
            catch (Exception) { return; }

            var numbers = new int[AdminRules.Numbers(op)];
            try
            {
                for (var i = 0; i < numbers.Length; i++) numbers[i] = package.ReadInt();
            }
            catch (Exception) { return; }

            if (ok && op == "level") { Lodge.SetMeginLevel(me, numbers[0]); Lodge.SaveState(me); }
            else if (ok && op == "rank") { AdminRules.SetRank(Lodge.State(me), numbers[0], Now()); Lodge.SaveState(me); Lodge.Refresh(me); }
            // Adopts the server state, sets the level to 100 and fills Megin to its maximum. Coins
            // are topped up to 2000: a player holding 1500 gets 500, and one holding 2500 gets
            // nothing.
            if (ok && op == "max" && !string.IsNullOrEmpty(json))
            {
                Lodge.Adopt(me, json);
                Lodge.SetMeginLevel(me, 100);
                Lodge.State(me).megin = Lodge.MeginMax(me);
                Lodge.SaveState(me);
                var owed = 2000 - Coins(me);
                if (owed > 0) GiveCoins(me, owed);
            }
            else if (ok && op == "reset") { ApprovedHash.Clear(); Refusals.Clear(); Sent.Clear(); Lodge.Wipe(me); Lodge.ClearMeginLevel(me); }
            if (ok && !AdminRules.InfoOnly(op))
            {
                // Dropping the acknowledged level and the throttle lets the new hello through at
                // once, and Level is unclamped until the welcome arrives.
                _approvedLevel = -1;
                _helloAt = -10f;
                SendHello();
                QuestNet.SendHello(true);
                ArenaNet.Ask("view", "");
            }
            if (ok && op == "cleartimers")
            {
                AdminRules.ClearTimers(Lodge.State(me));
                Lodge.SaveState(me);
            }

            string line;
            if (ok && op == "state")
            {
                // The rank number is clamped to 0..4 before naming it. An unknown affinity number
                // is shown as Honn.
                line = TextApi.T("lodgew_admin_state", json ?? "", Progression.RankName((Rank)Mathf.Clamp(numbers[0], 0, 4)),
                    Progression.AffinityName(Validation.Known(numbers[1]) ? (Affinity)numbers[1] : Affinity.Honn), numbers[2], numbers[3]);
                if (Console.instance != null) Console.instance.Print(line);
                me.Message(MessageHud.MessageType.TopLeft, line);
                return;
            }
            if (ok && op == "level") line = TextApi.T("lodgew_admin_level", numbers[0]);
            else if (ok && op == "level_for") line = TextApi.T("lodgew_admin_level_for", json ?? "", numbers[0]);
            else if (ok && op == "rank") line = TextApi.T("lodgew_admin_rank", Progression.RankName((Rank)Mathf.Clamp(numbers[0], 0, 4)));
            else if (ok && op == "rank_for") line = TextApi.T("lodgew_admin_rank_for", json ?? "", Progression.RankName((Rank)Mathf.Clamp(numbers[0], 0, 4)));
            else if (ok && op == "reset_for") line = TextApi.T("lodgew_admin_reset_for", json ?? "");
            else if (!ok && reason == "args") line = TextApi.T("lodgew_admin_lodge_help");
            else if (ok && op == "cleartimers") line = TextApi.T("lodgew_admin_cleared");
            else if (ok && op == "cleared_for") line = TextApi.T("lodgew_admin_cleared_for", json ?? "");
            else if (!ok && reason == "no_player") line = TextApi.T("lodgew_admin_no_player");
            else line = TextApi.T(ok ? op == "max" ? "lodgew_admin_max" : "lodgew_admin_reset" : reason == "admin" ? "lodgew_admin_only" : reason == "off" ? "lodgew_reason_off" : "lodgew_admin_wait");
            if (Console.instance != null) Console.instance.Print(line);
            me.Message(MessageHud.MessageType.Center, line);
        }

        // Written now and then rather than on every single reward, so a steady
        // visit is a handful of small writes instead of one per reward.
        internal static void Flush()
        {
            // Runs on the server only. Writes each dirty session and resets its save clock, so
            // OnUse's next timed write comes 30 seconds after this flush.
            if (!Server()) return;
            foreach (var session in Sessions.Values)
            {
                if (!session.Dirty || session.Record == null) continue;
                session.Dirty = false;
                session.SavedAt = Time.unscaledTime;
                Ledger.Save(session.Record);
            }
        }

        // A listener that throws is logged rather than passed on.
        private static void Raise(string what, Action step)
        {
            // Because the exception is caught here, the handler's remaining steps still run, such
            // as OnLook resetting LookedMarks and OnSworn sending its hello.
            try { step(); }
            catch (Exception e) { Plugin.Log.LogError("A Lodge listener failed in " + what + ": " + e); }
        }
    }
}
