/*
 * Keeps a member's chosen path, its ordered perks and ranked stat rows within a point budget, and
 * turns what is owned into multipliers. Points come from level, rank and contracts minus burned
 * points (Total). Spent sums owned perk costs and capped stat ranks, and Take and Raise only
 * succeed when Free covers the cost. Choose switches path, charging a doubling fee and a wait
 * after the first pick and clearing progress. Sift repairs loaded state by keeping an unbroken
 * perk prefix, clamping stats and refunding until spending fits. Effects, Apply, RegenFactor, Tune
 * and Stat read the same state to scale casts, regen and stances within fixed floors and ceilings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace MidgardPlus.Lodge
{
    public static class PathRules
    {
        /// <summary>
        /// Bit flags for the current moment, combined by callers; Any is 7, and Now tests a single
        /// bit for each effect's when value.
        /// </summary>
        public const int Wounded = 1, Full = 2, Night = 4, Any = Wounded | Full | Night;
        public const string WhenWounded = "wounded", WhenFull = "full", WhenNight = "night";
        public const string OpChoose = "choose", OpPerk = "perk", OpStat = "stat";
        /// <summary>
        /// Reason codes returned by Choose, Take and Raise, where an empty string means success;
        /// some checks return the literals "rank", "wait" and "coin" instead.
        /// </summary>
        public const string BadPath = "path", BadStat = "stat", Same = "same", Order = "order", Known = "known",
            Points = "points", Top = "top";
        public const string Health = "health", Stamina = "stamina", Eitr = "eitr", Carry = "carry",
            Pool = "megin", Regen = "regen", Melee = "melee", Ranged = "ranged", Elemental = "elemental";
        /// <summary>
        /// Floors bound how far a reduction can go and ceilings bound how far a bonus can go; for
        /// example a summed megin reduction of 0.5 gives max(0.6, 0.5) = 0.6 as the cost factor.
        /// </summary>
        public const float CostFloor = 0.6f, CooldownFloor = 0.6f, ReachCeiling = 1.4f, DamageCeiling = 1.4f,
            TimeCeiling = 1.5f, PushCeiling = 1.6f, RegenCeiling = 2f, DrainFloor = 0.25f, WaitFloor = 0.4f,
            GuardCeiling = 0.6f, BoostCeiling = 1f;
        public const int CoinCeiling = 5000;
        public static readonly string[] Kinds = { Health, Stamina, Eitr, Carry, Pool, Regen, Melee, Ranged, Elemental };
        /// <summary>
        /// Called first by Sift, Choose, Take and Raise so later code can use the lists without
        /// null checks; it clamps pathChanges to zero or more and burned into 0..Growth.BurnCap,
        /// but does not check that the path id exists.
        /// </summary>
        public static void Mend(LodgeState state)
        {
            if (state == null) return;
            state.path = state.path ?? "";
            state.perks = state.perks ?? new List<string>();
            state.stats = state.stats ?? new List<string>();
            state.pathChanges = Math.Max(0, state.pathChanges);
            state.burned = Math.Max(0, Math.Min(Growth.BurnCap, state.burned));
        }
        /// <summary>
        /// Level is clamped to 0..100, then integer-divided by LevelStep (at least 1); with a step
        /// of 10, level 37 gives 3 points.
        /// </summary>
        public static int FromLevel(int level) { return Math.Max(0, Math.Min(100, level)) / Math.Max(1, Growth.LevelStep); }
        public static int FromRank(int rank) { return Growth.RankPoints(rank); }
        /// <summary>
        /// Contracts are divided by ContractStep and the result is capped at ContractCap.
        /// </summary>
        public static int FromContracts(int contracts) { return Math.Min(Growth.ContractCap, Math.Max(0, contracts) / Math.Max(1, Growth.ContractStep)); }
        public static int Earned(int level, int rank, int contracts) { return FromLevel(level) + FromRank(rank) + FromContracts(contracts); }
        /// <summary>
        /// Burned points are subtracted from everything earned, and the result never goes below
        /// zero; rank comes from the state, not from a parameter.
        /// </summary>
        public static int Total(LodgeState state, int level, int contracts)
        {
            if (state == null) return 0;
            return Math.Max(0, Earned(level, state.rank, contracts) - Math.Max(0, state.burned));
        }
        /// <summary>
        /// Owned perks count whatever their order, and each stat counts at most its line's ranks;
        /// rows for kinds not on the current path add nothing.
        /// </summary>
        public static int Spent(LodgeState state)
        {
            PathInfo path = state == null ? null : Growth.Path(state.path);
            if (path == null) return 0;
            int total = 0;
            if (state.perks != null) foreach (PerkInfo perk in path.perks) if (state.perks.Contains(perk.id)) total += perk.points;
            foreach (StatLine stat in path.stats) total += Math.Min(stat.ranks, StatRank(state.stats, stat.id));
            return total;
        }
        /// <summary>
        /// Free can be negative when burned points or a lower level push Total below Spent; Sift is
        /// what brings spending back under the limit.
        /// </summary>
        public static int Free(LodgeState state, int level, int contracts) { return Total(state, level, contracts) - Spent(state); }
        /// <summary>
        /// Rows have the form kind:rank and matching is ordinal on the exact kind; for kind
        /// "melee", the row "melee:3" gives 3, while "meleex:2" is skipped because the character
        /// after the prefix is not a colon. A row that fails to parse is skipped and the search
        /// continues, and a negative value reads as 0.
        /// </summary>
        public static int StatRank(List<string> rows, string kind)
        {
            if (rows == null || string.IsNullOrEmpty(kind)) return 0;
            int prefix = kind.Length;
            foreach (string row in rows)
            {
                int value;
                if (row == null || row.Length <= prefix || row[prefix] != ':') continue;
                if (string.CompareOrdinal(row, 0, kind, 0, prefix) != 0) continue;
                if (Rank(row, prefix + 1, out value)) return Math.Max(0, value);
            }
            return 0;
        }
        /// <summary>
        /// A tail of one to nine ASCII digits is parsed by hand, and nine digits cannot overflow an
        /// int; anything else, such as a sign, goes to int.TryParse with the invariant culture.
        /// </summary>
        static bool Rank(string row, int from, out int rank)
        {
            rank = 0;
            int length = row.Length - from;
            if (length > 0 && length <= 9)
            {
                int value = 0;
                bool numeric = true;
                for (int i = from; i < row.Length; i++)
                {
                    char c = row[i];
                    if (c < '0' || c > '9') { numeric = false; break; }
                    value = value * 10 + (c - '0');
                }
                if (numeric) { rank = value; return true; }
            }
            return int.TryParse(row.Substring(from), NumberStyles.Integer, CultureInfo.InvariantCulture, out rank);
        }
        /// <summary>
        /// Every row for the kind is removed, along with any null rows, before at most one new row
        /// is added, so each kind keeps a single row and a rank of 0 deletes it; invariant
        /// formatting matches what Rank parses.
        /// </summary>
        public static void SetStat(List<string> rows, string kind, int rank)
        {
            if (rows == null || string.IsNullOrEmpty(kind)) return;
            string head = kind + ":";
            rows.RemoveAll(row => row == null || row.StartsWith(head, StringComparison.Ordinal));
            if (rank > 0) rows.Add(head + rank.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Perks are bought strictly in path order, so the next one is indexed by how many are
        /// owned; this relies on the owned list being a prefix of the path order, which Sift and
        /// Take maintain.
        /// </summary>
        public static PerkInfo Next(LodgeState state)
        {
            PathInfo path = state == null ? null : Growth.Path(state.path);
            if (path == null) return null;
            int i = state.perks == null ? 0 : state.perks.Count;
            return i >= path.perks.Count ? null : path.perks[i];
        }
        /// <summary>
        /// Returns how many items were dropped, counting each perk, each stat rank, each stray row
        /// and a cleared path as one.
        /// </summary>
        public static int Sift(LodgeState state, int level, int contracts)
        {
            if (state == null) return 0;
            Mend(state);
            PathInfo path = Growth.Path(state.path);
            // With no valid path, or with a rank below PathRank, all progress is wiped, and a
            // non-empty path id counts as one removed item.
            if (path == null || state.rank < Growth.PathRank)
            {
                int cleared = state.perks.Count + state.stats.Count + (state.path.Length > 0 ? 1 : 0);
                state.path = ""; state.perks.Clear(); state.stats.Clear(); return cleared;
            }
            int removed = 0;
            List<string> valid = new List<string>();
            // Only an unbroken prefix of the path's perk order survives; with path perks A, B, C
            // and owned A, C, only A is kept and one is counted as removed.
            foreach (PerkInfo perk in path.perks)
            {
                if (!state.perks.Contains(perk.id)) break;
                valid.Add(perk.id);
            }
            removed += state.perks.Count - valid.Count;
            state.perks = valid;
            List<string> stats = new List<string>();
            // Each stat line is rebuilt with its rank capped; a line with 3 ranks and a row
            // "melee:5" keeps 3 and counts 2 removed.
            foreach (StatLine line in path.stats)
            {
                int rank = StatRank(state.stats, line.id);
                int keep = Math.Min(line.ranks, rank);
                removed += rank - keep;
                SetStat(stats, line.id, keep);
            }
            // Rows with no kind before a colon, or with a kind not on the path, count once each;
            // they disappear because state.stats is replaced by the rebuilt list.
            foreach (string row in state.stats)
            {
                int cut = row == null ? -1 : row.IndexOf(':');
                if (cut <= 0 || path.stats.Find(l => l.id == row.Substring(0, cut)) == null) removed++;
            }
            state.stats = stats;
            // Refunds one point per pass until spending fits the limit: stat ranks go first, and a
            // perk is popped from the end only once no ranks remain.
            int limit = Total(state, level, contracts);
            while (Spent(state) > limit)
            {
                StatLine take = null; int amount = 0;
                foreach (StatLine line in path.stats)
                {
                    int rank = StatRank(state.stats, line.id);
                    // Uses < rather than <=, so on a tie the later stat line is the one lowered.
                    if (rank <= 0 || rank < amount) continue;
                    amount = rank; take = line;
                }
                if (take != null) { SetStat(state.stats, take.id, amount - 1); removed++; continue; }
                if (state.perks.Count <= 0) break;
                state.perks.RemoveAt(state.perks.Count - 1); removed++;
            }
            return removed;
        }
        /// <summary>
        /// The base is clamped to 0..CoinCeiling and doubled once per earlier change, up to 16
        /// times, stopping at cap = max(start, PathFeeCap); a base of 500 after 2 changes gives
        /// 2000 if the cap allows. Long math keeps the doubling from overflowing, and a base of 0
        /// stays 0.
        /// </summary>
        public static int Fee(int changes, int coinBase)
        {
            long start = Math.Max(0, Math.Min(CoinCeiling, coinBase));
            long cap = Math.Max(start, Growth.PathFeeCap);
            long fee = start;
            for (int i = 0; i < Math.Min(16, Math.Max(0, changes)) && fee < cap; i++) fee *= 2;
            return (int)Math.Min(fee, cap);
        }
        /// <summary>
        /// Ticks are converted at 10,000,000 per second; a negative elapsed time is treated as 0,
        /// so a clock running backwards leaves the full wait. It returns 0 when there is no path or
        /// no timestamp.
        /// </summary>
        public static double WaitLeft(LodgeState state, long nowTicks, double waitSeconds)
        {
            if (state == null || state.pathAt <= 0 || string.IsNullOrEmpty(state.path)) return 0;
            double used = Math.Max(0, nowTicks - state.pathAt) / 10000000.0;
            return Math.Max(0, waitSeconds - used);
        }
        /// <summary>
        /// The first pick, made while no valid path is held, is free and has no wait or burn. A
        /// switch checks the wait, then the fee, then counts the change and burns points; fee is
        /// set even when "coin" is returned, and coins are only compared here, never deducted.
        /// </summary>
        public static string Choose(LodgeState state, string id, int coins, long nowTicks, int coinBase,
            double waitSeconds, int burn, out int fee)
        {
            fee = 0;
            if (state == null) return "rank";
            Mend(state);
            if (Growth.Path(id) == null) return BadPath;
            if (state.rank < Growth.PathRank) return "rank";
            if (state.path == id) return Same;
            if (Growth.Path(state.path) != null)
            {
                if (WaitLeft(state, nowTicks, waitSeconds) > 0) return "wait";
                fee = Fee(state.pathChanges, coinBase);
                if (coins < fee) return "coin";
                state.pathChanges++;
                state.burned = Math.Min(Growth.BurnCap, state.burned + Math.Max(0, burn));
            }
            // Resetting pathAt starts the wait before the next switch, and clearing perks and
            // stats brings Spent back to 0 under the new path.
            state.path = id; state.perks.Clear(); state.stats.Clear(); state.pathAt = nowTicks; return "";
        }
        /// <summary>
        /// The perk must be exactly Next: an owned id, or a path that is fully owned, gives Known,
        /// a later perk on the path gives Order, and an id not on the path gives BadPath.
        /// </summary>
        public static string Take(LodgeState state, string perkId, int level, int contracts)
        {
            if (state == null) return "rank";
            Mend(state);
            PathInfo path = Growth.Path(state.path);
            if (path == null) return BadPath;
            if (state.rank < Growth.PathRank) return "rank";
            if (state.perks.Contains(perkId ?? "")) return Known;
            PerkInfo next = Next(state);
            if (next == null) return Known;
            if (next.id != perkId)
                return path.perks.Exists(p => p.id == perkId) ? Order : BadPath;
            if (Free(state, level, contracts) < next.points) return Points;
            state.perks.Add(next.id); return "";
        }
        /// <summary>
        /// Each call adds one rank at a cost of one point, and returns Top once the line's ranks
        /// are reached.
        /// </summary>
        public static string Raise(LodgeState state, string kind, int level, int contracts)
        {
            if (state == null) return "rank";
            Mend(state);
            PathInfo path = Growth.Path(state.path);
            if (path == null) return BadPath;
            if (state.rank < Growth.PathRank) return "rank";
            StatLine line = path.stats.Find(l => l.id == kind);
            if (line == null) return BadStat;
            int rank = StatRank(state.stats, line.id);
            if (rank >= line.ranks) return Top;
            if (Free(state, level, contracts) < 1) return Points;
            SetStat(state.stats, line.id, rank + 1); return "";
        }
        /// <summary>
        /// Lists the passive first, then the owned perks in path order; it does no filtering by
        /// moment or family, which Apply and Tune do themselves.
        /// </summary>
        public static List<PathEffect> Effects(LodgeState state)
        {
            List<PathEffect> result = new List<PathEffect>();
            PathInfo path = state == null ? null : Growth.Path(state.path);
            if (path == null) return result;
            result.Add(path.passive);
            if (state.perks != null) foreach (PerkInfo perk in path.perks)
                if (state.perks.Contains(perk.id)) result.Add(perk.effect);
            return result;
        }
        /// <summary>
        /// An empty when means the effect is always on; an unrecognised when value means it is
        /// never on.
        /// </summary>
        public static bool Now(PathEffect effect, int moment)
        {
            if (effect == null) return false;
            switch (effect.when ?? "")
            {
                case "": return true;
                case WhenWounded: return (moment & Wounded) != 0;
                case WhenFull: return (moment & Full) != 0;
                case WhenNight: return (moment & Night) != 0;
                default: return false;
            }
        }
        /// <summary>
        /// An effect with no families list fits every family, and a null family is compared as an
        /// empty string.
        /// </summary>
        public static bool Fits(PathEffect effect, string family)
        {
            return effect != null && (effect.families == null || effect.families.Count == 0
                || effect.families.Contains(family ?? ""));
        }
        /// <summary>
        /// Sums the non-negative bonuses of the effects that are active now and fit the shape's
        /// family, then scales the built values once; two effects with damage 0.25 each give 1.5,
        /// capped to 1.4. Reach scales both Range and Radius, and push scales both Push and
        /// Stagger.
        /// </summary>
        public static void Apply(Built built, ShapeInfo shape, LodgeState state, int moment)
        {
            if (built == null || shape == null || state == null) return;
            float megin = 0, cooldown = 0, reach = 0, damage = 0, time = 0, push = 0;
            foreach (PathEffect effect in Effects(state))
            {
                if (!Now(effect, moment) || !Fits(effect, shape.family)) continue;
                megin += Math.Max(0, effect.megin); cooldown += Math.Max(0, effect.cooldown);
                reach += Math.Max(0, effect.reach); damage += Math.Max(0, effect.damage);
                time += Math.Max(0, effect.time); push += Math.Max(0, effect.push);
            }
            built.MeginCost *= Math.Max(CostFloor, 1 - megin);
            built.Cooldown *= Math.Max(CooldownFloor, 1 - cooldown);
            float range = Math.Min(ReachCeiling, 1 + reach);
            built.Range *= range; built.Radius *= range;
            built.Damage *= Math.Min(DamageCeiling, 1 + damage);
            built.Time *= Math.Min(TimeCeiling, 1 + time);
            float shove = Math.Min(PushCeiling, 1 + push);
            built.Push *= shove; built.Stagger *= shove;
        }
        /// <summary>
        /// Adds 1, the active regen of the passive and owned perks, and the Regen stat, capped at
        /// 2; a passive of 0.2 plus a stat of 0.3 gives 1.5.
        /// </summary>
        public static float RegenFactor(LodgeState state, int moment)
        {
            float value = 0;
            PathInfo path = state == null ? null : Growth.Path(state.path);
            if (path != null)
            {
                value += RegenOf(path.passive, moment);
                if (state.perks != null) foreach (PerkInfo perk in path.perks)
                    if (state.perks.Contains(perk.id)) value += RegenOf(perk.effect, moment);
            }
            return Math.Min(RegenCeiling, 1 + (value + Stat(state, Regen)));
        }
        static float RegenOf(PathEffect effect, int moment)
        {
            return Now(effect, moment) ? Math.Max(0, effect.regen) : 0;
        }
        /// <summary>
        /// Only effects that list this stance and have no when condition apply. With none, the same
        /// instance is returned; otherwise a copy is changed. Guard, front and boost are raised
        /// only if the stance already has them, and regen only if it is below 1. A drain of 0.5
        /// with a drain bonus of 0.8 becomes 0.5 * max(0.25, 0.2) = 0.125.
        /// </summary>
        public static StanceInfo Tune(StanceInfo stance, LodgeState state)
        {
            if (stance == null || state == null) return stance;
            float drain = 0, guard = 0, boost = 0, rest = 0, wait = 0; bool hit = false;
            foreach (PathEffect effect in Effects(state))
            {
                if (effect.stances == null || !effect.stances.Contains(stance.id)) continue;
                if (!string.IsNullOrEmpty(effect.when)) continue;
                hit = true;
                drain += Math.Max(0, effect.drain); guard += Math.Max(0, effect.guard);
                boost += Math.Max(0, effect.boost); rest += Math.Max(0, effect.rest); wait += Math.Max(0, effect.wait);
            }
            if (!hit) return stance;
            StanceInfo copy = stance.Copy();
            copy.drain = stance.drain * Math.Max(DrainFloor, 1 - drain);
            if (stance.guard > 0) copy.guard = Math.Min(GuardCeiling, stance.guard + guard);
            if (stance.front > 0) copy.front = Math.Min(GuardCeiling, stance.front + guard);
            if (stance.boost > 0) copy.boost = Math.Min(BoostCeiling, stance.boost + boost);
            if (stance.regen < 1) copy.regen = Math.Min(BoostCeiling, stance.regen + rest);
            copy.cooldown = stance.cooldown * Math.Max(WaitFloor, 1 - wait);
            return copy;
        }
        /// <summary>
        /// Uses the first stat line whose id matches; its per-rank value times the capped rank
        /// gives, for example, 0.1 * 3 = 0.3.
        /// </summary>
        public static float Stat(LodgeState state, string kind)
        {
            PathInfo path = state == null ? null : Growth.Path(state.path);
            if (path == null) return 0;
            foreach (StatLine line in path.stats) if (line.id == kind)
                return Math.Max(0, line.per) * Math.Min(line.ranks, StatRank(state.stats, line.id));
            return 0;
        }
    }
}
