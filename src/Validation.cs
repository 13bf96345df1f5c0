/*
 * Checks what a connecting character claims about its Megin level, affinity, path, arts, sworn
 * powers and mastery against a server-side LedgerRecord, and brings both to one agreed state.
 * Hello runs on arrival. It fills in missing lists and lets the record or Merge decide rank and
 * affinity. It caps the level by how fast it could have grown since the record was last written,
 * then settles path, arts, powers and mastery in that order, putting notes and refusals in a
 * HelloVerdict. Submit, Use, PathStep and ArtStep handle single requests later, each writing the
 * agreed result back to the record. A power is known everywhere by its Hash, kept as "slot:hash"
 * rows.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Text = System.Text;
using MidgardPlus;

namespace MidgardPlus.Lodge
{
    public static class Validation
    {
        /// <summary>
        /// Levels added on top of the computed ceiling in AllowedLevel, so a claim may run up to
        /// three levels past what the elapsed time explains.
        /// </summary>
        public const int LevelSlack = 3;
        /// <summary>
        /// Records with a lower v lose their stored power rows and paid slots in Hello, then are
        /// stamped with this value so that happens only once.
        /// </summary>
        public const int RecordVersion = 2;
        public const float PaceSlack = 2f;
        /// <summary>
        /// Slots run from 0 to 3, so the paid-slot bit is 1 &lt;&lt; slot and four bits (mask 15)
        /// cover them all.
        /// </summary>
        public const int SlotCount = 4;
        //A use counts as mastery once the cooldown has mostly runned out.
        public const float UseGap = 0.85f;
        /// <summary>
        /// Use takes cooldown * UseGap - UseGrace as the shortest believable gap: a 4 s cooldown
        /// gives 3.4 - 0.5 = 2.9 s.
        /// </summary>
        public const double UseGrace = 0.5d;
        const bool Trusting = false;
        /// <summary>
        /// Lower bound on the cooldown handed to MasteryRules.Clip for techniques, so a technique
        /// with a short or zero cooldown is still timed as at least ten seconds.
        /// </summary>
        public const float TechUseGap = 10f;

        /// <summary>
        /// Gives a power a fingerprint that stays the same however its mods and oaths are ordered.
        /// Mods [b rank 2, a rank 1] become "a:1,b:2" after the ordinal sort, and null strings
        /// count as empty, so null and "" give the same hash. Returns "" for a null def.
        /// </summary>
        public static string Hash(PowerDef def)
        {
            if (def == null) return "";
            var parts = new List<string>();
            if (def.mods != null)
                foreach (var m in def.mods)
                    if (m != null)
                        parts.Add(m.id + ":" + m.rank.ToString(CultureInfo.InvariantCulture));
            parts.Sort(StringComparer.Ordinal);
            var oaths = new List<string>();
            if (def.oaths != null)
                foreach (var p in def.oaths) oaths.Add(p ?? "");
            oaths.Sort(StringComparer.Ordinal);
            // Fields are joined with "|" in a fixed order. A field holding "|" or "," could make
            // two different powers share a text, so the order here must not change, or every
            // stored row stops matching.
            string text = string.Join("|", new [] {
                def.slot.ToString(CultureInfo.InvariantCulture), def.trigger ?? "",
                def.shape ?? "", def.element ?? "", def.arg ?? "",
                string.Join(",", parts.ToArray()), string.Join(",", oaths.ToArray()) });
            //The next tier is a different power, so it starts its own count.
            if (!string.IsNullOrEmpty(def.tier)) text += "|" + def.tier;
            // Each UTF-8 byte is XORed into a 64-bit value, which is then multiplied. ulong
            // arithmetic wraps on overflow, and the result is printed as 16 lowercase hex digits.
            ulong hash = 14695981039346656037;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text))
            {
                hash ^= b;
                hash *= 1099511628211;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Finds the hash stored for a slot in rows of the form "slot:hash". Slot 2 looks for the
        /// prefix "2:", so row "2:ab12" gives "ab12". The colon keeps slot 1 from matching a row
        /// such as "12:". The first match wins, and a missing list or row gives "".
        /// </summary>
        public static string Stored(List<string> powers, int slot)
        {
            if (powers == null) return "";
            string head = slot.ToString(CultureInfo.InvariantCulture) + ":";
            foreach (string row in powers)
                if (row != null && row.StartsWith(head, StringComparison.Ordinal))
                    return row.Substring(head.Length);
            return "";
        }

        /// <summary>
        /// Replaces the slot's row and drops any null rows on the way. An empty or null hash only
        /// clears the slot, which is how Submit and ArtStep remove a power. The list must not be
        /// null.
        /// </summary>
        public static void Store(List<string> powers, int slot, string hash)
        {
            string head = slot.ToString(CultureInfo.InvariantCulture) + ":";
            powers.RemoveAll(delegate (string row) { return row == null || row.StartsWith(head, StringComparison.Ordinal); });
            if (!string.IsNullOrEmpty(hash)) powers.Add(head + hash);
        }

        //How much Megin level one step of the bar needs.
        public static float LevelNeed(int level)
        {
            // Negative levels count as 0. Level 0 needs 1^1.5 * 0.5 + 0.5 = 1, level 3 needs 8 *
            // 0.5 + 0.5 = 4.5, and level 8 needs 27 * 0.5 + 0.5 = 14.
            return (float)Math.Pow(Math.Max(0, level) + 1, 1.5d) * 0.5f + 0.5f;
        }

        //The highest level a character holds, seconds elapsed and no stake.
        public static int LevelCeiling(int from, double seconds, float growth)
        {
            // The start is clamped to 0..100 and no time passed returns it unchanged. Growth is
            // clamped to 0.25..25 and doubled, so speed runs from 0.5 to 50.
            int level = Math.Max(0, Math.Min(100, from));
            if (seconds <= 0d) return level;
            double speed = Math.Max(0.25f, Math.Min(25f, growth)) * 2f;
            // The pool starts at a tenth of the maximum Megin, scaled by speed. Level 0 is read as
            // level 1 for the PowerRules lookups.
            double pool = PowerRules.MaxMegin(Math.Max(1, level)) / 10d * speed;
            double left = seconds;
            while (level < 100)
            {
                //Between use the pool settles back towards its cap.
                double sinking = 3d * PowerRules.Regen(Math.Max(1, level)) / 10d * speed;
                double need = LevelNeed(level);
                // Stops when the leftover pool plus all the remaining time cannot pay for the next
                // step. Otherwise the pool is used first and only the shortfall costs time. With
                // pool 2, need 4.5 and sinking 0.5 per second, 5 seconds are used and the pool is
                // left at 0.
                if (pool + left * sinking < need) break;
                double spend = Math.Max(0d, need - pool);
                pool = Math.Max(0d, pool - need);
                left -= spend / sinking;
                level++;
            }
            return level;
        }

        //What the server lets a character's own level read come to, and whether it cut the claim back.
        public static int AllowedLevel(LedgerRecord record, int reported, long now, float growth, out bool cut)
        {
            cut = false;
            reported = Math.Max(0, Math.Min(100, reported));
            // A record without one, or with level -1, has nothing to measure against, so the
            // clamped claim is taken as it stands and cut stays false.
            if (record == null || record.level < 0) return reported;
            // Elapsed time is the tick gap divided by ten million, and a now earlier than levelAt
            // counts as zero. The ceiling is then capped at 100 after adding LevelSlack.
            double seconds = Math.Max(0L, now - record.levelAt) / 10000000d;
            //A short run gets no gain to speak of from a slack of its own.
            int ceiling = Math.Min(100, LevelCeiling(record.level, seconds, growth) + LevelSlack);
            // Example: record level 10, a computed ceiling of 12 plus slack gives 15, so a report
            // of 20 comes back as 15 with cut set.
            if (reported > ceiling)
            {
                cut = true;
                return ceiling;
            }
            return reported;
        }

        //What the character may stand at without being cut back.
        public static int Accept(LedgerRecord record, LodgeState state, int reported, long now, float growth, out bool cut)
        {
            cut = false;
            // Below rank 2 the level is 0 and never checked. From rank 2 the allowed level is at
            // least 1.
            int level = state != null && state.rank >= 2 ? Math.Max(1, AllowedLevel(record, reported, now, growth, out cut)) : 0;
            // The record now measures from this call: the next AllowedLevel starts at the accepted
            // level and now. A record at -1 is tracked from here on.
            if (record != null)
            {
                record.level = level;
                record.peak = Math.Max(record.peak, level);
                record.levelAt = now;
                record.seenAt = now;
            }
            return level;
        }

        /// <summary>
        /// Nothing is open below rank 2 or without an affinity of 1..6. The configured cap is held
        /// to 1..SlotCount, so a cap of 0 still opens one slot, and the level's own slot count
        /// bounds it too.
        /// </summary>
        public static int SlotsOpen(LodgeState state, int level, int cap)
        {
            if (state == null || state.rank < 2 || !Known(state.aff)) return 0;
            return Math.Min(Budget.Slots(level), Math.Max(1, Math.Min(SlotCount, cap)));
        }

        public static int Bonus(LodgeState state, int slot, int level)
        {
            // Only a rank-4 character at level 100 gets the 5, and only on the slot chosen as
            // master.
            if (state == null || state.rank < 4 || level < 100 || state.master != slot) return 0;
            return 5;
        }

        /// <summary>
        /// Affinities 1..6 are Known. Only 1..5 are Common, so 6 is known but cannot be where a
        /// change of affinity ends up.
        /// </summary>
        public static bool Known(int affinity) { return affinity >= 1 && affinity <= 6; }

        public static bool Common(int affinity) { return affinity >= 1 && affinity <= 5; }

        public static HelloVerdict Hello(ServerRules rules, LedgerRecord record, long player, int level, LodgeState state, PowerSet powers, Affinity omen, long now, int contracts = 0, string artsHash = null)
        {
            var verdict = new HelloVerdict();
            // Missing parts are made empty first so every later step can read lists without null
            // checks. The verdict hands back the same state object the caller passed, or the new
            // one.
            state = state ?? new LodgeState();
            state.trials = state.trials ?? new List<string>();
            state.dayUsed = state.dayUsed ?? new List<string>();
            powers = powers ?? new PowerSet();
            powers.slots = powers.slots ?? new List<PowerDef>();
            verdict.State = state;
            // With the rules off, nothing is checked: the record comes back as given, possibly
            // null, and the single refusal "-1:off" stands for every slot.
            if (rules == null || !rules.On)
            {
                verdict.Record = record;
                verdict.Refused.Add("-1:off");
                return verdict;
            }
            bool fresh = record == null;
            if (fresh)
                record = new LedgerRecord { player = player, levelAt = now, level = rules.ServerRecord ? 0 : -1 };
            record.player = player;
            record.trials = record.trials ?? new List<string>();
            record.powers = record.powers ?? new List<string>();
            record.mastery = record.mastery ?? new List<string>();
            state.mastery = state.mastery ?? new List<string>();
            if (record.v < RecordVersion)
            {
                //Power descriptions gained tiers. Rows from before do not carry them,
                //so every owned power is agreed again under the bar it was taken on.
                record.powers.Clear();
                record.paidSlots = 0;
                state.paidSlots = 0;
                record.v = RecordVersion;
            }
            // Read before Accept overwrites seenAt with now. Taken after that call, the time since
            // the last visit would always be zero for mastery.
            long lastSeen = record.seenAt;
            verdict.Record = record;
            state.rank = Math.Max(0, Math.Min(4, state.rank));
            if (!Known(state.aff)) state.aff = 0;
            state.changes = Math.Max(0, state.changes);
            // The record wins outright here. Differences are only noted, and Pending shows that
            // the ledger has a change of affinity the character has not taken yet.
            if (rules.ServerRecord)
            {
                if (state.rank != record.rank || state.aff != record.aff || state.changes != record.changes)
                    verdict.Notes.Add("the server record replaced rank " + state.rank + ", affinity " + state.aff + ", changes " + state.changes);
                verdict.Pending = record.changes > state.changes;
                state.rank = record.rank;
                state.aff = record.aff;
                state.changes = record.changes;
                state.changedAt = record.changedAt;
                state.swornAt = record.swornAt;
                state.paidSlots = record.paidSlots;
                state.master = record.master;
                state.trials = new List<string>(record.trials);
            }
            else
            {
                Merge(verdict, record, state, omen, fresh);
            }
            //The reading between two is a promise that leads somewhere, not a word of its own.
            if (state.between != 0 && !WheelRules.Adjacent((Affinity)state.aff, (Affinity)state.between))
            {
                verdict.Notes.Add("the reading between " + state.aff + " and " + state.between + " is not on the wheel, cleared");
                state.between = 0;
            }
            // A pending change drops all powers the client sent. Sift then keeps none of them, and
            // only with ServerRecord do the stored rows carry over.
            if (verdict.Pending) powers = new PowerSet();
            // Keeps the four bits for slots 0..3 and drops any others a client may hold.
            state.paidSlots &= 15;
            bool cut;
            int allowed = Accept(record, state, level, now, rules.Growth, out cut);
            if (cut) verdict.Notes.Add("Megin level " + level + " cut back to " + allowed);
            verdict.Level = allowed;
            // Clears the master slot unless the Bonus conditions could hold, so a stale choice
            // cannot keep its bonus after a level cut or a rank drop.
            if (state.master < 0 || state.master >= SlotCount || state.rank < 4 || allowed < 100)
                state.master = -1;
            // The settled state is copied into the record before the later steps, which read and
            // write both.
            record.rank = state.rank;
            record.aff = state.aff;
            record.changes = state.changes;
            record.changedAt = state.changedAt;
            record.swornAt = state.swornAt;
            record.paidSlots = state.paidSlots;
            record.master = state.master;
            int taken = StanceRules.Sift(state, allowed);
            if (taken > 0)
                verdict.Notes.Add(taken + " Megin stance(s) were taken back, their rank, level or order was not met");
            // With ServerRecord the record's trials were already copied into the state. Otherwise
            // the character's trials become the record's.
            if (!rules.ServerRecord) record.trials = new List<string>(state.trials);
            SettlePath(verdict, rules, record, state, allowed, contracts, fresh);
            SettleArts(verdict, rules, record, state, fresh);
            // Arts are matched when the client sent no arts hash or the same one as the server's
            // ArtBook.
            Sift(verdict, rules, record, state, powers, allowed, artsHash == null || artsHash == ArtBook.Hash);
            // Mastery runs last because it reads the powers Sift accepted into the verdict.
            SettleMastery(verdict, rules, record, state, allowed, fresh, Math.Max(0L, now - lastSeen) / 10000000d);
            return verdict;
        }

        /// <summary>
        /// Merges when the server does not own the record. A ledger with more affinity changes wins
        /// and marks the change pending. At equal counts paid slots are ORed together, and
        /// changedAt becomes the later of the two.
        /// </summary>
        static void Merge(HelloVerdict verdict, LedgerRecord record, LodgeState state, Affinity omen, bool fresh)
        {
            if (record.changes > state.changes)
            {
                verdict.Pending = true;
                verdict.Notes.Add("the ledger holds a change of affinity the character has not taken yet");
                state.changes = record.changes;
                state.aff = record.aff;
                state.master = -1;
                state.paidSlots = record.paidSlots;
            }
            else if (state.changes == record.changes && !fresh)
            {
                state.paidSlots |= record.paidSlots;
            }
            long changedAt = Math.Max(state.changedAt, record.changedAt);
            state.changedAt = changedAt;
            record.changedAt = changedAt;
            // Below rank 2 no affinity is held. An affinity of 0 stays, since there is nothing to
            // check it against.
            if (state.rank < 2) { state.aff = 0; return; }
            //Sworn before the server kept a record: nothing to match against, both stick.
            if (state.aff == 0) return;
            // Before any change the affinity must be the omen's, unless the omen is 0.
            if (state.changes == 0)
            {
                if ((int)omen != 0 && state.aff != (int)omen)
                {
                    verdict.Notes.Add("affinity " + state.aff + " does not match the omen, set to " + (int)omen);
                    state.aff = (int)omen;
                }
            }
            else if (!fresh && record.changes == state.changes && Common(record.aff) && record.aff != state.aff)
            {
                verdict.Notes.Add("affinity " + state.aff + " does not match the ledger, set to " + record.aff);
                state.aff = record.aff;
            }
            else if (Common(state.aff) == false)
            {
                //A change can only land on one of the five other peoples.
                int landing = Common((int)omen) ? (int)omen : 1;
                verdict.Notes.Add("affinity " + state.aff + " cannot follow a change, set to " + landing);
                state.aff = landing;
            }
        }

        //The path is chosen, refunded and reset by the server, the character only reports kills and stages.
        static void SettlePath(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, int level, int contracts, bool fresh)
        {
            // Lists are defaulted before the Paths check, so a record always leaves with non-null
            // path lists even when paths are off. When they are off, nothing is copied either way.
            PathRules.Mend(state);
            record.path = record.path ?? "";
            record.perks = record.perks ?? new List<string>();
            record.stats = record.stats ?? new List<string>();
            if (!rules.Paths)
            {
                return;
            }
            // The ledger wins when it has more path changes, or on a fork: same count, both not
            // new, but a different non-empty path.
            bool ledger = record.pathChanges > state.pathChanges;
            bool fork = !fresh && record.pathChanges == state.pathChanges && record.path.Length > 0 && record.path != state.path;
            if (rules.ServerRecord || ledger || fork)
            {
                //A fork leaves the server nothing to read the kills again with, the record decides.
                if (!rules.ServerRecord && state.path != record.path)
                    verdict.Notes.Add("path " + (state.path.Length > 0 ? state.path : "none") + " does not match the ledger, set to " + (record.path.Length > 0 ? record.path : "none"));
                state.path = record.path;
                state.perks = new List<string>(record.perks);
                state.stats = new List<string>(record.stats);
            }
            if (rules.ServerRecord)
            {
                state.pathChanges = record.pathChanges;
                state.pathAt = record.pathAt;
                state.burned = record.burned;
            }
            else
            {
                // Without ServerRecord the counters only grow, so a side that lost a change or a
                // burn cannot take it back.
                state.pathChanges = Math.Max(state.pathChanges, record.pathChanges);
                state.pathAt = Math.Max(state.pathAt, record.pathAt);
                state.burned = Math.Max(state.burned, record.burned);
            }
            // Steps that the level and contracts no longer pay for are taken back before the
            // result is written to the record.
            int dropped = PathRules.Sift(state, level, contracts);
            if (dropped > 0)
                verdict.Notes.Add(dropped + " path step(s) were taken back, the rank or the points did not cover them");
            KeepPath(record, state);
        }

        /// <summary>
        /// Copies the state's path into the record as fresh lists, so later changes to one do not
        /// reach the other.
        /// </summary>
        public static void KeepPath(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null) return;
            PathRules.Mend(state);
            record.path = state.path;
            record.perks = new List<string>(state.perks);
            record.stats = new List<string>(state.stats);
            record.pathChanges = state.pathChanges;
            record.pathAt = state.pathAt;
            record.burned = state.burned;
        }

        /// <summary>
        /// Handles one path request and returns "" on success or a short problem word. The state is
        /// sifted first so the step is judged on what the character can still pay for. The record
        /// is written only on success, and negative coins count as 0.
        /// </summary>
        public static string PathStep(ServerRules rules, LedgerRecord record, LodgeState state, string op, string arg, int level, int contracts, int coins, long now, out int fee)
        {
            fee = 0;
            if (rules == null || !rules.On || !rules.Paths) return "off";
            if (record == null || state == null) return "rank";
            PathRules.Sift(state, level, contracts);
            string problem;
            switch (op ?? "")
            {
                case "choose":
                    problem = PathRules.Choose(state, arg, Math.Max(0, coins), now, rules.PathCoin, rules.PathWait, rules.PathBurn, out fee);
                    break;
                case "perk":
                    problem = PathRules.Take(state, arg, level, contracts);
                    break;
                case "stat":
                    problem = PathRules.Raise(state, arg, level, contracts);
                    break;
                default:
                    problem = "path";
                    break;
            }
            if (problem.Length == 0) KeepPath(record, state);
            return problem;
        }

        static void SettleArts(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, bool fresh)
        {
            ArtRules.Mend(state);
            record.arts = record.arts ?? new List<string>();
            record.artTrials = record.artTrials ?? new List<string>();
            record.artBurned = record.artBurned ?? new List<string>();
            record.artSpent = record.artSpent ?? new List<string>();
            // With ServerRecord, learned arts and their trials come from the record. Burned and
            // spent entries are always the union of both sides, so one recorded on either side is
            // kept.
            if (rules.ServerRecord)
            {
                state.arts = new List<string>(record.arts);
                state.artTrials = new List<string>(record.artTrials);
            }
            state.artBurned = ArtRules.Union(state.artBurned, record.artBurned);
            state.artSpent = ArtRules.Union(state.artSpent, record.artSpent);
            record.eaten = record.eaten ?? new List<string>();
            // Eaten powers come from the record unless this is a new record without ServerRecord,
            // where the character's list is the only one there is.
            if (rules.ServerRecord || !fresh) state.eaten = new List<string>(record.eaten);
            if (ArtRules.SiftEaten(state) > 0) verdict.Notes.Add("eaten powers that are not allowed were dropped");
            int dropped = ArtRules.Sift(state);
            if (dropped > 0)
                verdict.Notes.Add(dropped + " unknown Megin art entr(ies) were dropped");
            KeepArts(record, state);
        }

        /// <summary>
        /// Copies every art list from state to record as new lists, after Mend has filled in
        /// missing ones.
        /// </summary>
        public static void KeepArts(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null) return;
            ArtRules.Mend(state);
            record.arts = new List<string>(state.arts);
            record.artTrials = new List<string>(state.artTrials);
            record.artBurned = new List<string>(state.artBurned);
            record.artSpent = new List<string>(state.artSpent);
            record.eaten = new List<string>(state.eaten);
        }

        /// <summary>
        /// Handles one art request: learn, reswear, eat, or losing a sworn power by burn, spend or
        /// duel. The record is written only on success. An unknown op or an unreadable slot returns
        /// "slot" with nothing changed.
        /// </summary>
        public static string ArtStep(ServerRules rules, LedgerRecord record, LodgeState state, PowerSet powers, string op, string arg, ArtAsk ask, out int fee)
        {
            fee = 0;
            if (rules == null || !rules.On || !ArtRules.CatalogOn) return "off";
            if (record == null || state == null) return "rank";
            ArtRules.Mend(state);
            string problem;
            switch (op)
            {
                case "learn":
                    problem = ArtRules.Learn(ArtBook.Art(arg), state, ask, out fee);
                    break;
                case "reswear":
                    problem = ArtRules.Reswear(ArtBook.Art(arg), state, ask, out fee);
                    break;
                case "eat":
                    problem = ArtRules.EatProblem(state, arg);
                    if (problem.Length == 0) state.eaten.Add(arg);
                    break;
                case "burn":
                case "spend":
                case "duel":
                {
                    int slot;
                    // The argument is a slot number from 0 to 3. When no power sits there, Find
                    // gives null and ArtRules.Lose decides.
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot) || slot < 0 || slot >= SlotCount || powers == null || powers.slots == null) return "slot";
                    PowerDef def = powers.slots.Find(delegate (PowerDef p) { return p != null && p.slot == slot; });
                    problem = ArtRules.Lose(def, state, op);
                    // A lost power leaves the approved set and its stored row, and its mastery is
                    // dropped on both sides, so a later power in that slot starts from zero uses.
                    if (problem.Length == 0)
                    {
                        powers.slots.Remove(def);
                        record.powers = record.powers ?? new List<string>();
                        Store(record.powers, slot, "");
                        record.mastery = record.mastery ?? new List<string>();
                        state.mastery = state.mastery ?? new List<string>();
                        MasteryRules.Drop(record.mastery, slot);
                        MasteryRules.Drop(state.mastery, slot);
                    }
                    break;
                }
                default:
                    return "slot";
            }
            if (problem.Length == 0) KeepArts(record, state);
            return problem;
        }

        /// <summary>
        /// The trial is written on the state first and then copied into the record.
        /// </summary>
        public static void PassTrial(LedgerRecord record, LodgeState state, string master)
        {
            ArtRules.PassTrial(state, master);
            KeepArts(record, state);
        }

        /// <summary>
        /// Checks each slot the client sent and builds the record's new rows from the ones that
        /// pass. A second power in the same slot is refused and the first is kept. Refusals read
        /// "slot:problem".
        /// </summary>
        static void Sift(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, PowerSet powers, int level, bool artsMatch)
        {
            int open = SlotsOpen(state, level, rules.Slots);
            Affinity aff = (Affinity)state.aff;
            var seen = new HashSet<int>();
            var keep = new List<string>();
            foreach (PowerDef def in powers.slots)
            {
                if (def == null) continue;
                string slotText = def.slot.ToString(CultureInfo.InvariantCulture);
                if (!seen.Add(def.slot))
                {
                    verdict.Refused.Add(slotText + ":slot");
                    continue;
                }
                string problem = Budget.Problem(def, aff, level, open, Bonus(state, def.slot, level), state.rank);
                if (problem.Length == 0) problem = ArtRules.StateProblem(def, state, artsMatch);
                // Hashed before nulls are replaced below. Hash already reads null as empty, so the
                // stored row matches the filled-in power.
                string hash = Hash(def);
                // With ServerRecord, a power must also match the row stored for its slot, so only
                // powers agreed through Submit get through.
                if (problem.Length == 0 && rules.ServerRecord && Stored(record.powers, def.slot) != hash) problem = "slot";
                if (problem.Length > 0)
                {
                    verdict.Refused.Add(slotText + ":" + problem);
                    continue;
                }
                //The cost shown to the client is the one the server computed.
                def.cost = Budget.Cost(def, aff);
                def.mods = def.mods ?? new List<PartRank>();
                def.oaths = def.oaths ?? new List<string>();
                def.name = def.name ?? "";
                def.arg = def.arg ?? "";
                def.tier = def.tier ?? "";
                verdict.Powers.slots.Add(def);
                keep.Add(slotText + ":" + hash);
            }
            // With ServerRecord, a stored row for a slot that kept nothing is carried over, so a
            // refusal here does not lose a power that was paid for.
            if (rules.ServerRecord)
                for (int index = 0; index < SlotCount; index++)
                {
                    string row = Stored(record.powers, index);
                    if (row.Length > 0 && Stored(keep, index).Length == 0)
                        keep.Add(index.ToString(CultureInfo.InvariantCulture) + ":" + row);
                }
            record.powers = keep;
        }

        /// <summary>
        /// Settles mastery counts for each approved power with a known shape. The character's count
        /// and the record's are both read under the current hash, so a changed power counts from
        /// zero. Rows that settle at 0 are left out.
        /// </summary>
        static void SettleMastery(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, int level, bool fresh, double seconds)
        {
            Affinity aff = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            var keep = new List<string>();
            foreach (PowerDef def in verdict.Powers.slots)
            {
                ShapeInfo info = Catalog.Shape(def.shape);
                if (info == null) continue;
                string hash = Hash(def);
                int given = MasteryRules.Uses(state.mastery, def.slot, hash);
                int kept = MasteryRules.Uses(record.mastery, def.slot, hash);
                int share = Budget.FamilyPercent(aff, info.family);
                int settled;
                if (rules.ServerRecord)
                {
                    // With ServerRecord the record's count stands, held to the most the family
                    // share allows, and the character's claim is ignored.
                    settled = Math.Min(kept, MasteryRules.Most(share));
                }
                else
                {
                    // Otherwise the character may claim more than the record holds, as far as
                    // MasteryRules.Clip allows for the seconds since the last visit and this
                    // cooldown. The result is never below the capped record count.
                    float cooldown = PowerRules.Resolve(def, aff, level, Growth.MasterySteps.Count, rules.Paths ? state : null).Cooldown;
                    settled = Math.Max(Math.Min(kept, MasteryRules.Most(share)), MasteryRules.Clip(given, kept, seconds, cooldown, share, fresh));
                }
                if (settled < given)
                    verdict.Notes.Add("mastery of slot " + def.slot + " cut from " + given + " to " + settled + " uses");
                if (settled > 0) keep.Add(MasteryRules.Row(def.slot, hash, settled));
            }
            // State and record each get their own copy of the settled rows.
            state.mastery = keep;
            record.mastery = new List<string>(keep);
            SettleTechMastery(verdict, rules, record, state, fresh, seconds);
        }

        /// <summary>Sworn techniques are built the same way, their own mastery lines for a different kind of exchange.</summary>
        static void SettleTechMastery(HelloVerdict verdict, ServerRules rules, LedgerRecord record, LodgeState state, bool fresh, double seconds)
        {
            state.techMastery = state.techMastery ?? new List<string>();
            record.techMastery = record.techMastery ?? new List<string>();
            var keep = new List<string>();
            // Techniques are not tied to an affinity family, so they are capped as if the share
            // were 100.
            int most = MasteryRules.Most(100);
            foreach (ArtInfo art in ArtBook.Arts)
            {
                // Only techniques the character has learned are settled. Rows for others are
                // dropped when the lists are replaced below.
                if (!art.technique || !ArtRules.TechniqueKnown(state, art)) continue;
                int given = ArtRules.TechUses(state.techMastery, art.id);
                int kept = ArtRules.TechUses(record.techMastery, art.id);
                int settled = rules.ServerRecord
                    ? Math.Min(kept, most)
                    : Math.Max(Math.Min(kept, most), MasteryRules.Clip(given, kept, seconds, Math.Max(TechUseGap, art.cooldown), 100, fresh));
                if (settled < given)
                    verdict.Notes.Add("mastery of the technique " + art.id + " cut from " + given + " to " + settled + " uses");
                if (settled > 0) keep.Add(ArtRules.TechRow(art.id, settled));
            }
            state.techMastery = keep;
            record.techMastery = new List<string>(keep);
        }

        /// <summary>
        /// Gives 0 for a null state or power, and for a power whose hash has no row.
        /// </summary>
        public static int MasteryUses(LodgeState state, PowerDef def)
        {
            return state != null && def != null ? MasteryRules.Uses(state.mastery, def.slot, Hash(def)) : 0;
        }

        /// <summary>
        /// Returns 0 when there is no state or the shape is unknown. The master bonus and the
        /// rank's cap are passed on to MasteryRules.Rank.
        /// </summary>
        public static int MasteryRank(LodgeState state, PowerDef def, int level)
        {
            ShapeInfo info = def != null ? Catalog.Shape(def.shape) : null;
            if (state == null || info == null) return 0;
            Affinity aff = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            return MasteryRules.Rank(MasteryUses(state, def), Budget.FamilyPercent(aff, info.family), Bonus(state, def.slot, level) > 0, Growth.MasteryCap(state.rank));
        }

        /// <summary>Counts a use of a sworn power, refusing one that comes faster than the server will believe.</summary>
        public static string Use(ServerRules rules, LedgerRecord record, LodgeState state, PowerSet approved, int slot, int level, double nowSeconds, UseLog log, bool counts, out int uses, out string combo)
        {
            uses = 0;
            combo = "";
            if (rules == null || !rules.On) return "off";
            // Any missing input or a slot outside 0..3 gives "slot", and the mastery lists are not
            // touched.
            if (record == null || state == null || approved == null || approved.slots == null || log == null || slot < 0 || slot >= SlotCount) return "slot";
            PowerDef def = approved.slots.Find(delegate (PowerDef p) { return p != null && p.slot == slot; });
            ShapeInfo info = def != null ? Catalog.Shape(def.shape) : null;
            if (info == null) return "slot";
            record.mastery = record.mastery ?? new List<string>();
            state.mastery = state.mastery ?? new List<string>();
            Affinity aff = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            string hash = Hash(def);
            // The count starts from the record, not the character's state, and both are then set
            // to the new value.
            uses = MasteryRules.Uses(record.mastery, slot, hash);
            // The cooldown depends on the current mastery rank, so the shortest believable gap
            // shrinks or grows as that rank changes.
            float cooldown = PowerRules.Resolve(def, aff, level, MasteryRank(state, def, level), rules.Paths ? state : null).Cooldown;
            int ceiling = MasteryRules.Most(Budget.FamilyPercent(aff, info.family));
            // Example: cooldown 4 s gives a limit of 2.9 s, so a use 2.5 s after the last one in
            // this slot is too fast.
            if (nowSeconds - log.At[slot] < cooldown * UseGap - UseGrace)
            {
                //A run too fast to be told apart is still counted once, taken against the walls it reached.
                if (!counts || log.Counted[slot]) return "wait";
                // Counted blocks any more fast uses until a use at a normal pace. log.At is not
                // moved, so the window stays tied to the last use at a normal pace.
                log.Counted[slot] = true;
                uses = Math.Min(uses + 1, ceiling);
                //the record is the carry-over between sessions. When the character is wrong about it
                //the verdict below says so and the next session is built on the verified number.
                MasteryRules.Set(record.mastery, slot, hash, uses);
                MasteryRules.Set(state.mastery, slot, hash, uses);
                return "";
            }
            // A combo needs an earlier use in a different slot. The same slot twice gives no
            // previous power.
            PowerDef last = log.Last >= 0 && log.Last != slot
                ? approved.slots.Find(delegate (PowerDef d) { return d != null && d.slot == log.Last; })
                : null;
            ComboInfo combination = ComboRules.Find(aff, state.rank, last, def, nowSeconds - log.LastAt, nowSeconds - log.ComboAt);
            if (combination != null)
            {
                combo = combination.id;
                log.ComboAt = nowSeconds;
            }
            log.At[slot] = nowSeconds;
            log.Last = slot;
            log.LastAt = nowSeconds;
            // A shape that does not strike counts even when counts is false. A striking shape
            // counts only when the caller says so.
            log.Counted[slot] = counts || !info.strikes;
            if (log.Counted[slot])
            {
                uses = Math.Min(uses + 1, ceiling);
                MasteryRules.Set(record.mastery, slot, hash, uses);
                MasteryRules.Set(state.mastery, slot, hash, uses);
            }
            return "";
        }

        /// <summary>
        /// Agrees a power for one slot. It returns "" and sets cost, and a fee when an already paid
        /// slot is changed. Accept runs first, so the level is checked and the record's times move
        /// to now even if the power is then refused.
        /// </summary>
        public static string Submit(ServerRules rules, LedgerRecord record, LodgeState state, PowerDef def, int level, int coins, long now, out int cost, out int fee, bool artsMatch = true)
        {
            cost = 0;
            fee = 0;
            if (rules == null || !rules.On) return "off";
            if (record == null || state == null) return "rank";
            if (def == null || def.slot < 0 || def.slot >= SlotCount) return "slot";
            record.powers = record.powers ?? new List<string>();
            int allowed; bool cut;
            allowed = Accept(record, state, level, now, rules.Growth, out cut);
            record.mastery = record.mastery ?? new List<string>();
            state.mastery = state.mastery ?? new List<string>();
            // An empty shape clears the slot: no fee, and its stored row and mastery are gone.
            if (string.IsNullOrEmpty(def.shape))
            {
                Store(record.powers, def.slot, "");
                MasteryRules.Drop(record.mastery, def.slot);
                MasteryRules.Drop(state.mastery, def.slot);
                return "";
            }
            Affinity aff = Known(state.aff) ? (Affinity)state.aff : Affinity.None;
            string problem = Budget.Problem(def, aff, allowed, SlotsOpen(state, allowed, rules.Slots), Bonus(state, def.slot, allowed), state.rank);
            if (problem.Length == 0) problem = ArtRules.StateProblem(def, state, artsMatch);
            if (problem.Length > 0) return problem;
            cost = Budget.Cost(def, aff);
            string hash = Hash(def);
            int bit = 1 << def.slot;
            // The first power in a slot is free. Changing a paid slot to a different hash costs
            // cost * 100: cost 7 means 700 coins. Sending the same power again costs nothing.
            if ((record.paidSlots & bit) != 0 && Stored(record.powers, def.slot) != hash) fee = cost * 100;
            // Too few coins stops here with nothing stored, though cost and fee are already set
            // for the caller.
            if (coins < fee) return "coin";
            // Mastery is kept only when the same power is submitted again.
            if (Stored(record.powers, def.slot) != hash)
            {
                MasteryRules.Drop(record.mastery, def.slot);
                MasteryRules.Drop(state.mastery, def.slot);
            }
            Store(record.powers, def.slot, hash);
            record.paidSlots |= bit;
            // Fees add up in the record so Refund can give back half of them after a change of
            // affinity.
            record.fees += fee;
            state.paidSlots = record.paidSlots;
            def.cost = cost;
            return "";
        }

        public static void BeforeChange(LedgerRecord record, LodgeState state)
        {
            //The ledger carries the count further than the character holds it.
            if (record == null || state == null) return;
            // Each value is raised to the record's, never lowered, so the change about to happen
            // is counted after the ledger's last one.
            state.changes = Math.Max(state.changes, record.changes);
            state.changedAt = Math.Max(state.changedAt, record.changedAt);
        }

        public static int Refund(LedgerRecord record)
        {
            // Integer half, with a negative total read as 0: 701 gives 350.
            return record != null ? Math.Max(0, record.fees) / 2 : 0;
        }

        public static int LevelsLost(int current, int after)
        {
            // The level after is counted as at least 1: from 40 to 0 loses 39, and a higher level
            // after loses nothing.
            return Math.Max(0, current - Math.Max(1, after));
        }

        /// <summary>
        /// Writes a finished change of affinity into the record. Powers, mastery and fees start
        /// empty, so a later Refund gives 0 until new fees are paid.
        /// </summary>
        public static void AfterChange(LedgerRecord record, LodgeState state, int levelAfter, int lost, int coin, int refund, long now)
        {
            if (record == null || state == null) return;
            record.aff = state.aff;
            record.changes = state.changes;
            record.changedAt = state.changedAt;
            record.master = state.master;
            record.paidSlots = state.paidSlots;
            record.powers = new List<string>();
            record.mastery = new List<string>();
            state.mastery = new List<string>();
            record.fees = 0;
            // Level and peak restart at the new level, at least 1, with the times set to now, so
            // AllowedLevel measures growth from the change.
            record.level = Math.Max(1, levelAfter);
            record.peak = record.level;
            record.levelAt = now;
            record.seenAt = now;
            record.lastLost = lost;
            record.lastCoin = coin;
            record.lastRefund = refund;
            record.lastLevel = record.level;
        }

        /// <summary>
        /// Copies the sworn rank, affinity and master into the record, with trials as a new list,
        /// or empty when the state has none.
        /// </summary>
        public static void AfterSwear(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null) return;
            record.rank = state.rank;
            record.aff = state.aff;
            record.swornAt = state.swornAt;
            record.master = state.master;
            record.trials = new List<string>(state.trials ?? new List<string>());
        }
    }
}
