using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Lodge
{
    public static class Validation
    {
        public const int LevelSlack = 3;
        public const int RecordVersion = 2;

        /// <summary>
        /// Not referred to in the code shown.
        /// </summary>
        private const bool Trusting = false;

        public const float PaceSlack = 2f;

        public const float UseGap = 0.85f;
        public const double UseGrace = 0.5;

        // The slots are four, and every list taken off a client is kept to them.
        public const int SlotCount = 4;

        /// <summary>The hash a power is recorded by: its level-free body, so changing a part and undoing it leave the same hash and
        /// the fee is charged once.</summary>
        public static string Hash(PowerDef def)
        {
            // A missing power hashes to "", which Store treats as clearing the slot.
            if (def == null) return "";
            List<string> parts = new List<string>();
            List<string> oaths = new List<string>();
            if (def.mods != null) foreach (PartRank mod in def.mods) if (mod != null) parts.Add(mod.id + ":" + mod.rank.ToString(CultureInfo.InvariantCulture));
            parts.Sort(StringComparer.Ordinal);
            if (def.oaths != null) foreach (string o in def.oaths) oaths.Add(o ?? "");
            oaths.Sort(StringComparer.Ordinal);

            string body = string.Join("|", new[]
            {
                def.slot.ToString(CultureInfo.InvariantCulture), def.trigger ?? "", def.shape ?? "", def.element ?? "", def.arg ?? "",
                string.Join(",", parts.ToArray()), string.Join(",", oaths.ToArray())
            });

            ulong fnv = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(body)) { fnv ^= b; fnv *= 1099511628211UL; }
            return fnv.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>What a character paid for the power in this slot last time, "" when it paid for nothing there.</summary>
        public static string Stored(List<string> powers, int slot)
        {
            if (powers == null) return "";
            string head = slot.ToString(CultureInfo.InvariantCulture) + ":";
            // The first row whose slot prefix matches wins; for slot 1 the prefix is "1:", which a
            // slot-10 row would also start with, but only slots 0 to 3 are kept.
            foreach (string row in powers) if (row != null && row.StartsWith(head, StringComparison.Ordinal)) return row.Substring(head.Length);
            return "";
        }

        public static void Store(List<string> powers, int slot, string hash)
        {
            string head = slot.ToString(CultureInfo.InvariantCulture) + ":";
            // Every earlier row for the slot goes, and null rows with it, so a slot never holds
            // two hashes.
            powers.RemoveAll(row => row == null || row.StartsWith(head, StringComparison.Ordinal));
            if (!string.IsNullOrEmpty(hash)) powers.Add(head + hash);
        }

        /// <summary>
        /// Level 3 needs 4^1.5 × 0.5 + 0.5 = 4.5.
        /// </summary>
        public static float LevelNeed(int level) { return (float)Math.Pow(Math.Max(0, level) + 1, 1.5) * 0.5f + 0.5f; }

        public static int LevelCeiling(int from, double seconds, float growth)
        {
            int level = Math.Max(0, Math.Min(100, from));
            if (seconds <= 0) return level;
            // Growth is held between 0.25 and 25, so the rate runs from 0.5 to 50.
            double rate = Math.Max(0.25, Math.Min(25.0, growth)) * 2.0;

            // The pool: what the body held at that level, then each later level's regen over the time that is left.
            double pool = PowerRules.MaxMegin(Math.Max(1, level)) / 10.0 * rate;
            double left = seconds;
            // Each step is climbed while the pool plus the regen over the time left still reaches
            // its need; the result never passes 100.
            for (; level < 100; level++)
            {
                double regen = 3.0 * PowerRules.Regen(Math.Max(1, level)) / 10.0 * rate;
                double bar = LevelNeed(level); // the exact figure the account's next step is measured against
                if (pool + left * regen < bar) break; // the pool that is fixed no longer reaches this step, for any amount of it
                double used = Math.Max(0.0, bar - pool); // this step only burns the time that reaches it, never all of it
                pool = Math.Max(0.0, pool - bar);
                // Regen is positive for the levels used here, or the division would not be
                // bounded.
                left -= used / regen;
            }
            return level;
        }

        /// <summary>Cuts a level report down to what the time since the last one allows. A record with no level yet cuts
        /// nothing.</summary>
        public static int AllowedLevel(LedgerRecord record, int reported, long now, float growth, out bool cut)
        {
            cut = false;
            reported = Math.Max(0, Math.Min(100, reported));
            if (record == null || record.level < 0) return reported;

            double seconds = (double)Math.Max(0L, now - record.levelAt) / TimeSpan.TicksPerSecond;
            // Three levels of slack over what the time allows, then held to 100.
            int ceiling = Math.Min(100, LevelCeiling(record.level, seconds, growth) + LevelSlack);
            if (reported > ceiling) { cut = true; return ceiling; }
            return reported;
        }

        /// <summary>The level this account stands at, from the one the client reports and from the one the ledger keeps.</summary>
        public static int Accept(LedgerRecord record, LodgeState state, int reported, long now, float growth, out bool cut)
        {
            cut = false;
            // A character below rank 2 always stands at level 0, whatever it reports.
            int my = 0; // what the assessment must hold its own powers to

            if (state != null && state.rank >= 2)
            {
                // From rank 2 the level is at least 1.
                my = Math.Max(1, AllowedLevel(record, reported, now, growth, out cut));
            }

            if (record != null)
            {
                // The accepted level becomes the record's new starting point, so the next report
                // is measured from now.
                record.level = my;
                record.peak = Math.Max(record.peak, my);
                record.levelAt = now;
                record.seenAt = now;
            }

            return my;
        }

        public static int SlotsOpen(LodgeState state, int level, int cap)
        {
            if (state == null || state.rank < 2 || !Known(state.aff)) return 0;
            // The slots open are held between 1 and 4 by the rule and never above what the level
            // buys.
            return Math.Min(Budget.Slots(level), Math.Max(1, Math.Min(4, cap)));
        }

        public static int Bonus(LodgeState state, int slot, int level)
        {
            // Only a rank-4 character at level 100 gets the bonus of 5, and only in its chosen
            // master slot.
            if (state == null || state.rank < 4 || level < 100 || state.master != slot) return 0;
            return 5;
        }

        public static bool Known(int affinity) { return affinity >= (int)Affinity.Thor && affinity <= (int)Affinity.Odr; }
        public static bool Common(int affinity) { return affinity >= (int)Affinity.Thor && affinity <= (int)Affinity.Freyja; }

        /// <summary>The verdict on a character as it arrived.</summary>
        public static HelloVerdict Hello(ServerRules rules, LedgerRecord record, long player, int level, LodgeState state, PowerSet powers, Affinity omen, long now, int contracts = 0)
        {
            HelloVerdict manual = new HelloVerdict();
            state = state ?? new LodgeState(); state.trials = state.trials ?? new List<string>(); state.dayUsed = state.dayUsed ?? new List<string>();
            powers = powers ?? new PowerSet(); powers.slots = powers.slots ?? new List<PowerDef>();
            manual.State = state;

            // With the rules off nothing is judged or recorded; the verdict refuses everything
            // with "-1:off".
            if (rules == null || !rules.On) { manual.Record = record; manual.Refused.Add("-1:off"); return manual; }

            bool fresh = record == null;
            // A new record starts at level 0 under the server record, so its first report is cut
            // by time; otherwise -1 lets the first report through.
            if (fresh) record = new LedgerRecord { player = player, levelAt = now, level = rules.ServerRecord ? 0 : -1 };
            record.player = player;
            record.trials = record.trials ?? new List<string>(); record.powers = record.powers ?? new List<string>();
            record.mastery = record.mastery ?? new List<string>(); state.mastery = state.mastery ?? new List<string>();
            // An older record's power hashes are thrown away with their payments, so every slot is
            // paid for afresh.
            if (record.v < RecordVersion) { record.powers.Clear(); record.paidSlots = 0; state.paidSlots = 0; record.v = RecordVersion; }

            // The last visit is read before Accept overwrites seenAt, for the mastery clip's
            // elapsed time.
            long before = record.seenAt;
            manual.Record = record;
            state.rank = Math.Max((int)Rank.Unsworn, Math.Min((int)Rank.SagaMaster, state.rank));
            if (!Known(state.aff)) state.aff = (int)Affinity.None;
            state.changes = Math.Max(0, state.changes);

            // On a server with the record, what the ledger says is the character's story and a client claim may not add to it or
            // remove from it.
            if (rules.ServerRecord)
            {
                if (state.rank != record.rank || state.aff != record.aff || state.changes != record.changes)
                    manual.Notes.Add("the server record replaced rank " + state.rank + ", affinity " + state.aff + ", changes " + state.changes);
                // A client behind the ledger's changes is marked pending and its powers are
                // replaced below.
                manual.Pending = record.changes > state.changes;
                state.rank = record.rank; state.aff = record.aff; state.changes = record.changes;
                state.changedAt = record.changedAt; state.swornAt = record.swornAt;
                state.paidSlots = record.paidSlots; state.master = record.master;
                state.trials = new List<string>(record.trials);
            }
            else Merge(manual, record, state, omen, fresh);

            if (manual.Pending) powers = new PowerSet(); // it slept through the change and carries none, so it gets the server's
            state.paidSlots &= 15; // only four slots exist, so nothing beyond may carry a payment
            int my = Accept(record, state, level, now, rules.Growth, out bool cut);
            if (cut) manual.Notes.Add("Megin level " + level + " cut back to " + my);
            manual.Level = my;

            // A master slot only stays for a Saga Master at level 100, and only in slots 0 to 3.
            if (state.master < 0 || state.master >= 4 || state.rank < (int)Rank.SagaMaster || my < 100) state.master = -1;
            // The ledger takes the settled state only after Merge or the record has decided it.
            record.rank = state.rank; record.aff = state.aff; record.changes = state.changes;
            record.changedAt = state.changedAt; record.swornAt = state.swornAt; record.paidSlots = state.paidSlots; record.master = state.master;

            int stolen = StanceRules.Sift(state, my);
            if (stolen > 0) manual.Notes.Add(stolen + " Megin stance(s) were taken back, their rank, level or order was not met");

            if (!rules.ServerRecord) record.trials = new List<string>(state.trials);

            SettlePath(manual, rules, record, state, my, contracts, fresh);
            // Powers are sifted before mastery, which only looks at the powers kept here.
            Sift(manual, rules, record, state, powers, my);
            SettleMastery(manual, rules, record, state, my, fresh, (double)Math.Max(0L, now - before) / TimeSpan.TicksPerSecond);
            return manual;
        }

        // Without the server record the client is believed about where its character stands, but never alone: the omen and the
        // ledger's own changes take precedence over its claim.
        private static void Merge(HelloVerdict manual, LedgerRecord record, LodgeState state, Affinity omen, bool fresh)
        {
            if (record.changes > state.changes)
            {
                manual.Pending = true;
                manual.Notes.Add("the ledger holds a change of affinity the character has not taken yet");
                state.changes = record.changes; state.aff = record.aff; state.master = -1; state.paidSlots = record.paidSlots;
            }
            else if (state.changes == record.changes && !fresh) state.paidSlots |= record.paidSlots;
            long changed = Math.Max(state.changedAt, record.changedAt);
            state.changedAt = changed; record.changedAt = changed;

            // Below that rank a character holds no affinity at all.
            if (state.rank < (int)Rank.ChosenOtherwise) { state.aff = (int)Affinity.None; return; }
            if (state.aff == (int)Affinity.None) return;

            // Before any change the omen decides the affinity.
            if (state.changes == 0)
            {
                if (omen != Affinity.None && state.aff != (int)omen)
                {
                    manual.Notes.Add("affinity " + state.aff + " does not match the omen, set to " + ((int)omen));
                    state.aff = (int)omen;
                }
            }
            else if (!fresh && record.changes == state.changes && Common(record.aff) && record.aff != state.aff)
            {
                manual.Notes.Add("affinity " + state.aff + " does not match the ledger, set to " + record.aff);
                state.aff = record.aff;
            }
            else if (!Common(state.aff))
            {
                // A rare affinity cannot follow a change, so the omen's common one stands in for it, or Thor's.
                int kept = Common((int)omen) ? (int)omen : (int)Affinity.Thor;
                manual.Notes.Add("affinity " + state.aff + " cannot follow a change, set to " + kept);
                state.aff = kept;
            }
        }

        // The path, its perks and stats, and its changes, settled against the ledger.
        private static void SettlePath(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, int level, int contracts, bool fresh)
        {
            PathRules.Mend(state);
            record.path = record.path ?? ""; record.perks = record.perks ?? new List<string>(); record.stats = record.stats ?? new List<string>();

            // On a server without paths nothing here answers for any of it.
            if (!rules.Paths) return;

            // The ledger's path answers once it names a change of path the client does not yet carry, or one the client differs
            // from, and on a server with the record it always answers.
            bool pending = record.pathChanges > state.pathChanges;
            // Only a ledger that names a path can overrule a client with the same change count.
            bool stale = !fresh && record.pathChanges == state.pathChanges && record.path.Length > 0 && record.path != state.path;
            if (rules.ServerRecord || pending || stale)
            {
                if (!rules.ServerRecord && state.path != record.path) verdict.Notes.Add("path " + (state.path.Length > 0 ? state.path : "none") + " does not match the ledger, set to " + (record.path.Length > 0 ? record.path : "none"));
                state.path = record.path; state.perks = new List<string>(record.perks); state.stats = new List<string>(record.stats);
            }
            if (rules.ServerRecord)
            {
                state.pathChanges = record.pathChanges; state.pathAt = record.pathAt; state.burned = record.burned;
            }
            else
            {
                // Without the record each counter takes the larger of the two, so the client can
                // never lower them.
                state.pathChanges = Math.Max(state.pathChanges, record.pathChanges);
                state.pathAt = Math.Max(state.pathAt, record.pathAt);
                state.burned = Math.Max(state.burned, record.burned);
            }

            // Steps the rank or the points no longer cover are taken back.
            int stolen = PathRules.Sift(state, level, contracts);
            if (stolen > 0) verdict.Notes.Add(stolen + " path step(s) were taken back, the rank or the points did not cover them");
            KeepPath(record, state);
        }

        /// <summary>Writes the state back into the record the write comes from, so a taken-back step is kept gone.</summary>
        public static void KeepPath(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null) return;
            PathRules.Mend(state);

            record.path = state.path; record.perks = new List<string>(state.perks); record.stats = new List<string>(state.stats);
            record.pathChanges = state.pathChanges; record.pathAt = state.pathAt; record.burned = state.burned;
        }

        /// <summary>One step asked for by name: a path, a perk on it or a raised stat. "off" when paths are off, "" when done,
        /// a reason otherwise, with the fee it charged.</summary>
        public static string PathStep(ServerRules rules, LedgerRecord record, LodgeState state, string op, string arg, int level, int contracts, int coins, long now, out int fee)
        {
            fee = 0;
            if (rules == null || !rules.On || !rules.Paths) return "off";
            if (record == null || state == null) return "rank";

            // The result is ignored; the sift only clears steps the state no longer covers.
            PathRules.Sift(state, level, contracts); // the books are kept straight before anything new is set on them

            string code;
            switch (op ?? "")
            {
                case "choose": code = PathRules.Choose(state, arg, Math.Max(0, coins), now, rules.PathCoin, rules.PathWait, rules.PathBurn, out fee); break;
                case "perk": code = PathRules.Take(state, arg, level, contracts); break;
                case "stat": code = PathRules.Raise(state, arg, level, contracts); break;
                default: code = "path"; break;
            }

            // Only an accepted step is written back into the record.
            if (code.Length == 0) KeepPath(record, state);
            return code;
        }

        private static void Sift(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, PowerSet powers, int my)
        {
            int open = SlotsOpen(state, my, rules.Slots);
            Affinity mine = (Affinity)state.aff;
            HashSet<int> taken = new HashSet<int>();
            List<string> kept = new List<string>();

            foreach (PowerDef def in powers.slots)
            {
                if (def == null) continue;
                string head = def.slot.ToString(CultureInfo.InvariantCulture);
                // A second power for the same slot is refused; the first one wins.
                if (!taken.Add(def.slot)) { verdict.Refused.Add(head + ":slot"); continue; }

                string ground = Budget.Problem(def, mine, my, open, Bonus(state, def.slot, my));
                string hash = Hash(def);
                // Under the server record a power must match the hash paid for, so new powers go
                // through Submit.
                if (ground.Length == 0 && rules.ServerRecord && Stored(record.powers, def.slot) != hash) ground = "slot";
                if (ground.Length > 0) { verdict.Refused.Add(head + ":" + ground); continue; }

                def.cost = Budget.Cost(def, mine);
                def.mods = def.mods ?? new List<PartRank>(); def.oaths = def.oaths ?? new List<string>();
                def.name = def.name ?? ""; def.arg = def.arg ?? "";
                verdict.Powers.slots.Add(def);
                kept.Add(head + ":" + hash);
            }

            // What the server's record holds but the client did not carry over is put back, so a client may not shed what its
            // character paid for. On a client-recorded server the decision the save carries is accepted as it stands.
            if (rules.ServerRecord) for (int i = 0; i < SlotCount; i++)
            {
                string h = Stored(record.powers, i);
                // A slot the record has paid for but the client dropped is put back.
                if (h.Length > 0 && Stored(kept, i).Length == 0) kept.Add(i.ToString(CultureInfo.InvariantCulture) + ":" + h);
            }
            record.powers = kept;
        }

        // What each kept power has been used, taken from the record and held to the server's limits, so a client that debugs its
        // copy gains no mastery.
        private static void SettleMastery(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, int my, bool fresh, double seconds)
        {
            Affinity affinity = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            List<string> kept = new List<string>();
            foreach (PowerDef def in verdict.Powers.slots)
            {
                ShapeInfo shape = Catalog.Shape(def.shape);
                if (shape == null) continue;

                string hash = Hash(def);
                int claimed = MasteryRules.Uses(state.mastery, def.slot, hash);
                int taught = MasteryRules.Uses(record.mastery, def.slot, hash);

                // With the record only what was taught here counts; otherwise the client's claim is clipped to what the time since
                // the last visit allows at the card's cooldown.
                int percent = Budget.FamilyPercent(affinity, shape.family);
                int most;
                if (rules.ServerRecord)
                {
                    most = Math.Min(taught, MasteryRules.Most(percent));
                }
                else
                {
                    float floor = PowerRules.Resolve(def, affinity, my, Growth.MasterySteps.Count, rules.Paths ? state : null).Cooldown;
                    // The larger of the taught uses held to the cap, and the client's claim
                    // clipped by time, is kept.
                    most = Math.Max(Math.Min(taught, MasteryRules.Most(percent)), MasteryRules.Clip(claimed, taught, seconds, floor, percent, fresh));
                }
                if (most < claimed) verdict.Notes.Add("mastery of slot " + def.slot + " cut from " + claimed + " to " + most + " uses");
                if (most > 0) kept.Add(MasteryRules.Row(def.slot, hash, most));
            }
            state.mastery = kept;
            record.mastery = new List<string>(kept);
        }

        /// <summary>How many uses this character keeps of the power in this slot.</summary>
        public static int MasteryUses(LodgeState state, PowerDef def)
        {
            return state == null || def == null ? 0 : MasteryRules.Uses(state.mastery, def.slot, Hash(def));
        }

        /// <summary>The step this character stands at for the power in this slot: its uses against its affinity's rate.</summary>
        public static int MasteryRank(LodgeState state, PowerDef def, int level)
        {
            ShapeInfo shape = def == null ? null : Catalog.Shape(def.shape);
            if (state == null || shape == null) return 0;
            Affinity affinity = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            return MasteryRules.Rank(MasteryUses(state, def), Budget.FamilyPercent(affinity, shape.family),
                Bonus(state, def.slot, level) > 0, Growth.MasteryCap(state.rank));
        }

        /// <summary>Takes one use of the card in this slot off a character, or says why it does not count. A use inside the
        /// cooldown is refused, unless it is the first counted strike of the last use.</summary>
        public static string Use(ServerRules rules, LedgerRecord record, LodgeState state, PowerSet approved, int slot, int level, double nowSeconds, UseLog log, bool counts, out int uses, out string combo)
        {
            uses = 0; combo = "";
            if (rules == null || !rules.On) return "off";
            if (record == null || state == null || approved == null || approved.slots == null || log == null || slot < 0 || slot >= 4) return "slot";

            PowerDef def = approved.slots.Find(d => d != null && d.slot == slot);
            ShapeInfo shape = def == null ? null : Catalog.Shape(def.shape);
            if (shape == null) return "slot";

            record.mastery = record.mastery ?? new List<string>(); state.mastery = state.mastery ?? new List<string>();
            Affinity mine = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            string hash = Hash(def);
            uses = MasteryRules.Uses(record.mastery, slot, hash);

            // The cooldown the card has at this character's level and mastery.
            float cooldown = PowerRules.Resolve(def, mine, level, MasteryRank(state, def, level), rules.Paths ? state : null).Cooldown;
            int most = MasteryRules.Most(Budget.FamilyPercent(mine, shape.family));

            // The same use again inside the cooldown is refused; only a strike not yet counted for the last use may still score.
            if (nowSeconds - log.At[slot] < cooldown * UseGap - UseGrace)
            {
                // A use in the cooldown scores only once, and only when the last use had not yet
                // been counted.
                if (!counts || log.Counted[slot]) return "wait";
                log.Counted[slot] = true;
                uses = Math.Min(uses + 1, most);
                MasteryRules.Set(record.mastery, slot, hash, uses);
                MasteryRules.Set(state.mastery, slot, hash, uses);
                return "";
            }

            // A different card used right after another may make a combo.
            PowerDef before = log.Last >= 0 && log.Last != slot ? approved.slots.Find(d => d != null && d.slot == log.Last) : null;
            ComboInfo earned = ComboRules.Find(mine, state.rank, before, def, nowSeconds - log.LastAt, nowSeconds - log.ComboAt);
            if (earned != null) { combo = earned.id; log.ComboAt = nowSeconds; }

            log.At[slot] = nowSeconds; log.Last = slot; log.LastAt = nowSeconds;
            // A card that does not strike counts on use; one that strikes waits for its first
            // counted hit.
            log.Counted[slot] = counts || !shape.strikes;
            if (log.Counted[slot])
            {
                uses = Math.Min(uses + 1, most);
                MasteryRules.Set(record.mastery, slot, hash, uses);
                MasteryRules.Set(state.mastery, slot, hash, uses);
            }
            return "";
        }

        /// <summary>Sets the power in one slot, charging a fee when a paid slot changes; "" when done, a reason otherwise.</summary>
        public static string Submit(ServerRules rules, LedgerRecord record, LodgeState state, PowerDef def, int level, int coins, long now, out int cost, out int fee)
        {
            cost = 0; fee = 0;
            if (rules == null || !rules.On) return "off";
            if (record == null || state == null) return "rank";
            if (def == null || def.slot < 0 || def.slot >= 4) return "slot";

            record.powers = record.powers ?? new List<string>();
            int my = Accept(record, state, level, now, rules.Growth, out bool cut);
            record.mastery = record.mastery ?? new List<string>(); state.mastery = state.mastery ?? new List<string>();

            // A slot may be cleared: that is the character's to do and needs no ground. Forgetting a card forgets what it proved too.
            if (string.IsNullOrEmpty(def.shape)) { Store(record.powers, def.slot, ""); MasteryRules.Drop(record.mastery, def.slot); MasteryRules.Drop(state.mastery, def.slot); return ""; }

            Affinity mine = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            string ground = Budget.Problem(def, mine, my, SlotsOpen(state, my, rules.Slots), Bonus(state, def.slot, my));
            if (ground.Length > 0) return ground;

            cost = Budget.Cost(def, mine);
            string hash = Hash(def);
            int bit = 1 << def.slot;
            // The fee, cost × 100, is only due when a paid slot takes a different power; the same
            // power again is free.
            if ((record.paidSlots & bit) != 0 && Stored(record.powers, def.slot) != hash) fee = cost * 100;
            if (coins < fee) return "coin";

            // A different power loses the mastery of the slot's last one.
            if (Stored(record.powers, def.slot) != hash) { MasteryRules.Drop(record.mastery, def.slot); MasteryRules.Drop(state.mastery, def.slot); }
            Store(record.powers, def.slot, hash);
            record.paidSlots |= bit;
            record.fees += fee;
            state.paidSlots = record.paidSlots;
            def.cost = cost;
            return "";
        }

        /// <summary>Brings the state's changes up to the ledger's before a change is settled.</summary>
        public static void BeforeChange(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null) return;
            state.changes = Math.Max(state.changes, record.changes);
            state.changedAt = Math.Max(state.changedAt, record.changedAt);
        }

        /// <summary>Half of what this character has spent in fees since its last change of affinity.</summary>
        public static int Refund(LedgerRecord record)
        {
            // Odd totals round down: 7 spent gives back 3.
            return record == null ? 0 : Math.Max(0, record.fees) / 2;
        }

        /// <summary>The levels the account falls by, never below level one.</summary>
        public static int LevelsLost(int current, int after)
        {
            // From 10 falling to 0, nine levels are lost, since the floor is level 1.
            return Math.Max(0, current - Math.Max(1, after));
        }

        /// <summary>Books a changed affinity on the record: its powers, masteries and fees are gone, and its level set to what
        /// the change left.</summary>
        public static void AfterChange(LedgerRecord record, LodgeState state, int levelAfter, int lost, int coin, int refund, long now)
        {
            if (record == null || state == null) return;
            record.aff = state.aff; record.changes = state.changes; record.changedAt = state.changedAt; record.master = state.master;
            record.paidSlots = state.paidSlots;
            // The new affinity pays for everything again: powers, mastery and fees start empty.
            record.powers = new List<string>();
            record.mastery = new List<string>(); state.mastery = new List<string>();
            record.fees = 0;
            record.level = Math.Max(1, levelAfter);
            record.peak = record.level;
            record.levelAt = now;
            record.seenAt = now;
            record.lastLost = lost; record.lastCoin = coin; record.lastRefund = refund; record.lastLevel = record.level;
        }

        /// <summary>Writes an accepted rite's facts into the character's record.</summary>
        public static void AfterSwear(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null) return;
            record.rank = state.rank; record.aff = state.aff; record.swornAt = state.swornAt; record.master = state.master;
            record.trials = new List<string>(state.trials ?? new List<string>());
        }
    }
}
