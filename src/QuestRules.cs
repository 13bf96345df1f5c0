/*
 * Applies the Lodge quest board's rules as static functions over a player's QuestRecord and a
 * QuestContext snapshot. They derive tiers and health, roll deterministic offers, exam plans and
 * cases, accept or begin jobs, check progress reports against elapsed time, and pay out claims.
 * Every random choice comes from a Dice seeded by Hash of the player id, salt and an epoch, stage
 * or try count, so any peer recomputes the same result without storing it. A job is added by
 * Accept or Begin, advanced one step at a time by Report, and ended by Claim, Fail or Abandon.
 * Hello loads and mends a record, Prune expires stale keys and late jobs before most actions, and
 * View bundles the state for sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
    // Pure rules for the Lodge quest board, with no game singletons. Expiry,
    // random picking, progress math and sync views are testable outside the game.
    public static class QuestRules
    {
        /// <summary>
        /// Prefixes mixed into Hash inputs so the exam plan, contract offers and group offers draw
        /// from separate seeds even for the same player and salt; changing one reshuffles every
        /// result of that stream for existing saves.
        /// </summary>
        public const string ExamSeed = "MPL_exam|";
        public const string OfferSeed = "MPL_offers|";
        public const string GroupSeed = "MPL_group|";
        /// <summary>
        /// Bits of Report's flags argument: FlagBroken marks the job's vows broken for good,
        /// FlagFailed fails the job; both may arrive together.
        /// </summary>
        public const int FlagBroken = 1;
        public const int FlagFailed = 2;
        /// <summary>
        /// NoteLimit bounds the combined length of a job's note, RecentLimit the length of
        /// record.recent kept by Tag.
        /// </summary>
        public const int NoteLimit = 240;
        public const int RecentLimit = 8;
        /// <summary>
        /// A job claimed under the swift vow whose progressAt minus acceptedAt exceeds SwiftSeconds
        /// has its vow broken; GraceSeconds is added to every time limit before a job counts as
        /// late.
        /// </summary>
        public const int SwiftSeconds = 600;
        public const int GraceSeconds = 45;
        public const string VowSwift = "swift";
        /// <summary>
        /// List prefixes: every ActiveJob key is a prefix, a colon, then a suffix, and ListOf
        /// recovers the prefix to route Begin, Fail, Claim and Abandon.
        /// </summary>
        public const string Exam = "e";
        public const string StoryList = "s";
        public const string OrdealList = "o";
        public const string TrainList = "t";
        public const string ChainList = "k";
        public const string DailyList = "d";
        /// <summary>
        /// Put keeps at most this many rows in an "id:value" list, dropping from the front.
        /// </summary>
        public const int RowLimit = 48;
        /// <summary>
        /// BossCounts rejects a boss kill farther than BossReach; Steady and MerkiTaken compare
        /// health with MerkiLow times the maximum.
        /// </summary>
        public const float BossReach = 150f;
        public const float MerkiLow = 0.25f;
        /// <summary>
        /// RetryAt uses this cooldown to rebuild a failure time for exam records that have a
        /// retryAt but no failedAt.
        /// </summary>
        public const int LegacyRetryMinutes = 20;

        /// <summary>
        /// WorldTier walks these keys in order and stops at the first one not felled, so a later
        /// boss counts for nothing until every earlier one is felled.
        /// </summary>
        static readonly string[] BossKeys = {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen"
        };

        // Land difficulty follows the natural journey an adventurer would make.
        public static int LandTier(int biome)
        {
            // Any biome value not listed below, including values combining several of them, falls
            // back to tier 1.
            if (biome == 8) return 2;
            if (biome == 2) return 3;
            if (biome == 4) return 4;
            if (biome == 16) return 5;
            if (biome == 512) return 6;
            if (biome == 32 || biome == 64) return 7;
            return 1;
        }

        // Health grows with tier and is scaled, never replaced, by the kind
        // and health rates.
        public static float FolkLife(int tier, float kind, float health)
        {
            // Base 100 plus 45 per tier, with the tier clamped to 1..7 and each rate floored at
            // 0.2. Example: tier 3 with both rates 1 gives 100 + 135 = 235; with both rates 0 it
            // gives 235 × 0.2 × 0.2 = 9.4.
            return (100f + 45f * Math.Max(1, Math.Min(7, tier))) * Math.Max(0.2f, kind) * Math.Max(0.2f, health);
        }

        // An escort is at least as hardy as the job's tier, and hardier still
        // outside the starting land.
        public static float EscortLife(int jobTier, int landTier, float kind, float health)
        {
            // Uses the higher of the two tiers and multiplies the health rate by 1.5 above land
            // tier 1. Example: job tier 2, land tier 4, rates 1: FolkLife(4, 1, 1.5) = (100 + 180)
            // × 1.5 = 420.
            return FolkLife(Math.Max(jobTier, landTier), kind, health * (landTier > 1 ? 1.5f : 1f));
        }

        /// <summary>
        /// FNV-1a over the UTF-16 text, feeding each char's low byte and then its high byte, with
        /// null read as an empty string. Its result seeds every Dice here, so any change to it
        /// reshuffles all offers, plans, cases and job seeds.
        /// </summary>
        public static uint Hash(string text)
        {
            // unchecked lets the multiply wrap modulo 2^32 as the hash needs, even when the
            // project compiles with overflow checking.
            unchecked
            {
                uint hash = 2166136261u;
                string source = text ?? "";
                for (int i = 0; i < source.Length; i++)
                {
                    char c = source[i];
                    hash ^= (byte)(c & 255);
                    hash *= 16777619u;
                    hash ^= (byte)(c >> 8);
                    hash *= 16777619u;
                }
                return hash;
            }
        }

        /// <summary>
        /// The small bias pushes a float that lands just under a half through rounding error up to
        /// the next whole; example: 2.4999998 becomes 2.5000998 and rounds to 3. Halves then round
        /// away from zero.
        /// </summary>
        public static int Round(float value)
        {
            return (int)Math.Round(value + 0.0001f, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Invariant culture keeps seed strings and row values identical on peers with different
        /// locale settings.
        /// </summary>
        static string Whole(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamped table lookup: an index below 0 reads the first entry, past the end reads the
        /// last, and a null or empty table gives 0. Example: table {2, 3, 4} at index 5 gives 4, so
        /// rank tables need no entry per rank.
        /// </summary>
        static int At(int[] table, int index)
        {
            return table == null || table.Length == 0
                ? 0 : table[Math.Max(0, Math.Min(table.Length - 1, index))];
        }

        static float At(float[] table, int index)
        {
            return table == null || table.Length == 0
                ? 0f : table[Math.Max(0, Math.Min(table.Length - 1, index))];
        }

        /// <summary>
        /// Casts toward zero; there are 10,000,000 ticks in a second, so TicksOf(1.5) is
        /// 15,000,000.
        /// </summary>
        public static long TicksOf(double seconds)
        {
            return (long)(seconds * TimeSpan.TicksPerSecond);
        }

        public static double Seconds(long ticks)
        {
            return ticks / (double)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Minutes below 1 count as 1, so EpochOf never divides by zero.
        /// </summary>
        public static long EpochTicks(int minutes)
        {
            return TicksOf(Math.Max(1, minutes) * 60d);
        }

        public static long EpochOf(long now, int minutes)
        {
            // A negative clock counts as epoch 0. Example: now at 90 minutes with 60-minute epochs
            // is epoch 1, and EpochEnd(1, 60) is the tick at 120 minutes.
            return Math.Max(0L, now) / EpochTicks(minutes);
        }

        public static long EpochEnd(long epoch, int minutes)
        {
            return (epoch + 1L) * EpochTicks(minutes);
        }

        // One tier per boss felled in order. The host's saved keys decide,
        // so this is identical on every peer.
        public static int WorldTier(Func<string, bool> felled)
        {
            // Starts at 1 and adds one per consecutive felled key; a null callback leaves tier 1,
            // and the clamp keeps the result at most 7.
            int tier = 1;
            if (felled == null) return tier;
            foreach (string key in BossKeys)
            {
                if (!felled(key)) break;
                tier++;
            }
            return Math.Min(7, tier);
        }

        public static int TierCap(int rank, int worldTier)
        {
            // The lower of the rank's tierCap entry and the world tier, never below 1. Example:
            // tierCap {1, 2, 4, 7}, rank 2, world tier 3 gives min(4, 3) = 3.
            QuestBook.Ensure();
            return Math.Max(1, Math.Min(At(QuestBook.Rules.tierCap, rank),
                Math.Max(1, worldTier)));
        }

        // The plan is rebuilt from player and salt and never stored. The first
        // and last stages stay in place; the ones between are shuffled by Dice.
        public static List<StagePick> ExamPlan(long player, string salt)
        {
            QuestBook.Ensure();
            List<StagePick> plan = new List<StagePick>();
            // A copy, so the shuffle below leaves QuestBook.StageOrder itself untouched.
            List<string> order = new List<string>(QuestBook.StageOrder);
            if (order.Count == 0) return plan;
            Dice dice = new Dice(Hash(ExamSeed + Whole(player) + "|" + salt));
            // The loop runs from Count-2 down to 2 and j is at least 1; with fewer than four
            // stages it does not run and the plan keeps the book's order.
            for (int i = order.Count - 2; i > 1; i--)
            {
                int j = 1 + dice.Below(i);
                string swap = order[i]; order[i] = order[j]; order[j] = swap;
            }
            // Base is drawn after the shuffle from the same dice, so adding a stage or a variant
            // changes the forms of later stages as well.
            foreach (string kind in order)
            {
                int forms = QuestBook.Variants(kind).Count;
                plan.Add(new StagePick { Kind = kind, Base = dice.Below(Math.Max(1, forms)) });
            }
            return plan;
        }

        // base + tries selects the form for a retry while the plan order stays
        // exactly as before.
        public static StageInfo StageAt(List<StagePick> plan, int index, int tries)
        {
            // Null for a missing plan, an index outside it, or a kind with no variants; negative
            // tries count as 0. Example: three forms, base 2, tries 2 gives (2 + 2) % 3 = 1.
            if (plan == null || index < 0 || index >= plan.Count) return null;
            List<StageInfo> forms = QuestBook.Variants(plan[index].Kind);
            return forms.Count == 0 ? null
                : forms[(plan[index].Base + Math.Max(0, tries)) % forms.Count];
        }

        public static int TriesOf(ExamRecord exam, int stage)
        {
            // A missing list or a stage past its end counts as zero tries; Fail pads the list
            // before incrementing.
            return exam == null || exam.tries == null || stage < 0 || stage >= exam.tries.Count
                ? 0 : exam.tries[stage];
        }

        // Rows "id:ahead|level|behind", pure in (player, salt, stage), so
        // asking again cannot roll them again.
        public static List<string> RivalNews(long player, string salt, int stage)
        {
            QuestBook.Ensure();
            List<string> news = new List<string>();
            // The stage is part of the seed, so each exam stage gets its own rival rolls while
            // rereading a stage repeats them.
            Dice dice = new Dice(Hash("MPL_rivals|" + Whole(player) + "|" + salt + "|" + stage));
            foreach (RivalInfo rival in QuestBook.Rivals)
            {
                if (!rival.candidate) continue;
                int roll = dice.Below(100);
                // A roll under pace is ahead, and the rest of the range is split in half between
                // level and behind. Example: pace 40 gives ahead below 40, level below 70 (40 + 60
                // / 2), behind otherwise.
                string word = roll < rival.pace ? "ahead" : roll < rival.pace + (100 - rival.pace) / 2 ? "level" : "behind";
                news.Add(rival.id + ":" + word);
            }
            return news;
        }

        // The cases of a sound round. Same (player, salt, tries) ⇒ the same cases, always.
        public static List<string> CasesFor(long player, string salt, int tries, int count)
        {
            QuestBook.Ensure();
            // Draws without replacement from all case ids, so the result has no repeats and holds
            // at most count and at most the pool size; a count of zero or less yields an empty
            // list.
            List<string> pool = new List<string>();
            foreach (CaseInfo sounds in QuestBook.Cases) pool.Add(sounds.id);
            List<string> chosen = new List<string>();
            // Tries is in the seed, so a failed exam stage, which raises tries in Fail, brings a
            // fresh set of cases.
            Dice dice = new Dice(Hash("MPL_cases|" + Whole(player) + "|" + salt + "|" + tries));
            while (chosen.Count < count && pool.Count > 0)
            {
                int i = dice.Below(pool.Count);
                chosen.Add(pool[i]); pool.RemoveAt(i);
            }
            return chosen;
        }

        public static int SoundAnswers(List<string> cases, string answers)
        {
            int right = 0;
            // answers is a comma-separated list of integers matched to cases by position; surplus
            // entries on either side are ignored, and an unknown case or an unparsable entry
            // scores nothing. A case may accept several values in its sound list.
            string[] picks = (answers ?? "").Split(',');
            for (int i = 0; i < cases.Count && i < picks.Length; i++)
            {
                CaseInfo sounds = QuestBook.Case(cases[i]);
                int pick;
                if (sounds != null && int.TryParse(picks[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out pick)
                    && sounds.sound.Contains(pick)) right++;
            }
            return right;
        }

        // A job's own tier wins, then the asked tier, then the world tier;
        // the result is clamped to the job's range.
        public static int TierOf(JobInfo job, int asked, int worldTier)
        {
            if (job == null) return 1;
            // Example: job tier 0, asked 0, world tier 4, range 2..3 gives 3; a job with its own
            // tier ignores both other inputs.
            int chosen = job.tier > 0 ? job.tier : (asked > 0 ? asked : worldTier);
            return Math.Max(Math.Max(1, job.tierMin), Math.Min(Math.Min(7, job.tierMax), chosen));
        }

        public static QuestTask Resolve(JobInfo job, int step, int tier, int megin, int seed)
        {
            QuestBook.Ensure();
            // Null for a missing job or a step outside its steps; callers such as Report rely on a
            // current step being in range.
            if (job == null || step < 0 || step >= job.steps.Count) return null;
            TaskSpec spec = job.steps[step];
            LandInfo land = QuestBook.Land(tier);
            TaskKindInfo kind = QuestBook.TaskKind(spec.kind);
            // Each step gets its own dice from one job seed by mixing in step + 1 times a prime;
            // step 0 uses seed ^ 7919.
            uint mixed = (uint)(seed ^ ((step + 1) * 7919));
            Dice dice = new Dice(mixed);
            QuestTask task = new QuestTask { Spec = spec, Kind = spec.kind, Tier = tier, Biome = land.biome, Seed = mixed };
            task.Timed = kind != null && kind.timed;
            task.Helpers = spec.helpers;
            // Local standing makes the mark hardier, by up to half again.
            task.Health = spec.health * (1f + Math.Max(0, Math.Min(100, megin)) / 200f);
            // Spec stars plus one for a mark task once megin reaches 50, clamped to 0..2. Example:
            // spec 1 and megin 60 gives 2; spec 2 stays 2.
            task.Stars = Math.Max(0, Math.Min(2, spec.stars + (megin >= 50 && spec.kind == "mark" ? 1 : 0)));
            // Explicit targets win; otherwise the land's pool named by spec.pool is copied in, and
            // an unknown pool leaves no targets and Target unset.
            task.Targets.AddRange(spec.targets.Count > 0 ? spec.targets : Pool(land, spec.pool));
            if (task.Targets.Count > 0) task.Target = task.Targets[dice.Below(task.Targets.Count)];
            task.Item = spec.item;
            // A bring task with no item of its own brings whatever target was drawn.
            if (task.Item.Length == 0 && spec.kind == "bring" && task.Targets.Count > 0) task.Item = task.Target;
            // Each tier above the job's minimum adds perTier to the need. Example: count 5,
            // perTier 2, tier 4, tierMin 2 gives 5 + 2 × 2 = 9; a timed task adds the same to its
            // seconds instead, and Need is never below 1.
            int perTier = spec.perTier * Math.Max(0, tier - Math.Max(1, job.tierMin));
            task.Need = task.Timed ? Math.Max(1, (int)Math.Round((double)spec.seconds) + perTier) : Math.Max(1, spec.count + perTier);
            return task;
        }

        static List<string> Pool(LandInfo land, string pool)
        {
            switch (pool)
            {
                case "prey": return land.prey;
                case "elite": return land.elite;
                case "wave": return land.wave;
                case "goods": return land.goods;
                case "relic": return land.relic;
                // The boss pool wraps the land's single boss in a new list, or yields an empty one
                // when the land has none.
                case "boss": return string.IsNullOrEmpty(land.boss) ? new List<string>() : new List<string> { land.boss };
                default: return new List<string>();
            }
        }

        // A boss counts only when felled within reach; replay tasks take any
        // boss, boss tasks only their named targets if they have any.
        public static bool BossCounts(QuestTask task, string prefab, bool boss, float far)
        {
            // A boss exactly at BossReach still counts; a non-boss kill or a task of any other
            // kind never does.
            if (task == null || !boss || far > BossReach) return false;
            if (task.Kind == "replay") return true;
            return task.Kind == "boss" && (task.Targets.Count == 0 || task.Targets.Contains(prefab ?? ""));
        }

        // Steady while health stays at or above the low mark of the maximum.
        public static bool Steady(float health, float max)
        {
            return max > 0f && health >= max * MerkiLow;
        }

        // True once a steady, silent player near a foe drops below the low mark.
        public static bool MerkiTaken(float health, float max, bool steady, bool talking, bool foeNear)
        {
            // Example: max 200 sets the mark at 50, so health 49 while steady, silent and near a
            // foe is true; with max 0 it is always false.
            return steady && !talking && foeNear && max > 0f && health < max * MerkiLow;
        }

        public static bool Counts(QuestTask task, string prefab, int level, bool night)
        {
            // Only kill tasks count, and only for listed prefabs; a night-only task needs night,
            // and the foe's level minus one must reach the spec's stars, so level 3 serves up to 2
            // stars.
            if (task == null || task.Kind != "kill" || !task.Targets.Contains(prefab ?? "")) return false;
            if (task.Spec.night && !night) return false;
            return Math.Max(0, level - 1) >= task.Spec.stars;
        }

        public static bool InReach(JobInfo job, int cap)
        {
            // The job's range must start at or below the cap and end no more than landReach below
            // it. Example: cap 5, landReach 1: a 3..4 job is in reach, 2..3 is not, and 6..7 is
            // not.
            return job != null && job.tierMin <= cap && job.tierMax >= cap - Math.Max(0, QuestBook.Rules.landReach);
        }

        // The stamp stored for an id in "id:value" rows; 0 when absent.
        public static long StampOf(List<string> rows, string id)
        {
            // The first row with the id and a parsable number wins; negative values read as 0 and
            // an unparsable row is skipped.
            string head = id + ":";
            if (rows != null) foreach (string row in rows)
                if (row != null && row.StartsWith(head, StringComparison.Ordinal)
                        && long.TryParse(row.Substring(head.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long stamp))
                    return Math.Max(0L, stamp);
            return 0L;
        }

        static void Put(List<string> rows, string id, long value)
        {
            string head = id + ":";
            // Removes every earlier row for the id and every null row, then appends, so the newest
            // value sits at the end and trimming drops the oldest rows first.
            rows.RemoveAll(delegate(string row) { return row == null || row.StartsWith(head, StringComparison.Ordinal); });
            rows.Add(head + Whole(value));
            while (rows.Count > RowLimit) rows.RemoveAt(0);
        }

        // Steps done in a chain, never past its end.
        public static int ChainAt(List<string> rows, string chain)
        {
            ChainInfo info = QuestBook.Chain(chain);
            // An unknown chain reads 0, and a stored value beyond the chain's length reads as its
            // length.
            return info == null ? 0 : (int)Math.Min(info.steps.Count, StampOf(rows, chain));
        }

        // `0` ⇒ on the board; else how many seconds until it is.
        public static double DailyLeft(List<string> rows, JobInfo info, long now)
        {
            long stamp = info == null ? 0L : StampOf(rows, info.id);
            // Example: hours 24 with a stamp 20 hours old leaves 14,400 seconds; no stamp or
            // non-positive hours means available now.
            return info == null || stamp <= 0L || info.hours <= 0 ? 0d
                : Math.Max(0d, info.hours * 3600d - Seconds(now - stamp));
        }

        // Daily work honours the same tier ceiling every other kind does.
        public static int DailyTier(JobInfo info, int rank, int worldTier)
        {
            // The tier cap is passed as the asked tier, so a daily job with no tier of its own
            // runs at the cap clamped to its range.
            return TierOf(info, TierCap(rank, worldTier), worldTier);
        }

        // "" ⇒ workable; else one reason code for the notice line.
        public static string ChainProblem(List<string> rows, ChainInfo chain, int rank, int worldTier)
        {
            // Checks run in order: missing chain, the chain's own rank, a finished chain, a
            // missing next job, the next job's rank or a tierMin above the rank's tierCap entry,
            // then a tierMin above the world tier.
            if (chain == null) return "stale";
            if (rank < Math.Max(1, chain.minRank)) return "rank";
            int at = ChainAt(rows, chain.id);
            if (at >= chain.steps.Count) return "stale";
            JobInfo next = QuestBook.Job(chain.steps[at]);
            if (next == null) return "stale";
            if (rank < next.minRank || next.tierMin > At(QuestBook.Rules.tierCap, rank)) return "rank";
            return next.tierMin > Math.Max(1, worldTier) ? "land" : "";
        }

        // The shortest time a step could genuinely take.
        public static double StepMinSeconds(JobInfo job, int step, int tier, int megin, int seed)
        {
            // Resolves with the same arguments a report would use; with no task or no task kind
            // the floor is 0. Example: minSeconds 30, unitSeconds 10, Need 5 gives 80 seconds.
            QuestTask task = Resolve(job, step, tier, megin, seed);
            TaskKindInfo kind = task == null ? null : QuestBook.TaskKind(task.Kind);
            if (task == null || kind == null) return 0;
            return kind.minSeconds + kind.unitSeconds * task.Need;
        }

        // What the timer counts from. A raced job's limit scales with the
        // deeds it needs; otherwise the job's own limit applies.
        public static double LimitSeconds(ActiveJob job, JobInfo info)
        {
            if (info == null || job == null) return 0;
            // 600 seconds plus 30 per unit of need across every step, at the job's own tier and
            // seed. Example: steps needing 5 and 3 give 600 + 240 = 840; a limit of 0 means no
            // deadline, since callers only test limit above 0.
            if (job.raced)
            {
                int need = 0;
                for (int i = 0; i < info.steps.Count; i++)
                    need += QuestRules.Resolve(info, i, job.tier, 0, job.seed).Need;
                return 600d + 30d * need;
            }
            return info.limit;
        }

        // Keeps the job's own vows, then adds asked vows up to the rank's cap,
        // skipping unknown, duplicate and clashing ones.
        public static List<string> CleanVows(IEnumerable<string> asked, JobInfo job, int rank)
        {
            QuestBook.Ensure();
            int intrinsic = 0;
            List<string> kept = new List<string>();
            if (job != null)
                foreach (string vow in job.vows)
                    if (QuestBook.Vow(vow) != null && !kept.Contains(vow)) kept.Add(vow);
            // Only asked vows count against the rank's cap; the job's own known vows are always
            // kept.
            intrinsic = kept.Count;
            int cap = At(QuestBook.Rules.maxVows, rank);
            if (asked == null) return kept;
            foreach (string id in asked)
            {
                VowInfo vow = QuestBook.Vow(id);
                // Unknown ids, ids already kept and any ask after the cap is reached are skipped.
                // Example: cap 1 with asked [b, c] keeps b and skips c.
                if (vow == null || kept.Contains(id) || kept.Count - intrinsic >= cap) continue;
                bool clashes = false;
                foreach (string old in kept)
                {
                    VowInfo other = QuestBook.Vow(old);
                    // Clashes are checked both ways against every kept vow, the job's own
                    // included, so either side's excludes list blocks the pair.
                    clashes |= vow.excludes.Contains(old) || (other != null && other.excludes.Contains(id));
                }
                if (!clashes) kept.Add(id);
            }
            return kept;
        }

        public static float VowBonus(List<string> vows)
        {
            float bonus = 0f;
            if (vows == null) return bonus;
            // Each known vow adds its bonus; unknown ids add nothing and a null list gives 0.
            foreach (string id in vows) { VowInfo vow = QuestBook.Vow(id); if (vow != null) bonus += vow.bonus; }
            return bonus;
        }

        // Payouts are kind-shaped; kept vows, groups and races only ever add a
        // factor on top. A broken vow pays no vow bonus.
        public static Payout Reward(JobInfo info, ActiveJob job, int rank, int megin, string calling, float strength)
        {
            QuestBook.Ensure();
            QuestRulesInfo rules = QuestBook.Rules;
            Payout pay = new Payout { key = job.key, job = job.job };
            KindInfo kind = QuestBook.Kind(info.kind) ?? new KindInfo();
            CallingInfo line = QuestBook.Calling(calling);
            // The calling multipliers apply only when the player has a known calling that lists no
            // kinds or lists this job's kind.
            bool fits = line != null && (line.kinds.Count == 0 || line.kinds.Contains(info.kind));
            float vows = job.broken ? 0f : VowBonus(job.vows);
            float together = job.group ? rules.groupBonus : 1f;
            float fast = job.raced ? rules.raceBonus : 1f;
            int tier = Math.Max(1, Math.Min(7, job.tier));
            // Strength is clamped to 0..5 and scales coins in full, so a strength of 0 pays no
            // coins.
            float clean = Math.Max(0f, Math.Min(5f, strength));
            // Local standing raises the coin rate by up to half.
            float locality = 1f + Math.Max(0, Math.Min(100, megin)) / 200f;
            // A job's fixed coins override the table; otherwise tier base × kind rate × rank
            // growth × locality. Example: base 100, kind 1, rankCoin 0.1, rank 3, megin 100: 100 ×
            // 1.2 × 1.5 = 180.
            float coin = info.coins > 0 ? info.coins : At(rules.coins, tier - 1) * kind.coin * (1f + rules.rankCoin * Math.Max(0, rank - 1)) * locality;
            float standing = info.standing > 0 ? info.standing : At(rules.standing, tier - 1) * kind.standing;
            float local = info.megin > 0 ? info.megin : At(rules.megin, tier - 1) * kind.megin;
            // Continuing the example with a 0.2 vow bonus, no group, race or calling fit and
            // strength 1: Round(180 × 1.2) = 216.
            pay.coins = Round(coin * (1f + vows) * together * fast * (fits ? line.coin : 1f) * clean);
            pay.standing = Round(standing * (1f + vows) * together * fast * (fits ? line.standing : 1f));
            // Goodwill takes half the vow bonus and is never raised by strength above one.
            pay.megin = local * (1f + vows * 0.5f) * (fits ? line.megin : 1f) * Math.Min(1f, clean);
            if (info.gift.Length > 0 && info.giftCount > 0) { pay.item = info.gift; pay.count = info.giftCount; }
            // Way jobs pay only standing: examPass, plus examVow when at least one vow was kept
            // unbroken.
            if (info.list == "way") { pay.coins = 0; pay.megin = 0; pay.standing = rules.examPass + (job.broken || job.vows.Count == 0 ? 0 : rules.examVow); }
            return pay;
        }

        public static List<Offer> Offers(long player, string salt, long epoch, int rank, int worldTier, string calling, List<string> taken)
        {
            QuestBook.Ensure();
            QuestRulesInfo rules = QuestBook.Rules;
            List<Offer> offers = new List<Offer>();
            // Both the tier cap and the slot count depend on rank, so ranking up changes the board
            // mid-epoch.
            int cap = TierCap(rank, worldTier);
            int count = At(rules.offers, rank);
            // Player, salt and epoch fix the dice, so the same board is rebuilt on every call
            // within an epoch and Accept can find an offer by key.
            Dice rolls = new Dice(Hash(OfferSeed + Whole(player) + "|" + salt + "|" + Whole(epoch)));
            Dictionary<string, int> kinds = new Dictionary<string, int>(StringComparer.Ordinal);
            List<string> used = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // The first slot is reserved for jobs of the player's calling; every other slot
                // draws only jobs with no calling.
                bool line = i == 0 && !string.IsNullOrEmpty(calling);
                JobInfo pick = null;
                // Up to eight draws to avoid a third offer of one kind; the eighth draw is taken
                // whatever its kind.
                for (int tries = 0; tries < 8 && pick == null; tries++)
                {
                    JobInfo candidate = Weighted(ref rolls, job =>
                        !job.group && job.minRank <= rank && InReach(job, cap)
                        && (line ? job.calling == calling : job.calling.Length == 0) && !used.Contains(job.id));
                    if (candidate == null) break;
                    int inKind; kinds.TryGetValue(candidate.kind, out inKind);
                    if (inKind < 2 || tries == 7) pick = candidate;
                }
                // Drawn before the null check, so an empty slot still advances the dice by these
                // three draws.
                uint seed = rolls.Next();
                int spread = rolls.Below(3);
                int perilRoll = rolls.Below(100);
                // An empty slot adds nothing but keeps its index, so later keys still carry their
                // own slot number.
                if (pick == null) continue;
                used.Add(pick.id);
                kinds.TryGetValue(pick.kind, out int ofKind); kinds[pick.kind] = ofKind + 1;
                // Epoch and slot in the key let Prune drop taken keys of past epochs.
                string key = "c:" + Whole(epoch) + ":" + i;
                offers.Add(new Offer { key = key, job = pick.id,
                    tier = Math.Max(pick.tierMin, Math.Min(Math.Min(pick.tierMax, cap), cap - spread)),
                    seed = (int)seed, raced = pick.raceable && rank >= 2 && perilRoll < rules.racePercent,
                    taken = taken != null && taken.Contains(key) });
            }
            // Group offers roll on their own dice, so they cannot shift the
            // contract rolls above.
            int common = At(rules.groupOffers, rank);
            // No player id in this seed, so every player under the same salt sees the same group
            // jobs in an epoch.
            Dice groups = new Dice(Hash(GroupSeed + salt + "|" + Whole(epoch)));
            // Group offers follow the world tier rather than the player's cap; rank only decides
            // whether they are locked.
            int land = Math.Max(1, Math.Min(7, worldTier));
            List<string> usedGroup = new List<string>();
            // Both iterations always draw, even when the rank allows fewer group offers, so the
            // picks do not depend on rank.
            for (int i = 0; i < 2; i++)
            {
                JobInfo pick = Weighted(ref groups, job => job.group && InReach(job, land) && !usedGroup.Contains(job.id));
                uint seed = groups.Next();
                int spread = groups.Below(2);
                if (pick == null || i >= common) continue;
                usedGroup.Add(pick.id);
                // Locked when the tier or the rank is beyond this player.
                int reach = Math.Max(pick.tierMin, Math.Min(Math.Min(pick.tierMax, land), land - spread));
                string key = "g:" + Whole(epoch) + ":" + i;
                offers.Add(new Offer { key = key, job = pick.id, tier = reach,
                    seed = (int)seed, group = true, taken = taken != null && taken.Contains(key),
                    locked = reach > At(rules.tierCap, rank) || pick.minRank > rank });
            }
            return offers;
        }

        /// <summary>
        /// Weighted pick over QuestBook.Contracts matching fits, with weights below 1 counted as 1;
        /// the dice is passed by ref so its advance is seen by the caller. Example: weights 3 and 1
        /// with roll 2 gives the first job, roll 3 the second.
        /// </summary>
        static JobInfo Weighted(ref Dice dice, Predicate<JobInfo> fits)
        {
            int weight = 0;
            foreach (JobInfo job in QuestBook.Contracts)
                if (fits(job)) weight += Math.Max(1, job.weight);
            // With nothing matching it still draws once, so callers keep the same count of draws
            // per pick.
            if (weight <= 0) { dice.Next(); return null; }
            int roll = dice.Below(weight);
            foreach (JobInfo job in QuestBook.Contracts)
                if (fits(job) && (roll -= Math.Max(1, job.weight)) < 0) return job;
            return null;
        }

        public static ActiveJob Find(QuestRecord record, string key)
        {
            // First job with the key; a null or empty key finds nothing.
            return record == null || record.jobs == null || string.IsNullOrEmpty(key) ? null : record.jobs.Find(j => j != null && j.key == key);
        }

        public static string ListOf(string key)
        {
            // Text before the first colon; no colon, or a colon at the start, gives "". Example:
            // "k:river" gives "k".
            int colon = (key ?? "").IndexOf(':');
            return colon > 0 ? key.Substring(0, colon) : "";
        }

        // Contracts are keyed "c:", group offers "g:".
        public static bool IsContract(string key)
        {
            string list = ListOf(key);
            return list == "c" || list == "g";
        }

        // Only contracts count toward the active limit.
        public static int ContractCount(QuestRecord record)
        {
            int count = 0;
            // Only c: and g: keys count, so story, exam, training, chain and daily jobs never fill
            // contract slots.
            foreach (ActiveJob job in record.jobs) if (job != null && IsContract(job.key)) count++;
            return count;
        }

        public static void Mend(QuestRecord record)
        {
            // Replaces every null field and list with an empty one so the rest of the rules can
            // dereference them without checks.
            record.calling = record.calling ?? "";
            record.name = record.name ?? "";
            record.exam = record.exam ?? new ExamRecord();
            record.lastFail = record.lastFail ?? "";
            record.exam.tries = record.exam.tries ?? new List<int>();
            record.jobs = record.jobs ?? new List<ActiveJob>();
            record.taken = record.taken ?? new List<string>();
            record.trained = record.trained ?? new List<string>();
            record.rivals = record.rivals ?? new List<string>();
            record.rumours = record.rumours ?? new List<string>();
            record.chains = record.chains ?? new List<string>();
            record.daily = record.daily ?? new List<string>();
            record.recent = record.recent ?? new List<string>();
            record.owed = record.owed ?? new List<Payout>();
            // Drops jobs that are null, have no key, or name a job id QuestBook no longer
            // resolves.
            record.jobs.RemoveAll(j => j == null || string.IsNullOrEmpty(j.key) || QuestBook.Job(j.job) == null);
            foreach (ActiveJob job in record.jobs) { job.vows = job.vows ?? new List<string>(); job.note = job.note ?? ""; }
            record.owed.RemoveAll(p => p == null);
        }

        public static QuestRecord Hello(QuestRecord record, QuestClaim claim, QuestContext ctx, bool adopt)
        {
            QuestBook.Ensure();
            QuestRulesInfo rules = QuestBook.Rules;
            // Only a missing record is built here, and only then are adopted claim values
            // imported; a loaded record is mended as it is.
            if (record == null)
            {
                record = new QuestRecord { player = ctx.Player };
                if (adopt && claim != null)
                {
                    // Keep only what was earned and still exists as a choice.
                    // Every active thing makes one explicit start.
                    record.standing = Math.Max(0, Math.Min(rules.standingCap, claim.standing));
                    // Earned is at least the imported standing and at most four times standingCap.
                    record.earned = Math.Max(record.standing, Math.Min(rules.standingCap * 4, claim.earned));
                    // The calling survives only if it is known and the rank reaches callingRank,
                    // and stars are kept only with a calling, clamped to 0..3.
                    record.calling = QuestBook.Calling(claim.calling) != null && ctx.Rank >= rules.callingRank ? claim.calling : "";
                    record.stars = record.calling.Length > 0 ? Math.Max(0, Math.Min(3, claim.stars)) : 0;
                    record.story = Math.Max(0, Math.Min(QuestBook.Story.Count, claim.story));
                    record.ordeal = ctx.Rank >= 3 ? Math.Max(0, Math.Min(QuestBook.Ordeal.Count, claim.ordeal)) : 0;
                    record.done = Math.Max(0, claim.done);
                    // A passed exam imports as state 2; Begin sets 1 while an exam stage is under
                    // way.
                    record.exam.state = claim.exam ? 2 : 0;
                    // Only known training jobs are imported, each once.
                    foreach (string id in claim.trained ?? new List<string>())
                        if (QuestBook.Job(id) != null && QuestBook.Job(id).list == "training" && !record.trained.Contains(id)) record.trained.Add(id);
                    // Chain progress carries over for known chains only,
                    // clamped to the chain's length.
                    foreach (string row in claim.chains ?? new List<string>())
                    {
                        int colon = (row ?? "").IndexOf(':');
                        ChainInfo chain = colon > 0 ? QuestBook.Chain(row.Substring(0, colon)) : null;
                        long stamp = chain != null ? StampOf(new List<string> { row }, chain.id) : 0L;
                        // A chain is imported only with a positive stamp, when no progress is
                        // stored yet and while there is room under RowLimit.
                        if (chain != null && stamp > 0L && ChainAt(record.chains, chain.id) == 0 && record.chains.Count < RowLimit)
                            Put(record.chains, chain.id, Math.Min((long)chain.steps.Count, stamp));
                    }
                    foreach (string row in claim.rivals ?? new List<string>())
                    {
                        int colon = (row ?? "").IndexOf(':');
                        // Up to 16 rows whose prefix names a known rival are copied, the value
                        // after the colon as it is.
                        if (colon > 0 && QuestBook.Rival(row.Substring(0, colon)) != null && record.rivals.Count < 16) record.rivals.Add(row);
                    }
                }
            }
            // The player id is reset from the context even for a loaded record.
            record.player = ctx.Player;
            Mend(record);
            // Ranked players, or worlds without the exam, count as passed.
            if (ctx.Rank >= 1 || !ctx.ExamNeeded)
            {
                if (record.exam.state != 2)
                {
                    record.exam.state = 2; record.exam.passedAt = ctx.Now;
                    // Once the exam counts as passed, any exam job still running is removed.
                    record.jobs.RemoveAll(j => ListOf(j.key) == Exam);
                }
            }
            Prune(record, ctx);
            return record;
        }

        // Drops taken keys of past epochs and fails jobs that ran past their limit.
        public static void Prune(QuestRecord record, QuestContext ctx)
        {
            // Keeps taken keys of the current epoch only, for both contract and group offers, and
            // removes nulls.
            long epoch = EpochOf(ctx.Now, ctx.EpochMinutes);
            string current = "c:" + Whole(epoch) + ":";
            string currentCommon = "g:" + Whole(epoch) + ":";
            record.taken.RemoveAll(delegate(string key)
            { return key == null || (!key.StartsWith(current, StringComparison.Ordinal) && !key.StartsWith(currentCommon, StringComparison.Ordinal)); });
            // Late jobs are collected first and failed afterwards because Fail removes from
            // record.jobs, which cannot change during the foreach.
            List<ActiveJob> late = new List<ActiveJob>();
            foreach (ActiveJob job in record.jobs)
            {
                double limit = QuestRules.LimitSeconds(job, QuestBook.Job(job.job));
                // A job is late when its limit is positive, more than limit plus GraceSeconds have
                // passed since acceptance, and it still has steps left. Example: a limit of 840
                // fails it after 885 seconds.
                if (limit > 0 && Seconds(ctx.Now - job.acceptedAt) > limit + QuestRules.GraceSeconds && job.step < QuestBook.Job(job.job).steps.Count)
                    late.Add(job);
            }
            foreach (ActiveJob job in late) Fail(record, job, ctx, "late");
        }

        // Recent tags, newest first, bounded.
        public static void Tag(QuestRecord record, string tag)
        {
            // Newest first; once over RecentLimit the oldest tags at the end are dropped.
            record.recent.Insert(0, tag);
            while (record.recent.Count > RecentLimit) record.recent.RemoveAt(record.recent.Count - 1);
        }

        // "id:-5..5" bond rows.
        public static int Bond(QuestRecord record, string rival)
        {
            // The first row for the rival with a parsable number wins; no row means a bond of 0.
            string head = rival + ":";
            foreach (string row in record.rivals)
                if (row != null && row.StartsWith(head, StringComparison.Ordinal)
                        && int.TryParse(row.Substring(head.Length), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int bond)) return bond;
            return 0;
        }

        public static void AddBond(QuestRecord record, string rival, int by)
        {
            if (by == 0 || QuestBook.Rival(rival) == null) return;
            // Unknown rivals and zero changes do nothing; otherwise the bond is clamped to -5..5.
            // Example: 4 plus 3 stores 5.
            int bond = Math.Max(-5, Math.Min(5, Bond(record, rival) + by));
            string head = rival + ":";
            record.rivals.RemoveAll(delegate(string row) { return row == null || row.StartsWith(head, StringComparison.Ordinal); });
            record.rivals.Add(head + bond.ToString(CultureInfo.InvariantCulture));
        }

        // The failure cause saved with a record is a stable code, never free text.
        public static string FailCode(string why)
        {
            // Only lowercase ASCII letters and underscores, up to 40 characters, pass; anything
            // else, or an empty cause, becomes "failed".
            if (string.IsNullOrEmpty(why) || why.Length > 40) return "failed";
            for (int i = 0; i < why.Length; i++)
            {
                char c = why[i];
                if ((c < 'a' || c > 'z') && c != '_') return "failed";
            }
            return why;
        }

        // A retry opens the current cooldown after the failure, never later than
        // the stored retryAt. A legacy record with no `failedAt` assumes the old
        // twenty-minute cooldown.
        public static long RetryAt(ExamRecord exam, QuestContext ctx)
        {
            // Example: failed at T with RetryMinutes 10 and a stored retryAt of T plus 20 minutes
            // opens at T plus 10 minutes, so lowering the setting shortens pending cooldowns and
            // raising it never extends them.
            if (exam == null || exam.retryAt <= 0) return 0;
            long failedAt = exam.failedAt > 0 ? exam.failedAt : exam.retryAt - TicksOf(LegacyRetryMinutes * 60d);
            return Math.Min(exam.retryAt, failedAt + TicksOf(Math.Max(0, ctx.RetryMinutes) * 60d));
        }

        // Seconds left on the cooldown of whatever lane `list` names; 0 when there is none.
        public static double WaitLeft(QuestRecord record, string list, string id, QuestContext ctx)
        {
            if (record == null) return 0;
            double left = 0;
            // The exam uses its retry time, daily jobs their own stamp, and any other list the
            // shared abandon cooldown. Example: abandonMinutes 15, abandoned 5 minutes ago, leaves
            // 600 seconds.
            if (list == Exam) left = Seconds(RetryAt(record.exam, ctx) - ctx.Now);
            else if (list == DailyList) { JobInfo job = QuestBook.Job(id); left = job == null ? 0 : DailyLeft(record.daily, job, ctx.Now); }
            else if (record.abandonedAt > 0) left = QuestBook.Rules.abandonMinutes * 60d - Seconds(ctx.Now - record.abandonedAt);
            return Math.Max(0, left);
        }

        public static void Fail(QuestRecord record, ActiveJob job, QuestContext ctx, string why)
        {
            record.jobs.Remove(job);
            string list = ListOf(job.key);
            // The last failure is stored as "key|job|code" with the code passed through FailCode.
            record.lastFail = job.key + "|" + job.job + "|" + FailCode(why);
            record.lastFailAt = ctx.Now;
            if (list == Exam)
            {
                while (record.exam.tries.Count <= record.exam.stage) record.exam.tries.Add(0);
                record.exam.tries[record.exam.stage]++;
                record.exam.fails++; record.exam.retryAt = ctx.Now + TicksOf(Math.Max(0, ctx.RetryMinutes) * 60d);
                record.exam.failedAt = ctx.Now; Tag(record, "exam_fail"); return;
            }
            // A failed ordeal also starts the abandon cooldown; a failed contract does not.
            if (list == "o") record.abandonedAt = ctx.Now;
            Tag(record, job.raced ? "race_lost" : "fail");
        }

        // "" is a silent yes; every other value is a reason key.
        public static string Accept(QuestRecord record, string key, List<string> vows, QuestContext ctx)
        {
            // Cheap checks come before Prune, then duplicates, then the recomputed offer, its
            // lock, the contract limit and the abandon cooldown.
            if (!ctx.On) return "off";
            if (ctx.Rank < 1) return "rank";
            if (!ctx.AtLodge) return "far";
            Prune(record, ctx);
            if (Find(record, key) != null || record.taken.Contains(key)) return "taken";
            // The offer is rebuilt from the context, so a key from a past epoch or an unknown slot
            // comes back "stale".
            Offer offer = Offers(ctx.Player, ctx.Salt, EpochOf(ctx.Now, ctx.EpochMinutes), ctx.Rank, ctx.WorldTier, record.calling, record.taken).Find(p => p.key == key);
            if (offer == null) return "stale";
            if (offer.locked) return "rank";
            if (ContractCount(record) >= At(QuestBook.Rules.active, ctx.Rank)) return "full";
            // The cooldown prevents instant quit-and-rechoose farming, while legacy
            // records/adopted saves without a stamp remain accepted.
            if (record.abandonedAt > 0 && Seconds(ctx.Now - record.abandonedAt) < QuestBook.Rules.abandonMinutes * 60d) return "wait";
            JobInfo info = QuestBook.Job(offer.job);
            // The key stays in taken for the rest of the epoch, so an abandoned offer cannot be
            // accepted again until the board turns.
            record.taken.Add(key);
            record.jobs.Add(new ActiveJob { key = key, job = offer.job, tier = offer.tier, seed = offer.seed,
                vows = CleanVows(vows, info, ctx.Rank), acceptedAt = ctx.Now, progressAt = ctx.Now, raced = offer.raced, group = offer.group });
            return "";
        }

        public static string Begin(QuestRecord record, string list, string id, List<string> vows, QuestContext ctx)
        {
            if (!ctx.On) return "off";
            if (!ctx.AtLodge) return "far";
            Prune(record, ctx);
            int active = 0;
            // Counts running jobs in the same list; chain and daily lists allow the counts set in
            // the rules, each other list one.
            foreach (ActiveJob job in record.jobs) if (ListOf(job.key) == list) active++;
            int limit = list == ChainList ? Math.Max(1, QuestBook.Rules.chainActive) : list == DailyList ? Math.Max(1, QuestBook.Rules.dailyActive) : 1;
            if (active >= limit) return "busy";
            JobInfo info; string key; int cap = 0;
            if (list == Exam)
            {
                // The exam is only for unranked players who have not passed, and the chosen way
                // must be one of the current stage form's ways.
                if (record.exam.state == 2 || ctx.Rank >= 1) return "rank";
                if (RetryAt(record.exam, ctx) > ctx.Now) return "wait";
                StageInfo stage = StageAt(ExamPlan(ctx.Player, ctx.Salt), record.exam.stage, TriesOf(record.exam, record.exam.stage));
                if (stage == null || !stage.ways.Contains(id)) return "stale";
                info = QuestBook.Job(id); key = Exam + ":" + record.exam.stage; record.exam.state = 1;
            }
            else if (list == StoryList)
            {
                if (ctx.Rank < 1 || record.story >= QuestBook.Story.Count) return "rank";
                // Story and ordeal jobs run in book order, indexed by the record's progress.
                info = QuestBook.Story[record.story]; key = StoryList + ":" + record.story;
            }
            else if (list == OrdealList)
            {
                if (record.ordeal >= QuestBook.Ordeal.Count) return "rank";
                if (record.abandonedAt > 0 && Seconds(ctx.Now - record.abandonedAt) < QuestBook.Rules.abandonMinutes * 60d) return "wait";
                info = QuestBook.Ordeal[record.ordeal]; key = OrdealList + ":" + record.ordeal;
            }
            else if (list == TrainList)
            {
                // Each training job can be done only once.
                info = QuestBook.Job(id); if (info == null || info.list != "training" || record.trained.Contains(id)) return "stale";
                key = TrainList + ":" + id;
            }
            else if (list == ChainList)
            {
                // Only one run per chain at a time, whatever chainActive allows.
                ChainInfo chain = QuestBook.Chain(id); if (chain != null && Find(record, ChainList + ":" + chain.id) != null) return "busy";
                string why = ChainProblem(record.chains, chain, ctx.Rank, ctx.WorldTier);
                if (why.Length > 0) return why;
                // The job started is the chain's next step as stored in record.chains.
                info = QuestBook.Job(chain.steps[ChainAt(record.chains, chain.id)]); key = ChainList + ":" + chain.id;
            }
            else if (list == DailyList)
            {
                info = QuestBook.Job(id); if (info == null || info.list != "daily") return "stale";
                key = DailyList + ":" + id;
                if (Find(record, key) != null) return "busy";
                if (ctx.Rank < 1) return "rank";
                if (DailyLeft(record.daily, info, ctx.Now) > 0) return "wait";
                // Only daily jobs pass an asked tier; other lists pass 0, so TierOf uses the job's
                // tier or the world tier.
                cap = TierCap(ctx.Rank, ctx.WorldTier);
            }
            else return "stale";
            if (info == null) return "stale";
            if (ctx.Rank < info.minRank) return "rank";
            // Story and ordeal jobs also need the world to have reached their lowest tier.
            if ((list == StoryList || list == OrdealList) && info.tierMin > Math.Max(1, ctx.WorldTier)) return "land";
            int asked = TierOf(info, cap, ctx.WorldTier);
            // A daily seed includes the current clock, so each daily run gets fresh tasks; other
            // seeds are fixed by key, player, salt and the current exam stage's try count.
            string special = list == DailyList ? "|" + Whole(ctx.Now) : "";
            record.jobs.Add(new ActiveJob { key = key, job = info.id, tier = asked,
                seed = (int)Hash(key + "|" + Whole(ctx.Player) + "|" + ctx.Salt + "|" + TriesOf(record.exam, record.exam.stage) + special),
                vows = CleanVows(vows, info, Math.Max(1, ctx.Rank)), acceptedAt = ctx.Now, progressAt = ctx.Now });
            return "";
        }

        // Reports arrive in order, one step at a time. A note is recorded once.
        public static string Report(QuestRecord record, string key, int step, int progress, int flags, string note, QuestContext ctx)
        {
            if (!ctx.On) return "off";
            ActiveJob job = Find(record, key);
            JobInfo info = job == null ? null : QuestBook.Job(job.job);
            if (job == null || info == null) return "stale";
            // A broken flag sticks: no later report clears it.
            if ((flags & FlagBroken) != 0) job.broken = true;
            // A note is accepted only while the combined note stays under NoteLimit and has no
            // semicolon, since semicolons separate parts.
            if (!string.IsNullOrEmpty(note) && job.note.Length + note.Length < NoteLimit && note.IndexOf(';') < 0) Noted(record, job, info, note);
            double limit = LimitSeconds(job, info);
            bool late = limit > 0 && job.step < info.steps.Count && Seconds(ctx.Now - job.acceptedAt) > limit + GraceSeconds;
            if ((flags & FlagFailed) != 0 || late)
            {
                // A "why:" note supplies the failure cause, which Fail passes through FailCode.
                string cause = !string.IsNullOrEmpty(note) && note.StartsWith("why:", StringComparison.Ordinal) ? note.Substring(4) : "failed";
                Fail(record, job, ctx, late ? "late" : cause); return late ? "late" : "failed";
            }
            // Only the current step advances: a report for an earlier step is a silent no-op,
            // while a later step or any report after the last step returns "order".
            if (step != job.step || job.step >= info.steps.Count) return step < job.step ? "" : "order";
            QuestTask task = Resolve(info, job.step, job.tier, ctx.Megin, job.seed);
            TaskKindInfo kind = QuestBook.TaskKind(task.Kind) ?? new TaskKindInfo();
            double elapsed = Seconds(ctx.Now - job.progressAt);
            // Progress never goes down and never passes Need.
            int next = Math.Max(job.progress, Math.Min(task.Need, progress));
            // Unless the server trusts its clients, progress cannot outrun the
            // time the deeds could genuinely take.
            string refused = "";
            if (!ctx.Trusting && kind.unitSeconds > 0)
            {
                // Without trust, progress is allowed one unit per unitSeconds since progressAt,
                // with 5 seconds of slack. Example: unitSeconds 10 and 32 seconds elapsed give
                // floor(37 / 10) = 3, so a report of 5 is held at 3.
                int earned = (int)Math.Floor((elapsed + 5d) / kind.unitSeconds);
                if (next > earned) { next = Math.Max(job.progress, earned); refused = "haste"; }
            }
            // Finishing a step also needs minSeconds to have passed, with 1 second of slack;
            // otherwise progress stops one short of Need.
            if (!ctx.Trusting && next >= task.Need && elapsed + 1d < kind.minSeconds) { next = Math.Max(job.progress, task.Need - 1); refused = "haste"; }
            job.progress = next;
            if (job.progress >= task.Need)
            {
                // A choice that ends the job skips its remaining steps.
                ChoiceSpec choice = task.Spec.choices.Find(c => c.id == NoteOf(job, "choice:" + job.step + ":"));
                job.step = choice != null && choice.ends ? info.steps.Count : job.step + 1;
                // progressAt resets, so the timing checks start again for the next step, and Claim
                // measures time taken up to here.
                job.progress = 0; job.progressAt = ctx.Now;
            }
            return refused;
        }

        static void Noted(QuestRecord record, ActiveJob job, JobInfo info, string note)
        {
            // An exact repeat of an earlier note is ignored.
            if (job.note.Contains(note)) return;
            string[] bits = note.Split(':');
            // A "choice:step:id" note for a valid step is recorded only if it is the first choice
            // for that step and names a known choice, whose bond is then applied to that step's
            // rival.
            if (bits.Length == 3 && bits[0] == "choice" && int.TryParse(bits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) && at >= 0 && at < info.steps.Count)
            {
                string prefix = "choice:" + bits[1] + ":";
                if (job.note.Contains(prefix)) return;
                ChoiceSpec choice = info.steps[at].choices.Find(c => c.id == bits[2]);
                if (choice == null) return;
                AddBond(record, info.steps[at].rival, choice.bond);
            }
            // Any other note is appended as it is, joined to earlier parts with a semicolon.
            job.note = job.note.Length == 0 ? note : job.note + ";" + note;
        }

        public static string NoteOf(ActiveJob job, string head)
        {
            // The first part starting with head gives its remainder; with no such part the result
            // is null.
            foreach (string part in (job.note ?? "").Split(';')) if (part.StartsWith(head, StringComparison.Ordinal)) return part.Substring(head.Length);
            return null;
        }

        // Every judged round must have been answered well enough, and every
        // choice made up to an ending one must have been sound.
        public static bool Judged(QuestRecord record, ActiveJob job, JobInfo info, QuestContext ctx)
        {
            for (int i = 0; i < info.steps.Count; i++)
            {
                TaskSpec spec = info.steps[i];
                if (spec.kind == "judge")
                {
                    // Cases are rebuilt with the same inputs View used, taking the current exam
                    // tries for exam jobs and 0 otherwise.
                    int tries = ListOf(job.key) == Exam ? TriesOf(record.exam, record.exam.stage) : 0;
                    List<string> bank = CasesFor(ctx.Player, ctx.Salt, tries, spec.count);
                    // One miss is allowed, with at least one right answer required. Example: three
                    // cases need two.
                    int need = Math.Max(1, spec.count - 1);
                    if (SoundAnswers(bank, NoteOf(job, "answers:")) < need) return false;
                }
                if (spec.choices.Count > 0)
                {
                    string chosen = NoteOf(job, "choice:" + i + ":");
                    ChoiceSpec choice = spec.choices.Find(c => c.id == chosen);
                    if (choice == null || !choice.sound) return false;
                    // An ending choice stops the check, so steps after it are not judged.
                    if (choice.ends) break;
                }
            }
            return true;
        }

        public static string Claim(QuestRecord record, string key, QuestContext ctx, out Payout pay)
        {
            pay = null;
            if (!ctx.On) return "off";
            ActiveJob job = Find(record, key);
            JobInfo info = job == null ? null : QuestBook.Job(job.job);
            if (job == null || info == null) return "stale";
            if (!ctx.AtLodge) return "far";
            // A job with steps left cannot be claimed.
            if (job.step < info.steps.Count) return "undone";
            // Report refuses reports after the deadline, but an already-complete
            // client can claim immediately. Expire at claim time too.
            double limit = LimitSeconds(job, info);
            // Time is measured to the last step's completion, not to now, so a finished job
            // claimed later is not late.
            double seconds = Seconds(job.progressAt - job.acceptedAt);
            if (limit > 0 && seconds > limit + GraceSeconds)
            {
                Fail(record, job, ctx, "late"); return "late";
            }
            // A failed judgement fails the job outright, even when the trail is finished.
            if (!Judged(record, job, info, ctx)) { Fail(record, job, ctx, "judged"); return "judged"; }
            // The swift vow breaks when the job took too long.
            if (job.vows.Contains(VowSwift) && seconds > SwiftSeconds) job.broken = true;
            string list = ListOf(key);
            pay = Reward(info, job, ctx.Rank, ctx.Megin, record.calling, ctx.Strength);
            // Payout ids only grow, anchored to the server's clock.
            record.payoutSeq = Math.Max(record.payoutSeq + 1, ctx.Now / TimeSpan.TicksPerSecond);
            pay.id = record.payoutSeq;
            record.jobs.Remove(job);
            // A broken job counts no kept vows for its tag or for star feats.
            int kept = job.broken ? 0 : job.vows.Count;
            if (list == Exam)
            {
                record.exam.stage++; record.exam.retryAt = 0; record.exam.failedAt = 0;
                // The exam is passed once the stage count reaches the length of the plan.
                if (record.exam.stage >= ExamPlan(ctx.Player, ctx.Salt).Count) { record.exam.state = 2; record.exam.passedAt = ctx.Now; Tag(record, "exam_pass"); }
                else Tag(record, "stage_pass");
            }
            else if (list == StoryList) { record.story++; Tag(record, "story"); }
            else if (list == OrdealList) { record.ordeal++; Tag(record, "ordeal"); }
            else if (list == TrainList) { if (!record.trained.Contains(info.id)) record.trained.Add(info.id); pay.word = info.grants; Tag(record, "train"); }
            else if (list == ChainList)
            {
                ChainInfo chain = QuestBook.ChainOf(info.id);
                if (chain != null)
                {
                    // Takes the larger of the stored progress and this job's position plus one, so
                    // chain progress never goes back.
                    int reached = Math.Max(ChainAt(record.chains, chain.id), chain.steps.IndexOf(info.id) + 1);
                    Put(record.chains, chain.id, reached);
                    Tag(record, reached >= chain.steps.Count ? "chain_end" : "chain");
                }
            }
            else if (list == DailyList) { Put(record.daily, info.id, ctx.Now); record.done++; Tag(record, "daily"); }
            else
            {
                // Tags take the first that applies: boss, race won, vow kept, vow broken, plain
                // contract.
                record.done++; Tag(record, info.kind == "boss" ? "boss" : job.raced ? "race_won" : kept > 0 ? "vow_kept" : job.vows.Count > 0 ? "vow_broken" : "contract");
                if (info.calling.Length > 0 && info.calling == record.calling)
                {
                    // Only the feat for the next star is checked, and it needs the job's tier,
                    // enough kept vows and enough ordeals.
                    FeatInfo feat = QuestBook.Feats.Find(f => f.star == record.stars + 1);
                    if (feat != null && job.tier >= feat.tier && kept >= feat.vows && record.ordeal >= feat.ordeal)
                    { record.stars++; pay.star = record.stars; Tag(record, "star"); }
                }
            }
            int cap = QuestBook.Rules.standingCap;
            // Standing is capped at standingCap and earned at four times it; earned only grows
            // here.
            record.standing = Math.Min(cap, record.standing + pay.standing); record.earned = Math.Min(cap * 4, record.earned + pay.standing);
            // At most 12 unacknowledged payouts are held, dropping the oldest; Ack removes one by
            // id.
            record.owed.Add(pay); while (record.owed.Count > 12) record.owed.RemoveAt(0);
            return "";
        }

        public static string Abandon(QuestRecord record, string key, QuestContext ctx)
        {
            ActiveJob job = Find(record, key);
            JobInfo info = job == null ? null : QuestBook.Job(job.job);
            if (job == null || info == null) return "stale";
            string list = ListOf(key);
            // Abandoning an exam stage counts as a failure, with its retry cooldown.
            if (list == Exam) { Fail(record, job, ctx, "abandon"); return ""; }
            record.jobs.Remove(job);
            // Contracts and ordeals start the abandon cooldown and cost a quarter of the standing
            // the job would pay at strength 1, at least 1. Example: a reward of 20 standing costs
            // 5; other lists leave freely.
            if (IsContract(key) || list == OrdealList)
            {
                record.abandonedAt = ctx.Now;
                int cost = Math.Max(1, Reward(info, job, ctx.Rank, ctx.Megin, record.calling, 1f).standing / 4);
                record.standing = Math.Max(0, record.standing - cost);
                Tag(record, "abandon");
            }
            return "";
        }

        public static bool Ack(QuestRecord record, long id)
        {
            // True when at least one owed payout with the id was removed.
            return record.owed.RemoveAll(p => p.id == id) > 0;
        }

        public static long CallingFree(QuestRecord record)
        {
            // With no calling this is 0, so a first choice has no cooldown.
            return record.calling.Length == 0 ? 0 : record.callingAt + TicksOf(QuestBook.Rules.callingHours * 3600d);
        }

        public static string Choose(QuestRecord record, string calling, QuestContext ctx, out int coins)
        {
            coins = 0;
            QuestRulesInfo rules = QuestBook.Rules;
            if (!ctx.On) return "off";
            // Picking an unknown calling or the one already held returns "rank", like a rank below
            // callingRank.
            if (ctx.Rank < rules.callingRank || QuestBook.Calling(calling) == null || calling == record.calling) return "rank";
            if (!ctx.AtLodge) return "far";
            // Any running job tied to any calling blocks a change.
            foreach (ActiveJob job in record.jobs) { JobInfo info = QuestBook.Job(job.job); if (info != null && info.calling.Length > 0) return "busy"; }
            // The first calling is free once earned reaches callingAt; a change needs the cooldown
            // to pass and callingCoin, and resets stars to 0.
            if (record.calling.Length == 0) { if (record.earned < rules.callingAt) return "standing"; }
            else
            {
                if (ctx.Now < CallingFree(record)) return "wait";
                if (ctx.Coins < rules.callingCoin) return "coin";
                // coins only reports the charge; this method leaves ctx.Coins as it is.
                coins = rules.callingCoin; record.callingChanges++; record.stars = 0;
            }
            record.calling = calling; record.callingAt = ctx.Now; Tag(record, "calling");
            return "";
        }

        // The two gated climbs and what each one asks of.
        public static RankNeed NeedFor(int toRank)
        {
            QuestBook.Ensure();
            // Only climbs to ranks 3 and 4 are gated; any other rank gives null, which RankProblem
            // reports as "rank".
            switch (toRank)
            {
                case 4: return QuestBook.Rules.meistari;
                case 3: return QuestBook.Rules.drengr;
                default: return null;
            }
        }

        // Why `toRank` still cannot come, as a reason key. `""` means the
        // trail itself is satisfied.
        public static string RankProblem(QuestRecord record, int toRank, int megin)
        {
            RankNeed need = NeedFor(toRank);
            if (need == null) return "rank";
            // Checks run in a fixed order, so the reason returned is the first unmet need.
            if (megin < need.megin) return "level";
            if (record == null) return "standing";
            if (record.standing < need.standing) return "standing";
            if (need.calling && string.IsNullOrEmpty(record.calling)) return "calling";
            if (record.story < StoryNeed(need)) return "story";
            if (record.stars < need.stars) return "stars";
            if (record.ordeal < OrdealNeed(need)) return "ordeal";
            return "";
        }

        public static int StoryNeed(RankNeed need)
        {
            // The need is clamped to the book's count, so a requirement larger than the book is
            // still reachable.
            return need == null ? 0 : Math.Max(0, Math.Min(need.story, QuestBook.Story.Count));
        }

        public static int OrdealNeed(RankNeed need)
        {
            return need == null ? 0 : Math.Max(0, Math.Min(need.ordeal, QuestBook.Ordeal.Count));
        }

        // A reason key while the trail is unmet; otherwise the standing is
        // spent and "" returned.
        public static string RankStep(QuestRecord record, int toRank, int megin)
        {
            string why = RankProblem(record, toRank, megin);
            if (why.Length > 0) return why;
            // Spends the need's standing, floored at 0; earned is left as it is.
            record.standing = Math.Max(0, record.standing - NeedFor(toRank).spend);
            Tag(record, "rank");
            return "";
        }

        public static string Rumour(QuestRecord record, string id, QuestContext ctx, out int coins)
        {
            coins = 0; RumourInfo rumour = QuestBook.Rumour(id);
            if (!ctx.On) return "off";
            if (rumour == null) return "stale";
            if (ctx.Rank < rumour.minRank) return "rank";
            if (!ctx.AtLodge) return "far";
            string prefix = id + ":";
            // Rows are "id:ticks"; a telling within the last rumour.hours returns "wait".
            foreach (string row in record.rumours)
                if (row.StartsWith(prefix, StringComparison.Ordinal) && long.TryParse(row.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long at)
                        && Seconds(ctx.Now - at) < rumour.hours * 3600d) return "wait";
            CallingInfo line = QuestBook.Calling(record.calling);
            // The calling's rumour factor scales the price; with no calling it is unscaled.
            int chosen = Round(rumour.coins * (line == null ? 1f : line.rumour));
            if (ctx.Coins < chosen) return "coin";
            // Only checks and quotes the price; RumourTold records the telling afterwards.
            coins = chosen;
            return "";
        }

        public static void RumourTold(QuestRecord record, string id, QuestContext ctx)
        {
            string head = id + ":";
            record.rumours.RemoveAll(delegate(string row) { return row == null || row.StartsWith(head, StringComparison.Ordinal); });
            record.rumours.Add(head + Whole(ctx.Now));
        }

        public static QuestView View(QuestRecord record, QuestContext ctx)
        {
            QuestBook.Ensure();
            QuestRulesInfo rules = QuestBook.Rules;
            long epoch = EpochOf(ctx.Now, ctx.EpochMinutes);
            // The header is filled even when the board is off or there is no record.
            QuestView view = new QuestView { on = ctx.On, now = ctx.Now, epoch = epoch, epochEnds = EpochEnd(epoch, ctx.EpochMinutes), rank = ctx.Rank, megin = ctx.Megin,
                worldTier = ctx.WorldTier,
                maxActive = At(rules.active, ctx.Rank), maxVows = At(rules.maxVows, ctx.Rank) };
            if (record == null || !ctx.On) return view;
            view.standing = record.standing; view.earned = record.earned; view.calling = record.calling; view.callingFree = CallingFree(record);
            view.stars = record.stars; view.story = record.story; view.ordeal = record.ordeal; view.done = record.done;
            view.examState = record.exam.state; view.examStage = record.exam.stage; view.examFails = record.exam.fails;
            view.examRetryAt = RetryAt(record.exam, ctx);
            view.lastFail = record.lastFail ?? ""; view.lastFailAt = record.lastFailAt;
            // Each exam stage with the form the player would face now.
            List<StagePick> plan = ExamPlan(ctx.Player, ctx.Salt);
            for (int i = 0; i < plan.Count; i++)
            {
                StageInfo form = StageAt(plan, i, TriesOf(record.exam, i));
                view.examPlan.Add(plan[i].Kind + ":" + (form == null ? "" : form.id));
            }
            // Cases and rival news are sent only while the exam is not passed, three cases at the
            // current stage's tries.
            if (record.exam.state != 2)
            {
                view.examCases = CasesFor(ctx.Player, ctx.Salt, TriesOf(record.exam, record.exam.stage), 3);
                view.rivalNews = RivalNews(ctx.Player, ctx.Salt, record.exam.stage);
            }
            view.jobs.AddRange(record.jobs);
            // Offers are built only for ranked players.
            if (ctx.Rank >= 1) view.offers = Offers(ctx.Player, ctx.Salt, epoch, ctx.Rank, ctx.WorldTier, record.calling, record.taken);
            // The lists are new, but the ActiveJob and Payout objects in them are shared with the
            // record.
            view.trained.AddRange(record.trained); view.rivals.AddRange(record.rivals); view.chains.AddRange(record.chains); view.daily.AddRange(record.daily); view.recent.AddRange(record.recent); view.owed.AddRange(record.owed);
            return view;
        }
    }
}
