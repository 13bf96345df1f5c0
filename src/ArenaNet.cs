/*
 * Carries the arena protocol between hunters and a keeper that runs on the host, over three routed
 * RPCs. Clients send asks with Ask and kill reports with SendFell. On the host, OnAsk reads and
 * throttles each ask, replaces the claimed player id with the one on the sender's character ZDO,
 * builds an ArenaContext and lets ArenaRules judge it. It then saves the ledger file and answers
 * through Tell with a fresh ArenaView. The host holds at most one running bout in _bout, and Step,
 * OnFell and OnAsk settle it through Resolve. On the client, OnTell stores the view and clock
 * skew, pays owed prizes once through Settle, acknowledges them and raises Told.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using MidgardPlus.Api;
using MidgardPlus.Quest;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public static class ArenaNet
    {
        // A hunter asks the keeper on the host to join, start a fight, give up, be sent to the
        // trials at Ýdalir or acknowledge a payment. The keeper judges every ask and answers with
        // the hunter's view of the tower.
        public const string RpcAsk = "MPL_ArenaAsk";
        /// <summary>
        /// RpcTell carries the keeper's answer and fresh view back to one peer, and RpcFell carries
        /// a client's report of a felled foe to the keeper.
        /// </summary>
        public const string RpcTell = "MPL_ArenaTell";
        public const string RpcFell = "MPL_ArenaFell";

        // The player data key holding the payments already claimed.
        public const string ClaimKey = "MPL_Arena";

        // The client's plain words.
        public const string OpView = "view";
        public const string OpJoin = "join";
        public const string OpYield = "yield";
        public const string OpLost = "lost";
        public const string OpTrials = "trials";
        public const string OpAck = "ack";
        public const string OpResult = "result";

        /// <summary>
        /// The ledger file sits in Ledger.Folder() and is read and written only by the host.
        /// </summary>
        private const string FileName = "arena.json";
        // Long enough for a creature name, a ticket string or a reason word.
        private const int TextLimit = 64;

        /// <summary>
        /// Asked holds, per sender peer, the unscaled time of the last accepted ask for the 0.2
        /// second throttle. SentAt holds, per player id, the UTC ticks of the last send-off to the
        /// trials, and ArenaRules.SendOff receives it.
        /// </summary>
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();
        private static readonly Dictionary<long, long> SentAt = new Dictionary<long, long>();
        /// <summary>
        /// The routed RPC instance the handlers were registered on. A different instance makes
        /// Register reset state and register again.
        /// </summary>
        private static global::ZRoutedRpc _registered;

        /// <summary>
        /// _book is cached for the world uid in _bookWorld. _written keeps the last JSON read or
        /// written, so Save can skip writing identical text.
        /// </summary>
        private static ArenaBook _book;
        private static long _bookWorld;
        private static string _written;

        /// <summary>
        /// _bout is the host's one running fight, or null when none runs. _tick gathers frame time
        /// so Step judges about once a second.
        /// </summary>
        private static ArenaBout _bout;
        private static float _tick;

        private static ArenaView _view = new ArenaView();
        private static ArenaClaim _claim;
        /// <summary>
        /// Client side: _skew is the keeper's ticks minus local ticks from the last view. If the
        /// keeper reports 5,000 ticks more than the local clock, Now adds 5,000.
        /// </summary>
        private static long _skew;

        // Console testing only: pin the tier in this session. 0 follows the saved worlds.
        internal static int DevTier;

        public static ArenaView View
        {
            get { return _view; }
        }

        // False until the keeper has answered once this session.
        public static bool Ready
        {
            get;
            private set;
        }

        // The keeper's clock, so the screen and the run order agree.
        public static long Now
        {
            get { return DateTime.UtcNow.Ticks + _skew; }
        }

        /// <summary>
        /// Raised on the client after each keeper answer, with its op, success flag, reason word
        /// and extra text. The view is already stored by then.
        /// </summary>
        public static event Action<string, bool, string, string> Told;

        internal static void Register()
        {
            global::ZRoutedRpc rpc = global::ZRoutedRpc.instance;
            // No RPC yet, or handlers already on this instance, means nothing to do. A new
            // instance gets Reset first, so no state from an earlier session survives.
            if (rpc == null || rpc == _registered)
            {
                return;
            }
            _registered = rpc;

            Reset();

            rpc.Register<global::ZPackage>(RpcAsk, OnAsk);
            rpc.Register<global::ZPackage>(RpcTell, OnTell);
            rpc.Register<global::ZPackage>(RpcFell, OnFell);
        }

        /// <summary>
        /// Reset leaves DevTier and _registered alone. Leave clears those as well.
        /// </summary>
        internal static void Reset()
        {
            Asked.Clear();
            SentAt.Clear();
            _book = null;
            _bookWorld = 0L;
            _written = null;
            _bout = null;
            _view = new ArenaView();
            _claim = null;
            _skew = 0L;
            Ready = false;
        }

        // Falling back to the menu. On a host a fight still running is judged first, as lost
        // because the hunter left.
        internal static void Leave()
        {
            // Resolve must run before Reset, since Reset drops _bout and the loss would then go
            // unrecorded and untold.
            if (_bout != null && Server())
            {
                Resolve(false, "left");
            }
            Reset();
            DevTier = 0;
            // Clearing the instance makes the next world's Register reset and register again, even
            // if the routed RPC object is reused.
            _registered = null;
        }

        private static bool Online()
        {
            // Online also registers lazily, so an ask still works if WorldStart found no routed
            // RPC yet.
            if (global::ZNet.instance == null || global::ZRoutedRpc.instance == null)
            {
                return false;
            }

            Register();
            return true;
        }

        private static bool Server()
        {
            return global::ZNet.instance != null && global::ZNet.instance.IsServer();
        }

        private static long ServerId()
        {
            // A host sends asks to its own uid through the routed RPC, so it takes the same keeper
            // path as a remote client. Elsewhere the server peer's uid is used, with 0 when there
            // is none, and callers skip sending on 0.
            if (global::ZNet.instance.IsServer())
            {
                return global::ZNet.GetUID();
            }

            global::ZNetPeer peer = global::ZNet.instance.GetServerPeer();
            return peer == null ? 0L : peer.m_uid;
        }

        public static void Ask(string op, string arg = "")
        {
            global::Player player = global::Player.m_localPlayer;
            if (player == null || !Online())
            {
                return;
            }

            // Write order (op, arg, player id, coins) must match the reads in OnAsk. The keeper
            // takes the coin count as sent but replaces the player id with TruePlayer's.
            global::ZPackage package = new global::ZPackage();
            package.Write(op ?? "");
            package.Write(arg ?? "");
            package.Write(player.GetPlayerID());
            package.Write(QuestNet.Coins(player));

            long server = ServerId();
            if (server != 0L)
            {
                RpcTally.Count(RpcAsk);
                global::ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcAsk, package);
            }
        }

        // Sent by the client that felled a foe of the current fight. The keeper decides whether
        // it counts.
        public static void SendFell(long ticket, string id, bool head)
        {
            // A ticket of 0 marks no fight, so no report is sent. Write order (ticket, id, head)
            // must match OnFell.
            if (global::ZRoutedRpc.instance == null || global::ZNet.instance == null || ticket == 0L)
            {
                return;
            }

            global::ZPackage package = new global::ZPackage();
            package.Write(ticket);
            package.Write(id ?? "");
            package.Write(head);

            long server = ServerId();
            if (server != 0L)
            {
                RpcTally.Count(RpcFell);
                global::ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcFell, package);
            }
        }

        // The rivals the quest book marks as candidates for the tower's champion floors.
        internal static List<string> Champions()
        {
            List<string> ids = new List<string>();
            // Until the quest book is ready the list is empty, which is what ArenaRules.Plan
            // receives.
            if (!QuestBook.Ready)
            {
                return ids;
            }

            foreach (RivalInfo rival in QuestBook.Rivals)
            {
                if (rival != null && rival.candidate)
                {
                    ids.Add(rival.id);
                }
            }
            return ids;
        }

        // The host's own keys decide it. Console testing can pin a tier instead.
        internal static int WorldTier()
        {
            // A pinned tier is clamped to 1..7, so a DevTier of 9 plays as 7. Otherwise each
            // global key QuestRules asks about is looked up on the host's ZoneSystem, and every
            // key reads false while there is none.
            if (DevTier > 0)
            {
                return Mathf.Clamp(DevTier, 1, 7);
            }

            return QuestRules.WorldTier(delegate(string key)
            {
                return global::ZoneSystem.instance != null && global::ZoneSystem.instance.GetGlobalKey(key);
            });
        }

        private static string BookPath()
        {
            return Path.Combine(Ledger.Folder(), FileName);
        }

        // The host's books, loaded for this world. A host with no ledger yet gets back an
        // empty book.
        private static ArenaBook Book()
        {
            // The cache is keyed on the world uid, so a different world reloads. An unreadable or
            // missing file gives a new book, and Mend runs on every book taken in. _written is set
            // only after a successful read, so a new book's first Save writes.
            long world = global::ZNet.instance != null ? global::ZNet.instance.GetWorldUID() : 0L;
            if (_book != null && _bookWorld == world)
            {
                return _book;
            }

            ArenaBook book = null;
            try
            {
                string text;
                book = SafeFile.Read(BookPath(), Wire.FromJson<ArenaBook>,
                    delegate(string line) { Plugin.Log.LogWarning("Himinbjörg ledger: " + line); }, out text);
                if (book != null)
                {
                    _written = text;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the Himinbjörg ledger: " + e.Message);
            }

            book = book ?? new ArenaBook();
            ArenaRules.Mend(book);
            _book = book;
            _bookWorld = world;
            return _book;
        }

        private static void Save()
        {
            if (_book == null)
            {
                return;
            }
            try
            {
                // OnAsk saves after every ask, view asks included, so comparing against the last
                // known text keeps unchanged books off the disk.
                string text = Wire.ToJson(_book, true);
                if (text == _written)
                {
                    return;
                }
                SafeFile.Write(BookPath(), text);
                _written = text;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write the Himinbjörg ledger: " + e.Message);
            }
        }

        // The identity and whereabouts of the sender as the host sees them. A peer the host
        // does not know, or whose character it cannot read, gives 0.
        private static long TruePlayer(long sender, long claimed, out string name, out Vector3 at)
        {
            name = "";
            at = Vector3.zero;

            // For the host's own asks the local player decides. Without one, the client's claimed
            // id is used.
            if (sender == global::ZNet.GetUID())
            {
                global::Player host = global::Player.m_localPlayer;
                if (host != null)
                {
                    name = host.GetPlayerName();
                    at = host.transform.position;
                    return host.GetPlayerID();
                }
                return claimed;
            }

            // An unknown peer gives 0. The position starts at the peer's reference point and is
            // replaced by the character ZDO's position when that ZDO is found.
            global::ZNetPeer peer = global::ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return 0L;
            }

            name = peer.m_playerName ?? "";
            at = peer.m_refPos;

            global::ZDO zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (zdo != null)
            {
                at = zdo.GetPosition();
            }

            // Only the player id stored on the ZDO counts. Without it the result is 0, and OnAsk
            // drops the ask.
            return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        // What the keeper can see about a hunter when it judges an ask. The held quest ledger
        // is preferred over the saved one.
        private static ArenaContext Context(long player, Vector3 at, int coins)
        {
            // Rank is clamped to 0..4 and negative coin counts become 0. Near means within 70
            // units of the tower. Busy names the hunter of the running bout, or is empty. Now is
            // the host's raw UTC ticks, the clock clients follow through _skew.
            LedgerRecord held = LodgeNet.Held(player);
            LedgerRecord ledger = held ?? Ledger.Load(player);

            return new ArenaContext
            {
                On = ArenaSettings.On && Himinbjorg.Registered,
                Rank = ledger != null ? Mathf.Clamp(ledger.rank, 0, 4) : 0,
                Coins = Math.Max(0, coins),
                Near = Himinbjorg.Near(at, 70f),
                Now = DateTime.UtcNow.Ticks,
                WorldTier = WorldTier(),
                Fee = ArenaSettings.Fee,
                WaitMinutes = ArenaSettings.Wait,
                Strength = ArenaSettings.Strength,
                Quests = QuestSettings.On,
                Busy = _bout != null ? _bout.Name : ""
            };
        }

        // ---- the keeper ---------------------------------------------------------------------

        private static void OnAsk(long sender, global::ZPackage package)
        {
            // Asks are judged only on the host. Any other peer that receives one ignores it.
            if (!Server())
            {
                return;
            }

            string op;
            string arg;
            long claimed;
            int coins;
            try
            {
                // A package that cannot be read in the order Ask wrote it is dropped without an
                // answer.
                op = package.ReadString() ?? "";
                arg = package.ReadString() ?? "";
                claimed = package.ReadLong();
                coins = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            // An op over 16 characters or an arg over TextLimit is dropped without an answer.
            if (op.Length > 16 || arg.Length > TextLimit)
            {
                return;
            }

            // A second ask within 0.2 seconds of the last accepted one is answered "slow", and the
            // time is not updated. Acks and loss reports skip the check, so Settle can acknowledge
            // several prizes in one answer without all but the first being refused. They still set
            // the time, so a view right after an ack can be refused.
            float now = Time.unscaledTime;
            float last;
            if (op != OpAck && op != OpLost && Asked.TryGetValue(sender, out last) && now - last < 0.2f)
            {
                Tell(sender, op, false, "slow", null, "");
                return;
            }
            Asked[sender] = now;

            string name;
            Vector3 at;
            long player = TruePlayer(sender, claimed, out name, out at);
            // No verified player id means no answer at all.
            if (player == 0L)
            {
                return;
            }

            ArenaContext ctx = Context(player, at, coins);
            ArenaBook book = Book();
            // Find returns null for a hunter who has not joined, and Cap and the rules receive
            // that null. The stored name is refreshed from the host's view of the peer.
            ArenaRecord record = ArenaRules.Find(book, player);
            ArenaRules.Cap(record, ctx);
            if (record != null && name.Length > 0)
            {
                record.name = name;
            }

            string why = "";
            string extra = "";

            try
            {
                // An empty why means success, and any word in it becomes the refusal reason sent
                // back.
                switch (op)
                {
                    // Join refuses with "off" or "rank". An existing record also succeeds, with
                    // nothing changed.
                    case OpJoin:
                        if (!ctx.On)
                        {
                            why = "off";
                        }
                        else if (!ArenaRules.Qualifies(ctx.Rank))
                        {
                            why = "rank";
                        }
                        else if (record == null)
                        {
                            record = ArenaRules.Join(book, player, name, ctx.Now);
                            Plugin.Log.LogInfo("Himinbjörg: " + name + " (" + player.ToString(CultureInfo.InvariantCulture)
                                + ") put a name on the tower.");
                        }
                        break;
                    // Both ops go through Begin, which settles a stale bout first and returns the
                    // fee paid in extra.
                    case "seat":
                    case "climb":
                        why = Begin(sender, player, name, record, ctx, op, out extra);
                        break;
                    case OpLost:
                    case OpYield:
                        // Only the running bout's hunter may end it, with an empty arg or one
                        // starting with the bout's ticket. Yield keeps "yield". For lost, the text
                        // after the first colon is kept if it is "fled", "time" or "yield", and
                        // anything else becomes "died": "123:fled" gives fled, "123:drowned" and
                        // "123" give died. The early return skips Save and Tell here because
                        // Resolve saves and tells the hunter itself.
                        if (_bout != null && _bout.Player == player
                            && (arg.Length == 0
                                || arg.StartsWith(_bout.Plan.ticket.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)))
                        {
                            int marker = arg.IndexOf(':');
                            string word = op == OpYield ? OpYield
                                : marker > 0 ? arg.Substring(marker + 1) : "died";
                            Resolve(false, word == "fled" || word == OpYield || word == "time" ? word : "died");
                            return;
                        }
                        why = "stale";
                        break;
                    case OpTrials:
                        why = Trials(sender, player, name, ctx, at, out extra);
                        break;
                    case OpAck:
                        // A non-numeric id is ignored, and the ask is still answered as a success.
                        long rewardId;
                        if (long.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out rewardId))
                        {
                            ArenaRules.Ack(record, rewardId);
                        }
                        break;
                    case OpView:
                        break;
                    default:
                        // Ops not listed, including "result", are refused as "stale".
                        why = "stale";
                        break;
                }
            }
            catch (Exception e)
            {
                // A failing rules step is logged and answered as "stale", but the book is still
                // saved and a view is still sent.
                Plugin.Log.LogError("A Himinbjörg step failed (" + op + "): " + e);
                why = "stale";
            }

            Save();

            // A second Context is built so that Busy reflects any bout this ask started or ended.
            Tell(sender, op, why.Length == 0, why,
                ArenaRules.View(book, record, Context(player, at, coins), _bout), extra);
        }

        private static string Begin(long sender, long player, string name, ArenaRecord record,
            ArenaContext ctx, string op, out string extra)
        {
            extra = "";

            // A bout that ran out of time or whose hunter is gone is settled before the ask is
            // judged.
            if (_bout != null)
            {
                // Overdue is judged on the host clock. A bout whose peer is neither the host nor
                // connected counts as away.
                bool overdue = ArenaRules.Expired(_bout.Plan, ctx.Now);
                bool away = _bout.Peer != global::ZNet.GetUID() && global::ZNet.instance.GetPeer(_bout.Peer) == null;
                if (overdue || away)
                {
                    Resolve(false, overdue ? "time" : "left");
                    // Busy is cleared so the ask that settled the old bout is not refused because
                    // of it.
                    ctx.Busy = "";
                }
            }

            int fee;
            // The rules also receive the book's seat, and report the fee through fee.
            string why = ArenaRules.CanBegin(record, ctx, op, Book().seat, out fee);
            if (why.Length > 0)
            {
                return why;
            }

            // Seat fights use SeatFloor and the kind "seat". Climbs take the record's next floor
            // and a kind derived from it, and the land comes from that floor and the world tier.
            int floor = op == "seat" ? ArenaRules.SeatFloor : ArenaRules.Next(record);
            string kind = op == "seat" ? "seat" : ArenaRules.KindOf(floor);
            long ticket = NewTicket();
            LandInfo land = QuestBook.Land(ArenaRules.LandTier(floor, ctx.WorldTier));
            ArenaPlan plan = ArenaRules.Plan(floor, kind, ctx.WorldTier, ticket, land, Champions());

            ArenaRules.Start(plan, ctx.Now);
            // The plan is started on the host clock and pinned to the tower's position.
            plan.x = Himinbjorg.Where.x;
            plan.y = Himinbjorg.Where.y;
            plan.z = Himinbjorg.Where.z;

            // Player identifies the record to pay or charge. Peer is where the result is sent and
            // which connection the away checks look for.
            _bout = new ArenaBout { Plan = plan, Player = player, Peer = sender, Name = name };

            extra = fee.ToString(CultureInfo.InvariantCulture);
            Plugin.Log.LogInfo("Himinbjörg: " + name + " (" + player.ToString(CultureInfo.InvariantCulture)
                + ") stepped into the ring for " + kind + " floor " + floor.ToString() + ", "
                + fee.ToString() + " coin paid, " + plan.need.ToString() + " to fell.");
            return "";
        }

        private static string Trials(long sender, long player, string name, ArenaContext ctx, Vector3 at, out string extra)
        {
            extra = "";

            long last;
            // A player never sent before reads 0 here.
            SentAt.TryGetValue(player, out last);

            // The cave counts only when the lodge is on and Ydalir is both registered and known.
            bool cave = Lodge.On && Ydalir.Registered && Ydalir.Known;
            string why = ArenaRules.SendOff(ctx, cave, Character.InInterior(at), Dead(sender), last);
            if (why.Length > 0)
            {
                return why;
            }

            // The send-off time is recorded on success, and the reply's extra carries Ydalir's
            // position in Pack form.
            SentAt[player] = ctx.Now;
            extra = Pack(Ydalir.Where);
            Plugin.Log.LogInfo("Himinbjörg: " + name + " (" + player.ToString(CultureInfo.InvariantCulture)
                + "), whose Megin sleeps, was sent from the tower to the trials at Ýdalir.");
            return "";
        }

        private static bool Dead(long sender)
        {
            // A host without a local player counts as dead. A remote peer counts as dead when it,
            // its character id or its ZDO cannot be found, or when the ZDO's dead flag is set.
            if (sender == global::ZNet.GetUID())
            {
                global::Player host = global::Player.m_localPlayer;
                return host == null || host.IsDead();
            }

            global::ZNetPeer peer = global::ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null)
            {
                return true;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null || zdo.GetBool(ZDOVars.s_dead, false);
        }

        // A position travels as three invariant floats.
        internal static string Pack(Vector3 at)
        {
            // At most two decimals, separated by "|": (12.5, 30, -7.25) packs as "12.5|30|-7.25".
            return at.x.ToString("0.##", CultureInfo.InvariantCulture) + "|"
                + at.y.ToString("0.##", CultureInfo.InvariantCulture) + "|"
                + at.z.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static bool Unpack(string text, out Vector3 at)
        {
            // Exactly three invariant floats are required. NaN, |x| or |z| over 20000, |y| over
            // 3000 (which also rejects infinities) and the origin all return false.
            at = Vector3.zero;
            string[] parts = (text ?? "").Split('|');
            if (parts.Length != 3)
            {
                return false;
            }
            float x;
            float y;
            float z;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }

            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
                || Mathf.Abs(x) > 20000f || Mathf.Abs(z) > 20000f || Mathf.Abs(y) > 3000f)
            {
                return false;
            }

            at = new Vector3(x, y, z);
            return at != Vector3.zero;
        }

        // A positive ticket taken from a fresh Guid, so the next fight's ticket can not be guessed.
        private static long NewTicket()
        {
            // Clearing the sign bit keeps the ticket non-negative, and a 0 becomes 1, because 0
            // means no fight to SendFell and OnTell.
            long ticket = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            return ticket != 0 ? ticket : 1;
        }

        private static void Resolve(bool won, string why)
        {
            // _bout is cleared before anything else, so a bout is settled at most once even if a
            // later step throws.
            ArenaBout bout = _bout;
            _bout = null;
            if (bout == null)
            {
                return;
            }

            ArenaBook book = Book();
            ArenaRecord record = ArenaRules.Find(book, bout.Player);
            // The context gets no position or coins and an empty Busy, because the bout is over.
            ArenaContext ctx = Context(bout.Player, Vector3.zero, 0);
            ctx.Busy = "";

            // For example "climb:12", sent back as the result's extra.
            string what = bout.Plan.kind + ":" + bout.Plan.floor.ToString(CultureInfo.InvariantCulture);

            // Without a record nothing is paid or charged, but the book is still saved and the
            // hunter is still told.
            if (record != null)
            {
                if (won)
                {
                    Payout pay = ArenaRules.Win(book, record, bout.Plan, ctx);

                    // Virðing goes through the honour ledger, which reports what was really given.
                    if (pay.standing > 0)
                    {
                        // The standing on the payout is replaced by the amount the honour ledger
                        // reports as given, and that amount is what the log and the view show.
                        pay.standing = QuestNet.Honour(bout.Player, pay.standing);
                    }

                    Plugin.Log.LogInfo("Himinbjörg: " + record.name + " won " + bout.Plan.kind
                        + " floor " + bout.Plan.floor.ToString() + " and is paid " + pay.coins.ToString()
                        + " coin, " + pay.standing.ToString() + " Virðing, "
                        + Mathf.RoundToInt(pay.megin * 100f).ToString() + "% of a Megin level"
                        + (pay.count > 0 ? ", " + pay.count.ToString() + " " + pay.item : "") + ".");
                }
                else
                {
                    ArenaRules.Lose(record, ctx);
                    Plugin.Log.LogInfo("Himinbjörg: " + record.name + " lost " + bout.Plan.kind
                        + " floor " + bout.Plan.floor.ToString() + " (" + why + ").");
                }
            }

            Save();

            // The result goes only to the host itself or to a peer that is still connected.
            if (global::ZRoutedRpc.instance != null
                && (bout.Peer == global::ZNet.GetUID() || global::ZNet.instance.GetPeer(bout.Peer) != null))
            {
                Tell(bout.Peer, OpResult, won, won ? "won" : why, ArenaRules.View(book, record, ctx, null), what);
            }
        }

        // Once a second on the host, the running bout is checked for a win, the end of its time,
        // a departed hunter or the tower being switched off.
        internal static void Step(float dt)
        {
            // The accumulator is reset to 0 rather than reduced by 1, so a long frame does not
            // cause catch-up steps.
            _tick += dt;
            if (_tick < 1f)
            {
                return;
            }
            _tick = 0f;

            if (!Server() || _bout == null)
            {
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            try
            {
                // Checks run in this order. A bout that is both won and expired counts as won, and
                // a departed hunter is judged before the tower being off.
                if (ArenaRules.Won(_bout, now))
                {
                    Resolve(true, "won");
                }
                else if (ArenaRules.Expired(_bout.Plan, now))
                {
                    Resolve(false, "time");
                }
                else if (_bout.Peer != global::ZNet.GetUID() && global::ZNet.instance.GetPeer(_bout.Peer) == null)
                {
                    Resolve(false, "left");
                }
                else if (!ArenaSettings.On)
                {
                    Resolve(false, "off");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A Himinbjörg bout could not be judged: " + e.Message);
                // A bout that cannot be judged is dropped without a result, payment or message to
                // the hunter.
                _bout = null;
            }
        }

        private static void OnFell(long sender, global::ZPackage package)
        {
            if (!Server() || _bout == null)
            {
                return;
            }

            long ticket;
            string id;
            bool head;
            try
            {
                ticket = package.ReadLong();
                id = package.ReadString() ?? "";
                head = package.ReadBool();
            }
            catch (Exception)
            {
                return;
            }

            // A wrong ticket is logged, while an oversized id is dropped silently.
            if (ticket != _bout.Plan.ticket || id.Length > TextLimit)
            {
                // A report from another fight is never counted against the current one.
                if (ticket != _bout.Plan.ticket)
                {
                    Plugin.Log.LogInfo("Himinbjörg: a fallen foe from an older fight was not counted for "
                        + _bout.Name + ".");
                }
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            // The duplicate check is taken before Count, so a refused report is logged only the
            // first time for each id. The reason is "not the champion" for a non-head kill outside
            // a gauntlet, and "outside the fight's time" otherwise.
            bool fresh = !_bout.Counted.Contains(id);
            if (!ArenaRules.Count(_bout, id, head, now))
            {
                if (fresh)
                {
                    Plugin.Log.LogInfo("Himinbjörg: a fallen foe was not counted for " + _bout.Name
                        + " on floor " + _bout.Plan.floor.ToString() + " ("
                        + (_bout.Plan.kind != "gauntlet" && !head ? "not the champion" : "outside the fight's time") + ").");
                }
                return;
            }

            // Reaching the needed kills need not win yet. The log then says the fight ends after
            // its shortest time, and Step resolves it later.
            bool done = ArenaRules.Won(_bout, now);
            Plugin.Log.LogInfo("Himinbjörg: " + _bout.Name + " felled " + _bout.Kills.ToString()
                + " of " + _bout.Plan.need.ToString() + " on floor " + _bout.Plan.floor.ToString()
                + (done || _bout.Kills < _bout.Plan.need ? "." : ", the fight ends once its shortest time has passed."));
            if (done)
            {
                Resolve(true, "won");
            }
        }

        private static void Tell(long peer, string op, bool ok, string reason, ArenaView view, string extra)
        {
            // Field order (op, ok, reason, view JSON or empty, extra) must match the reads in
            // OnTell.
            global::ZPackage package = new global::ZPackage();
            package.Write(op ?? "");
            package.Write(ok);
            package.Write(reason ?? "");
            package.Write(view != null ? Wire.ToJson(view) : "");
            package.Write(extra ?? "");

            RpcTally.Count(RpcTell);
            global::ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcTell, package);
        }

        private static void OnTell(long sender, global::ZPackage package)
        {
            global::Player player = global::Player.m_localPlayer;
            // Only answers from the server peer are taken. On a host that is its own uid.
            if (player == null || global::ZNet.instance == null || sender != ServerId())
            {
                return;
            }

            string op;
            bool ok;
            string reason;
            string json;
            string extra;
            try
            {
                op = package.ReadString() ?? "";
                ok = package.ReadBool();
                reason = package.ReadString() ?? "";
                json = package.ReadString() ?? "";
                extra = package.ReadString() ?? "";
            }
            catch (Exception)
            {
                return;
            }

            // An answer without a view, or one that does not parse, leaves the stored view alone,
            // but Told is still raised.
            if (json.Length > 0)
            {
                ArenaView view = null;
                try
                {
                    view = Wire.FromJson<ArenaView>(json);
                }
                catch (Exception)
                {
                }

                if (view != null)
                {
                    // Null lists and strings are filled so readers need no checks, and a bout with
                    // ticket 0 is treated as none.
                    view.top = view.top ?? new List<ArenaRow>();
                    view.owed = view.owed ?? new List<Payout>();
                    view.busy = view.busy ?? "";
                    view.seatName = view.seatName ?? "";
                    if (view.bout != null && view.bout.ticket == 0L)
                    {
                        view.bout = null;
                    }

                    _view = view;
                    _skew = view.now - DateTime.UtcNow.Ticks;
                    Ready = true;
                    // Prizes are settled before listeners hear the answer.
                    Settle(player, view);
                }
            }

            try
            {
                // Invoking a local copy of the event means a listener unsubscribing during the
                // call does not affect it. A listener's exception is logged, not passed on.
                Action<string, bool, string, string> told = Told;
                if (told != null)
                {
                    told(op, ok, reason, extra);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("A Himinbjörg listener failed: " + e);
            }
        }

        // ---- getting the wins home -------------------------------------------------------

        private static ArenaClaim Claim(global::Player player)
        {
            // The claim is loaded once per session, since Reset clears it. Missing or unreadable
            // data starts a new claim with an empty paid list.
            if (_claim != null)
            {
                return _claim;
            }

            try
            {
                string saved = PlayerDataApi.Get(player, ClaimKey);
                _claim = string.IsNullOrEmpty(saved) ? null : Wire.FromJson<ArenaClaim>(saved);
            }
            catch (Exception)
            {
                _claim = null;
            }

            _claim = _claim ?? new ArenaClaim();
            _claim.paid = _claim.paid ?? new List<long>();
            return _claim;
        }

        // Each payment the keeper owes is given once, recorded in the character's own data so it
        // is not paid again, and then acknowledged to the keeper.
        private static void Settle(global::Player player, ArenaView view)
        {
            ArenaClaim claim = Claim(player);

            // For each unseen prize the id is recorded and saved to player data before anything is
            // given. Every prize, including ones paid earlier, is acknowledged, so a keeper that
            // still lists one is told again.
            foreach (Payout prize in view.owed)
            {
                if (prize == null)
                {
                    continue;
                }

                if (!claim.paid.Contains(prize.id))
                {
                    claim.paid.Add(prize.id);
                    // Only the 24 newest ids are kept. The 25th id added drops the oldest.
                    while (claim.paid.Count > 24)
                    {
                        claim.paid.RemoveAt(0);
                    }
                    PlayerDataApi.Set(player, ClaimKey, Wire.ToJson(claim));

                    QuestNet.GiveCoins(player, prize.coins);
                    QuestNet.GiveItem(player, prize.item, prize.count);
                    // Megin goes only to Veidimadr rank and above, as a fraction of the current
                    // level's need: 0.25 against a need of 400 raises 100.
                    if (prize.megin > 0f && Lodge.RankOf(player) >= Rank.Veidimadr)
                    {
                        Lodge.RaiseMegin(prize.megin * Validation.LevelNeed(Lodge.MeginLevel(player)), true);
                    }

                    string text = TextApi.T("lodgea_paid", QuestText.Pay(prize));
                    if (prize.star > 0)
                    {
                        text = text + "\n" + TextApi.T("lodgea_milestone", prize.star,
                            TextApi.T("lodgea_title_" + prize.star.ToString()));
                    }
                    player.Message(global::MessageHud.MessageType.Center, text, 0, null, false);

                    if (prize.standing > 0 && QuestSettings.On)
                    {
                        // The new total rides the next quest greeting.
                        QuestNet.SendHello(true);
                    }
                }

                Ask(OpAck, prize.id.ToString(CultureInfo.InvariantCulture));
            }
        }

        // ---- the console ----------------------------------------------------------------

        internal static void Admin(long player, bool max)
        {
            // An unknown player is a no-op. The max option clears nextAt and leaves the rest of
            // the record alone. Otherwise AdminRules.FreshArena rewrites the record, which is then
            // saved.
            ArenaRecord record = ArenaRules.Find(Book(), player);
            if (record == null)
            {
                return;
            }

            if (max)
            {
                record.nextAt = 0L;
            }
            else
            {
                AdminRules.FreshArena(record);
            }
            Save();
        }
    }
}
