/*
 * Recognises admin op strings, splits them into an op, a number and a target name, and then edits
 * a player's stored progress. StateOf builds a separate LodgeState from a LedgerRecord. SetRank,
 * Max and ClearTimers change that state, and Keep or KeepRank write it back into the record. Level
 * changes go through ClampLevel, so stored levels stay between 1 and TopLevel. Fresh, FreshQuests
 * and FreshArena build or blank records for a reset, and MaxQuests and ClearQuestTimers edit the
 * quest record directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public static class AdminRules
    {
        /// <summary>
        /// Every classifier below compares with ==, so matching is ordinal and case-sensitive:
        /// "MAX" or " max" is not OpMax.
        /// </summary>
        public const string OpMax = "max", OpReset = "reset", OpHelp = "help", OpClearTimers = "cleartimers", OpClearedFor = "cleared_for", NoPlayer = "no_player", NotAdmin = "admin";

        public const string OpLevel = "level", OpAdd = "add", OpRank = "rank", OpWipe = "wipe", OpState = "state", OpLevelFor = "level_for", OpRankFor = "rank_for", OpResetFor = "reset_for", BadArgs = "args";

        // The build's known top level; ClampLevel never goes past it.
        public const int TopLevel = 100;

        public const int CoinFloor = 2000;

        /// <summary>
        /// True only for max, reset and cleartimers; any other string, including null, gives false.
        /// </summary>
        public static bool Known(string op)
        {
            return op == OpMax || op == OpReset || op == OpClearTimers;
        }

        /// <summary>
        /// True only for level, add, rank, wipe and state, the ops that name a player after the op.
        /// </summary>
        public static bool Targeted(string op)
        {
            return op == OpLevel || op == OpAdd || op == OpRank || op == OpWipe || op == OpState;
        }

        // How many whole numbers trail the name.
        public static int Numbers(string op)
        {
            // state expects four numbers, level, rank, level_for and rank_for expect one, and
            // every other op expects zero.
            if (op == OpState)
            {
                return 4;
            }
            return op == OpLevel || op == OpRank || op == OpLevelFor || op == OpRankFor ? 1 : 0;
        }

        // Ops that only read.
        public static bool InfoOnly(string op)
        {
            return op == OpState || op == OpLevelFor || op == OpRankFor || op == OpResetFor;
        }

        /// <summary>
        /// Level, add and rank: the ops whose target text starts with a number, which is the form
        /// ParseTarget reads when numbered is true.
        /// </summary>
        public static bool Numbered(string op)
        {
            return op == OpLevel || op == OpAdd || op == OpRank;
        }

        // Splits the target off the front: "5 name" numbered, "name" otherwise. A bad number fails.
        public static bool ParseTarget(string rest, bool numbered, out int number, out string name)
        {
            number = 0;
            name = "";
            // A null rest reads as empty; in non-numbered mode the whole trimmed text becomes the
            // name and the call succeeds even when it is empty.
            string text = (rest ?? "").Trim();
            if (!numbered)
            {
                name = text;
                return true;
            }
            int space = text.IndexOf(' ');
            // Example: "  12 old bob " trims to "12 old bob", the space is at 2, number is 12 and
            // name is "old bob"; with no space the whole text must be the number and name stays
            // "". NumberStyles.Integer allows a sign, so "-3 bob" gives -3, and the invariant
            // culture keeps parsing the same on every locale.
            if (!int.TryParse(space > 0 ? text.Substring(0, space) : text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                return false;
            }
            // The text is already trimmed, so space is never 0; -1 means there is no name part.
            name = space > 0 ? text.Substring(space + 1).Trim() : "";
            return true;
        }

        // Clamps a level into the build's known rails; add overflows through long first.
        public static int ClampLevel(int level)
        {
            // Example: 0 becomes 1, 250 becomes 100, 42 stays 42.
            return Math.Max(1, Math.Min(TopLevel, level));
        }

        public static int AddLevel(int current, int amount)
        {
            // A current level below 1 counts as 1, so Fresh's -1 or 0 plus 5 gives 6; the sum is
            // taken in long so AddLevel(100, int.MaxValue) cannot wrap negative and ends at
            // TopLevel.
            long sum = (long)Math.Max(1, current) + amount;
            return ClampLevel((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, sum)));
        }

        // Pins a stored level and its peak and timestamps to one coherent value.
        public static void SetLevel(LedgerRecord record, int level, long now)
        {
            if (record == null)
            {
                return;
            }
            record.level = ClampLevel(level);
            record.peak = Math.Max(record.peak, record.level);
            record.levelAt = now;
            record.seenAt = now;
        }

        public static void SetRank(LodgeState state, int rank, long now)
        {
            if (state == null)
            {
                return;
            }
            // Rank is clamped to 0..4, so SetRank(state, 9, t) gives 4. swornAt is set only the
            // first time rank reaches 1 or more. Dropping below 2 resets aff to 0, and dropping
            // below 4 sets master to -1.
            state.rank = Math.Max(0, Math.Min(4, rank));
            if (state.rank >= 1 && state.swornAt <= 0L)
            {
                state.swornAt = now;
            }
            if (state.rank < 2)
            {
                state.aff = 0;
            }
            if (state.rank < 4)
            {
                state.master = -1;
            }
        }

        /// <summary>
        /// Copies only the four rank fields; level, trials, mastery and path in the record are left
        /// as they were.
        /// </summary>
        public static void KeepRank(LedgerRecord record, LodgeState state)
        {
            if (record == null || state == null)
            {
                return;
            }
            record.rank = state.rank;
            record.aff = state.aff;
            record.master = state.master;
            record.swornAt = state.swornAt;
        }

        /// <summary>
        /// A null record yields a default state. Each list is copied into a new one, so edits to
        /// the state do not reach the record's lists. Null lists become empty and a null path
        /// becomes "". pathAt and burned are not read from the record.
        /// </summary>
        public static LodgeState StateOf(LedgerRecord record)
        {
            LodgeState state = new LodgeState();
            if (record == null)
            {
                return state;
            }
            state.rank = record.rank;
            state.aff = record.aff;
            state.changes = record.changes;
            state.changedAt = record.changedAt;
            state.swornAt = record.swornAt;
            state.paidSlots = record.paidSlots;
            state.master = record.master;
            state.trials = new List<string>(record.trials ?? new List<string>());
            state.path = record.path ?? "";
            state.perks = new List<string>(record.perks ?? new List<string>());
            state.stats = new List<string>(record.stats ?? new List<string>());
            state.mastery = new List<string>(record.mastery ?? new List<string>());
            return state;
        }

        // Splits "op:target" into the op and its target.
        public static string BaseOp(string op, out string target)
        {
            string text = op ?? "";
            int colon = text.IndexOf(':');
            target = colon > 0 ? text.Substring(colon + 1).Trim() : "";
            return colon > 0 ? text.Substring(0, colon) : text;
        }

        /// <summary>
        /// Zeroes only pathAt and changedAt; rank, path and lists are untouched.
        /// </summary>
        public static void ClearTimers(LodgeState state)
        {
            if (state == null)
            {
                return;
            }
            state.pathAt = 0L;
            state.changedAt = 0L;
        }

        public static void ClearQuestTimers(QuestRecord record)
        {
            if (record == null)
            {
                return;
            }
            // The exam record is created if missing so its two timestamps can be zeroed, and taken
            // and daily are replaced with new empty lists rather than cleared in place.
            record.exam = record.exam ?? new ExamRecord();
            record.exam.retryAt = 0L;
            record.exam.failedAt = 0L;
            record.abandonedAt = 0L;
            record.callingAt = 0L;
            record.taken = new List<string>();
            record.daily = new List<string>();
        }

        // The path matching an affinity, else the first path there is.
        public static string PathFor(int aff)
        {
            // The int is cast to Affinity and lowercased to compare with path.aff. A value with no
            // named member prints as its digits. With no paths at all the result is "".
            string name = ((Affinity)aff).ToString().ToLowerInvariant();
            foreach (PathInfo path in Growth.Paths)
            {
                if (path.aff == name)
                {
                    return path.id;
                }
            }
            return Growth.Paths.Count > 0 ? Growth.Paths[0].id : "";
        }

        /// <summary>
        /// Fills a state to full progress: rank 4, master 0, 15 paid slots, a trial for every
        /// stance StanceRules.Knows reports missing, all perks and stat ranks of a path, and
        /// mastery for each power. The current aff is kept when Validation.Known accepts it;
        /// otherwise omen is used, falling back to Styrkr.
        /// </summary>
        public static void Max(LodgeState state, PowerSet powers, Affinity omen, long now)
        {
            if (state == null)
            {
                return;
            }
            PathRules.Mend(state);
            // Both lists must be non-null before the loop adds trials and MasteryRules.Set writes
            // into mastery.
            state.trials = state.trials ?? new List<string>();
            state.mastery = state.mastery ?? new List<string>();
            state.rank = 4;
            if (!Validation.Known(state.aff))
            {
                state.aff = (int)(Validation.Known((int)omen) ? omen : Affinity.Styrkr);
            }
            if (state.swornAt <= 0L)
            {
                state.swornAt = now;
            }
            state.paidSlots = 15;
            state.master = 0;
            foreach (StanceInfo stance in Growth.Stances)
            {
                if (!StanceRules.Knows(state, stance.id))
                {
                    state.trials.Add(StanceRules.TrialOf(stance.id));
                }
            }
            // The current path is kept if Growth.Path finds it; otherwise the path matching the
            // affinity is used. When neither resolves, perks and stats are left as they were.
            PathInfo path = Growth.Path(state.path) ?? Growth.Path(PathFor(state.aff));
            if (path != null)
            {
                state.path = path.id;
                state.perks = new List<string>();
                foreach (PerkInfo perk in path.perks)
                {
                    state.perks.Add(perk.id);
                }
                state.stats = new List<string>();
                foreach (StatLine line in path.stats)
                {
                    PathRules.SetStat(state.stats, line.id, line.ranks);
                }
            }
            state.burned = 0;
            state.pathAt = 0L;
            // Without powers, everything above is already applied and only mastery is left
            // unchanged.
            if (powers == null || powers.slots == null)
            {
                return;
            }
            Affinity own = (Affinity)state.aff;
            foreach (PowerDef power in powers.slots)
            {
                // Powers that are null or whose shape is not in the Catalog are skipped.
                ShapeInfo shape = power == null ? null : Catalog.Shape(power.shape);
                if (shape != null)
                {
                    MasteryRules.Set(state.mastery, power.slot, Validation.Hash(power), MasteryRules.Most(Budget.FamilyPercent(own, shape.family)));
                }
            }
        }

        /// <summary>
        /// Writes the whole state back along with a level, and copies the lists so the record does
        /// not share them with the state. Path fields are copied through Validation.KeepPath. The
        /// level is stored as given, without ClampLevel, while peak still only rises.
        /// </summary>
        public static void Keep(LedgerRecord record, LodgeState state, int level, long now)
        {
            if (record == null || state == null)
            {
                return;
            }
            record.rank = state.rank;
            record.aff = state.aff;
            record.changes = state.changes;
            record.changedAt = state.changedAt;
            record.swornAt = state.swornAt;
            record.paidSlots = state.paidSlots;
            record.master = state.master;
            record.level = level;
            record.peak = Math.Max(record.peak, level);
            record.levelAt = now;
            record.seenAt = now;
            record.trials = new List<string>(state.trials ?? new List<string>());
            record.mastery = new List<string>(state.mastery ?? new List<string>());
            Validation.KeepPath(record, state);
        }

        // A brand-new character; a server record starts at level 0, any other at -1.
        public static LedgerRecord Fresh(long player, string name, bool serverRecord, long now)
        {
            // Only player, name, levelAt and level are set; every other field keeps its default.
            return new LedgerRecord { player = player, name = name ?? "", levelAt = now, level = serverRecord ? 0 : -1 };
        }

        public static void MaxQuests(QuestRecord record, int standingCap, long now)
        {
            if (record == null)
            {
                return;
            }
            // Every value is raised to a floor and never lowered: a standing of 500 with a cap of
            // 300 stays 500, and earned is lifted to at least standing.
            record.standing = Math.Max(record.standing, standingCap);
            record.earned = Math.Max(record.earned, record.standing);
            record.done = Math.Max(record.done, Growth.ContractStep * Growth.ContractCap);
            record.exam = record.exam ?? new ExamRecord();
            // passedAt is set only when the exam was not already passed, so an earlier pass time
            // is kept.
            if (record.exam.state != 2)
            {
                record.exam.state = 2;
                record.exam.passedAt = now;
            }
            record.jobs = record.jobs ?? new List<ActiveJob>();
            // Drops active jobs whose key QuestRules.ListOf maps to "e".
            record.jobs.RemoveAll(j => QuestRules.ListOf(j.key) == "e");
            record.trained = record.trained ?? new List<string>();
            foreach (StanceInfo stance in Growth.Stances)
            {
                string trial = StanceRules.TrialOf(stance.id);
                // The Contains check keeps trials unique when MaxQuests runs more than once.
                if (!record.trained.Contains(trial))
                {
                    record.trained.Add(trial);
                }
            }
        }

        public static QuestRecord FreshQuests(QuestRecord old, long player, string name)
        {
            QuestRecord record = new QuestRecord { player = player, name = name ?? "" };
            // Owed payouts carry over; everything else starts fresh.
            if (old != null)
            {
                record.payoutSeq = old.payoutSeq;
                // owed is the same list object as old.owed, not a copy, and payoutSeq continues
                // from the old record.
                record.owed = old.owed ?? new List<Payout>();
            }
            return record;
        }

        /// <summary>
        /// Zeroes arena progress in place; a null record is ignored, and fields not listed here
        /// keep their values.
        /// </summary>
        public static void FreshArena(ArenaRecord record)
        {
            if (record == null)
            {
                return;
            }
            record.floor = 0;
            record.wins = 0;
            record.losses = 0;
            record.nextAt = 0L;
            record.reachedAt = 0L;
            record.milestones = new List<int>();
        }
    }
}
