using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
    // The arithmetic of mastering a rite, and only the arithmetic. The ladder
    // lives in Growth (the steps and how many uses each asks).
    //
    //   Need(step, family)  the uses a family asks for a step: the step's own
    //                       asking times the family's own percentage of it
    //                       (100 for a rite counted in no family), divided by
    //                       the masterwork pace for a masterwork; rounded up,
    //                       and at least one.
    //   Rank(uses, family)  the most steps, up to the cap, the count earns.
    //   Most                the asking of the last step.
    //   CostFactor          what the ranks earned bring: the sum of the steps'
    //   CooldownFactor      shares up to the rank. The cost and the cooldown are
    //   ReachFactor         floored at half, the reach capped at one and a half.
    // The ledger's own wording:
    //   Row(slot, hash, uses)  one part of the count: slot:hash:uses,
    //                          decimal slot and count, `:` between.
    //   Read(row)              the reverse of it.
    //   Uses(rows, slot, hash) the count the ledger says of one rite in one slot.
    //   Set(rows, slot, hash, uses)  Drop(rows, slot): record and forget, never
    //                          more than one row per slot.
    // And the checks on a claimed count:
    //   Allowed(uses, seconds, cooldown)  the ledger's count plus the uses an
    //                                     elapsed time earns, plus the slack.
    //   Clip(claimed, uses, seconds, fresh) the part of a claimed count the
    //                                     time behind it speaks for, at most
    //                                     what the rite's family asks.
    public static class MasteryRules
    {
        // The uses one step asks of a rite in a family, rounded up; a step's
        // asking is at least one use whatever the pace. `familyPercent` is the
        // family's share of the count; 0 or less is the full price.
        // `masterwork` is whether the masterwork pace shortens the asking.
        // A step outside the ladder asks int.MaxValue.
        public static int Need(int step, int familyPercent, bool masterwork)
        {
            IReadOnlyList<MasteryStep> steps = Growth.MasterySteps;
            // Steps are one-based, and the int.MaxValue for a step outside the ladder means no
            // count ever meets it.
            if (step < 1 || step > steps.Count) return int.MaxValue;
            int percent = familyPercent <= 0 ? 100 : familyPercent;
            double asked = steps[step - 1].uses * (percent / 100.0);
            if (masterwork) asked /= Growth.MasterworkPace;
            // The small offset keeps float error from adding a use. For example, 10 uses at 50
            // percent with pace 1.5 ask 3.33, which rounds up to 4.
            return Math.Max(1, (int)Math.Ceiling(asked - 0.0001));
        }

        // The rank a count earns, read up from the bottom and clamped at the
        // cap: zero when no step is met.
        public static int Rank(int uses, int familyPercent, bool masterwork, int cap)
        {
            int rank = 0;
            int most = Math.Min(cap, Growth.MasterySteps.Count);
            // Every step is tried, not stopped at the first miss, so a family percentage that
            // cannot break the ladder's order never shortens the rank.
            for (int step = 1; step <= most; step++)
                if (uses >= Need(step, familyPercent, masterwork)) rank = step;
            return rank;
        }

        // The whole ladder's asking in the rite's own family (zero without steps).
        public static int Most(int familyPercent)
        {
            int steps = Growth.MasterySteps.Count;
            return steps == 0 ? 0 : Need(steps, familyPercent, false);
        }

        // The factors the rite multiplies its table by: the ranks earned make
        // it cheaper, faster and reach further.
        public static float CostFactor(int rank)
        {
            // Shares below zero are ignored. For example, step costs 0.2 and 0.4 at rank 2 sum to
            // 0.6, which floors to 0.5.
            return Math.Max(0.5f, 1f - Sum(rank, delegate(MasteryStep step) { return step.cost; }));
        }
        public static float CooldownFactor(int rank)
        {
            return Math.Max(0.5f, 1f - Sum(rank, delegate(MasteryStep step) { return step.cooldown; }));
        }
        public static float ReachFactor(int rank)
        {
            // Step reaches of 0.3 and 0.4 give 1.7, which is capped to 1.5.
            return Math.Min(1.5f, 1f + Sum(rank, delegate(MasteryStep step) { return step.reach; }));
        }

        // What the ranks earned bring: the steps' own shares, up to the rank.
        private static float Sum(int rank, Func<MasteryStep, float> pick)
        {
            IReadOnlyList<MasteryStep> steps = Growth.MasterySteps;
            float sum = 0f;
            for (int i = 0; i < steps.Count && i < rank; i++) sum += Math.Max(0f, pick(steps[i]));
            return sum;
        }

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        // One count part: `slot:hash:uses`. Slot and count are decimal; the
        // colon is the only separator.
        public static string Row(int slot, string hash, int uses)
        {
            return slot.ToString(Invariant) + ":" + hash + ":" + Math.Max(0, uses).ToString(Invariant);
        }

        // The reverse of the above.
        public static bool Read(string row, out int slot, out string hash, out int uses)
        {
            slot = -1; hash = ""; uses = 0;
            if (string.IsNullOrEmpty(row)) return false;
            string[] parts = row.Split(':');
            // A hash holding a colon splits into more than three parts, so such a row never reads
            // back.
            if (parts.Length != 3
                || !int.TryParse(parts[0], NumberStyles.Integer, Invariant, out slot)
                || !int.TryParse(parts[2], NumberStyles.Integer, Invariant, out uses))
                return false;
            hash = parts[1];
            uses = Math.Max(0, uses);
            // A negative slot or an empty hash reads as no row, and a negative count reads as
            // zero.
            return slot >= 0 && hash.Length != 0;
        }

        // The ledger's count of one rite in one slot.
        public static int Uses(List<string> rows, int slot, string hash)
        {
            if (rows == null || string.IsNullOrEmpty(hash)) return 0;
            foreach (var row in rows)
            {
                int s; string h; int u;
                if (Read(row, out s, out h, out u) && s == slot && h == hash) return u;
            }
            return 0;
        }

        // The ledger's count of one slot, recorded or forgotten; at most one
        // row per slot, and a count of zero is no row at all.
        public static void Set(List<string> rows, int slot, string hash, int uses)
        {
            if (rows == null) return;
            // Dropping first keeps one row per slot, and an empty hash or a count of zero leaves
            // the slot empty.
            Drop(rows, slot);
            if (!string.IsNullOrEmpty(hash) && uses > 0) rows.Add(Row(slot, hash, uses));
        }

        // Forgets the slot's row, and every row that does not read.
        public static void Drop(List<string> rows, int slot)
        {
            if (rows == null) return;
            rows.RemoveAll(delegate(string row)
            {
                int s; string h; int u;
                // Unreadable rows go too, so the ledger only ever holds rows that Read accepts.
                return !Read(row, out s, out h, out u) || s == slot;
            });
        }

        // The most uses an elapsed time allows: the ledger's count, plus one
        // per cooldown (at least one second) of the elapsed time, plus the
        // slack, capped well below int.MaxValue.
        public static int Allowed(int ledgerUses, double seconds, float cooldown)
        {
            // The cooldown is floored at one second, so a cooldown of zero cannot earn unbounded
            // uses. For example, 25 seconds at cooldown 10 earn 2, plus a slack of 3.
            double timed = seconds <= 0 ? 0.0 : seconds / Math.Max(1f, cooldown);
            double allowed = ledgerUses + Math.Floor(timed) + Growth.MasterySlack;
            // The ceiling is 2^30−1, which keeps later additions to the result below int.MaxValue.
            return allowed > 1073741823.0 ? 1073741823 : (int)allowed;
        }

        // The part of a claimed count the time behind it speaks for: at most
        // what the rite's family asks for the whole ladder, and, unless the
        // claim is fresh, at most what the elapsed time allows.
        // `familyPercent` is the family's share of the count; 0 or less is
        // the full price.
        public static int Clip(int claimed, int ledgerUses, double seconds, float cooldown, int familyPercent, bool fresh)
        {
            int most = Most(familyPercent);
            // A negative claim clips to zero. With no steps loaded Most is zero, so every claim
            // clips to zero.
            int asked = Math.Max(0, Math.Min(claimed, most));
            // A fresh claim skips the time check and is bounded only by the ladder's full asking.
            return fresh ? asked : Math.Min(asked, Allowed(ledgerUses, seconds, cooldown));
        }
    }
}
