using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
    /// <summary>Path, perks and core stat growth.</summary>
    public static class PathRules
    {
        /// <summary>
        /// Moment bits are flags: a moment may carry several at once, and Any is all three together
        /// (1 | 2 | 4).
        /// </summary>
        public const int Wounded = 1, Full = 2, Night = 4, Any = 7;
        public const string WhenWounded = "wounded", WhenFull = "full", WhenNight = "night";
        public const string OpChoose = "choose", OpPerk = "perk", OpStat = "stat";
        public const string BadPath = "path", BadStat = "stat", Same = "same", Order = "order", Known = "known", Points = "points", Top = "top";
        public const string Health = "health", Stamina = "stamina", Eitr = "eitr", Carry = "carry";
        public const string Pool = "megin", Regen = "regen";
        public const string Melee = "melee", Ranged = "ranged", Elemental = "elemental";

        // A road may lighten a cost or shorten a waiting, never end it; it may thicken a guard, never pass a limit.
        public const float CostFloor = 0.6f, CooldownFloor = 0.6f, ReachCeiling = 1.4f, DamageCeiling = 1.4f, TimeCeiling = 1.5f,
            PushCeiling = 1.6f, RegenCeiling = 2.0f, DrainFloor = 0.25f, WaitFloor = 0.4f, GuardCeiling = 0.6f, BoostCeiling = 1.0f;

        // The base a path change fee doubles from never grows past this.
        public const int CoinCeiling = 5000;
        /// <summary>Mend a state that was read from outside. Never null, valid ids only, counters kept in range.</summary>
        public static void Mend(LodgeState state)
        {
            // A null state is left alone; every caller below checks for null on its own.
            if (state == null) return;
            state.path = state.path ?? "";
            state.perks = state.perks ?? new List<string>();
            state.stats = state.stats ?? new List<string>();
            // A negative change count would let Fee fall below the base, so it is raised to zero.
            state.pathChanges = Math.Max(0, state.pathChanges);
            // burned is held between zero and BurnCap so a read file can neither add points nor
            // take away more than the cap allows.
            state.burned = Math.Max(0, Math.Min(Growth.BurnCap, state.burned));
        }

        /// <summary>Points the character level alone brings, one per LevelStep.</summary>
        public static int FromLevel(int level) { return Math.Max(0, Math.Min(100, level)) / Math.Max(1, Growth.LevelStep); }

        /// <summary>Points the guild rank brings, one per rank.</summary>
        public static int FromRank(int rank) { return Growth.RankPoints(rank); }

        /// <summary>Points the cleared contracts bring, one per ContractStep, never past the cap.</summary>
        public static int FromContracts(int contracts)
        {
            // Worked example: with a ContractStep of 5, 23 contracts give 4 points before the cap
            // applies; the step is read as at least one, so a zero step cannot divide by zero.
            return Math.Min(Growth.ContractCap, Math.Max(0, contracts) / Math.Max(1, Growth.ContractStep));
        }

        /// <summary>Everything earned, before the points already spent are counted back.</summary>
        public static int Earned(int level, int rank, int contracts) { return FromLevel(level) + FromRank(rank) + FromContracts(contracts); }

        /// <summary>The points the state owns now: earned, less what a wiped path still costs, never below nothing.</summary>
        public static int Total(LodgeState state, int level, int contracts)
        {
            if (state == null) return 0;
            // Burned points are taken off what was earned, and the result stops at zero, so a
            // large burn cannot make the total negative.
            return Math.Max(0, Earned(level, state.rank, contracts) - Math.Max(0, state.burned));
        }

        /// <summary>Points spent on the path now: its perks and its summed core stats.</summary>
        public static int Spent(LodgeState state)
        {
            // With no known path nothing counts as spent, even when perk or stat rows remain in
            // the state.
            PathInfo p = state != null ? Growth.Path(state.path) : null;
            if (p == null) return 0;
            int total = 0;
            if (state.perks != null)
                foreach (PerkInfo perk in p.perks) if (state.perks.Contains(perk.id)) total += perk.points;
            // a stat can never cost more than the file lets it reach
            foreach (StatLine line in p.stats) total += Math.Min(line.ranks, StatRank(state.stats, line.id));
            return total;
        }

        /// <summary>
        /// Free may be negative when Spent is larger than Total; Sift is what brings such a state
        /// back within its points.
        /// </summary>
        public static int Free(LodgeState state, int level, int contracts) { return Total(state, level, contracts) - Spent(state); }

        /// <summary>The rank held in a core stat row, zero when the row is absent or of another kind.</summary>
        public static int StatRank(List<string> rows, string kind)
        {
            if (rows == null || string.IsNullOrEmpty(kind)) return 0;
            // A row only matches when the character right after the kind is the colon, so "regen"
            // never matches a row like "regenx:3".
            int head = kind.Length;
            foreach (string row in rows)
                if (row != null && row.Length > head && row[head] == ':' && string.CompareOrdinal(row, 0, kind, 0, head) == 0
                    && Rank(row, head + 1, out int found)) return Math.Max(0, found);
            return 0;
        }

        /// <summary>Parse the count behind a row's colon; the common shapes by hand, anything else to the library.</summary>
        private static bool Rank(string row, int from, out int rank)
        {
            rank = 0;
            // Nine digits at most fit an int without overflow, so the loop can never wrap; longer
            // text goes to int.TryParse, which fails on overflow.
            int digits = row.Length - from;
            if (digits > 0 && digits <= 9)
            {
                int value = 0;
                bool plain = true;
                for (int i = from; i < row.Length; i++)
                {
                    char c = row[i];
                    // A sign, a space or any other character hands the whole text to the library
                    // parse, which accepts a leading sign and surrounding spaces.
                    if (c < '0' || c > '9') { plain = false; break; }
                    value = value * 10 + (c - '0');
                }
                if (plain) { rank = value; return true; }
            }
            // A rank parsed as negative is turned into zero by StatRank.
            return int.TryParse(row.Substring(from), NumberStyles.Integer, CultureInfo.InvariantCulture, out rank);
        }

        /// <summary>Set a core stat's rank in a list of rows; zero or less drops the row, never below it.</summary>
        public static void SetStat(List<string> rows, string kind, int rank)
        {
            if (rows == null || string.IsNullOrEmpty(kind)) return;
            string head = kind + ":";
            // Null rows are cleared along with the old row, so every kind keeps at most one row
            // once it has been set here.
            rows.RemoveAll(row => row == null || row.StartsWith(head, StringComparison.Ordinal));
            if (rank > 0) rows.Add(head + rank.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The next perk the character may take, null when none is open or the path gave no perks.</summary>
        public static PerkInfo Next(LodgeState state)
        {
            PathInfo p = state != null ? Growth.Path(state.path) : null;
            if (p == null) return null;
            // Perks are taken strictly in the path's order, so the number taken is also the index
            // of the next perk.
            int taken = state.perks != null ? state.perks.Count : 0;
            return taken < p.perks.Count ? p.perks[taken] : null;
        }

        /// <summary>Keep only what the state may still hold and drop what it must let go. Returns the rows changed.</summary>
        /// <remarks>Perks must follow the path's own chain from its start; when the points no longer cover what is spent,
        /// stat ranks are given back first, the highest one each time, and only then the last perks.</remarks>
        public static int Sift(LodgeState state, int level, int contracts)
        {
            if (state == null) return 0;
            Mend(state);
            PathInfo p = Growth.Path(state.path);
            // A path that is unknown, or a rank that has fallen below PathRank, clears the path,
            // its perks and its stats all at once.
            if (p == null || state.rank < Growth.PathRank)
            {
                int droppedAll = state.perks.Count + state.stats.Count + (state.path.Length > 0 ? 1 : 0);
                state.path = ""; state.perks.Clear(); state.stats.Clear();
                return droppedAll;
            }
            int dropped = 0;
            List<string> kept = new List<string>();
            foreach (PerkInfo perk in p.perks)
            {
                // The chain stops at the first gap, so a perk that was held past a missing one is
                // dropped as well.
                if (!state.perks.Contains(perk.id)) break;
                kept.Add(perk.id);
            }
            dropped += state.perks.Count - kept.Count;
            state.perks = kept;
            List<string> rows = new List<string>();
            foreach (StatLine line in p.stats)
            {
                int held = StatRank(state.stats, line.id);
                int want = Math.Min(line.ranks, held);
                dropped += held - want;
                SetStat(rows, line.id, want);
            }
            foreach (string row in state.stats)
            {
                int cut = row != null ? row.IndexOf(':') : -1;
                // Rows naming no stat of this path, or with no kind before the colon, count as
                // dropped; over-cap ranks were already counted above.
                if (cut <= 0 || p.stats.Find(l => l.id == row.Substring(0, cut)) == null) dropped++; // a vanished stat
            }
            state.stats = rows;
            int points = Total(state, level, contracts);
            // Each pass removes exactly one point's row or one perk, so the loop ends; when
            // nothing is left to remove, break leaves the state as it is.
            while (Spent(state) > points)
            {
                StatLine highest = null; int rank = 0;
                foreach (StatLine line in p.stats)
                {
                    int held = StatRank(state.stats, line.id);
                    // Because the test is >=, a tie goes to the later stat in the path's list.
                    if (held > 0 && held >= rank) { rank = held; highest = line; }
                }
                if (highest != null) { SetStat(state.stats, highest.id, rank - 1); dropped++; continue; }
                if (state.perks.Count <= 0) break;
                state.perks.RemoveAt(state.perks.Count - 1);
                dropped++;
            }
            return dropped;
        }

        /// <summary>The fee the next retake or wipe costs: the base times two to the power of the changes done, ceilinged.</summary>
        /// <remarks>The base is held to CoinCeiling; the doubling stops at the file's fee cap and after sixteen changes.</remarks>
        public static int Fee(int changes, int coinBase)
        {
            long step = Math.Max(0, Math.Min(CoinCeiling, coinBase)), cap = Math.Max(step, Growth.PathFeeCap), part = step;
            // Worked example: with a base of 100, a file cap of 1000 and three changes, the fee
            // goes 100, 200, 400, 800; a fourth change would give 1600, which the return holds to
            // 1000.
            for (int i = 0; i < Math.Min(16, Math.Max(0, changes)) && part < cap; part *= 2, i++) { }
            // cap is at least the base, so a file cap set below the base still charges the base in
            // full.
            return (int)Math.Min(part, cap);
        }

        /// <summary>Seconds a path change still waits, from the elapsed clock against the file's wait.</summary>
        public static double WaitLeft(LodgeState state, long nowTicks, double waitSeconds)
        {
            if (state == null || state.pathAt <= 0 || string.IsNullOrEmpty(state.path)) return 0;
            // A clock that has run backwards counts as no time elapsed, so the whole wait still
            // applies.
            double elapsed = Math.Max(0L, nowTicks - state.pathAt) / (double)TimeSpan.TicksPerSecond;
            return Math.Max(0, waitSeconds - elapsed);
        }

        /// <summary>Take a new path: free when none is held, otherwise the waited, paid wipe. Returns the refusal, empty when taken.</summary>
        /// <remarks>An unknown path first, then rank, then the path already held, then the wait, then the coin. Taking the
        /// path a character stands in costs nothing and keeps what is built on it. A changed path drops the perks and the
        /// stat ranks that came with the old one, counts the change, adds the burn to the points held back, and starts
        /// this one's own wait. Each change doubles the next fee.</remarks>
        public static string Choose(LodgeState state, string id, int coins, long nowTicks, int coinBase, double waitSeconds, int burn, out int fee)
        {
            fee = 0;
            if (state == null) return "rank";
            Mend(state);
            // The check order here is the order of refusals callers see: an unknown id before
            // rank, and so on.
            if (Growth.Path(id) == null) return BadPath;
            if (state.rank < Growth.PathRank) return "rank";
            if (state.path == id) return Same; // staying costs nothing and keeps what was built
            // Leaving no path, or an unknown one, is free; only a real change waits, pays and
            // burns points.
            if (Growth.Path(state.path) != null)
            {
                if (WaitLeft(state, nowTicks, waitSeconds) > 0) return "wait";
                fee = Fee(state.pathChanges, coinBase);
                if (coins < fee) return "coin";
                state.pathChanges++;
                state.burned = Math.Min(Growth.BurnCap, state.burned + Math.Max(0, burn));
            }
            // The fee is only reported back in fee; the coins themselves are not taken here.
            state.path = id; state.perks.Clear(); state.stats.Clear();
            state.pathAt = nowTicks;
            return "";
        }

        /// <summary>Take the next perk on the held path. Returns the refusal, empty when taken.</summary>
        /// <remarks>A perk may only be taken in the file's order, so the point pays the same perk on every client.</remarks>
        public static string Take(LodgeState state, string perkId, int level, int contracts)
        {
            if (state == null) return "rank";
            Mend(state);
            PathInfo p = Growth.Path(state.path);
            if (p == null) return BadPath;
            if (state.rank < Growth.PathRank) return "rank";
            // A null id is looked up as the empty string, so it can never match a perk that is
            // held.
            if (state.perks.Contains(perkId ?? "")) return Known;
            PerkInfo next = Next(state);
            if (next == null) return Known;
            // Order means the perk exists on this path but is not the next one; any other id is
            // reported as BadPath.
            if (next.id != perkId) return p.perks.Exists(x => x.id == perkId) ? Order : BadPath;
            if (Free(state, level, contracts) < next.points) return Points;
            state.perks.Add(next.id);
            return "";
        }

        /// <summary>Add a rank of a core stat. Returns the refusal, empty when taken.</summary>
        public static string Raise(LodgeState state, string kind, int level, int contracts)
        {
            if (state == null) return "rank";
            Mend(state);
            PathInfo p = Growth.Path(state.path);
            if (p == null) return BadPath;
            if (state.rank < Growth.PathRank) return "rank";
            StatLine line = p.stats.Find(l => l.id == kind);
            if (line == null) return BadStat;
            int held = StatRank(state.stats, line.id);
            if (held >= line.ranks) return Top;
            if (Free(state, level, contracts) < 1) return Points;
            SetStat(state.stats, line.id, held + 1);
            return "";
        }

        /// <summary>The modifications the held path gives now: its passive and every taken perk.</summary>
        public static List<PathEffect> Effects(LodgeState state)
        {
            List<PathEffect> list = new List<PathEffect>();
            PathInfo p = state != null ? Growth.Path(state.path) : null;
            if (p == null) return list;
            list.Add(p.passive);
            if (state.perks != null)
                foreach (PerkInfo perk in p.perks) if (state.perks.Contains(perk.id)) list.Add(perk.effect);
            return list;
        }

        /// <summary>Whether an effect applies in a moment's bit.</summary>
        public static bool Now(PathEffect effect, int moment)
        {
            if (effect == null) return false;
            switch (effect.when ?? "")
            {
                case "": return true;
                // A "when" that is not known never applies, so a typo in the file switches that
                // effect off.
                case WhenWounded: return (moment & Wounded) != 0;
                case WhenFull: return (moment & Full) != 0;
                case WhenNight: return (moment & Night) != 0;
                default: return false;
            }
        }

        /// <summary>Whether an effect applies to an ability family.</summary>
        public static bool Fits(PathEffect effect, string family)
        {
            // An effect that lists no families applies to every family.
            return effect != null && (effect.families == null || effect.families.Count == 0 || effect.families.Contains(family ?? ""));
        }

        /// <summary>Reshape a built ability by the held path. Costs and cooldowns are floored, gains capped; stagger scales with the push.</summary>
        public static void Apply(Built built, ShapeInfo shape, LodgeState state, int moment)
        {
            if (built == null || shape == null || state == null) return;
            float lighter = 0, shorter = 0, wider = 0, harder = 0, longer = 0, heavier = 0;
            foreach (PathEffect effect in Effects(state))
            {
                if (!Now(effect, moment) || !Fits(effect, shape.family)) continue;
                lighter += Math.Max(0, effect.megin); shorter += Math.Max(0, effect.cooldown);
                wider += Math.Max(0, effect.reach); harder += Math.Max(0, effect.damage);
                longer += Math.Max(0, effect.time); heavier += Math.Max(0, effect.push);
            }
            // Worked example: with two effects of 0.3 each, 1 - 0.6 = 0.4 is raised to CostFloor,
            // so the cost becomes 0.6 of what it was.
            built.MeginCost *= Math.Max(CostFloor, 1f - lighter);
            built.Cooldown *= Math.Max(CooldownFloor, 1f - shorter);
            float reach = Math.Min(ReachCeiling, 1f + wider);
            built.Range *= reach; built.Radius *= reach;
            built.Damage *= Math.Min(DamageCeiling, 1f + harder);
            built.Time *= Math.Min(TimeCeiling, 1f + longer);
            float push = Math.Min(PushCeiling, 1f + heavier);
            built.Push *= push; built.Stagger *= push;
        }

        /// <summary>The regeneration factor the held path gives now.</summary>
        /// <remarks>The passive, every taken perk whose moment applies and the regen stat's ranks add up; the factor never
        /// drops below one and is capped at RegenCeiling.</remarks>
        public static float RegenFactor(LodgeState state, int moment)
        {
            float bonus = 0;
            PathInfo p = state != null ? Growth.Path(state.path) : null;
            if (p != null)
            {
                bonus += RegenOf(p.passive, moment);
                if (state.perks != null)
                    foreach (PerkInfo perk in p.perks) if (state.perks.Contains(perk.id)) bonus += RegenOf(perk.effect, moment);
            }
            // Stat returns zero for a null state or a state with no path, so this line is safe
            // even when p is null.
            bonus += Stat(state, Regen); // the regen stat's own ranks
            return Math.Min(RegenCeiling, 1f + bonus);
        }

        private static float RegenOf(PathEffect effect, int moment)
        {
            if (!Now(effect, moment)) return 0;
            return Math.Max(0, effect.regen);
        }

        /// <summary>The stance with the held path's unconditional effects on that stance folded in.</summary>
        /// <remarks>Only when an effect applies is the stance copied; the copy carries the folded figures, and with nothing
        /// folded the original itself is returned.</remarks>
        public static StanceInfo Tune(StanceInfo stance, LodgeState state)
        {
            if (stance == null || state == null) return stance;
            float drain = 0, steadied = 0, driven = 0, rested = 0, quicker = 0;
            bool any = false;
            foreach (PathEffect effect in Effects(state))
                if (effect.stances != null && effect.stances.Contains(stance.id) && string.IsNullOrEmpty(effect.when))
                {
                    any = true;
                    drain += Math.Max(0, effect.drain); steadied += Math.Max(0, effect.guard); driven += Math.Max(0, effect.boost);
                    rested += Math.Max(0, effect.rest); quicker += Math.Max(0, effect.wait);
                }
            if (!any) return stance;
            StanceInfo reshaped = stance.Copy();
            reshaped.drain = stance.drain * Math.Max(DrainFloor, 1f - drain);
            // guard, front and boost are only raised when the stance already has them, so a road
            // cannot add a defence the stance lacks.
            if (stance.guard > 0) reshaped.guard = Math.Min(GuardCeiling, stance.guard + steadied);
            if (stance.front > 0) reshaped.front = Math.Min(GuardCeiling, stance.front + steadied);
            if (stance.boost > 0) reshaped.boost = Math.Min(BoostCeiling, stance.boost + driven);
            // Only a regen below one is raised, and never past BoostCeiling.
            if (stance.regen < 1) reshaped.regen = Math.Min(BoostCeiling, stance.regen + rested);
            reshaped.cooldown = stance.cooldown * Math.Max(WaitFloor, 1f - quicker);
            return reshaped;
        }

        /// <summary>The summed increase a core stat gives now, zero when nothing of that kind is held. <see cref="Kinds"/>.</summary>
        public static float Stat(LodgeState state, string kind)
        {
            PathInfo p = state != null ? Growth.Path(state.path) : null;
            if (p == null) return 0;
            foreach (StatLine line in p.stats)
                if (line.id == kind) return Math.Max(0, line.per) * Math.Min(line.ranks, StatRank(state.stats, line.id));
            return 0;
        }

        /// <summary>Every stat kind a path may raise.</summary>
        public static readonly string[] Kinds = new[] { Health, Stamina, Eitr, Carry, Pool, Regen, Melee, Ranged, Elemental };
    }
}
