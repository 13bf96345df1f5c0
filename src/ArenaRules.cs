using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Pure arena rules. No Unity, no I/O: every machine that runs this
    /// computes the same outcome.
    /// </summary>
    public static class ArenaRules
    {
        /// <summary>The deepest floor.</summary>
        public const int TopFloor = 200;
        public const int ChampionEvery = 10;
        /// <summary>The floor a hunter must hold to challenge for the seat.</summary>
        public const int SeatFloor = 200;
        /// <summary>From this floor on, the fee is halved.</summary>
        public const int HalfFeeFloor = 50;
        /// <summary>From this floor on, the wait is halved.</summary>
        public const int HalfWaitFloor = 100;
        /// <summary>The most hunters the book holds.</summary>
        public const int BookLimit = 2000;
        public const int TopRows = 10;
        /// <summary>The lodge rank a hunter needs to climb.</summary>
        public const int NeedRank = 2;
        public const int SendOffSeconds = 30;
        public const int OwedLimit = 12;
        public const int GraceSeconds = 15;

        public const string Gauntlet = "gauntlet";
        public const string Champion = "champion";
        public const string Seat = "seat";

        public const string OpClimb = "climb";
        public const string OpSeat = "seat";

        /// <summary>The milestone item, and the refusal tokens.</summary>
        public const string Rune = "MP_Runestone";
        public const string Off = "off";
        public const string Unjoined = "unjoined";
        public const string LowRank = "rank";
        public const string Far = "far";
        public const string Busy = "busy";
        public const string Wait = "wait";
        public const string Coin = "coin";
        public const string AtTop = "top";
        public const string NotTop = "not_top";
        public const string Held = "held";
        public const string Stale = "stale";
        public const string Qualified = "qualified";
        public const string NoHall = "no_hall";
        public const string Inside = "inside";
        public const string Dead = "dead";
        public const string Fight = "fight";
        public const string Items = "items";
        public const string Soon = "soon";

        public static long Ticks(double seconds) { return (long)(seconds * 1e7); }
        public static double Seconds(long ticks) { return ticks / 1e7; }
        static int Clamp(int value, int low, int high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        public static bool Qualifies(int rank) { return rank >= NeedRank; }

        /// <summary>
        /// Why a hunter below lodge rank is NOT offered the send-off yet — or ""
        /// when the offer stands.
        /// </summary>
        public static string SendOff(
            ArenaContext ctx, bool hallKnown, bool inside, bool dead, long lastSent)
        {
            if (ctx == null || !ctx.On) return Off;
            // A hunter who already qualifies gets no send-off; this comes before the position
            // checks.
            if (Qualifies(ctx.Rank)) return Qualified;
            if (inside) return Inside;
            if (!ctx.Near) return Far;
            if (dead) return Dead;
            if (!hallKnown) return NoHall;
            // A lastSent of 0 means the send-off was never given, so there is no spacing to wait
            // out.
            if (lastSent > 0 && ctx.Now - lastSent < Ticks(SendOffSeconds)) return Soon;
            return "";
        }

        /// <summary>
        /// Why a hunter may not be carried off right now — or "" when nothing
        /// stands in the way.
        /// </summary>
        public static string TripBlock(bool dead, bool fighting, bool inside, bool teleportable)
        {
            if (dead) return Dead;
            if (inside) return Inside;
            if (fighting) return Fight;
            if (!teleportable) return Items;
            return "";
        }

        // The elder a newcomer is pointed to: the one for the rite of their
        // current exam stage, or the default when there is none.
        public static string TrialElder(
            int rank, bool questsOn, int examState, int examStage,
            List<string> examPlan, string firstKind, Func<string, string> elderOf)
        {
            // Hunters of rank 1 or more, those with quests off, or those whose exam state is 2 get
            // the default elder.
            if (rank >= 1 || !questsOn || examState == 2 || elderOf == null) return "hringvordr";
            string kind = TrialKind(examState, examStage, examPlan, firstKind);
            string elder = kind.Length > 0 ? elderOf(kind) : null;
            return string.IsNullOrEmpty(elder) ? "hringvordr" : elder;
        }

        // Plan entries carry a rite's index — "troll:35" — and ours is the kind
        // alone.
        public static string TrialKind(
            int examState, int examStage, List<string> examPlan, string firstKind)
        {
            if (examState != 2 && examPlan != null
                && examStage >= 0 && examStage < examPlan.Count)
            {
                string entry = examPlan[examStage] ?? "";
                int colon = entry.IndexOf(':');
                // A colon at index 0 is not treated as a separator, so the whole entry is kept.
                return colon > 0 ? entry.Substring(0, colon) : entry;
            }
            // A passed exam has no trial left: the oath is next.
            return examState == 2 ? "" : firstKind ?? "";
        }

        /// <summary>
        /// Every tenth floor is a champion floor, and floor 0 is not one.
        /// </summary>
        public static bool IsChampion(int floor) { return floor > 0 && floor % ChampionEvery == 0; }

        /// <summary>
        /// The floor a hunter stands on next — one earned floor, capped at the
        /// top.
        /// </summary>
        public static int Next(ArenaRecord record)
        {
            if (record == null) return 1;
            // A record at the top stays on TopFloor; a repeat is planned at 200 rather than 201.
            return Clamp(record.floor + 1, 1, TopFloor);
        }

        public static string KindOf(int floor)
        {
            return IsChampion(floor) ? Champion : Gauntlet;
        }

        /// <summary>
        /// The tier of the land a floor is fought in: rising with the floor,
        /// never more than two below the world's own tier and never above it.
        /// </summary>
        public static int LandTier(int floor, int worldTier)
        {
            int wyrd = Clamp(worldTier, 1, 7);
            // The floor term uses GraceSeconds (15) as a step, so the land tier rises one per 15
            // floors: floor 1 gives 1, floor 31 gives 3. With world tier 5 the floor is lifted to
            // at least 3 and capped at 5.
            return Clamp(Math.Max(1 + Math.Max(0, floor - 1) / GraceSeconds, wyrd - 2), 1, wyrd);
        }

        public static bool HoldsSeat(ArenaSeat seat, long player)
        {
            return seat != null && player != 0 && seat.player == player;
        }

        /// <summary>What the climb costs this hunter: free for the seat, half from floor 50 on.</summary>
        public static int Fee(int baseFee, ArenaRecord record, ArenaSeat seat)
        {
            int fee = Math.Max(0, baseFee);
            if (record == null) return fee;
            // The seat holder climbs for free; this is checked before the half-fee rule.
            if (HoldsSeat(seat, record.player)) return 0;
            // The halving uses integer division, so a fee of 25 drops to 12.
            return record.floor >= HalfFeeFloor ? fee / 2 : fee;
        }

        /// <summary>How long the wait is: half on the deeper floors.</summary>
        public static int WaitMinutes(int minutes, ArenaRecord record)
        {
            int wait = Math.Max(0, minutes);
            return (record != null && record.floor >= HalfWaitFloor) ? wait / 2 : wait;
        }

        /// <summary>The highest milestone reached at this floor.</summary>
        public static int TitleStep(int floor)
        {
            int step = 0;
            for (int i = 0; i < Milestones.Length; i++)
                if (floor >= Milestones[i]) step = Milestones[i];
            return step;
        }

        /// <summary>The next milestone above this floor, or 0 past the last.</summary>
        public static int NextMilestone(int floor)
        {
            for (int i = 0; i < Milestones.Length; i++)
                if (floor < Milestones[i]) return Milestones[i];
            return 0;
        }

        /// <summary>Shortens a pending cooldown to at most one wait after the last fight.</summary>
        public static void Cap(ArenaRecord record, ArenaContext ctx)
        {
            // This only ever shortens a pending cooldown, never lengthens it. A missing or future
            // fight time is set to now, so a clock that went back cannot push the wait further
            // out.
            if (record == null || ctx == null || record.nextAt <= ctx.Now) return;
            if (record.fightAt <= 0 || record.fightAt > ctx.Now) record.fightAt = ctx.Now;
            long cap = record.fightAt + Ticks(WaitMinutes(ctx.WaitMinutes, record) * 60.0);
            if (cap < record.nextAt) record.nextAt = cap;
        }

        public static double WaitLeft(ArenaRecord record, long now)
        {
            return record != null && now < record.nextAt ? Seconds(record.nextAt - now) : 0;
        }

        public static ArenaRecord Find(ArenaBook book, long player)
        {
            if (book == null || player == 0) return null;
            foreach (ArenaRecord record in book.hunters)
                if (record != null && record.player == player) return record;
            return null;
        }

        /// <summary>Fix what a crash or an old save left wrong, before anything reads the book.</summary>
        public static void Mend(ArenaBook book)
        {
            book.hunters = book.hunters ?? new List<ArenaRecord>();
            // Records with no player can never be found or paid, so they are dropped here.
            book.hunters.RemoveAll(delegate(ArenaRecord r) { return r == null || r.player == 0; });
            book.seat = book.seat ?? new ArenaSeat();
            book.seat.name = book.seat.name ?? "";
            foreach (ArenaRecord record in book.hunters)
            {
                record.name = record.name ?? "";
                record.milestones = record.milestones ?? new List<int>();
                record.owed = record.owed ?? new List<Payout>();
                record.owed.RemoveAll(delegate(Payout p) { return p == null; });
                // Floors from a save are clamped to 0 through TopFloor, so Next and Fee always see
                // a floor in range.
                record.floor = Clamp(record.floor, 0, TopFloor);
            }
        }

        /// <summary>
        /// Take a hunter onto the book. When the book is full, the lowest and
        /// oldest hunter makes room; the seat holder never does.
        /// </summary>
        public static ArenaRecord Join(ArenaBook book, long player, string name, long now)
        {
            ArenaRecord record = Find(book, player);
            if (record != null)
            {
                // A hunter who joins again keeps their record, and only a non-empty name replaces
                // the stored one.
                if (!string.IsNullOrEmpty(name)) record.name = name;
                return record;
            }
            if (player != 0)
            {
                // The loop keeps evicting until there is room, which handles a book already over
                // the limit. It stops when only the seat holder is left, so the book can end up
                // one over the limit.
                while (book.hunters.Count >= BookLimit)
                {
                    ArenaRecord lowest = null;
                    foreach (ArenaRecord r in book.hunters)
                    {
                        if (HoldsSeat(book.seat, r.player)) continue;
                        // The lowest floor goes first; between equal floors the earliest joinedAt
                        // goes first.
                        if (lowest == null || r.floor < lowest.floor
                            || (r.floor == lowest.floor && r.joinedAt < lowest.joinedAt)) lowest = r;
                    }
                    if (lowest == null) break;
                    book.hunters.Remove(lowest);
                }
            }
            else return null;
            record = new ArenaRecord { player = player, name = name ?? "", joinedAt = now };
            book.hunters.Add(record);
            return record;
        }

        /// <summary>
        /// Whether this hunter may begin a climb or a seat bout now — "" means
        /// yes, otherwise the reason.
        /// </summary>
        public static string CanBegin(ArenaRecord record, ArenaContext ctx, string op, ArenaSeat seat, out int fee)
        {
            fee = 0;
            if (ctx == null || !ctx.On) return Off;
            if (record == null) return Unjoined;
            if (!Qualifies(ctx.Rank)) return LowRank;
            // Seat bouts need the top floor and no current seat; any op other than climb or seat
            // is rejected as stale.
            if (op == OpSeat)
            {
                if (record.floor < SeatFloor) return NotTop;
                if (HoldsSeat(seat, record.player)) return Held;
            }
            else if (op != OpClimb) return Stale;
            else if (record.floor >= SeatFloor) return AtTop;
            if (!ctx.Near) return Far;
            if (!string.IsNullOrEmpty(ctx.Busy)) return Busy;
            // The cooldown is checked after nearness and busy, so a hunter who is far away hears
            // Far before Wait.
            if (ctx.Now < record.nextAt) return Wait;
            // The fee is only worked out once every other check passes; a refusal before this
            // point leaves it at 0.
            fee = Fee(ctx.Fee, record, seat);
            if (ctx.Coins < fee) return Coin;
            return "";
        }

        // --- the floors ------------------------------------------------------
        //
        // Every number in a plan is a pure function of the floor and the
        // ticket's own dice, so any client re-derives the same fight.

        // foes for a land that lists none
        static readonly string[] FallbackFoes = { "Greyling", "Neck", "Boar" };

        // xorshift dice seeded by the ticket: the same rolls on every machine.
        sealed class Dice
        {
            ulong _state;

            public Dice(long seed)
            {
                // The seed is XORed with a fixed constant so a zero or small ticket still starts
                // from a spread-out state.
                _state = unchecked((ulong)seed ^ 0x9E3779B97F4A7C15UL);
                // An xorshift state of zero stays zero forever, so a zero state is replaced with a
                // nonzero one.
                if (_state == 0) _state = 0x2545F4914F6CDD1DUL;
            }

            public int Next(int below)
            {
                _state ^= _state << 13;
                _state ^= _state >> 7;
                _state ^= _state << 17;
                // Draws below 2 still advance the state but always return 0, which keeps the roll
                // sequence the same whatever the pool sizes are.
                return below > 1 ? (int)(_state % (ulong)below) : 0;
            }
        }

        static string Pick(List<string> pool, Dice dice)
        {
            // Callers only pass non-empty pools: Plan swaps in the fallback foes, and the elite
            // list falls back to the wave list.
            return pool[dice.Next(pool.Count)];
        }

        static int Stars(int floor, Dice dice)
        {
            int roll = dice.Next(100);
            // Each call uses one roll even when the floor is below 40, so the number of rolls per
            // foe does not depend on the floor.
            if (floor >= 150) return roll < 35 ? 2 : (roll < 85 ? 1 : 0);
            if (floor >= 100) return roll < 15 ? 2 : (roll < 65 ? 1 : 0);
            if (floor >= 40) return roll < 25 ? 1 : 0;
            return 0;
        }

        public static int Waves(int floor)
        {
            // Waves follow the last digit of the floor: floors ending in 0-2 have 1 wave, 3-5 have
            // 2, 6-8 have 3, and 9 has 4.
            return 1 + (floor % 10) / 3;
        }

        public static int PerWave(int floor)
        {
            // Floor 1 gives 2 foes per wave, floor 80 gives 4, and from floor 160 on it stays at
            // 6.
            return Math.Min(6, 2 + floor / 40);
        }

        /// <summary>
        /// Plan one floor from the world's land. Deterministic in (floor, kind,
        /// ticket, land).
        /// </summary>
        public static ArenaPlan Plan(
            int floor, string kind, int worldTier, long ticket,
            LandInfo land, IList<string> champions)
        {
            floor = Clamp(floor, 1, TopFloor);
            ArenaPlan plan = new ArenaPlan { ticket = ticket, floor = floor, kind = kind,
                tier = land != null ? land.tier : 1 };
            // The seed mixes the ticket with the floor times 7919, so one ticket rolls different
            // fights on different floors, and every machine holding the ticket rolls the same one.
            Dice dice = new Dice(ticket ^ (floor * 7919L));
            List<string> wave = land != null && land.wave.Count > 0
                ? land.wave : new List<string>(FallbackFoes);
            List<string> elite = land != null && land.elite.Count > 0 ? land.elite : wave;
            // The head is rolled before any waves or escorts, so it comes first in the dice
            // sequence; moving this call would change every later roll.
            plan.head = Pick(elite, dice);
            if (kind == Gauntlet)
            {
                int waves = Waves(floor);
                int perWave = PerWave(floor);
                float health = 1f + floor / 150f;
                for (int w = 0; w < waves; w++)
                {
                    ArenaWave step = new ArenaWave();
                    for (int j = 0; j < perWave; j++)
                    {
                        // the first foe of the last wave is an elite on floors
                        // ending in 5-9
                        bool boss = (w == waves - 1) && j == 0 && floor % 10 >= 5;
                        step.foes.Add(new ArenaSpawn
                        {
                            prefab = boss ? Pick(elite, dice) : Pick(wave, dice),
                            stars = Stars(floor, dice), health = health, elite = boss,
                        });
                    }
                    plan.waves.Add(step);
                }
                plan.need = waves * perWave;
                plan.seconds = 90 + 60 * waves;
                return plan;
            }
            // A seat bout is scaled as if it were floor 220, above the top floor of 200.
            int title = kind == Seat ? 220 : floor;
            if (champions != null && champions.Count > 0)
            {
                plan.champion = kind == Seat
                    ? champions[dice.Next(champions.Count)]
                    : champions[(title / ChampionEvery - 1) % champions.Count];
            }
            plan.health = 1f + title / 25f;
            plan.level = title >= 150 ? 3 : (title >= 60 ? 2 : 1);
            // Escorts come one per 50 floors, up to 4: floor 40 has none and floor 100 has 2. A
            // seat bout always has 4.
            int n = kind == Seat ? 4 : Math.Min(4, title / HalfFeeFloor);
            for (int j = 0; j < n; j++)
            {
                plan.escorts.Add(new ArenaSpawn
                {
                    prefab = Pick(elite, dice),
                    stars = kind == Seat ? 2 : (title >= HalfWaitFloor ? 1 : 0),
                    health = 1f + title / 150f, elite = true,
                });
            }
            plan.need = 1;
            plan.seconds = kind == Seat ? 300 : 240;
            return plan;
        }

        public static int MinSeconds(ArenaPlan plan)
        {
            if (plan == null) return 0;
            // A floor cannot be won sooner than this: 4 seconds per wave plus 2 for a gauntlet, or
            // 8 seconds for a single head.
            return plan.kind == Gauntlet ? plan.waves.Count * 4 + 2 : 8;
        }

        public static void Start(ArenaPlan plan, long now)
        {
            plan.startedAt = now;
            plan.deadline = now + Ticks(plan.seconds);
        }

        public static bool Expired(ArenaPlan plan, long now)
        {
            // Fights get the same 15-second grace after the deadline that Count allows for late
            // kills.
            return plan != null && now > plan.deadline + Ticks(GraceSeconds);
        }

        /// <summary>
        /// Count one kill: only from two seconds after the start until fifteen
        /// past the deadline, and only the head outside a gauntlet. Idempotent
        /// per spawn.
        /// </summary>
        public static bool Count(ArenaBout bout, string id, bool head, long now)
        {
            if (bout == null || bout.Plan == null || string.IsNullOrEmpty(id)) return false;
            // Spawn ids already counted are rejected, so a kill reported twice is added only once.
            if (bout.Counted.Contains(id)) return false;
            // Kills in the first two seconds after the start do not count.
            if (now < bout.Plan.startedAt + Ticks(2)) return false;
            if (now > bout.Plan.deadline + Ticks(GraceSeconds)) return false;
            if (bout.Plan.kind != Gauntlet && !head) return false;
            bout.Counted.Add(id);
            bout.Kills++;
            return true;
        }

        public static bool Won(ArenaBout bout, long now)
        {
            return bout != null && bout.Plan != null && bout.Kills >= bout.Plan.need
                && now >= bout.Plan.startedAt + Ticks(MinSeconds(bout.Plan));
        }

        /// <summary>
        /// What a floor pays, scaled by the world tier and the hunter's
        /// strength.
        /// </summary>
        public static Payout Reward(int floor, string kind, int worldTier, float strength, bool quests)
        {
            // Strength is limited to 0 through 5, so a hunter can earn up to five times the base
            // pay.
            float s = Math.Max(0f, Math.Min(5f, strength));
            int wyrd = Clamp(worldTier, 1, 7);
            // each world tier above the first adds 15%
            double tier = 1.0 + 0.15 * (wyrd - 1);
            // GraceSeconds (15) is the base coin sum here: floor 20 at world tier 3 gives (15 +
            // 60) * 1.3 = 97.5 coins before strength.
            double coins = (GraceSeconds + 3.0 * floor) * tier;
            int progress = 1 + floor / ChampionEvery;
            double megin = Math.Min(0.5, 0.04 + floor * 0.001);
            if (kind == Champion)
            {
                coins *= 3;
                progress *= 3;
                megin = Math.Min(0.6, megin * 2);
            }
            else if (kind == Seat)
            {
                coins = 1500.0 * tier;
                progress = 60;
                megin = 0.6;
            }
            return new Payout
            {
                coins = (int)Math.Round(coins * s),
                standing = quests ? progress : 0,
                megin = (float)Math.Round(Math.Min(1.0, megin * s), 3),
            };
        }

        public static Payout Win(ArenaBook book, ArenaRecord record,
            ArenaPlan plan, ArenaContext ctx)
        {
            Payout pay = Reward(plan.floor, plan.kind, ctx.WorldTier, ctx.Strength, ctx.Quests);
            // payout ids only ever rise per record, even if the clock goes back
            pay.id = Math.Max(ctx.Now, record.payId + 1);
            record.payId = pay.id;
            pay.job = "arena";
            pay.key = plan.kind + ":" + plan.floor;
            if (plan.kind == Seat)
            {
                book.seat = new ArenaSeat
                {
                    player = record.player, name = record.name, since = ctx.Now,
                    // how many times the seat has been taken
                    held = (book.seat != null ? book.seat.held : 0) + 1,
                };
            }
            else if (plan.floor == record.floor + 1)
            {
                // only the next floor moves the record; repeats below it do not
                record.floor = plan.floor;
                record.reachedAt = ctx.Now;
                int step = Array.IndexOf(Milestones, plan.floor);
                // A milestone pays runes only the first time it is reached, because the floor is
                // recorded in the milestones list.
                if (step >= 0 && !record.milestones.Contains(plan.floor))
                {
                    record.milestones.Add(plan.floor);
                    pay.item = "MP_Runestone";
                    // MilestoneRunes is indexed in step with Milestones, so the two arrays must
                    // keep the same length and order.
                    pay.count = MilestoneRunes[step];
                    pay.star = plan.floor;
                }
            }
            record.wins++;
            record.fightAt = ctx.Now;
            // The wait is worked out after the floor moves, so the win that reaches floor 100
            // already gets the halved wait.
            record.nextAt = ctx.Now + Ticks(WaitMinutes(ctx.WaitMinutes, record) * 60.0);
            record.owed.Add(pay);
            while (record.owed.Count > OwedLimit) record.owed.RemoveAt(0);
            return pay;
        }

        public static void Lose(ArenaRecord record, ArenaContext ctx)
        {
            if (record == null) return;
            record.losses++;
            record.fightAt = ctx.Now;
            record.nextAt = ctx.Now + Ticks(WaitMinutes(ctx.WaitMinutes, record) * 60.0);
        }

        public static bool Ack(ArenaRecord record, long id)
        {
            // This returns true only if a payout with this id was still owed.
            return record != null && record.owed.RemoveAll(delegate(Payout p) { return p.id == id; }) > 0;
        }

        public static List<ArenaRow> Top(ArenaBook book, int count)
        {
            List<ArenaRecord> order = new List<ArenaRecord>();
            foreach (ArenaRecord record in book.hunters)
                if (record != null && (record.floor > 0 || HoldsSeat(book.seat, record.player))) order.Add(record);
            order.Sort(delegate(ArenaRecord a, ArenaRecord b)
            {
                bool sa = HoldsSeat(book.seat, a.player), sb = HoldsSeat(book.seat, b.player);
                // The seat holder sorts first. Then come higher floors, then whoever reached the
                // floor earlier, then the name in ordinal order, so the order is the same on every
                // machine.
                if (sa != sb) return sb.CompareTo(sa);
                if (a.floor != b.floor) return b.floor.CompareTo(a.floor);
                if (a.reachedAt != b.reachedAt) return a.reachedAt.CompareTo(b.reachedAt);
                return string.CompareOrdinal(a.name, b.name);
            });
            List<ArenaRow> rows = new List<ArenaRow>();
            for (int i = 0; i < order.Count && rows.Count < count; i++)
                rows.Add(new ArenaRow { name = order[i].name, floor = order[i].floor,
                    wins = order[i].wins, seat = HoldsSeat(book.seat, order[i].player) });
            return rows;
        }

        public static ArenaView View(ArenaBook book, ArenaRecord record, ArenaContext ctx, ArenaBout bout)
        {
            ArenaView v = new ArenaView { on = ctx.On, now = ctx.Now, tier = ctx.WorldTier, busy = ctx.Busy ?? "" };
            if (book != null)
            {
                v.top = Top(book, TopRows);
                // A seat with player 0 is empty, so no name is shown for it.
                v.seatName = book.seat != null && book.seat.player != 0 ? book.seat.name : "";
            }
            if (record == null)
            {
                // Without a record the view shows the base fee and wait, not the halved ones.
                v.fee = Math.Max(0, ctx.Fee);
                v.wait = Math.Max(0, ctx.WaitMinutes);
                return v;
            }
            v.joined = true;
            v.floor = record.floor;
            v.wins = record.wins;
            v.losses = record.losses;
            v.nextAt = record.nextAt;
            v.fee = Fee(ctx.Fee, record, book != null ? book.seat : null);
            v.wait = WaitMinutes(ctx.WaitMinutes, record);
            v.seat = book != null && HoldsSeat(book.seat, record.player);
            v.owed.AddRange(record.owed);
            if (bout != null && bout.Player == record.player)
            {
                v.mine = true;
                // the asker's own bout does not count as a busy arena
                v.busy = "";
                v.bout = bout.Plan;
            }
            return v;
        }

        public static readonly int[] Milestones = { 10, 50, 100, 200 };

        /// <summary>Runestones granted at each milestone floor.</summary>
        public static readonly int[] MilestoneRunes = { 2, 4, 8, 12 };
    }

    [Serializable]
    public sealed class ArenaSpawn
    {
        public string prefab = "";
        public int stars;
        public float health = 1f;
        public bool elite;
    }

    /// One wave of a gauntlet floor.
    [Serializable]
    public sealed class ArenaWave
    {
        public List<ArenaSpawn> foes = new List<ArenaSpawn>();
    }

    [Serializable]
    public sealed class ArenaPlan
    {
        public long ticket;
        public int floor;
        public string kind = "";
        public int need;
        public int seconds;
        public long startedAt;
        public long deadline;
        public float x;
        public float y;
        public float z;
        public string champion = "";
        public string head = "";
        public float health = 1f;
        public int level = 1;
        // the tier of the land the plan was rolled in
        public int tier = 1;
        public List<ArenaSpawn> escorts = new List<ArenaSpawn>();
        public List<ArenaWave> waves = new List<ArenaWave>();
    }

    [Serializable]
    public sealed class ArenaRecord
    {
        public long player;
        public string name = "";
        public int floor;
        public int wins;
        public int losses;
        public List<int> milestones = new List<int>();
        public List<Payout> owed = new List<Payout>();
        public long nextAt;
        public long fightAt;
        public long reachedAt;
        public long joinedAt;
        public long payId;
    }

    [Serializable]
    public sealed class ArenaSeat
    {
        public long player;
        public string name = "";
        public long since;
        public int held;
    }

    [Serializable]
    public sealed class ArenaBook
    {
        public int v = 1;
        public List<ArenaRecord> hunters = new List<ArenaRecord>();
        public ArenaSeat seat = new ArenaSeat();
    }

    [Serializable]
    public sealed class ArenaRow
    {
        public string name = "";
        public int floor;
        public int wins;
        public bool seat;
    }

    [Serializable]
    public sealed class ArenaView
    {
        public bool on;
        public bool joined;
        public int floor;
        public int wins;
        public int losses;
        public long nextAt;
        public long now;
        public int tier = 1;
        public int fee;
        public int wait;
        public string busy = "";
        public bool mine;
        public bool seat;
        public string seatName = "";
        public ArenaPlan bout;
        public List<ArenaRow> top = new List<ArenaRow>();
        public List<Payout> owed = new List<Payout>();
    }

    [Serializable]
    public sealed class ArenaClaim
    {
        public bool seen;
        public List<long> paid = new List<long>();
    }

    /// <summary>
    /// A floor as it runs: the plan and how far it has come. Never saved.
    /// </summary>
    public sealed class ArenaBout
    {
        public ArenaPlan Plan;
        public long Player;
        public string Name = "";
        public HashSet<string> Counted = new HashSet<string>();
        public int Kills;
        public long Peer;
    }

    // What the caller knows at the moment of a join or a climb. Near is whether
    // the asker is at the arena.
    public sealed class ArenaContext
    {
        public bool On = true;
        public int Rank;
        public int Coins;
        public bool Near = true;
        public int WorldTier = 1;
        public int Fee = 25;
        public int WaitMinutes = 10;
        public float Strength = 1.0f;
        public bool Quests = true;
        public long Now;
        public string Busy = "";
    }
}
