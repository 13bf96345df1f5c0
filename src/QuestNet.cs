/*
 * Carries the Lodge quest exchange between clients and the server over routed RPCs. A client packs
 * an operation, its claimed player id and its coin count in Ask. On the server, OnAsk throttles
 * the request, finds the real player from the sender, builds a QuestContext and applies QuestRules
 * to the cached or loaded QuestRecord. It then saves the record at once or, for reports, later
 * through Later, SaveDue and Flush, and answers through Tell with a serialized QuestView. OnTell
 * on the client stores that view and the clock offset, copies progress into the player's claim
 * data, pays each owed payout once, acks it and raises Changed and Told. Kills go out to every
 * peer through SendFell, and OnFell raises Fell for local listeners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public static class QuestNet
    {
        // Routed RPCs: request goes to the book, answer comes back to the asker.
        public const string RpcAsk = "MPL_QAsk";
        public const string RpcTell = "MPL_QTell";
        // The fell-folk call (sent to every peer; clients apply locally).
        public const string RpcFell = "MPL_QFell";
        /// <summary>
        /// Player-data key under which the client keeps its QuestClaim copy; Claim reads it, Keep
        /// and Settle write it, and SendHello sends it to the server.
        /// </summary>
        public const string ClaimKey = "MPL_Quests";

        public const string OpHello = "hello";
        public const string OpAccept = "accept";
        public const string OpBegin = "begin";
        public const string OpReport = "report";
        public const string OpClaim = "claim";
        public const string OpAbandon = "abandon";
        public const string OpAck = "ack";
        public const string OpCalling = "calling";
        public const string OpRumour = "rumour";

        /// <summary>
        /// Upper bound on the length of each of OnAsk's two text arguments; a longer request is
        /// dropped without any reply.
        /// </summary>
        private const int TextLimit = 4000;
        private const string TamerKey = "MP_OwnerId";
        private const string LordKey = "MP_DraugaLord";
        /// <summary>
        /// Hash compared against the attacker ZDO's prefab in SendFell to tell whether a kill was
        /// made by a player character.
        /// </summary>
        private static readonly int PlayerPrefab = StringExtensionMethods.GetStableHashCode("Player");

        // The coin used when a book needs to pay a human.
        private const string CoinName = "$item_coins";
        private const string CoinPrefab = "Coins";
        /// <summary>
        /// Coins paid per unit when GiveItem cannot find a usable item prefab; 5 units of an
        /// unknown item become 150 coins.
        /// </summary>
        private const int GiftWorth = 30;

        /// <summary>
        /// Server-side record cache. Load returns the cached object itself, so callers change it in
        /// place and then pass it to Save or Later.
        /// </summary>
        private static readonly Dictionary<long, QuestRecord> Records = new Dictionary<long, QuestRecord>();
        /// <summary>
        /// Last JSON written for each player, so Write can skip a disk write when nothing changed.
        /// </summary>
        private static readonly Dictionary<long, string> Written = new Dictionary<long, string>();
        /// <summary>
        /// Player id mapped to file path for records waiting on a deferred save.
        /// </summary>
        private static readonly Dictionary<long, string> Unsaved = new Dictionary<long, string>();
        /// <summary>
        /// Unscaled time of each sender's last throttled request, used by OnAsk's 0.15 second
        /// limit.
        /// </summary>
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();
        /// <summary>
        /// Deadline for the deferred saves, set when the first record joins an empty Unsaved.
        /// </summary>
        private static float _saveAt;
        /// <summary>
        /// The routed RPC instance the handlers were registered on; a different instance makes
        /// Register run again.
        /// </summary>
        private static ZRoutedRpc _registered;

        private static QuestView _view = new QuestView();
        private static QuestClaim _claim;
        /// <summary>
        /// Starts at -10 so the first hello clears the 2 second throttle at any time value.
        /// </summary>
        private static float _helloAt = -10f;

        // Offset from this machine's clock to the server's, taken off the last view.
        private static long _clockSkew;
        internal static int DevWorld;      // 0 = live tier, above zero forces the world tier
        /// <summary>
        /// Only Context reads DevWorld and DevShift, on the server; Leave sets both back to zero.
        /// </summary>
        internal static long DevShift;     // signed ticks added to the server's "now"

        public static QuestView View => _view;
        public static bool Ready { get; private set; }

        public static event Action Changed;
        public static event Action<string, bool, string, string> Told;
        public static event Action<Payout> Paid;
        public static event Action<FellInfo> Fell;

        /// <summary>
        /// Local UTC ticks plus the offset taken from the last view. If view.now was 5000 ticks
        /// ahead of this clock, Now adds 5000.
        /// </summary>
        public static long Now => DateTime.UtcNow.Ticks + _clockSkew;

        /// <summary>
        /// Does nothing without a local player or a network; OnAsk reads the fields in exactly this
        /// write order. The server replaces the claimed id through TruePlayer, and nothing is sent
        /// while no server id is known.
        /// </summary>
        public static void Ask(string op, string a = "", string b = "",
            int n = 0, int m = 0, int k = 0)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Online()) return;
            ZPackage package = new ZPackage();
            package.Write(op ?? "");
            package.Write(a ?? "");
            package.Write(b ?? "");
            package.Write(n); package.Write(m); package.Write(k);
            package.Write(player.GetPlayerID());
            package.Write(Coins(player));
            long server = ServerId();
            if (server != 0L)
            {
                RpcTally.Count(RpcAsk);
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcAsk, package);
            }
        }

        /// <summary>
        /// At most one hello every 2 seconds of unscaled time unless forced; the argument is the
        /// client's stored claim as JSON.
        /// </summary>
        public static void SendHello(bool force = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Online() || (!force && Time.unscaledTime - _helloAt < 2f))
                return;
            _helloAt = Time.unscaledTime;
            Ask(OpHello, Wire.ToJson(Claim(player)));
        }

        /// <summary>
        /// Field order: prefab, level, position, mark, folk and boss flag, then attacker id,
        /// player-side flag, tamer, follow and victim id. OnFell reads the fields after the boss
        /// flag only if bytes remain.
        /// </summary>
        public static void SendFell(Character who, HitData hit = null)
        {
            if (who == null || ZRoutedRpc.instance == null || !QuestSettings.On) return;
            ZNetView view = who.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            ZPackage package = new ZPackage();
            package.Write(Utils.GetPrefabName(who.gameObject));
            package.Write(who.GetLevel());
            package.Write(who.transform.position);
            package.Write(zdo != null ? zdo.GetString("MPL_Mark", "") : "");
            package.Write(zdo != null ? zdo.GetString("MPL_QNpc", "") : "");
            package.Write(who.IsBoss());
            ZDOID by = hit != null ? hit.m_attacker : ZDOID.None;
            ZDO byZdo = !by.IsNone() && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(by) : null;
            // The killer counts as the player side if it is a player, carries an owner or lord id,
            // or is tamed and following someone.
            bool byHunter = byZdo != null && byZdo.GetPrefab() == PlayerPrefab;
            long tamer = byZdo != null ? byZdo.GetLong(TamerKey, 0L) : 0L;
            // When the owner key is empty, the lord key supplies the tamer id.
            if (tamer == 0L && byZdo != null) tamer = byZdo.GetLong(LordKey, 0L);
            string follow = byZdo != null && byZdo.GetBool(ZDOVars.s_tamed, false)
                ? byZdo.GetString(ZDOVars.s_follow, "") : "";
            package.Write(by);
            package.Write(byHunter || tamer != 0L || follow.Length > 0);
            package.Write(tamer);
            package.Write(follow ?? "");
            package.Write(zdo != null ? zdo.m_uid : ZDOID.None);
            RpcTally.Count(RpcFell);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcFell, package);
        }

        public static int Coins(Player player)
        {
            return player != null
                ? player.GetInventory().CountItems(CoinName) : 0;
        }

        /// <summary>
        /// Zero or negative amounts succeed without touching the inventory; otherwise the full
        /// amount is checked before anything is removed.
        /// </summary>
        public static bool Pay(Player player, int coins)
        {
            if (coins <= 0) return true;
            if (player == null || Coins(player) < coins) return false;
            player.GetInventory().RemoveItem(CoinName, coins);
            return true;
        }

        /// <summary>
        /// Tries the wallet first, then splits the rest into stacks of at most 999 that go into the
        /// inventory or drop one unit above the player. For 2500 coins with nothing taken by the
        /// wallet, the stacks are 999, 999 and 502.
        /// </summary>
        public static void GiveCoins(Player player, int amount)
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(CoinPrefab) : null;
            if (prefab == null || amount <= 0 || player == null) return;
            int wallet = IntoWallet(player, amount);
            int left = amount - wallet;
            while (left > 0)
            {
                int stack = Math.Min(left, 999);
                left -= stack;
                if (player.GetInventory().CanAddItem(prefab, stack)
                    && player.GetInventory().AddItem(prefab, stack))
                    continue;
                ItemDrop drop = UnityEngine.Object.Instantiate(
                    prefab, player.transform.position + Vector3.up,
                    Quaternion.identity).GetComponent<ItemDrop>();
                // The dropped object comes from the prefab, so its stack is set afterwards to the
                // intended count.
                if (drop != null) drop.m_itemData.m_stack = stack;
            }
        }

        // ---------- Wallet ----------------------------------------------

        private static int IntoWallet(Player player, int amount)
        {
            // Clamping to 0..amount keeps left between 0 and amount whatever the wallet reports.
            // If the wallet API's type or member cannot be loaded, the whole amount goes to the
            // inventory.
            try { return Math.Max(0, Math.Min(amount, WalletGive(player, amount))); }
            catch (MissingMemberException) { return 0; }
            catch (TypeLoadException) { return 0; }
        }

        /// <summary>
        /// With no inlining, the reference to CoinApi stays inside this method, so a load failure
        /// surfaces when it is called, within IntoWallet's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int WalletGive(Player player, int amount)
        {
            return MidgardPlus.Api.CoinApi.GiveToWallet(player, amount);
        }

        // ---------- Public quest API ------------------------------------

        public static int Done(long player)
        {
            // Zero when quests are off or no record exists; a negative stored count also reads as
            // zero.
            if (!QuestSettings.On) return 0;
            QuestRecord record = Load(player);
            return record != null ? Math.Max(0, record.done) : 0;
        }

        /// <summary>
        /// Adds standing up to standingCap and earned up to four times the cap, then returns what
        /// was really gained. With a cap of 100, standing 95 and 10 added, standing becomes 100 and
        /// 5 is returned.
        /// </summary>
        public static int Honour(long player, int standing)
        {
            if (!QuestSettings.On || standing <= 0) return 0;
            QuestRecord record = Load(player);
            if (record == null) return 0;
            int cap = QuestBook.Rules.standingCap;
            int before = record.standing;
            record.standing = Math.Min(cap, record.standing + standing);
            record.earned = Math.Min(cap * 4, record.earned + standing);
            Save(record);
            return record.standing - before;
        }

        /// <summary>The standing a player holds, or -1 while quests are off and it is not counted.</summary>
        public static int Standing(long player)
        {
            if (!QuestSettings.On) return -1;
            QuestRecord record = Load(player);
            return record != null ? record.standing : 0;
        }

        /// <summary>Takes standing a lesson costs; false when the player does not hold that much.</summary>
        public static bool SpendStanding(long player, int amount)
        {
            // Takes nothing and returns false when there is no record or too little standing; a
            // successful spend is saved at once.
            QuestRecord record = Load(player);
            if (record == null || record.standing < amount) return false;
            record.standing -= amount;
            Save(record);
            return true;
        }

        public static void GiveItem(Player player, string prefabName, int amount)
        {
            if (player == null || amount <= 0 || string.IsNullOrEmpty(prefabName)) return;
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                GiveCoins(player, amount * GiftWorth);
                return;
            }

            // Total handed out is capped at 999 units whatever amount is asked.
            int left = Math.Min(amount, 999);
            while (left > 0)
            {
                // A max stack size under 1 counts as 1, so each pass removes at least one unit and
                // the loop ends.
                int stack = Math.Min(left,
                    Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));
                left -= stack;
                if (player.GetInventory().CanAddItem(prefab, stack)
                    && player.GetInventory().AddItem(prefab, stack))
                    continue;
                ItemDrop drop = UnityEngine.Object.Instantiate(
                    prefab, player.transform.position + Vector3.up,
                    Quaternion.identity).GetComponent<ItemDrop>();
                if (drop != null) drop.m_itemData.m_stack = stack;
            }
        }

        public static bool ExamPassed(long player)
        {
            QuestRecord record = Load(player);
            // State 2 is the same value OnTell's Keep maps to a passed exam in the claim.
            return record != null && record.exam != null && record.exam.state == 2;
        }

        /// <summary>
        /// An empty string means the step was taken and the record is saved; any other string is
        /// the reason, and the record is not saved.
        /// </summary>
        public static string RankStep(long player, int toRank, int megin)
        {
            QuestRecord record = Load(player);
            string problem = QuestRules.RankStep(record, toRank, megin);
            if (problem.Length == 0) Save(record);
            return problem;
        }

        public static bool Trained(long player, string technique)
        {
            QuestRecord record = Load(player);
            // The technique name is turned into its trial name before the lookup.
            return record != null && record.trained.Contains(StanceRules.TrialOf(technique));
        }

        internal static void AdminMax(long player, string name, long now)
        {
            if (player == 0 || !QuestBook.Ready) return;
            // A player with no record gets a fresh one, so the maximum can be applied to anyone.
            QuestRecord record = Load(player) ?? AdminRules.FreshQuests(null, player, name);
            if (!string.IsNullOrEmpty(name)) record.name = name;
            AdminRules.MaxQuests(record, QuestBook.Rules.standingCap, now);
            Save(record);
        }

        internal static void AdminClearTimers(long player)
        {
            QuestRecord record = player != 0 ? Load(player) : null;
            if (record == null) return;
            AdminRules.ClearQuestTimers(record);
            Save(record);
        }

        internal static void AdminReset(long player, string name)
        {
            if (player == 0) return;
            // The existing record, or null, is passed to FreshQuests and the result is written
            // over the file.
            Save(AdminRules.FreshQuests(Load(player), player, name));
        }

        // ---------- RPC wiring -------------------------------------------

        internal static void Register()
        {
            // Does nothing if it already ran for this instance. Reset runs before registering, so
            // cached state from an earlier session does not carry over.
            ZRoutedRpc handle = ZRoutedRpc.instance;
            if (handle == null || handle == _registered) return;
            _registered = handle;
            Reset();
            handle.Register<ZPackage>(RpcAsk, OnAsk);
            handle.Register<ZPackage>(RpcTell, OnTell);
            handle.Register<ZPackage>(RpcFell, OnFell);
        }

        internal static void Reset()
        {
            // Flush runs first so deferred saves reach disk before the cache is dropped; Flush
            // also empties Unsaved.
            Flush();
            Records.Clear();
            Written.Clear();
            Asked.Clear();
            _view = new QuestView();
            _claim = null;
            _helloAt = -10f;
            _clockSkew = 0L;
            Ready = false;
        }

        internal static void Leave()
        {
            // Unlike Reset, this also clears the dev overrides and forgets the registered
            // instance, so the next session registers again.
            Reset();
            DevWorld = 0;
            DevShift = 0L;
            _registered = null;
        }

        private static bool Online()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            // Registers the handlers on first use, so any ask or hello also wires up the RPCs.
            Register();
            return true;
        }

        private static bool Server()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        private static long ServerId()
        {
            // On a host the server is this machine, so Ask and Tell are routed to its own UID.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null ? peer.m_uid : 0L;
        }

        // ---------- Quest record -----------------------------------------

        private static string PathOf(long player)
        {
            // The file name is the player id in invariant digits followed by .quests.json, inside
            // the ledger folder.
            return Path.Combine(Ledger.Folder(),
                player.ToString(CultureInfo.InvariantCulture) + ".quests.json");
        }

        private static QuestRecord Load(long player)
        {
            // Id 0 never loads. A cached record is returned without reading the file again.
            if (player == 0L) return null;
            QuestRecord cached;
            if (Records.TryGetValue(player, out cached)) return cached;
            QuestRecord record = null;
            try
            {
                string problem;
                record = SafeFile.Read(PathOf(player), Wire.FromJson<QuestRecord>, line =>
                    Plugin.Log.LogWarning("Lodge quest record of " + player + ": " + line),
                    out problem);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the Lodge quest record of "
                    + player + ": " + e.Message);
            }

            // A failed or missing read returns null and is not cached, so the next call tries the
            // file again. A loaded record gets its id from the file name and is passed through
            // QuestRules.Mend.
            if (record != null)
            {
                record.player = player;
                QuestRules.Mend(record);
                Records[player] = record;
            }

            return record;
        }

        private static bool Save(QuestRecord record)
        {
            // Writes at once and drops any deferred entry for the same player, so Flush does not
            // write it a second time.
            if (record == null || record.player == 0L) return false;
            Records[record.player] = record;
            Unsaved.Remove(record.player);
            return Write(record, PathOf(record.player));
        }

        private const float ReportSaveEvery = 10f;

        private static void Later(QuestRecord record)
        {
            if (record == null || record.player == 0L) return;
            Records[record.player] = record;
            // The deadline is set only when the queue was empty, so a steady flow of reports
            // cannot keep delaying the write past 10 seconds.
            if (Unsaved.Count == 0) _saveAt = Time.unscaledTime + ReportSaveEvery;
            Unsaved[record.player] = PathOf(record.player);
        }

        internal static void SaveDue()
        {
            // The second test flushes when unscaled time has fallen below the window start. With
            // _saveAt at 110 and time at 95, 95 is below 100, so it flushes.
            if (Unsaved.Count > 0
                && (Time.unscaledTime >= _saveAt || Time.unscaledTime < _saveAt - ReportSaveEvery))
                Flush();
        }

        internal static void Flush()
        {
            if (Unsaved.Count == 0) return;
            // Only records still in the cache are written; queued ids missing from Records are
            // skipped.
            foreach (KeyValuePair<long, string> pair in Unsaved)
            {
                QuestRecord waiting;
                if (Records.TryGetValue(pair.Key, out waiting))
                    Write(waiting, pair.Value);
            }
            Unsaved.Clear();
        }

        private static bool Write(QuestRecord record, string path)
        {
            try
            {
                string json = Wire.ToJson(record, true);
                string first;
                // Identical JSON counts as written. Written is updated only after a successful
                // write, so a failed write is tried again next time.
                if (Written.TryGetValue(record.player, out first) && first == json)
                    return true;
                SafeFile.Write(path, json);
                Written[record.player] = json;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write the Lodge quest record of "
                    + record.player + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// For a remote peer the claimed id is ignored and the id comes from the peer's character
        /// ZDO; no peer or no character gives 0, and OnAsk drops the request. On the host the local
        /// player's id is used, and the claimed id only when no local player exists.
        /// </summary>
        private static long TruePlayer(long sender, long claimed, out string name,
            out Vector3 at)
        {
            name = "";
            at = Vector3.zero;
            if (sender == ZNet.GetUID())
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    name = player.GetPlayerName();
                    at = player.transform.position;
                    return player.GetPlayerID();
                }
                return claimed;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return 0L;
            name = peer.m_playerName ?? "";
            at = peer.m_refPos;
            ZDO zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return zdo != null
                ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        private static QuestContext Context(long player, Vector3 at, int coins)
        {
            // A ledger record LodgeNet holds is preferred to the one on disk. Rank is clamped to
            // 0..4 and megin to 0..100.
            LedgerRecord record = LodgeNet.Held(player) ?? Ledger.Load(player);
            bool serverKeeps = LodgeSettings.Record != null
                && LodgeSettings.Record.Value == "Server";
            return new QuestContext
            {
                Player = player,
                Salt = Ledger.Salt(serverKeeps),
                Now = DateTime.UtcNow.Ticks + DevShift,
                Rank = record != null
                    ? Mathf.Clamp(record.rank, 0, 4) : 0,
                Megin = record != null
                    ? Mathf.Clamp(record.level, 0, 100) : 0,
                WorldTier = DevWorld > 0 ? DevWorld : QuestRules.WorldTier(key =>
                    ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGlobalKey(key)),
                On = Lodge.On && QuestSettings.On && QuestBook.Ready,
                ExamNeeded = !Trials.None,
                Coins = Math.Max(0, coins),
                EpochMinutes = QuestSettings.RefreshMinutes,
                RetryMinutes = QuestSettings.RetryMinutes,
                Strength = QuestSettings.RewardStrength,
                Trusting = false,
                AtLodge = !Ydalir.Known
                    || Utils.DistanceXZ(at, Ydalir.Where) <= QuestBook.Rules.lodgeRange
            };
        }

        /// <summary>
        /// Splits on commas, drops empty parts, trims and keeps at most 8; "a, b,,c" gives a, b and
        /// c.
        /// </summary>
        private static List<string> Words(string text)
        {
            List<string> words = new List<string>();
            foreach (string word in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (words.Count < 8) words.Add(word.Trim());
            return words;
        }

        private static void OnAsk(long sender, ZPackage package)
        {
            // Only the server handles asks, and a package that cannot be read in full is dropped
            // with no reply.
            if (!Server()) return;
            string op, a, b;
            int n, m, k;
            long claimed;
            int coins;
            try
            {
                op = package.ReadString() ?? "";
                a = package.ReadString() ?? ""; b = package.ReadString() ?? "";
                n = package.ReadInt(); m = package.ReadInt(); k = package.ReadInt();
                claimed = package.ReadLong();
                coins = package.ReadInt();
            }
            catch (Exception) { return; }

            if (op.Length > 16 || a.Length > TextLimit || b.Length > TextLimit) return;
            float now = Time.unscaledTime;
            float last;
            // Requests other than report and ack arriving within 0.15 seconds of the last one from
            // the same sender get a "wait" reply with no view. Reports and acks neither trigger
            // nor reset this limit.
            if (op != OpReport && op != OpAck && Asked.TryGetValue(sender, out last)
                && now - last < 0.15f)
            {
                Tell(sender, op, false, "wait", null, "");
                return;
            }
            if (op != OpReport && op != OpAck) Asked[sender] = now;
            string name;
            Vector3 at;
            // From here on only the resolved id is used; the claimed one has served only the host
            // case.
            long player = TruePlayer(sender, claimed, out name, out at);
            if (player == 0L) return;
            QuestContext context = Context(player, at, coins);
            if (!context.On)
            {
                // The "off" reply still carries a view built from a null record.
                Tell(sender, op, false, "off", QuestRules.View(null, context), "");
                return;
            }
            QuestRecord record = Load(player);
            bool ok = true; string reason = ""; string extra = "";
            try
            {
                // A missing record or any hello goes through QuestRules.Hello with the client's
                // claim, if given. Its last argument is true unless the record setting is
                // "Server", and the peer's current name is written onto the record.
                if (record == null || op == OpHello)
                {
                    QuestClaim claim = null;
                    if (op == OpHello && a.Length > 0)
                    {
                        // A claim that fails to parse counts as no claim.
                        try { claim = Wire.FromJson<QuestClaim>(a); }
                        catch (Exception) { claim = null; }
                    }
                    bool serverKeeps = LodgeSettings.Record != null
                        && LodgeSettings.Record.Value == "Server";
                    record = QuestRules.Hello(record, claim, context, !serverKeeps);
                    record.name = name;
                }
                switch (op)
                {
                    case OpAccept:
                        reason = QuestRules.Accept(record, a, Words(b), context);
                        // On "wait", extra holds the time left rounded up, so 2.1 is sent as "3".
                        if (reason == "wait")
                            extra = Math.Ceiling(QuestRules.WaitLeft(record, "", "", context))
                                .ToString(CultureInfo.InvariantCulture);
                        break;
                    case OpBegin:
                    {
                        // a has the form kind:chainId. "hunt:c7" gives kind "hunt" and chain "c7",
                        // while no colon, or a colon first as in ":x", keeps the whole string as
                        // kind with an empty chain.
                        int split = a.IndexOf(':');
                        string kind = split > 0 ? a.Substring(0, split) : a;
                        string chainId = split > 0 ? a.Substring(split + 1) : "";
                        reason = QuestRules.Begin(record, kind, chainId, Words(b), context);
                        if (reason == "wait")
                            extra = Math.Ceiling(QuestRules.WaitLeft(record, kind, chainId, context))
                                .ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                    case OpReport:
                        // A note longer than 240 characters is replaced by an empty one.
                        reason = QuestRules.Report(record, a, n, m, k,
                            b.Length <= 240 ? b : "", context);
                        break;
                    case OpClaim:
                    {
                        Payout pay;
                        reason = QuestRules.Claim(record, a, context, out pay);
                        // A passed stage of the exam is its elder's trial, which the arts he teaches ask for.
                        if (reason.Length == 0 && QuestRules.ListOf(a) == QuestRules.Exam)
                            LodgeNet.PassTrial(player,
                                QuestBook.Elder(QuestRules.ExamPlan(player, context.Salt)[record.exam.stage - 1].Kind)?.id);
                        // Only successful claims with a payout are written to the log.
                        if (reason.Length == 0 && pay != null)
                            Plugin.Log.LogInfo("Lodge ledger, " + name + " ("
                                + player.ToString(CultureInfo.InvariantCulture) + "): " + a + " "
                                + pay.job + " paid " + pay.coins.ToString(CultureInfo.InvariantCulture)
                                + " coin, " + pay.standing.ToString(CultureInfo.InvariantCulture)
                                + " standing" + (pay.star > 0
                                    ? ", star " + pay.star.ToString(CultureInfo.InvariantCulture) : "") + ".");
                        break;
                    }
                    case OpAbandon:
                        reason = QuestRules.Abandon(record, a, context);
                        break;
                    case OpAck:
                    {
                        long id;
                        // A non-numeric id is ignored and the reply still reports success.
                        if (!long.TryParse(a, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out id)) break;
                        QuestRules.Ack(record, id);
                        break;
                    }
                    case OpCalling:
                    {
                        int choice;
                        reason = QuestRules.Choose(record, a, context, out choice);
                        // The chosen index is sent back even when Choose gives a reason.
                        extra = choice.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                    case OpRumour:
                    {
                        int step;
                        reason = QuestRules.Rumour(record, a, context, out step);
                        if (reason.Length != 0) break;
                        Vector3 where;
                        // Succeeds only if a place is found. extra is "step|x|z" with at most one
                        // decimal, for example "2|1534.5|-220", and without a place the reason is
                        // "stale".
                        if (FindPlace(QuestBook.Rumour(a), at, out where))
                        {
                            QuestRules.RumourTold(record, a, context);
                            extra = step.ToString(CultureInfo.InvariantCulture) + "|"
                                + where.x.ToString("0.#", CultureInfo.InvariantCulture) + "|"
                                + where.z.ToString("0.#", CultureInfo.InvariantCulture);
                        }
                        else reason = "stale";
                        break;
                    }
                    case OpHello:
                        break;
                    // Unknown ops answer "stale", yet the record is still saved and a view is
                    // sent.
                    default:
                        reason = "stale";
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("A Lodge quest step failed (" + op + "): " + e);
                reason = "stale";
            }

            ok = reason.Length == 0;
            // Reports use the deferred save, while every other op writes at once.
            if (op == OpReport) Later(record);
            else Save(record);
            Tell(sender, op, ok, reason, QuestRules.View(record, context), extra);
        }

        /// <summary>
        /// Picks the nearest location by XZ distance among all the rumour's place tokens; a token
        /// that throws is skipped, and false means none was found.
        /// </summary>
        private static bool FindPlace(RumourInfo rumour, Vector3 near, out Vector3 where)
        {
            where = Vector3.zero;
            if (rumour == null || ZoneSystem.instance == null) return false;
            float best = float.MaxValue;
            foreach (string token in rumour.places)
            {
                try
                {
                    ZoneSystem.LocationInstance found;
                    if (!ZoneSystem.instance.FindClosestLocation(token, near, out found))
                        continue;
                    float distance = Utils.DistanceXZ(found.m_position, near);
                    if (distance >= best) continue;
                    best = distance;
                    where = found.m_position;
                }
                catch (Exception) { }
            }
            return best < float.MaxValue;
        }

        private static void Tell(long peer, string op, bool ok, string reason,
            QuestView view, string extra)
        {
            // Field order op, ok, reason, view JSON (empty when there is no view), extra matches
            // what OnTell reads.
            ZPackage package = new ZPackage();
            package.Write(op); package.Write(ok); package.Write(reason ?? "");
            package.Write(view != null ? Wire.ToJson(view) : "");
            package.Write(extra ?? "");
            RpcTally.Count(RpcTell);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcTell, package);
        }

        // ---------- Client ------------------------------------------------

        private static QuestClaim Claim(Player player)
        {
            // Read once per session and cached. Missing or unreadable data yields a new claim, and
            // null lists become empty so Keep and Settle can use them directly.
            if (_claim != null) return _claim;
            try
            {
                string json = MidgardPlus.Api.PlayerDataApi.Get(player, ClaimKey);
                _claim = string.IsNullOrEmpty(json) ? null : Wire.FromJson<QuestClaim>(json);
            }
            catch (Exception) { _claim = null; }
            _claim = _claim ?? new QuestClaim();
            _claim.trained = _claim.trained ?? new List<string>();
            _claim.rivals = _claim.rivals ?? new List<string>();
            _claim.chains = _claim.chains ?? new List<string>();
            _claim.paid = _claim.paid ?? new List<long>();
            _claim.calling = _claim.calling ?? "";
            return _claim;
        }

        private static void OnTell(long sender, ZPackage package)
        {
            Player player = Player.m_localPlayer;
            // Only packages from the current server are accepted.
            if (player == null || ZNet.instance == null || sender != ServerId()) return;
            string op; bool ok; string reason; string json; string extra;
            try
            {
                op = package.ReadString();
                ok = package.ReadBool();
                reason = package.ReadString();
                json = package.ReadString();
                extra = package.ReadString();
            }
            catch (Exception) { return; }

            // Replies with no view, such as "wait", keep the old view but still raise Changed and
            // Told.
            if (!string.IsNullOrEmpty(json))
            {
                QuestView view = null;
                try { view = Wire.FromJson<QuestView>(json); }
                catch (Exception) { view = null; }
                if (view != null)
                {
                    // Null lists become empty so UI listeners and Settle can iterate without
                    // checks.
                    view.examPlan = view.examPlan ?? new List<string>();
                    view.examCases = view.examCases ?? new List<string>();
                    view.rivalNews = view.rivalNews ?? new List<string>();
                    view.jobs = view.jobs ?? new List<ActiveJob>();
                    view.offers = view.offers ?? new List<Offer>();
                    view.trained = view.trained ?? new List<string>();
                    view.rivals = view.rivals ?? new List<string>();
                    view.chains = view.chains ?? new List<string>();
                    view.daily = view.daily ?? new List<string>();
                    view.recent = view.recent ?? new List<string>();
                    view.owed = view.owed ?? new List<Payout>();
                    view.calling = view.calling ?? "";
                    foreach (ActiveJob jobItem in view.jobs)
                    {
                        jobItem.vows = jobItem.vows ?? new List<string>();
                        jobItem.note = jobItem.note ?? "";
                    }
                    _view = view;
                    // Sets the offset that Now adds, so client times follow the server's clock.
                    _clockSkew = view.now - DateTime.UtcNow.Ticks;
                    Ready = true;
                    Keep(player, view);
                    Settle(player, view);
                }
            }

            Raise("Changed", () => { if (Changed != null) Changed(); });
            Raise("Told", () => { if (Told != null) Told(op ?? "", ok, reason ?? "", extra ?? ""); });
        }

        private static void Keep(Player player, QuestView view)
        {
            // Copies the server's progress into the stored claim only while quests are on; that
            // claim is what the next hello sends.
            if (!view.on) return;
            QuestClaim claim = Claim(player);
            claim.standing = view.standing; claim.earned = view.earned;
            claim.calling = view.calling;
            claim.stars = view.stars; claim.story = view.story; claim.ordeal = view.ordeal;
            claim.done = view.done;
            claim.exam = view.examState == 2;
            claim.trained = new List<string>(view.trained);
            claim.rivals = new List<string>(view.rivals);
            claim.chains = new List<string>(view.chains);
            MidgardPlus.Api.PlayerDataApi.Set(player, ClaimKey, Wire.ToJson(claim));
        }

        /// <summary>
        /// Each owed payout is paid once. Its id is recorded and saved before the coins and items
        /// are given, and the list keeps the 24 newest ids. Every owed payout is acked each time it
        /// appears, whether it was paid now or before.
        /// </summary>
        private static void Settle(Player player, QuestView view)
        {
            QuestClaim claim = Claim(player);
            foreach (Payout payout in view.owed)
            {
                if (payout == null) continue;
                if (!claim.paid.Contains(payout.id))
                {
                    claim.paid.Add(payout.id);
                    while (claim.paid.Count > 24) claim.paid.RemoveAt(0);
                    MidgardPlus.Api.PlayerDataApi.Set(player, ClaimKey, Wire.ToJson(claim));
                    GiveCoins(player, payout.coins);
                    GiveItem(player, payout.item, payout.count);
                    // Megin goes only to players of rank Veidimadr or higher, scaled by the level
                    // need at their current megin level.
                    if (payout.megin > 0f && Lodge.RankOf(player) >= Rank.Veidimadr)
                        Lodge.RaiseMegin(payout.megin * Validation.LevelNeed(
                            Lodge.MeginLevel(player)), true);
                    Payout paid = payout;
                    Raise("Paid", () => { if (Paid != null) Paid(paid); });
                }
                Ask(OpAck, payout.id.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static void OnFell(long sender, ZPackage package)
        {
            // Nothing is parsed without a local player or a Fell listener. A package ending after
            // the boss flag or after the follow field is still accepted, and the fields left
            // unread keep their defaults.
            if (Player.m_localPlayer == null || Fell == null) return;
            FellInfo info = new FellInfo();
            try
            {
                info.Prefab = package.ReadString() ?? "";
                info.Level = package.ReadInt();
                info.At = package.ReadVector3();
                info.Mark = package.ReadString() ?? "";
                info.Folk = package.ReadString() ?? "";
                info.Boss = package.ReadBool();
                if (package.GetPos() < package.Size())
                {
                    info.By = package.ReadZDOID();
                    info.ByHunter = package.ReadBool();
                    info.Tamer = package.ReadLong();
                    info.Follow = package.ReadString() ?? "";
                    info.Known = !info.By.IsNone();
                }
                if (package.GetPos() < package.Size())
                    info.Id = package.ReadZDOID();
            }
            catch (Exception) { return; }
            // Names longer than 80 characters make the whole event be ignored.
            if (info.Prefab.Length > 80 || info.Mark.Length > 80 || info.Follow.Length > 80) return;
            Raise("Fell", () => { if (Fell != null) Fell(info); });
        }

        /// <summary>
        /// A listener's exception is logged and swallowed, so the RPC handler that raised the event
        /// still finishes.
        /// </summary>
        private static void Raise(string what, Action step)
        {
            try { step(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("A Lodge quest listener failed in " + what + ": " + e);
            }
        }
    }
}
