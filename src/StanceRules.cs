/*
 * Records learned stances as trial rows (the Prefix plus the stance id) and checks their
 * requirements. Problem reports the first requirement that fails. Learn adds a row after those
 * checks and an optional task hook. Sift removes learned stances whose requirements no longer
 * hold, plus unknown and duplicate rows. Taken, Open, Boost and CostTimes turn stance numbers into
 * multipliers, treating a null stance as 1.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    public static class StanceRules
    {
        public const string Prefix = "train_", Kind = "stance:", KindHold = "hold", KindCharge = "charge",
            KindPulse = "pulse", NeedsOrder = "stance_order", NeedsTask = "stance_task", Known = "stance_known";
        /// <summary>
        /// Optional hook; when it is null, Learn requires no task, and when it throws, the task
        /// counts as not done.
        /// </summary>
        public static Func<LodgeState, long, string, bool> TaskDone;
        public static string TrialOf(string id) { return Prefix + id; }
        public static bool Knows(LodgeState state, string id)
        {
            return state != null && state.trials != null && !string.IsNullOrEmpty(id)
                && state.trials.Contains(TrialOf(id));
        }
        /// <summary>
        /// Checks run in order: rank, megin level, then every prerequisite stance. A null state or
        /// an unknown stance is reported as "rank".
        /// </summary>
        public static string Problem(LodgeState state, int meginLevel, string id)
        {
            StanceInfo stance = Growth.Stance(id);
            if (state == null || stance == null) return "rank";
            if (state.rank < stance.rank) return "rank";
            if (meginLevel < stance.megin) return "level";
            foreach (string need in stance.needs) if (!Knows(state, need)) return NeedsOrder;
            return "";
        }
        public static bool Usable(LodgeState state, int meginLevel, string id)
        {
            return Knows(state, id) && Problem(state, meginLevel, id).Length == 0;
        }
        public static bool Learn(LodgeState state, long player, int meginLevel, string id, out string reason)
        {
            reason = Problem(state, meginLevel, id);
            if (reason.Length > 0) return false;
            if (Knows(state, id)) { reason = Known; return false; }
            // The hook is read into a local so the null check and the call use the same delegate
            // even if the static field is reassigned in between.
            Func<LodgeState, long, string, bool> done = TaskDone;
            if (done != null)
            {
                bool passed;
                try { passed = done(state, player, id); }
                catch (Exception) { passed = false; }
                if (!passed) { reason = NeedsTask; return false; }
            }
            state.trials = state.trials ?? new List<string>();
            state.trials.Add(TrialOf(id));
            return true;
        }
        /// <summary>
        /// Repeats passes until one removes nothing, because dropping a prerequisite can invalidate
        /// a stance that was already checked earlier in the same pass.
        /// </summary>
        public static int Sift(LodgeState state, int meginLevel)
        {
            if (state == null || state.trials == null) return 0;
            int removed = 0;
            bool cut = true;
            while (cut)
            {
                cut = false;
                foreach (StanceInfo stance in Growth.Stances)
                    if (Knows(state, stance.id) && Problem(state, meginLevel, stance.id).Length > 0)
                    { state.trials.RemoveAll(row => row == TrialOf(stance.id)); removed++; cut = true; }
            }
            // The HashSet keeps the first occurrence of each row, so a later duplicate, or a row
            // naming an unknown stance, is removed and counted.
            HashSet<string> rows = new HashSet<string>(StringComparer.Ordinal);
            removed += state.trials.RemoveAll(row => row != null && row.StartsWith(Prefix, StringComparison.Ordinal)
                && (Growth.Stance(row.Substring(Prefix.Length)) == null || !rows.Add(row)));
            return removed;
        }
        /// <summary>
        /// Returns the first stance, in Growth.Stances order, that is not yet learned, or an empty
        /// string when all are learned.
        /// </summary>
        public static string Next(LodgeState state)
        {
            foreach (StanceInfo stance in Growth.Stances) if (!Knows(state, stance.id)) return stance.id;
            return "";
        }
        /// <summary>
        /// Share is clamped to 0..1, and guard and front each cut at most 90%. A hit from outside
        /// FrontAngle is multiplied by 1 + rear instead; guard 0.5 and front 0.4 at full share from
        /// the front give 0.5 * 0.6 = 0.3.
        /// </summary>
        public static float Taken(StanceInfo stance, float angleFromFront, float share)
        {
            if (stance == null) return 1;
            float used = Math.Max(0, Math.Min(1, share));
            float taken = 1;
            if (stance.guard > 0) taken *= 1 - Math.Min(0.9f, stance.guard * used);
            if (stance.front > 0 || stance.rear > 0)
            {
                if (angleFromFront <= Growth.FrontAngle) taken *= 1 - Math.Min(0.9f, stance.front * used);
                else taken *= 1 + Math.Max(0, stance.rear);
            }
            return taken;
        }
        public static float Open(StanceInfo stance) { return stance == null ? 1 : 1 + Math.Max(0, stance.open); }
        public static float Boost(StanceInfo stance) { return stance == null ? 1 : 1 + Math.Max(0, stance.boost); }
        public static float CostTimes(StanceInfo stance) { return stance == null ? 1 : Math.Max(1, stance.costTimes); }
        public static int Index(string id) { StanceInfo one = Growth.Stance(id); return one == null ? 0 : one.order; }
    }
}
