/*
 * Carries the Lodge feature's client and server messages over the game's routed RPC. A client
 * sends a request such as hello, submit, swear, change, use, path, art, admin or quiz to the
 * server peer. The server checks it against a per-connection Session, which holds the server's
 * copy of the player's state, powers and ledger record; it writes the ledger and replies to that
 * peer. The client handler accepts only replies from the server, adopts any returned state and
 * raises an event for the UI. A hello must be answered before any other request finds a Session,
 * and Online registers the handlers lazily before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Runs the same code on host, dedicated server and client: server handlers return at once
    /// unless Server() is true, and client handlers drop any package whose sender is not
    /// ServerId(). Sessions lives only on the server side, while ApprovedHash, Refusals, Sent,
    /// Ready and _approvedLevel describe the local player's view.
    /// </summary>
    public static class LodgeNet
    {
        /// <summary>
        /// Horizontal reach, in world units, around Ydalir.Where inside which AtRing is true; the
        /// "lodge" teacher is reached by standing this close to the ring.
        /// </summary>
        private const float RingReach = 40f;

        /// <summary>
        /// Hook that decides whether a position is near a named teacher for a player; AtTeacher
        /// treats a null hook or one that throws as not near.
        /// </summary>
        public static Func<long, string, UnityEngine.Vector3, bool> ArtTeacherNear;
        /// <summary>
        /// Any string read through Text that is longer than this many characters is replaced by an
        /// empty string before it is used.
        /// </summary>
        private const int TextLimit = 16000;
        /// <summary>
        /// OnLook drops looks whose position is farther than this from the local player; it is
        /// compared squared, so the bound is 14400.
        /// </summary>
        private const float LookRange = 120f;
        /// <summary>
        /// Inventory item name used to count the player's coin and to take fees from the inventory.
        /// </summary>
        private const string CoinName = "$item_coins";
        /// <summary>
        /// The RPC instance the handlers were last registered on; a different instance means a new
        /// connection, so Register resets state and registers again.
        /// </summary>
        private static global::ZRoutedRpc _registered;
        /// <summary>
        /// Passed by reference with _lookSince to LookRules.Let, which updates both to throttle the
        /// looks this client sends.
        /// </summary>
        private static int _lookCount;
        /// <summary>
        /// Holds the marks of the look being raised only while Looked listeners run; OnLook sets it
        /// just before raising and puts it back to 0 right after.
        /// </summary>
        public static int LookedMarks;
        /// <summary>
        /// Look shapes starting with this prefix are accepted by OnLook without a Catalog.Shape
        /// lookup; the element is still checked.
        /// </summary>
        public const string FreeLook = "fx.";
        /// <summary>
        /// Seconds between ledger writes driven by accepted uses; uses in between only mark the
        /// session Dirty.
        /// </summary>
        private const float SaveEvery = 30f;

        /// <summary>
        /// Hook SendChange calls before asking for an affinity change; a non-empty answer is sent
        /// as the blocked reason, and an exception is logged and treated as no block.
        /// </summary>
        public static Func<string> ChangeBlock;
        /// <summary>
        /// Figures from the last change reply, filled by OnChanged before the Changed event is
        /// raised so listeners can read them.
        /// </summary>
        public static int ChangedLevelsLost, ChangedCoin, ChangedRefund, ChangedLevel;
        /// <summary>
        /// Cost and fee of the last submit verdict, written by OnVerdict whether or not the submit
        /// was accepted.
        /// </summary>
        public static int VerdictCost, VerdictFee;
        public const string RpcQuiz = "MPL_Quiz_Swear";
        public const string RpcQuizzed = "MPL_Quiz_Sworn";
        /// <summary>
        /// Lines of this file in Ledger.Folder() have the form player|salt|affinity; QuizPicks
        /// reads them and KeepQuizPick appends to it.
        /// </summary>
        public const string QuizFile = "mimir-quiz.txt";
        /// <summary>
        /// Tracked apart from _registered so RegisterQuiz registers the quiz calls once per RPC
        /// instance, whatever Register has done.
        /// </summary>
        private static global::ZRoutedRpc _quizRpc;
        /// <summary>
        /// Cache of quiz picks keyed "player|salt"; null until QuizPicks first reads the file, and
        /// cleared when RegisterQuiz sees a new RPC instance.
        /// </summary>
        private static Dictionary<string, int> _quizPicks;
        /// <summary>
        /// Folder the cached picks were read from; QuizPicks reads the file again when
        /// Ledger.Folder() returns a different folder.
        /// </summary>
        private static string _quizFolder;
        /// <summary>
        /// Server-side sessions keyed by the sender's peer id, not by player id; Settle keeps at
        /// most one session per player by dropping older keys for the same player.
        /// </summary>
        private static readonly Dictionary<long, Session> Sessions = new Dictionary<long, Session>();
        /// <summary>
        /// Client-side map from slot to the Validation.Hash of the power the server approved;
        /// Approved compares it with the hash of the power as it stands now.
        /// </summary>
        private static readonly Dictionary<int, string> ApprovedHash = new Dictionary<int, string>();
        /// <summary>
        /// Client-side map from slot to the reason text the server gave in its welcome for refusing
        /// that slot.
        /// </summary>
        private static readonly Dictionary<int, string> Refusals = new Dictionary<int, string>();
        /// <summary>
        /// Powers sent for approval and not yet answered, by slot, so OnVerdict installs exactly
        /// the definition that was sent.
        /// </summary>
        private static readonly Dictionary<int, PowerDef> Sent = new Dictionary<int, PowerDef>();
        /// <summary>
        /// One throttle gate per sending peer for incoming looks, created on that peer's first
        /// look.
        /// </summary>
        private static readonly Dictionary<long, LookGate> LookedAt = new Dictionary<long, LookGate>();
        /// <summary>
        /// Starts 10 s in the past so the first SendHello is not held back by its 2 s gap.
        /// </summary>
        private static float _helloAt = -10f;
        private static float _lookSince = -10f;
        /// <summary>
        /// -1 means the server set no cap, and Level then returns the player's own level unchanged.
        /// </summary>
        private static int _approvedLevel = -1;

        /// <summary>
        /// Raised after an art reply with op, argument, whether the step was adopted, the reason
        /// and the fee, clamped to zero or more.
        /// </summary>
        public static event Action<string, string, bool, string, int> Arted;

        /// <summary>
        /// Reads the optional art-version field that ends a hello; a package without it throws on
        /// the read and yields "", and a value longer than 32 characters also yields "".
        /// </summary>
        private static string ArtsHashOf(global::ZPackage package)
        {
            try
            {
                string hash = package.ReadString();
                return hash != null && hash.Length <= 32 ? hash : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static void RegisterArts(global::ZRoutedRpc rpc)
        {
            // The two art calls are registered with the rest by Register, on the same RPC
            // instance.
            rpc.Register<global::ZPackage>("MPL_Art", OnArt);
            rpc.Register<global::ZPackage>("MPL_Arted", OnArted);
        }

        /// <summary>
        /// The client's request for an art step; the package is op, argument, then the coin the
        /// client counts in its inventory, read in that order by OnArt.
        /// </summary>
        public static void SendArt(string op, string arg)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || !Online() || string.IsNullOrEmpty(op)) return;

            global::ZPackage package = new global::ZPackage();
            package.Write(op);
            package.Write(arg ?? "");
            package.Write(Coins(player));
            // Dropped silently when no server id is known.
            ToServer("MPL_Art", package);
        }

        /// <summary>
        /// The server's view of where a peer stands: the host's own player transform for its own
        /// id, the peer's reference position otherwise, and the zero vector when neither is found.
        /// </summary>
        private static UnityEngine.Vector3 PeerAt(long sender)
        {
            if (sender == global::ZNet.GetUID())
            {
                global::Player player = global::Player.m_localPlayer;
                return player != null ? player.transform.position : UnityEngine.Vector3.zero;
            }
            global::ZNetPeer peer = global::ZNet.instance != null ? global::ZNet.instance.GetPeer(sender) : null;
            return peer != null ? peer.m_refPos : UnityEngine.Vector3.zero;
        }

        /// <summary>
        /// False until Ydalir.Known is set; compares only X and Z, so height makes no difference.
        /// </summary>
        private static bool AtRing(UnityEngine.Vector3 at)
        {
            return Ydalir.Known && global::Utils.DistanceXZ(at, Ydalir.Where) <= RingReach;
        }

        /// <summary>
        /// "lodge" is answered by the ring; any other teacher goes to the ArtTeacherNear hook, and
        /// a missing or failing hook means the player is not near.
        /// </summary>
        private static bool AtTeacher(long player, string teacher, UnityEngine.Vector3 at)
        {
            if (teacher == "lodge") return AtRing(at);
            Func<long, string, UnityEngine.Vector3, bool> near = ArtTeacherNear;
            if (near == null) return false;
            try
            {
                return near(player, teacher, at);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The server's handling of an art step: it reads the request, refuses it for the first
        /// failing reason in the order off, rank, art_version, wait, otherwise runs
        /// Validation.ArtStep on copies, writes the ledger and takes any Virding, and always
        /// answers with SendArted.
        /// </summary>
        private static void OnArt(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            string op, art;
            int typed;
            try
            {
                // Read in the order SendArt writes; a short or malformed package ends the handler
                // without any reply.
                op = Text(package);
                art = Text(package);
                // A negative coin count from the client is taken as zero.
                typed = Math.Max(0, package.ReadInt());
            }
            catch (Exception)
            {
                return;
            }
            // Overlong op or art names end the handler without any reply.
            if (op.Length > 16 || art.Length > 48) return;

            ServerRules rules = Rules();
            string reason;
            int spent = 0;
            LodgeState adopted = null;
            if (!rules.On || !ArtRules.CatalogOn)
            {
                reason = "off";
            }
            else if (!Sessions.TryGetValue(sender, out Session session) || session.Record == null)
            {
                reason = "rank";
            }
            else if (!session.ArtsMatch)
            {
                reason = "art_version";
            }
            else if (UnityEngine.Time.unscaledTime - session.LastSubmit < 0.25f)
            {
                reason = "wait";
            }
            else
            {
                // Stamped before validating, so a refused step still starts the next wait.
                session.LastSubmit = UnityEngine.Time.unscaledTime;
                UnityEngine.Vector3 at = PeerAt(sender);
                // An unknown art gives null info, and then AtTeacher is false.
                ArtInfo info = ArtBook.Art(art);
                // Coins is the client's own count; Virding standing is looked up only for "learn"
                // and is -1 for every other op.
                ArtAsk ask = new ArtAsk
                {
                    Licensed = HuntLicense.Has(session.Player),
                    Bosses = Bosses(),
                    AtTeacher = info != null && AtTeacher(session.Player, info.teacher, at),
                    AtRing = AtRing(at),
                    Coins = typed,
                    Virding = op == "learn" ? QuestNet.Standing(session.Player) : -1
                };
                // apply on copies: one failed step never leaves half a change on the record
                LodgeState state = Lodge.Parse(Wire.ToJson(session.State));
                // Copying the powers by value keeps the live set unchanged until the step is
                // accepted; a missing set becomes an empty one.
                PowerSet powers = Wire.Copy<PowerSet>(session.Powers) ?? new PowerSet();
                // Snapshot of the record before ArtStep, which is handed the live record; it is
                // put back if the write or the Virding payment fails.
                LedgerRecord record = Wire.Copy<LedgerRecord>(session.Record);
                // An empty reason means the step passed, with spent holding the coin it costs.
                reason = Validation.ArtStep(rules, session.Record, state, powers, op, art, ask, out spent);
                // When the write fails the live record goes back to the snapshot and the step is
                // answered as "off" with no coin spent.
                if (reason.Length == 0 && !Ledger.Save(session.Record))
                {
                    Note(session, "the Megin art step could not be written, so it was refused");
                    session.Record = record ?? session.Record;
                    reason = "off";
                    spent = 0;
                }
                // The ledger was already written above, so a failed Virding payment restores the
                // snapshot and writes the ledger again before refusing.
                if (reason.Length == 0 && ask.VirdingPaid > 0
                    && !QuestNet.SpendStanding(session.Player, ask.VirdingPaid))
                {
                    Note(session, "the Virding for " + art + " could not be taken, so the lesson was refused");
                    session.Record = record ?? session.Record;
                    Ledger.Save(session.Record);
                    reason = "art_virding";
                    spent = 0;
                }
                // Only here do the worked copies of state and powers replace the session's, so any
                // earlier refusal leaves them untouched.
                if (reason.Length == 0)
                {
                    session.State = state;
                    session.Powers = powers;
                    adopted = state;
                    Note(session, "Megin art " + op + " " + art + ", " + spent + " coin");
                }
            }

            // The state JSON is sent only for an accepted step, so the client adopts nothing on a
            // refusal.
            SendArted(sender, op, art, reason.Length == 0, adopted != null ? Wire.ToJson(adopted) : "", reason, spent);
        }

        // The answer to an art step: what was asked, whether it was taken, the state to adopt, why not and the coin spent.
        private static void SendArted(long peer, string op, string art, bool ok, string state, string reason, int spent)
        {
            // Fields are written in the order OnArted reads them: op, art, ok, state JSON, reason,
            // spent.
            global::ZPackage reply = new global::ZPackage();
            reply.Write(op);
            reply.Write(art);
            reply.Write(ok);
            reply.Write(state);
            reply.Write(reason);
            reply.Write(spent);
            ToPeer(peer, "MPL_Arted", reply);
        }

        /// <summary>
        /// Boss count from the PowerRules.Bosses hook; a missing hook or one that throws counts as
        /// zero bosses.
        /// </summary>
        private static int Bosses()
        {
            Func<int> bosses = PowerRules.Bosses;
            if (bosses == null) return 0;
            try
            {
                return bosses();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The client's handling of an art reply, which adopts the returned state, clears a
        /// forgotten slot, takes the fee and raises Arted.
        /// </summary>
        private static void OnArted(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            // Replies from anyone but the server are ignored.
            if (player == null || sender != ServerId()) return;

            string op, arg, reason;
            bool ok;
            string stateJson;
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
            catch (Exception)
            {
                return;
            }

            // A step counts as done only when it was accepted and came with a state to adopt.
            bool done = ok && !string.IsNullOrEmpty(stateJson);
            if (done)
            {
                Lodge.Adopt(player, stateJson);
                // a forgotten power leaves the bar and frees the slot for a fresh submit
                if ((op == "burn" || op == "spend") && int.TryParse(arg, out int slot))
                {
                    PowerSet powers = Lodge.Powers(player);
                    powers.slots = powers.slots ?? new List<PowerDef>();
                    // Null entries are removed along with the slot's power.
                    powers.slots.RemoveAll(def => def == null || def.slot == slot);
                    Lodge.SavePowers(player, powers);
                    // Without a stored hash, Approved is false for this slot until the server
                    // approves a new power there.
                    ApprovedHash.Remove(slot);
                }
                // a curse pays its fee only once the step was adopted
                if (fee > 0)
                {
                    // The fee is capped at the coin held, so at most everything in the inventory
                    // is taken.
                    player.GetInventory().RemoveItem(CoinName, Math.Min(fee, Coins(player)), -1, true);
                }
            }
            // Raise catches and logs listener exceptions, so a failing listener cannot break the
            // handler.
            Raise("Arted", () => Arted?.Invoke(op ?? "", arg ?? "", done, reason ?? "", Math.Max(0, fee)));
        }

        /// <summary>
        /// Raised after a change reply with whether it was taken and the reason; the Changed
        /// figures are set before it fires.
        /// </summary>
        public static event Action<bool, string> Changed;
        /// <summary>
        /// Raised for an accepted incoming look: caster, shape, element, position and direction,
        /// with LookedMarks set for the duration.
        /// </summary>
        public static event Action<global::ZDOID, string, string, UnityEngine.Vector3, UnityEngine.Vector3> Looked;
        /// <summary>
        /// Raised after a use reply with slot, use count and combo text.
        /// </summary>
        public static event Action<int, int, string> Used;
        public static event Action<string, string, bool, string, int> Pathed;

        public static event Action Welcomed;
        /// <summary>
        /// Raised after every submit verdict with slot, whether it was accepted and the reason.
        /// </summary>
        public static event Action<int, bool, string> Verdict;
        public static event Action<string, bool, string> Sworn;

        /// <summary>
        /// Becomes true only after the server's welcome is applied; SendUse and Approved both
        /// refuse while it is false, and Reset puts it back to false.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// Reason text from a welcome line whose slot number is negative; while it is non-empty the
        /// approved level stays -1.
        /// </summary>
        public static string Problem { get; private set; } = "";
        public static int ApprovedLevel => _approvedLevel;

        /// <summary>A slot may only charge once the server approved this exact power.</summary>
        public static bool Approved(int slot)
        {
            global::Player player = global::Player.m_localPlayer;
            if (!Ready || player == null || !Lodge.On) return false;
            if (!ApprovedHash.TryGetValue(slot, out string stamp)) return false;
            PowerDef power = Find(Lodge.Powers(player), slot);
            return power != null && Validation.Hash(power) == stamp;
        }

        /// <summary>
        /// Empty when the server gave no reason for this slot in its last welcome.
        /// </summary>
        public static string Refusal(int slot)
        {
            return Refusals.TryGetValue(slot, out string reason) ? reason : "";
        }

        /// <summary>
        /// Caps the player's level at the server-approved one: with 30 locally and 25 approved it
        /// returns 25 and sends a hello, which its own 2 s gap throttles; with no approval (-1) it
        /// returns 30.
        /// </summary>
        public static int Level(global::Player player)
        {
            int mine = Lodge.MeginLevel(player);
            if (_approvedLevel >= 0 && mine > _approvedLevel) SendHello();
            return _approvedLevel < 0 ? mine : Math.Min(mine, _approvedLevel);
        }

        /// <summary>
        /// Counts coin in the player's inventory; a null player has none.
        /// </summary>
        public static int Coins(global::Player player)
        {
            return player != null ? player.GetInventory().CountItems(CoinName, -1, true) : 0;
        }

        /// <summary>
        /// First non-null power in the set whose slot matches; null for a missing set or slot list.
        /// </summary>
        public static PowerDef Find(PowerSet set, int slot)
        {
            if (set == null || set.slots == null) return null;
            foreach (PowerDef power in set.slots)
            {
                if (power != null && power.slot == slot) return power;
            }
            return null;
        }

        /// <summary>
        /// Clears the 2 s throttle so this hello goes out at once.
        /// </summary>
        internal static void HelloNow()
        {
            _helloAt = -10f;
            SendHello();
        }

        /// <summary>
        /// Sends the local player's claimed id, Megin level, state, powers and art hash; the server
        /// answers with a welcome that sets approvals, refusals and the approved level.
        /// </summary>
        public static void SendHello()
        {
            global::Player player = global::Player.m_localPlayer;
            // At most one hello every 2 s of unscaled time.
            if (player == null || !Online() || UnityEngine.Time.unscaledTime - _helloAt < 2f) return;
            _helloAt = UnityEngine.Time.unscaledTime;

            global::ZPackage package = new global::ZPackage();
            package.Write(player.GetPlayerID());
            package.Write(Lodge.MeginLevel(player));
            package.Write(Wire.ToJson(Lodge.State(player)));
            package.Write(Wire.ToJson(Lodge.Powers(player)));
            package.Write(ArtBook.Hash);
            ToServer("MPL_Hello", package);
        }

        /// <summary>
        /// Asks the server to approve the power for its slot; the definition is kept in Sent until
        /// the verdict arrives, and an empty shape asks for the slot to be cleared.
        /// </summary>
        public static void SendSubmit(PowerDef def)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || def == null || !Online()) return;
            // A second submit for the same slot before the verdict replaces the remembered
            // definition.
            Sent[def.slot] = def;

            global::ZPackage package = new global::ZPackage();
            package.Write(def.slot);
            package.Write(Wire.ToJson(def));
            package.Write(Lodge.MeginLevel(player));
            package.Write(Coins(player));
            ToServer("MPL_Submit", package);
        }

        /// <summary>
        /// Asks the server to swear an oath of the given kind, sending the Megin level and the
        /// visit counts from ServerSteps.Proof as a length-prefixed list.
        /// </summary>
        public static void SendSwear(string kind)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(kind) || !Online()) return;

            // A null proof is sent as an empty list; the server reads at most 32 counts.
            int[] visits = ServerSteps.Proof(player) ?? new int[0];
            global::ZPackage package = new global::ZPackage();
            package.Write(kind);
            package.Write(Lodge.MeginLevel(player));
            package.Write(visits.Length);
            foreach (int count in visits) package.Write(count);
            ToServer("MPL_Swear", package);
        }

        /// <summary>
        /// Asks the server for a change of affinity, sending the target as an int, the level, the
        /// inventory coin and a blocked reason.
        /// </summary>
        public static void SendChange(Affinity to)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || !Online()) return;

            string blocked = "";
            if (ChangeBlock != null)
            {
                try { blocked = ChangeBlock() ?? ""; }
                catch (Exception e) { Plugin.Log.LogWarning("A Lodge change check failed: " + e.Message); }
            }
            // PvP on marks the request as "fight" only when the hook gave no reason of its own;
            // the server refuses a request marked "fight" or "trial".
            if (blocked.Length == 0 && player.IsPVPEnabled()) blocked = "fight";

            global::ZPackage package = new global::ZPackage();
            package.Write((int)to);
            package.Write(Lodge.MeginLevel(player));
            package.Write(Coins(player));
            package.Write(blocked);
            ToServer("MPL_Change", package);
        }

        /// <summary>
        /// Reports that a slot's power was used, and whether it struck; nothing is sent before the
        /// welcome has made Ready true.
        /// </summary>
        public static void SendUse(int slot, bool struck)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || !Online() || !Ready) return;

            global::ZPackage package = new global::ZPackage();
            package.Write(slot);
            package.Write(struck);
            package.Write(Lodge.MeginLevel(player));
            ToServer("MPL_Use", package);
        }

        /// <summary>Asks for a step on the path, or for it to be given back, or for the path to be left.</summary>
        public static void SendPath(string op, string arg)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(op) || !Online()) return;

            global::ZPackage package = new global::ZPackage();
            package.Write(op);
            package.Write(arg ?? "");
            package.Write(Lodge.MeginLevel(player));
            package.Write(Coins(player));
            ToServer("MPL_Path", package);
        }

        /// <summary>
        /// The server reads op through AdminRules.BaseOp, so op may carry extra text such as a
        /// target name; the claimed id is checked again by TruePlayer on the server.
        /// </summary>
        public static void SendAdmin(string op)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(op) || !Online()) return;

            global::ZPackage package = new global::ZPackage();
            package.Write(op);
            package.Write(player.GetPlayerID());
            ToServer("MPL_Admin", package);
        }

        /// <summary>Says what this player is doing in the world, so others can see it.</summary>
        public static void SendLook(string shape, string element, UnityEngine.Vector3 at, UnityEngine.Vector3 dir)
        {
            SendLook(shape, element, at, dir, 0);
        }

        /// <summary>
        /// Unlike the other calls this goes to every peer rather than to the server, and each
        /// receiver filters it in OnLook.
        /// </summary>
        public static void SendLook(string shape, string element, UnityEngine.Vector3 at,
            UnityEngine.Vector3 dir, int marks)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || !Online() || string.IsNullOrEmpty(shape)) return;
            // When LookRules.Let refuses, the look is dropped and RpcTally.Hold is told instead of
            // the tally being counted.
            if (!LookRules.Let(UnityEngine.Time.unscaledTime, ref _lookSince, ref _lookCount))
            {
                RpcTally.Hold();
                return;
            }

            global::ZPackage package = new global::ZPackage();
            package.Write(player.GetZDOID());
            package.Write(shape);
            package.Write(element ?? "megin");
            package.Write(at);
            package.Write(dir);
            package.Write(marks);
            RpcTally.Count("MPL_Look");
            // A target of 0 is the routed RPC's broadcast id, so every connected peer receives the
            // look.
            global::ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MPL_Look", package);
        }

        /// <summary>
        /// Registers every Lodge handler once per RPC instance; seeing a new instance first runs
        /// Reset so sessions and approvals of an earlier connection are dropped.
        /// </summary>
        internal static void Register()
        {
            global::ZRoutedRpc rpc = global::ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registered)) return;
            _registered = rpc;
            Reset();

            rpc.Register<global::ZPackage>("MPL_Hello", OnHello);
            rpc.Register<global::ZPackage>("MPL_Welcome", OnWelcome);
            rpc.Register<global::ZPackage>("MPL_Submit", OnSubmit);
            rpc.Register<global::ZPackage>("MPL_Verdict", OnVerdict);
            rpc.Register<global::ZPackage>("MPL_Swear", OnSwear);
            rpc.Register<global::ZPackage>("MPL_Sworn", OnSworn);
            rpc.Register<global::ZPackage>("MPL_Change", OnChange);
            rpc.Register<global::ZPackage>("MPL_Changed", OnChanged);
            rpc.Register<global::ZPackage>("MPL_Look", OnLook);
            rpc.Register<global::ZPackage>("MPL_Use", OnUse);
            rpc.Register<global::ZPackage>("MPL_Used", OnUsed);
            rpc.Register<global::ZPackage>("MPL_Path", OnPath);
            rpc.Register<global::ZPackage>("MPL_Pathed", OnPathed);
            rpc.Register<global::ZPackage>("MPL_Admin", OnAdmin);
            rpc.Register<global::ZPackage>("MPL_Admined", OnAdmined);
            RegisterArts(rpc);
        }

        /// <summary>
        /// Clears both the server's sessions and the client's approvals, throttles and level cap,
        /// then has Ledger forget its cached records.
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
            Ready = false;
            Problem = "";
            _approvedLevel = -1;
            _helloAt = -10f;
            Ledger.Forget();
        }

        /// <summary>
        /// Forgetting the registered instance makes the next Online call register again even if the
        /// same RPC object comes back.
        /// </summary>
        internal static void Leave()
        {
            Reset();
            _registered = null;
        }

        // ------------------------------------------------------------ plumbing

        private static bool Online()
        {
            if (global::ZNet.instance == null || global::ZRoutedRpc.instance == null) return false;
            Register();
            return true;
        }

        private static bool Server()
        {
            return global::ZNet.instance != null && global::ZNet.instance.IsServer();
        }

        /// <summary>
        /// The host answers its own id; a client answers the server peer's id, or 0 when no server
        /// peer is known, which ToServer treats as nowhere to send.
        /// </summary>
        private static long ServerId()
        {
            if (global::ZNet.instance.IsServer()) return global::ZNet.GetUID();
            global::ZNetPeer server = global::ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0L;
        }

        /// <summary>
        /// Counts the call in RpcTally and sends it straight to the server peer.
        /// </summary>
        private static void ToServer(string call, global::ZPackage package)
        {
            long server = ServerId();
            if (server == 0L) return;
            RpcTally.Count(call);
            global::ZRoutedRpc.instance.InvokeRoutedRPC(server, call, package);
        }

        private static void ToPeer(long peer, string call, global::ZPackage package)
        {
            RpcTally.Count(call);
            global::ZRoutedRpc.instance.InvokeRoutedRPC(peer, call, package);
        }

        /// <summary>
        /// Builds a fresh rule snapshot per request from settings: four slots when the slot setting
        /// is missing, and a server record only when the record setting reads exactly "Server".
        /// </summary>
        private static ServerRules Rules()
        {
            return new ServerRules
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
        }

        /// <summary>
        /// UTC ticks of 100 ns, the clock every ledger and validation timestamp here uses.
        /// </summary>
        private static long Now()
        {
            return DateTime.UtcNow.Ticks;
        }

        private static string Text(global::ZPackage package)
        {
            // A null or overlong string comes back as "", so callers never see null from this
            // reader.
            string value = package.ReadString();
            return value == null || value.Length > TextLimit ? "" : value;
        }

        /// <summary>Only the connection's owner may be acted for.</summary>
        private static long TruePlayer(long sender, long claimed, out string name)
        {
            // For the host's own connection the local player's id wins and the claimed id is used
            // only when no local player exists; for remote peers the id comes from the character
            // ZDO, so the claimed value is ignored.
            name = "";
            if (sender == global::ZNet.GetUID())
            {
                global::Player player = global::Player.m_localPlayer;
                if (player != null)
                {
                    name = player.GetPlayerName();
                    return player.GetPlayerID();
                }
                return claimed;
            }

            global::ZNetPeer peer = global::ZNet.instance.GetPeer(sender);
            // An unknown peer or a character without a ZDO gives 0, which callers treat as no
            // player.
            if (peer == null) return 0L;
            name = peer.m_playerName ?? "";

            global::ZDO characterZDO = global::ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? global::ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return characterZDO != null ? characterZDO.GetLong(global::ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>Drops sessions of peers that have left, writing their record on the way out.</summary>
        private static void Prune()
        {
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated; the host's own id is never pruned.
            List<long> gone = new List<long>();
            foreach (long key in Sessions.Keys)
            {
                if (key != global::ZNet.GetUID() && global::ZNet.instance.GetPeer(key) == null) gone.Add(key);
            }
            foreach (long key in gone)
            {
                // Only dirty sessions with a record are written, since others have nothing
                // unsaved.
                if (Sessions[key].Dirty && Sessions[key].Record != null) Ledger.Save(Sessions[key].Record);
                Sessions.Remove(key);
            }
        }

        /// <summary>
        /// Removes every existing session of the same player, writing any unsaved record first, and
        /// hands the new session the old timers and use log only when the old key is the same peer.
        /// </summary>
        private static void Settle(long sender, long player, Session next)
        {
            List<long> stale = new List<long>();
            foreach (KeyValuePair<long, Session> pair in Sessions)
            {
                if (pair.Value.Player == player) stale.Add(pair.Key);
            }
            foreach (long key in stale)
            {
                Session old = Sessions[key];
                if (old.Dirty && old.Record != null)
                {
                    old.Dirty = false;
                    Ledger.Save(old.Record);
                }
                if (key == sender)
                {
                    // Carrying these over means a second hello from the same connection does not
                    // reset the use log, the save timer or the 0.25 s submit wait.
                    next.Uses = old.Uses;
                    next.SavedAt = old.SavedAt;
                    next.LastSubmit = old.LastSubmit;
                    next.LastLook = old.LastLook;
                }
                Sessions.Remove(key);
            }
        }

        /// <summary>The record a live session holds for this player, if any.</summary>
        internal static LedgerRecord Held(long player)
        {
            // First session for the player that has a record; null when the player has no live
            // session.
            foreach (Session session in Sessions.Values)
            {
                if (session.Player == player && session.Record != null) return session.Record;
            }
            return null;
        }

        /// <summary>A master's trial passed: kept on the session and the ledger, and sent for the player to adopt.</summary>
        internal static void PassTrial(long player, string master)
        {
            // Every session of this player is updated, written and told, each with its own copy of
            // the state.
            foreach (KeyValuePair<long, Session> pair in Sessions)
            {
                if (pair.Value.Player != player || pair.Value.Record == null) continue;
                Validation.PassTrial(pair.Value.Record, pair.Value.State, master);
                Ledger.Save(pair.Value.Record);
                // Sent as an accepted "trial" art reply, so the client adopts the new state
                // through OnArted.
                SendArted(pair.Key, "trial", master ?? "", true, Wire.ToJson(pair.Value.State), "", 0);
            }
        }

        private static void Note(Session session, string text)
        {
            Plugin.Log.LogWarning("Lodge ledger, " + session.Name + " ("
                + session.Player.ToString(CultureInfo.InvariantCulture) + "): " + text);
        }

        // ------------------------------------------------------------ server

        private static void OnHello(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            long claimed;
            int typed;
            string stateJson, powersJson;
            try
            {
                claimed = package.ReadLong();
                typed = package.ReadInt();
                stateJson = Text(package);
                powersJson = Text(package);
            }
            catch (Exception)
            {
                return;
            }
            // the art version follows; an old client never says it, so old clients still land on a record
            string artsHash = ArtsHashOf(package);

            // Pruning first writes out records of peers that have left before this player's record
            // is loaded.
            Prune();
            ServerRules rules = Rules();
            string name;
            long player = TruePlayer(sender, claimed, out name);
            // A hello that cannot be tied to a player gets no reply at all.
            if (player == 0L) return;
            // ArtsMatch is true only when the client's art hash equals the server's, and OnArt
            // refuses steps with "art_version" otherwise.
            Session session = new Session { Player = player, Name = name, ArtsMatch = artsHash == ArtBook.Hash };
            // Settle runs before the load so a dirty record held by an older session of this
            // player is written first and Ledger.Load reads it.
            Settle(sender, player, session);

            // With the Lodge off there is no record, and the reply below is a refusal.
            LedgerRecord record = rules.On ? Ledger.Load(player) : null;
            LodgeState state = Lodge.Parse(stateJson);
            Affinity omen = (Affinity)(rules.On
                ? ServerSteps.Omen(player, Ledger.Salt(rules.ServerRecord), state.aff) : Affinity.None);
            // The verdict carries the reconciled record, state, powers, level, refusal lines,
            // notes and whether a change is pending.
            HelloVerdict verdict = Validation.Hello(rules, record, player, typed,
                state, Lodge.ParsePowers(powersJson), omen, Now(),
                rules.On ? QuestNet.Done(player) : 0, artsHash);
            foreach (string note in verdict.Notes) Note(session, note);

            global::ZPackage reply = new global::ZPackage();
            // A refused hello answers empty state and powers, the refusal lines and level 0, and
            // drops any session for this peer; OnWelcome will take that 0 as the approved level
            // unless a refusal line set a problem.
            if (!rules.On || verdict.Record == null)
            {
                Sessions.Remove(sender);
                reply.Write("");
                reply.Write("");
                reply.Write(verdict.Refused.Count);
                foreach (string line in verdict.Refused) reply.Write(line);
                reply.Write(0);
                ToPeer(sender, "MPL_Welcome", reply);
                return;
            }

            record = verdict.Record;
            record.name = name;
            if (verdict.Pending)
            {
                // a change still pending on the record is settled and reported now
                int before = Math.Max(1, record.lastLevel);
                // With 40 typed and lastLevel 30 the level before is 30; the typed level is
                // clamped to 0..100 before the levels lost are worked out, and the verdict level
                // is capped at 30.
                int lost = Validation.LevelsLost(Math.Max(0, Math.Min(100, typed)), before);
                verdict.Level = Math.Min(verdict.Level, before);
                record.level = verdict.Level;
                Ledger.Save(record);
                // The pending change is reported to the client as an accepted change reply
                // carrying the saved coin and refund.
                SendChanged(sender, true, verdict.State, lost, record.lastCoin, record.lastRefund, before, "");
            }
            else
            {
                Ledger.Save(record);
            }
            // The session is stored only on this accepted path, so every other request from this
            // peer fails with "rank" until a hello succeeds.
            session.State = verdict.State;
            session.Powers = verdict.Powers;
            session.Record = record;
            Sessions[sender] = session;

            // Reply order: state, powers, refusal count, refusal lines, level; OnWelcome reads it
            // in the same order.
            reply.Write(Wire.ToJson(verdict.State));
            reply.Write(Wire.ToJson(verdict.Powers));
            reply.Write(verdict.Refused.Count);
            foreach (string line in verdict.Refused) reply.Write(line);
            reply.Write(verdict.Level);
            ToPeer(sender, "MPL_Welcome", reply);
        }

        /// <summary>
        /// The client's handling of a welcome: it rebuilds refusals and approvals from the server's
        /// answer, sets the level cap, adopts state and prices, and finally marks the client Ready.
        /// </summary>
        private static void OnWelcome(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
            string stateJson, powersJson;
            List<string> refused = new List<string>();
            int level;
            try
            {
                stateJson = package.ReadString();
                powersJson = package.ReadString();
                // At most 16 refusal lines are read.
                int count = Math.Min(16, package.ReadInt());
                for (int i = 0; i < count; i++) refused.Add(package.ReadString());
                level = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            // Approvals and refusals from an earlier welcome are dropped before the new lines are
            // applied.
            ApprovedHash.Clear();
            Refusals.Clear();
            Problem = "";
            // Each line is "slot:reason": "2:cost" sets Refusals[2] to "cost", while a negative
            // slot puts its reason into Problem; lines with no colon or a colon first are skipped.
            foreach (string line in refused)
            {
                int idx = line != null ? line.IndexOf(':') : -1;
                if (idx <= 0) continue;
                if (!int.TryParse(line.Substring(0, idx), NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)) continue;
                if (slot < 0) Problem = line.Substring(idx + 1);
                else Refusals[slot] = line.Substring(idx + 1);
            }
            // Any problem leaves the level uncapped at -1; otherwise the server's level becomes
            // the cap Level applies.
            _approvedLevel = Problem.Length == 0 ? level : -1;

            if (!string.IsNullOrEmpty(stateJson)) Lodge.Adopt(player, stateJson);
            // A slot is approved only when the local power's hash equals the hash of the server's
            // copy; a slot that differs stays unapproved.
            if (!string.IsNullOrEmpty(powersJson))
            {
                // the server may cut the price down to what the ledger allows
                PowerSet kept = Lodge.Powers(player);
                bool priced = false;
                foreach (PowerDef def in Lodge.ParsePowers(powersJson).slots)
                {
                    PowerDef local = Find(kept, def.slot);
                    if (local == null || Validation.Hash(local) != Validation.Hash(def)) continue;
                    ApprovedHash[def.slot] = Validation.Hash(def);
                    // When the prices differ the server's cost is written into the local power,
                    // and the set is saved once after the loop.
                    if (local.cost != def.cost)
                    {
                        local.cost = def.cost;
                        priced = true;
                    }
                }
                if (priced) Lodge.SavePowers(player, kept);
            }

            // Set last, after state and approvals are in place, so anything that checks Ready sees
            // a complete view.
            Ready = true;
            Raise("Welcomed", () => Welcomed?.Invoke());
        }

        /// <summary>
        /// The server's handling of a submit: it throttles per session, parses the power, has
        /// Validation.Submit decide and price it, updates the server's power copy and ledger, and
        /// answers with a verdict.
        /// </summary>
        private static void OnSubmit(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            int slot;
            string json;
            int level, typedCoins;
            try
            {
                slot = package.ReadInt();
                json = Text(package);
                level = package.ReadInt();
                typedCoins = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            int cost = 0, fee = 0;
            string reason;
            ServerRules rules = Rules();
            // Without a session the reason is "rank" when the Lodge is on and "off" when it is
            // not.
            if (!Sessions.TryGetValue(sender, out Session session))
            {
                reason = rules.On ? "rank" : "off";
            }
            else if (UnityEngine.Time.unscaledTime - session.LastSubmit < 0.25f)
            {
                reason = "wait";
            }
            else
            {
                session.LastSubmit = UnityEngine.Time.unscaledTime;
                PowerDef def = null;
                // Malformed JSON leaves the definition null, and Validation.Submit decides what
                // that means.
                try
                {
                    def = Wire.FromJson<PowerDef>(json);
                }
                catch (Exception) { }
                // The slot from the package replaces whatever slot the JSON carried.
                if (def != null) def.slot = slot;
                // Typed coin is clamped to zero or more; cost and fee come back through out
                // parameters and are sent to the client either way.
                reason = Validation.Submit(rules, session.Record, session.State, def, level,
                    Math.Max(0, typedCoins), Now(), out cost, out fee, session.ArtsMatch);
                if (reason.Length == 0)
                {
                    // The slot's old power is always removed, and a definition with an empty shape
                    // leaves the slot empty.
                    session.Powers.slots.RemoveAll(old => old == null || old.slot == slot);
                    if (!string.IsNullOrEmpty(def.shape)) session.Powers.slots.Add(def);
                    Ledger.Save(session.Record);
                }
            }

            // Reply order: slot, accepted, cost, reason, fee, matching OnVerdict.
            global::ZPackage reply = new global::ZPackage();
            reply.Write(slot);
            reply.Write(reason.Length == 0);
            reply.Write(cost);
            reply.Write(reason);
            reply.Write(fee);
            ToPeer(sender, "MPL_Verdict", reply);
        }

        /// <summary>
        /// The client's handling of a verdict: an accepted slot gets the sent definition at the
        /// server's price and an approval hash, and the fee is taken from the inventory.
        /// </summary>
        private static void OnVerdict(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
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
            catch (Exception)
            {
                return;
            }

            VerdictCost = cost;
            VerdictFee = fee;
            // An accepted verdict changes the local powers only for a slot still waiting in Sent;
            // either way the Verdict event is raised.
            if (ok && Sent.TryGetValue(slot, out PowerDef sent))
            {
                Sent.Remove(slot);
                PowerSet powers = Lodge.Powers(player);
                powers.slots.RemoveAll(old => old == null || old.slot == slot);
                // an accepted slot is no longer refused
                Refusals.Remove(slot);
                // An accepted empty shape means the slot was cleared, so its approval goes too.
                if (string.IsNullOrEmpty(sent.shape))
                {
                    ApprovedHash.Remove(slot);
                }
                else
                {
                    sent.cost = cost;
                    powers.slots.Add(sent);
                    // The set is kept ordered by slot after the new power is added.
                    powers.slots.Sort((a, b) => a.slot.CompareTo(b.slot));
                    ApprovedHash[slot] = Validation.Hash(sent);
                    // this power was bought with coin, so it does not cost a use
                    Lodge.State(player).paidSlots |= 1 << slot;
                    // The fee is capped at the coin held.
                    if (fee > 0) player.GetInventory().RemoveItem(CoinName, Math.Min(fee, Coins(player)), -1, true);
                }
                Lodge.SavePowers(player, powers);
                Lodge.SaveState(player);
            }
            else if (!ok)
            {
                Sent.Remove(slot);
            }
            Raise("Verdict", () => Verdict?.Invoke(slot, ok, reason ?? ""));
        }

        /// <summary>
        /// The server's handling of an oath: it reads the visit counts, works on a copy of the
        /// session state, lets ServerSteps.Swear decide, and keeps the copy only when the oath is
        /// taken.
        /// </summary>
        private static void OnSwear(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            string kind;
            int level;
            int[] visits;
            try
            {
                kind = Text(package);
                level = package.ReadInt();
                // At most 32 visit counts are read, and a negative count reads none.
                int count = Math.Max(0, Math.Min(32, package.ReadInt()));
                visits = new int[count];
                for (int i = 0; i < count; i++) visits[i] = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            ServerRules rules = Rules();
            string reason = "";
            bool ok = false;
            LodgeState state = null;
            if (!rules.On)
            {
                reason = "off";
            }
            else if (!Sessions.TryGetValue(sender, out Session session))
            {
                reason = "rank";
            }
            else
            {
                long now = Now();
                // A JSON round trip gives an independent copy, so a refused oath leaves the
                // session state untouched.
                LodgeState work = Lodge.Parse(Wire.ToJson(session.State));
                // The level the server accepts from the claim is passed to ServerSteps.Swear.
                int claimed = Validation.Accept(session.Record, work, level, now, rules.Growth, out _);
                ok = ServerSteps.Swear(work, kind, session.Player, Ledger.Salt(rules.ServerRecord),
                    visits, claimed, now, out reason);
                if (ok)
                {
                    session.State = work;
                    // a death only pulls the share marks, not the first honour
                    Validation.AfterSwear(session.Record, work);
                    // Accept runs again on the record with the sworn state, since the oath changed
                    // what the record holds.
                    Validation.Accept(session.Record, work, level, now, rules.Growth, out _);
                    Ledger.Save(session.Record);
                }
                // The session's state is kept here even on refusal, but the reply carries it only
                // when the oath was taken.
                state = session.State;
            }

            global::ZPackage reply = new global::ZPackage();
            reply.Write(kind);
            reply.Write(ok);
            // A refused oath sends an empty state, so OnSworn adopts nothing.
            reply.Write(ok && state != null ? Wire.ToJson(state) : "");
            reply.Write(reason);
            ToPeer(sender, "MPL_Sworn", reply);
        }

        private static void OnSworn(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
            string kind, stateJson;
            bool ok;
            string reason;
            try
            {
                kind = package.ReadString();
                ok = package.ReadBool();
                stateJson = package.ReadString();
                reason = package.ReadString();
            }
            catch (Exception)
            {
                return;
            }
            // Only an accepted oath with a state is adopted; Sworn is raised either way.
            if (ok && !string.IsNullOrEmpty(stateJson)) Lodge.Adopt(player, stateJson);
            Raise("Sworn", () => Sworn?.Invoke(kind ?? "", ok, reason ?? ""));
            // a fresh oath changes what may be shown, so ask again next time
            if (ok)
            {
                // The throttle is cleared so the fresh hello goes out at once.
                _helloAt = -10f;
                SendHello();
            }
        }

        /// <summary>
        /// The server's handling of a change of affinity: refusals come in the order off, rank,
        /// blocked, family, coin and wait; an accepted change reworks a copy of the state, lowers
        /// the level, writes the ledger and answers with the new state.
        /// </summary>
        private static void OnChange(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            int to, level, typedCoins;
            string blocked;
            try
            {
                to = package.ReadInt();
                level = package.ReadInt();
                // The client's coin count is clamped to zero or more.
                typedCoins = Math.Max(0, package.ReadInt());
                blocked = Text(package);
            }
            catch (Exception)
            {
                return;
            }

            ServerRules rules = Rules();
            if (!rules.On || !ServerSteps.ChangeOn())
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, "off");
                return;
            }
            if (!Sessions.TryGetValue(sender, out Session session) || session.Record == null)
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, "rank");
                return;
            }
            // Only these two blocked reasons are refused here, and the reason is sent back as
            // given.
            if (blocked == "fight" || blocked == "trial")
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, blocked);
                return;
            }
            if (!Validation.Common(to))
            {
                SendChanged(sender, false, null, 0, 0, 0, 0, "family");
                return;
            }

            long now = Now();
            LedgerRecord record = session.Record;
            // Worked on a copy, so a refusal below leaves the session state as it was.
            LodgeState state = Lodge.Parse(Wire.ToJson(session.State));
            Validation.BeforeChange(record, state);
            int claimed = Validation.Accept(record, state, level, now, rules.Growth, out _);
            // Example: 50 typed coin and a 30 refund cover at most 80, so an owed fee of 100 is
            // refused as "coin", and the reply still carries the 100 owed and 30 back.
            int owed = Math.Max(0, ServerSteps.Fee(state.changes));
            int back = Validation.Refund(record);
            if (typedCoins + back < owed)
            {
                SendChanged(sender, false, null, 0, owed, back, 0, "coin");
                return;
            }

            // A refusal without its own reason is sent as "wait".
            if (!ServerSteps.Change(state, (Affinity)to, now, out string refusal))
            {
                SendChanged(sender, false, null, 0, owed, back, 0, string.IsNullOrEmpty(refusal) ? "wait" : refusal);
                return;
            }

            // The level after the change is at least 1 and never more than the claimed level,
            // whatever LevelAfter gives for the higher of the peak and the claim.
            int after = Math.Max(1, Math.Min(claimed, ServerSteps.LevelAfter(Math.Max(record.peak, claimed))));
            int lost = Validation.LevelsLost(claimed, after);
            Validation.AfterChange(record, state, after, lost, owed, back, now);
            // the change may have cost steps their reward, so the path is checked again
            if (rules.Paths && PathRules.Sift(state, after, QuestNet.Done(session.Player)) > 0)
                Note(session, "path steps were taken back after the change of affinity, the points no longer covered them");
            // a change taken back still shows a curb held on the path
            Validation.KeepPath(record, state);

            // The write happens before the session adopts anything, so a failed write leaves the
            // session's state and powers unchanged.
            if (!Ledger.Save(record))
            {
                // the record would not hold it, so the client is not made to pay a second time
                Note(session, "the change of affinity could not be written, so it was refused");
                // The record is loaded again to drop what AfterChange wrote into it, falling back
                // to the in-memory record when the ledger returns nothing.
                session.Record = Ledger.Load(session.Player) ?? record;
                SendChanged(sender, false, null, 0, 0, 0, 0, "off");
                return;
            }
            session.State = state;
            // The change leaves the server copy with no powers; the client drops its approvals
            // when it adopts the reply.
            session.Powers = new PowerSet();
            Note(session, "changed affinity to " + ((Affinity)to) + ", change " + state.changes
                + ", Megin " + claimed + " to " + after + ", " + owed + " coin, " + back + " returned");
            SendChanged(sender, true, state, lost, owed, back, after, "");
        }

        /// <summary>
        /// Fields are written as ok, state, lost, coin, reason, refund, level, and OnChanged reads
        /// them in that order.
        /// </summary>
        private static void SendChanged(long peer, bool ok, LodgeState state, int lost, int coin, int refund,
            int level, string reason)
        {
            global::ZPackage reply = new global::ZPackage();
            reply.Write(ok);
            // State JSON is sent only with an accepted change.
            reply.Write(ok && state != null ? Wire.ToJson(state) : "");
            reply.Write(lost);
            reply.Write(coin);
            reply.Write(reason ?? "");
            reply.Write(refund);
            reply.Write(level);
            ToPeer(peer, "MPL_Changed", reply);
        }

        /// <summary>
        /// The client's handling of a change reply: it works out the net coin and the refund, and
        /// adopts the new state only when it carries a higher change count than the local one.
        /// </summary>
        private static void OnChanged(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
            bool ok;
            string stateJson, reason;
            int lost, owed, fee, level;
            try
            {
                ok = package.ReadBool();
                stateJson = package.ReadString();
                lost = package.ReadInt();
                owed = package.ReadInt();
                reason = package.ReadString();
                fee = package.ReadInt();
                level = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }
            // Net is owed minus refund: 100 owed and 30 back give 70 coin, while 20 owed and 50
            // back give a 30 refund.
            int net = owed - fee;
            ChangedLevelsLost = ok ? Math.Max(0, lost) : 0;
            ChangedCoin = Math.Max(0, net);
            ChangedRefund = Math.Max(0, -net);
            ChangedLevel = level;
            if (ok)
            {
                LodgeState adopted = Lodge.Parse(stateJson);
                // A reply whose change count is not above the local one is stale or repeated; it
                // returns here before any refund is paid or Changed is raised.
                if (string.IsNullOrEmpty(stateJson) || adopted.changes <= Lodge.State(player).changes) return;
                // A new affinity invalidates every approval, refusal and waiting submit.
                ApprovedHash.Clear();
                Refusals.Clear();
                Sent.Clear();
                Lodge.Adopt(player, stateJson);
                if (ChangedRefund > 0) GiveCoins(player, ChangedRefund);
            }
            Raise("Changed", () => Changed?.Invoke(ok, reason ?? ""));
        }

        /// <summary>
        /// The server's handling of a use: it caps the claimed level at the ledger's level, lets
        /// Validation.Use count it, writes the ledger at most every SaveEvery seconds, and sends
        /// nothing back when the use is refused.
        /// </summary>
        private static void OnUse(long sender, global::ZPackage package)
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
            catch (Exception)
            {
                return;
            }
            // Uses from peers without a session or record are ignored without a reply.
            if (!Sessions.TryGetValue(sender, out Session session) || session.Record == null) return;

            ServerRules rules = Rules();
            // The server knows what the player earned on its own, so a client that reported an inflated level
            // gains nothing from it.
            int claimed = Math.Max(1, Math.Min(Math.Max(0, level), session.Record.level));
            // Example: a claimed 80 against a recorded 50 is counted as 50, and a claim of 0 is
            // counted as 1; the use count and combo come back through out parameters.
            string reason = Validation.Use(rules, session.Record, session.State, session.Powers, slot, claimed,
                UnityEngine.Time.realtimeSinceStartupAsDouble, session.Uses, struck,
                out int uses, out string combo);
            if (reason.Length > 0) return;

            // Uses between writes are held as Dirty and written later by this timer, by Flush, by
            // Prune or by Settle.
            session.Dirty = true;
            // A session's SavedAt starts at -100, so the first accepted use after a hello is
            // always written at once.
            if (UnityEngine.Time.unscaledTime - session.SavedAt > SaveEvery)
            {
                session.SavedAt = UnityEngine.Time.unscaledTime;
                session.Dirty = false;
                Ledger.Save(session.Record);
            }

            global::ZPackage reply = new global::ZPackage();
            reply.Write(slot);
            reply.Write(uses);
            reply.Write(combo);
            ToPeer(sender, "MPL_Used", reply);
        }

        /// <summary>
        /// The client records the mastery count the server sent for the slot's current power, keyed
        /// by that power's hash.
        /// </summary>
        private static void OnUsed(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
            int slot, uses;
            string combo;
            try
            {
                slot = package.ReadInt();
                uses = package.ReadInt();
                combo = package.ReadString();
            }
            catch (Exception)
            {
                return;
            }
            PowerDef power = Find(Lodge.Powers(player), slot);
            // A negative use count leaves mastery alone, and Used is raised either way.
            if (power != null && uses >= 0)
            {
                LodgeState state = Lodge.State(player);
                state.mastery = state.mastery ?? new List<string>();
                MasteryRules.Set(state.mastery, slot, Validation.Hash(power), uses);
            }
            Raise("Used", () => Used?.Invoke(slot, uses, combo ?? ""));
        }

        /// <summary>
        /// The server's handling of a path step: it refuses for off, rank or wait, otherwise lets
        /// Validation.PathStep apply the step on a state copy and the live record, and rolls the
        /// record back to a snapshot when the write fails.
        /// </summary>
        private static void OnPath(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            string op, arg;
            int level, typed;
            try
            {
                op = Text(package);
                arg = Text(package);
                level = package.ReadInt();
                typed = Math.Max(0, package.ReadInt());
            }
            catch (Exception)
            {
                return;
            }
            // Overlong op or argument ends the handler without any reply.
            if (op.Length > 16 || arg.Length > 48) return;

            ServerRules rules = Rules();
            string reason;
            int fee = 0;
            LodgeState changed = null;
            if (!rules.On || !rules.Paths)
            {
                reason = "off";
            }
            else if (!Sessions.TryGetValue(sender, out Session session) || session.Record == null)
            {
                reason = "rank";
            }
            else if (UnityEngine.Time.unscaledTime - session.LastSubmit < 0.25f)
            {
                reason = "wait";
            }
            else
            {
                session.LastSubmit = UnityEngine.Time.unscaledTime;
                long now = Now();
                LodgeState state = Lodge.Parse(Wire.ToJson(session.State));
                // Snapshot taken before Accept and PathStep write into the live record.
                LedgerRecord record = Wire.Copy<LedgerRecord>(session.Record);
                int claimed = Validation.Accept(session.Record, state, level, now, rules.Growth, out _);
                // one failed step never leaves a half-taken change on the record
                reason = Validation.PathStep(rules, session.Record, state, op, arg, claimed,
                    QuestNet.Done(session.Player), typed, now, out fee);
                // A failed write puts the snapshot back and answers "off" with no fee.
                if (reason.Length == 0 && !Ledger.Save(session.Record))
                {
                    Note(session, "the path step could not be written, so it was refused");
                    session.Record = record ?? session.Record;
                    reason = "off";
                    fee = 0;
                }
                if (reason.Length == 0)
                {
                    session.State = state;
                    changed = state;
                    // Only a "choose" step is logged.
                    if (op == "choose")
                        Note(session, "walks the path " + state.path + ", change " + state.pathChanges
                            + ", " + fee + " coin, " + state.burned + " point(s) lost in all");
                }
            }

            // Reply order: op, arg, ok, state, reason, fee, matching OnPathed.
            global::ZPackage reply = new global::ZPackage();
            reply.Write(op);
            reply.Write(arg);
            reply.Write(reason.Length == 0);
            reply.Write(changed != null ? Wire.ToJson(changed) : "");
            reply.Write(reason);
            reply.Write(fee);
            ToPeer(sender, "MPL_Pathed", reply);
        }

        /// <summary>
        /// The client adopts an accepted path step, pays its fee from the inventory and raises
        /// Pathed.
        /// </summary>
        private static void OnPathed(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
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
            catch (Exception)
            {
                return;
            }

            if (ok && !string.IsNullOrEmpty(stateJson))
            {
                // The fee is taken only together with an adopted state, and at most the coin held.
                Lodge.Adopt(player, stateJson);
                if (fee > 0) player.GetInventory().RemoveItem(CoinName, Math.Min(fee, Coins(player)), -1, true);
            }
            Raise("Pathed", () => Pathed?.Invoke(op ?? "", arg ?? "", ok && !string.IsNullOrEmpty(stateJson),
                reason ?? "", Math.Max(0, fee)));
        }

        /// <summary>
        /// The server's handling of an admin request: only peers SettingsApi.IsAdmin accepts are
        /// served; targeted ops go to AdminTargeted, and cleartimers, max and reset are handled
        /// here with replies sent to the affected peer and the caller.
        /// </summary>
        private static void OnAdmin(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            string req;
            long asked;
            string rest;
            try
            {
                // BaseOp separates the base request from the rest of the text, such as a target
                // name.
                req = AdminRules.BaseOp(Text(package), out rest);
                asked = package.ReadLong();
            }
            catch (Exception)
            {
                return;
            }
            // Requests that are neither known nor targeted are dropped without any reply.
            if (!AdminRules.Known(req) && !AdminRules.Targeted(req)) return;

            ServerRules rules = Rules();
            string reason = "";
            LodgeState changed = null;
            long player = 0L;
            string name = "";
            // The caller's own session, or null when it has none.
            Sessions.TryGetValue(sender, out Session own);

            if (!MidgardPlus.Api.SettingsApi.IsAdmin(sender))
            {
                // Never trusted from the client: a tampered client could claim anything it likes
                Plugin.Log.LogWarning("Peer " + sender + " asked for mpl_admin " + req
                    + " without being an admin. Nothing was done.");
                reason = "admin";
            }
            else if (!rules.On)
            {
                reason = "off";
            }
            else
            {
                // The player acted for is the caller's own character, worked out by TruePlayer,
                // whatever id the package claimed.
                player = TruePlayer(sender, asked, out name);
                // wiping or maxing is personal: only the character logged in here may be changed that way
                if (player == 0L || (req == "max" && (own == null || own.Player != player || own.Record == null)))
                {
                    reason = "rank";
                }
                else if (AdminRules.Targeted(req))
                {
                    AdminTargeted(sender, req, rest, player, name, own, rules);
                    return;
                }
                else if (req == "cleartimers")
                {
                    // cleared on the server's copy, which is the one that writes the ledger
                    long subject = player;
                    long peer = sender;
                    Session held = own != null && own.Player == player ? own : null;
                    // With a name given, sessions are searched case-insensitively; the loop does
                    // not stop, so the last matching session wins, and no match ends as
                    // "no_player".
                    if (rest.Length > 0)
                    {
                        subject = 0L;
                        foreach (KeyValuePair<long, Session> pair in Sessions)
                        {
                            if (pair.Value == null || !string.Equals(pair.Value.Name, rest, StringComparison.OrdinalIgnoreCase))
                                continue;
                            subject = pair.Value.Player;
                            peer = pair.Key;
                            held = pair.Value;
                            name = pair.Value.Name;
                        }
                    }
                    if (subject == 0L)
                    {
                        reason = "no_player";
                    }
                    else
                    {
                        // Without a held session only the quest and arena timers are cleared here;
                        // the Lodge clocks are then cleared on the player's client.
                        if (held != null)
                        {
                            AdminRules.ClearTimers(held.State);
                            if (held.Record != null)
                            {
                                // Zeroing changedAt clears the affinity change clock on the record
                                // before KeepPath runs and the record is written.
                                held.Record.changedAt = 0L;
                                Validation.KeepPath(held.Record, held.State);
                                Ledger.Save(held.Record);
                            }
                        }
                        QuestNet.AdminClearTimers(subject);
                        ArenaNet.Admin(subject, true);
                        Plugin.Log.LogInfo("Lodge ledger, " + name + " (" + subject.ToString(CultureInfo.InvariantCulture)
                            + "): an admin cleared the trial, arena, path, affinity and contract timers");
                        // the player's own copy of the same clocks
                        global::ZPackage here = new global::ZPackage();
                        here.Write("cleartimers");
                        here.Write(true);
                        here.Write(name);
                        here.Write("");
                        // The subject's peer gets "cleartimers" to clear its own copy; a caller
                        // acting for someone else also gets "cleared_for" with the name.
                        ToPeer(peer, "MPL_Admined", here);
                        if (peer != sender)
                        {
                            global::ZPackage back = new global::ZPackage();
                            back.Write("cleared_for");
                            back.Write(true);
                            back.Write(name);
                            back.Write("");
                            ToPeer(sender, "MPL_Admined", back);
                        }
                        return;
                    }
                }
                else if (req == "max")
                {
                    // The rank check above guarantees own is the caller's session with a record,
                    // so it is used here without further checks.
                    long now = Now();
                    QuestNet.AdminMax(player, name, now);
                    // Worked on a copy of the session state before it replaces the session's.
                    LodgeState state = Lodge.Parse(Wire.ToJson(own.State));
                    AdminRules.Max(state, own.Powers, ServerSteps.Omen(player,
                        Ledger.Salt(rules.ServerRecord), state.aff), now);
                    // mends the experiment and the path, so the handout is the state you would keep
                    StanceRules.Sift(state, 100);
                    PathRules.Sift(state, 100, QuestNet.Done(player));
                    AdminRules.Keep(own.Record, state, 100, now);
                    own.Record.name = name;
                    Ledger.Save(own.Record);
                    own.State = state;
                    // the arena catch depends on where this Lodge stands
                    ArenaNet.Admin(player, true);
                    changed = state;
                    Note(own, "an admin gave this character full Megin power");
                }
                else
                {
                    // the ledger fixes the level on its next write, so keep that and wipe the open states
                    LedgerRecord fresh = AdminRules.Fresh(player, name, rules.ServerRecord, Now());
                    // The fresh record is written first, and the caller's own session adopts it
                    // only when that session belongs to the same player.
                    Ledger.Save(fresh);
                    if (own != null && own.Player == player)
                    {
                        own.State = new LodgeState();
                        own.Powers = new PowerSet();
                        own.Record = fresh;
                    }
                    // the watch and the path read the hoard directly, so their own copies are wiped too
                    QuestNet.AdminReset(player, name);
                    ArenaNet.Admin(player, false);
                    changed = new LodgeState();
                    Plugin.Log.LogWarning("Lodge ledger, " + name + " (" + player
                        .ToString(CultureInfo.InvariantCulture) + "): an admin put this character back to a fresh Megin state");
                }
            }

            // Reply order: request, whether a state follows, state JSON, reason; OnAdmined reads
            // numbers after these only for accepted ops.
            global::ZPackage reply = new global::ZPackage();
            reply.Write(req);
            reply.Write(changed != null);
            reply.Write(changed != null ? Wire.ToJson(changed) : "");
            reply.Write(reason);
            ToPeer(sender, "MPL_Admined", reply);
        }

        /// <summary>Finds the online character a name names, and the peer holding it.</summary>
        private static bool FindOnline(string target, out long whom, out long peer,
            out Session held, out string name)
        {
            whom = 0L;
            peer = 0L;
            held = null;
            name = "";
            foreach (KeyValuePair<long, Session> pair in Sessions)
            {
                if (pair.Value == null || !string.Equals(pair.Value.Name, target, StringComparison.OrdinalIgnoreCase))
                    continue;
                whom = pair.Value.Player;
                peer = pair.Key;
                held = pair.Value;
                name = pair.Value.Name;
                return true;
            }
            foreach (global::ZNetPeer online in global::ZNet.instance.GetPeers())
            {
                if (online == null || !string.Equals(online.m_playerName, target, StringComparison.OrdinalIgnoreCase))
                    continue;
                long id = TruePlayer(online.m_uid, 0L, out name);
                if (id == 0L) continue;
                whom = id;
                peer = online.m_uid;
                return true;
            }
            global::Player here = global::Player.m_localPlayer;
            if (here != null && string.Equals(here.GetPlayerName(), target, StringComparison.OrdinalIgnoreCase))
            {
                whom = here.GetPlayerID();
                peer = global::ZNet.GetUID();
                name = here.GetPlayerName();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Numbers are appended after the four common fields; the client reads as many as
        /// AdminRules.Numbers gives for the op, and only when ok is true.
        /// </summary>
        private static void TellAdmined(long peer, string op, bool ok, string text, string reason, params int[] numbers)
        {
            global::ZPackage reply = new global::ZPackage();
            reply.Write(op);
            reply.Write(ok);
            reply.Write(text ?? "");
            reply.Write(reason ?? "");
            foreach (int number in numbers) reply.Write(number);
            ToPeer(peer, "MPL_Admined", reply);
        }

        /// <summary>Shows, sets the level or rank of, or resets the caller's character or a named online one.</summary>
        private static void AdminTargeted(long sender, string req, string rest, long self, string selfName,
            Session own, ServerRules rules)
        {
            int number;
            string target;
            // Numbered(req) says whether a number is expected in the rest; a parse failure answers
            // "args" to the caller.
            if (!AdminRules.ParseTarget(rest, AdminRules.Numbered(req), out number, out target))
            {
                TellAdmined(sender, req, false, "", "args");
                return;
            }

            long player = self;
            long peer = sender;
            string name = selfName;
            // The caller's own session is used only when it belongs to the caller's player.
            Session held = own != null && own.Player == self ? own : null;
            if (target.Length > 0 && !FindOnline(target, out player, out peer, out held, out name))
            {
                TellAdmined(sender, req, false, "", "no_player");
                return;
            }

            long now = Now();
            // An offline or new target gets a record from the ledger or a fresh one, so these ops
            // work without a session.
            LedgerRecord record = held != null && held.Record != null
                ? held.Record : Ledger.Load(player) ?? AdminRules.Fresh(player, name, rules.ServerRecord, now);
            record.player = player;
            LodgeState state = held != null ? held.State : AdminRules.StateOf(record);
            string who = name + " (" + player.ToString(CultureInfo.InvariantCulture) + ")";
            // Names the admin in the log by player name, or by peer id when the name is empty.
            string whom = selfName.Length > 0 ? selfName : sender.ToString(CultureInfo.InvariantCulture);
            bool other = peer != sender;

            // "state" changes nothing and answers rank, affinity, level and open slots to the
            // caller, with the target's name as text.
            if (req == "state")
            {
                int level = Math.Max(0, record.level);
                TellAdmined(sender, req, true, name, "", state.rank, state.aff, level,
                    Validation.SlotsOpen(state, level, rules.Slots));
                return;
            }
            if (req == "level" || req == "add")
            {
                int old = record.level;
                // "add" moves the level by the number through AddLevel; "level" clamps the number
                // through ClampLevel.
                int level = req == "add" ? AdminRules.AddLevel(record.level, number) : AdminRules.ClampLevel(number);
                AdminRules.SetLevel(record, level, now);
                Ledger.Save(record);
                Plugin.Log.LogInfo("Lodge ledger, " + who + ": admin " + whom + " set the Megin level from "
                    + old + " to " + level);
                // The target's peer gets "level" so its client applies the new level; a caller
                // acting for someone else also gets "level_for".
                TellAdmined(peer, "level", true, "", "", level);
                if (other) TellAdmined(sender, "level_for", true, name, "", level);
                return;
            }
            if (req == "rank")
            {
                int old = state.rank;
                AdminRules.SetRank(state, number, now);
                // KeepRank copies the new rank into the record before it is written.
                AdminRules.KeepRank(record, state);
                Ledger.Save(record);
                Plugin.Log.LogInfo("Lodge ledger, " + who + ": admin " + whom + " set the rank from "
                    + old + " to " + state.rank);
                TellAdmined(peer, "rank", true, "", "", state.rank);
                if (other) TellAdmined(sender, "rank_for", true, name, "", state.rank);
                return;
            }

            // Any other targeted request resets the character to a fresh record.
            LedgerRecord fresh = AdminRules.Fresh(player, name, rules.ServerRecord, now);
            Ledger.Save(fresh);
            if (held != null)
            {
                held.State = new LodgeState();
                held.Powers = new PowerSet();
                held.Record = fresh;
                // The replaced record has nothing left to write, so Dirty is cleared.
                held.Dirty = false;
            }
            QuestNet.AdminReset(player, name);
            ArenaNet.Admin(player, false);
            Plugin.Log.LogWarning("Lodge ledger, " + who + ": admin " + whom
                + " put this character back to a fresh Megin state");
            TellAdmined(peer, "reset", true, "", "");
            if (other) TellAdmined(sender, "reset_for", true, name, "");
        }

        /// <summary>
        /// The client's handling of an admin reply: it applies the change to the local player, asks
        /// the server again for level and state, and shows a message chosen from the op and reason.
        /// </summary>
        private static void OnAdmined(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
            string op;
            bool ok;
            string stateJson, reason;
            try
            {
                op = package.ReadString();
                ok = package.ReadBool();
                stateJson = package.ReadString();
                reason = package.ReadString();
            }
            catch (Exception)
            {
                return;
            }

            // Numbers are read only for accepted ops, as many as AdminRules.Numbers gives for the
            // op.
            int[] numbers = new int[ok ? AdminRules.Numbers(op) : 0];
            try
            {
                for (int i = 0; i < numbers.Length; i++) numbers[i] = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            if (ok && op == "level")
            {
                Lodge.SetMeginLevel(player, numbers[0]);
                Lodge.SaveState(player);
            }
            else if (ok && op == "rank")
            {
                AdminRules.SetRank(Lodge.State(player), numbers[0], Now());
                Lodge.SaveState(player);
                // Refresh runs after the rank is set and saved.
                Lodge.Refresh(player);
            }
            if (ok && op == "max" && !string.IsNullOrEmpty(stateJson))
            {
                Lodge.Adopt(player, stateJson);
                Lodge.SetMeginLevel(player, 100);
                Lodge.State(player).megin = Lodge.MeginMax(player);
                Lodge.SaveState(player);
                // enough coin for every wing's full changes
                int owed = 2000 - Coins(player);
                if (owed > 0) GiveCoins(player, owed);
            }
            else if (ok && op == "reset")
            {
                // A reset drops all approvals and waiting submits along with the local state.
                ApprovedHash.Clear();
                Refusals.Clear();
                Sent.Clear();
                Lodge.Wipe(player);
                Lodge.ClearMeginLevel(player);
            }
            if (ok && op == "cleartimers")
            {
                // the copy beside the powers, cleared before the hello below, which would hand the old clock back
                AdminRules.ClearTimers(Lodge.State(player));
                Lodge.SaveState(player);
            }
            // A check moves the Megin level, which changes what the bar shows and what arena power is allowed
            if (ok && !AdminRules.InfoOnly(op))
            {
                // The old cap is dropped so Level is not limited by it until the next welcome sets
                // a new one.
                _approvedLevel = -1;
                _helloAt = -10f;
                SendHello();
                // the watch reads its own level before it reads the Lodge's
                QuestNet.SendHello(true);
                // the catch changes with the level, and this answers with whatever greets now
                ArenaNet.Ask("view", "");
            }

            string message;
            // Rank is clamped to 0..4 and an unknown affinity is shown as 0; this message goes to
            // the top-left and returns before the centre message below.
            if (ok && op == "state")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_state", stateJson ?? "",
                    Progression.RankName((Rank)UnityEngine.Mathf.Clamp(numbers[0], 0, 4)),
                    Progression.AffinityName((Affinity)(Validation.Known(numbers[1]) ? numbers[1] : 0)),
                    numbers[2], numbers[3]);
                if (global::Console.instance != null) global::Console.instance.Print(message);
                player.Message(global::MessageHud.MessageType.TopLeft, message, 0, null);
                return;
            }
            else if (ok && op == "level")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_level", numbers[0]);
            }
            else if (ok && op == "level_for")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_level_for", stateJson ?? "", numbers[0]);
            }
            else if (ok && op == "rank")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_rank", Progression.RankName((Rank)UnityEngine.Mathf.Clamp(numbers[0], 0, 4)));
            }
            else if (ok && op == "rank_for")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_rank_for", stateJson ?? "",
                    Progression.RankName((Rank)UnityEngine.Mathf.Clamp(numbers[0], 0, 4)));
            }
            else if (ok && op == "reset_for")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_reset_for", stateJson ?? "");
            }
            else if (!ok && reason == "args")
            {
                message = MidgardPlus.Api.TextApi.T("lodgew_admin_lodge_help");
            }
            else if (ok && op == "cleartimers") message = MidgardPlus.Api.TextApi.T("lodgew_admin_cleared");
            else if (ok && op == "cleared_for") message = MidgardPlus.Api.TextApi.T("lodgew_admin_cleared_for", stateJson ?? "");
            else if (!ok && reason == "no_player") message = MidgardPlus.Api.TextApi.T("lodgew_admin_no_player");
            else
            {
                // Accepted ops not named above show the max or reset text; refused ones show
                // admin-only, off, or the wait text for any other reason.
                string key = ok ? (op == "max" ? "lodgew_admin_max" : "lodgew_admin_reset")
                    : reason == "admin" ? "lodgew_admin_only"
                    : reason == "off" ? "lodgew_reason_off" : "lodgew_admin_wait";
                message = MidgardPlus.Api.TextApi.T(key);
            }
            if (global::Console.instance != null) global::Console.instance.Print(message);
            player.Message(global::MessageHud.MessageType.Center, message, 0, null);
        }

        /// <summary>Writes out anything changed but not saved yet, called when the world is closed.</summary>
        internal static void Flush()
        {
            // Runs only on the server, where the sessions hold records.
            if (!Server()) return;
            foreach (Session session in Sessions.Values)
            {
                if (session.Dirty && session.Record != null)
                {
                    session.Dirty = false;
                    // SavedAt is moved too, so the use timer counts from this write.
                    session.SavedAt = UnityEngine.Time.unscaledTime;
                    Ledger.Save(session.Record);
                }
            }
        }

        private static void GiveCoins(global::Player player, int amount)
        {
            QuestNet.GiveCoins(player, amount);
        }

        // ------------------------------------------------------------------ the world around

        private sealed class Session
        {
            public long Player;
            public string Name = "";
            public LedgerRecord Record;
            public bool Dirty;
            public bool ArtsMatch;
            public LodgeState State = new LodgeState();
            public PowerSet Powers = new PowerSet();
            public float LastSubmit = -10f;
            public float LastLook = -10f;
            public UseLog Uses = new UseLog();
            /// <summary>
            /// Starting at -100 makes the first accepted use write the record at once, since any
            /// current time minus -100 exceeds the 30 s gap.
            /// </summary>
            public float SavedAt = -100f;
        }

        /// <summary>
        /// Receive-side throttle state for one sending peer, updated by LookRules.Let.
        /// </summary>
        private sealed class LookGate
        {
            internal float Since = -10f;
            internal int Count;
        }

        /// <summary>
        /// The receiving side of a look: it ignores its own broadcast, throttles per sender, checks
        /// shape, element and distance, and raises Looked with the marks exposed for the duration.
        /// </summary>
        private static void OnLook(long sender, global::ZPackage package)
        {
            global::Player me = global::Player.m_localPlayer;
            if (me == null || sender == global::ZNet.GetUID() || !Lodge.On) return;

            global::ZDOID caster;
            string shape, element;
            UnityEngine.Vector3 at, dir;
            int marks = 0;
            try
            {
                caster = package.ReadZDOID();
                shape = package.ReadString();
                element = package.ReadString();
                at = package.ReadVector3();
                dir = package.ReadVector3();
            }
            catch (Exception)
            {
                return;
            }
            // marks came later, so a client older than the mark field is still understood
            try
            {
                marks = package.ReadInt();
            }
            catch (Exception)
            {
                marks = 0;
            }

            // A sender may not fill the tally with looks no client would send
            if (!LookedAt.TryGetValue(sender, out LookGate gate))
            {
                gate = new LookGate();
                LookedAt[sender] = gate;
            }
            // The gate is checked before the shape and distance, so looks that fail those checks
            // still use up the sender's allowance.
            if (!LookRules.Let(UnityEngine.Time.unscaledTime, ref gate.Since, ref gate.Count)) return;

            if (shape == null || shape.Length > 48 || Catalog.Element(element) == null) return;
            // Shapes without the free prefix must be known to the catalog.
            if (!shape.StartsWith(FreeLook, StringComparison.Ordinal) && Catalog.Shape(shape) == null) return;
            // Looks more than 120 units from the local player are dropped, compared by squared
            // distance.
            if ((at - me.transform.position).sqrMagnitude > LookRange * LookRange) return;

            LookedMarks = marks;
            Raise("Looked", () => Looked?.Invoke(caster, shape, element, at, dir));
            LookedMarks = 0;
        }

        /// <summary>
        /// Runs one event raise, logging any listener exception with the event name instead of
        /// letting it reach the RPC handler.
        /// </summary>
        private static void Raise(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("A Lodge listener failed in " + what + ": " + e);
            }
        }

        public static event Action<bool, string> Quizzed;

        /// <summary>
        /// The quiz calls are registered once per RPC instance, and a new instance drops the cached
        /// picks.
        /// </summary>
        internal static void RegisterQuiz()
        {
            global::ZRoutedRpc rpc = global::ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _quizRpc)) return;
            _quizRpc = rpc;
            _quizPicks = null;
            rpc.Register<global::ZPackage>(RpcQuiz, OnQuiz);
            rpc.Register<global::ZPackage>(RpcQuizzed, OnQuizzed);
        }

        /// <summary>Sends the answers to Mímir's questions to the server.</summary>
        public static bool SendQuiz(IList<string> answers)
        {
            // Returns false when nothing could be sent; true means the answers were handed to
            // ToServer, which still drops them when no server id is known.
            if (global::Player.m_localPlayer == null || !Online() || answers == null) return false;
            global::ZPackage package = new global::ZPackage();
            package.Write(answers.Count);
            foreach (string answer in answers) package.Write(answer ?? "");
            ToServer(RpcQuiz, package);
            return true;
        }

        /// <summary>The affinity Mímir's questions named for this player in this world, if any.</summary>
        internal static Affinity QuizPicked(long player, string salt)
        {
            // None when no pick is stored for this player and salt.
            return QuizPicks().TryGetValue(QuizKey(player, salt), out int kept)
                ? (Affinity)kept : Affinity.None;
        }

        private static string QuizKey(long player, string salt)
        {
            // Player 42 with salt "abc" gives the key "42|abc".
            return player.ToString(CultureInfo.InvariantCulture) + "|" + salt;
        }

        /// <summary>Mímir's picks, read from a file in the ledger folder.</summary>
        private static Dictionary<string, int> QuizPicks()
        {
            string folder = Ledger.Folder();
            // The cache is reused while the ledger folder is unchanged.
            if (_quizPicks != null && _quizFolder == folder) return _quizPicks;
            _quizFolder = folder;
            _quizPicks = new Dictionary<string, int>();
            try
            {
                string path = System.IO.Path.Combine(folder, QuizFile);
                if (System.IO.File.Exists(path))
                {
                    foreach (string line in System.IO.File.ReadAllLines(path))
                    {
                        // player|salt|affinity, one line a question asked and answered here
                        string[] parts = line.Split('|');
                        // Lines without exactly three fields are skipped, as are non-numeric or
                        // unknown affinities; a later line for the same key overwrites an earlier
                        // one.
                        if (parts.Length != 3) continue;
                        if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int aff)) continue;
                        if (!Validation.Known(aff)) continue;
                        _quizPicks[parts[0] + "|" + parts[1]] = aff;
                    }
                }
            }
            catch (Exception e)
            {
                // A read error is logged, and whatever was read before it stays cached for this
                // folder.
                Plugin.Log.LogWarning("Could not read Mímir's question picks: " + e.Message);
            }
            return _quizPicks;
        }

        /// <summary>
        /// Appends the pick to the file and then to the cache; an IO error is logged and returns
        /// false.
        /// </summary>
        private static bool KeepQuizPick(long player, string salt, Affinity aff)
        {
            try
            {
                string folder = Ledger.Folder();
                System.IO.Directory.CreateDirectory(folder);
                // The file is only ever appended to, so a later pick for the same key wins when it
                // is read back.
                System.IO.File.AppendAllText(System.IO.Path.Combine(folder, QuizFile),
                    QuizKey(player, salt) + "|" + ((int)aff).ToString(CultureInfo.InvariantCulture) + "\n");
                QuizPicks()[QuizKey(player, salt)] = (int)aff;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not keep Mímir's question pick: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The server's handling of quiz answers: it reads up to 32 answers, checks they are a
        /// valid first pick, stores the pick in the quiz file and only then sets the affinity on
        /// the session and the ledger.
        /// </summary>
        private static void OnQuiz(long sender, global::ZPackage package)
        {
            if (!Server()) return;
            List<string> answers = new List<string>();
            try
            {
                // At most 32 answers are read, and a negative count reads none.
                int count = Math.Max(0, Math.Min(32, package.ReadInt()));
                for (int i = 0; i < count; i++)
                {
                    string answer = package.ReadString() ?? "";
                    // an overlong answer counts as none
                    answers.Add(answer.Length <= 32 ? answer : "");
                }
            }
            catch (Exception) { return; }

            ServerRules rules = Rules();
            string reason = "";
            LodgeState changed = null;
            // Refusals come in the order off, rank, then off again when the quiz book cannot be
            // loaded.
            if (!rules.On || !MimirQuiz.FirstPickOn)
            {
                reason = "off";
            }
            else if (!Sessions.TryGetValue(sender, out Session session) || session.Record == null)
            {
                reason = "rank";
            }
            else if (!QuizBook.Ensure())
            {
                reason = "off";
            }
            else
            {
                LodgeState state = Lodge.Parse(Wire.ToJson(session.State));
                LedgerRecord record = session.Record;
                string salt = Ledger.Salt(rules.ServerRecord);
                Affinity picked;
                // An empty reason means the answers count, and picked holds the affinity they
                // name.
                reason = QuizBook.FirstProblem(state, record, answers, out picked);
                if (reason.Length == 0)
                {
                    QuizOutcome outcome = QuizBook.Score(answers);
                    // A zero pick or a failed file write answers "off" and leaves the session
                    // untouched, since only the copy was touched so far.
                    if ((int)picked == 0 || !KeepQuizPick(session.Player, salt, picked))
                    {
                        reason = "off";
                    }
                    else
                    {
                        state.aff = (int)picked;
                        // The in-between value is seeded from the player and the salt plus
                        // "|between", and is 0 when the wheel is not active.
                        state.between = WheelRules.Active
                            ? (int)WheelRules.Between(Omen.Seed(session.Player, salt + "|between"), picked) : 0;
                        session.State = state;
                        // a question leaves a standing to the side, so nothing is taken back
                        Validation.AfterSwear(record, state);
                        Ledger.Save(record);
                        changed = state;
                        Note(session, "Mímir's questions named " + picked + " (quiz " + outcome.Id
                            + ", odd " + outcome.Odd + ")");
                    }
                }
            }

            // Reply order: whether a state follows, state JSON, reason.
            global::ZPackage reply = new global::ZPackage();
            reply.Write(changed != null);
            reply.Write(changed != null ? Wire.ToJson(changed) : "");
            reply.Write(reason);
            ToPeer(sender, RpcQuizzed, reply);
        }

        /// <summary>
        /// The client adopts an accepted quiz state, raises Quizzed, and then sends a hello at once
        /// so the server's welcome reflects the new affinity.
        /// </summary>
        private static void OnQuizzed(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || sender != ServerId()) return;
            bool ok;
            string stateJson, reason;
            try
            {
                ok = package.ReadBool();
                stateJson = package.ReadString();
                reason = package.ReadString();
            }
            catch (Exception)
            {
                return;
            }
            if (ok && !string.IsNullOrEmpty(stateJson)) Lodge.Adopt(player, stateJson);
            Raise("Quizzed", () => Quizzed?.Invoke(ok, reason ?? ""));
            if (ok)
            {
                _helloAt = -10f;
                SendHello();
            }
        }
    }
}
