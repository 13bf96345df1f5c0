using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    /// <summary>Stance learning and the stances' numbers.</summary>
    public static class StanceRules
    {
        /// <summary>The mark prefix a trial is stored under.</summary>
        public const string Prefix = "train_";
        /// <summary>The prefix of a stance row.</summary>
        public const string Kind = "stance:";
        /// <summary>The stance kinds.</summary>
        public const string KindHold = "hold", KindCharge = "charge", KindPulse = "pulse";

        /// <summary>
        /// These are refusal reasons, as returned in Learn's out parameter.
        /// </summary>
        public const string NeedsOrder = "stance_order", NeedsTask = "stance_task", Known = "stance_known";

        /// <summary>Whether a stance's own task is done; set from outside, no task is asked while it is null.</summary>
        public static Func<LodgeState, long, string, bool> TaskDone;

        /// <summary>The trial mark a stance's lesson is stored under, never one the file tasks use.</summary>
        public static string TrialOf(string id) { return Prefix + id; }

        /// <summary>Whether the character holds a stance's lesson.</summary>
        public static bool Knows(LodgeState state, string id)
        {
            return state != null && state.trials != null && !string.IsNullOrEmpty(id) && state.trials.Contains(TrialOf(id));
        }

        /// <summary>Why a stance cannot be learned by this character, empty when it can.</summary>
        /// <remarks>A stance's own task is not named here: <see cref="TaskDone"/> is its question, and Learn reports it.</remarks>
        public static string Problem(LodgeState state, int meginLevel, string id)
        {
            StanceInfo s = Growth.Stance(id);
            if (state == null || s == null) return "rank";
            if (state.rank < s.rank) return "rank";
            if (meginLevel < s.megin) return "level";
            foreach (string need in s.needs) if (!Knows(state, need)) return NeedsOrder;
            return "";
        }

        /// <summary>Whether a character may use a stance now.</summary>
        public static bool Usable(LodgeState state, int meginLevel, string id)
        {
            return Knows(state, id) && Problem(state, meginLevel, id).Length == 0;
        }

        /// <summary>Learn a stance when its rank, level, needs and any own task are met. Returns the reason in out when refused.</summary>
        public static bool Learn(LodgeState state, long player, int meginLevel, string id, out string reason)
        {
            reason = Problem(state, meginLevel, id);
            if (reason.Length > 0) return false;
            if (Knows(state, id)) { reason = Known; return false; }
            Func<LodgeState, long, string, bool> ask = TaskDone;
            if (ask != null)
            {
                bool done;
                // A failing task check counts as not done, so a fault in outside code can never
                // grant a lesson.
                try { done = ask(state, player, id); }
                catch (Exception) { done = false; }
                if (!done) { reason = NeedsTask; return false; }
            }
            state.trials = state.trials ?? new List<string>();
            state.trials.Add(TrialOf(id));
            return true;
        }

        /// <summary>Drop trial rows the current file no longer accounts for, returning the number dropped.</summary>
        public static int Sift(LodgeState state, int meginLevel)
        {
            if (state == null || state.trials == null) return 0;
            int dropped = 0;
            bool stripped = true;
            // Dropping one stance can break the needs of another, so the sweep repeats until one
            // full pass drops nothing.
            while (stripped)
            {
                stripped = false;
                foreach (StanceInfo s in Growth.Stances)
                    if (Knows(state, s.id) && Problem(state, meginLevel, s.id).Length > 0)
                    {
                        state.trials.RemoveAll(row => row == TrialOf(s.id)); dropped++; stripped = true;
                    }
            }
            // trial marks of unknown stances and repeats of a mark go
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // seen.Add fails on the second copy of a mark, so the first copy is kept and only the
            // repeats are removed.
            dropped += state.trials.RemoveAll(row => row != null && row.StartsWith(Prefix, StringComparison.Ordinal)
                && (Growth.Stance(row.Substring(Prefix.Length)) == null || !seen.Add(row)));
            return dropped;
        }

        /// <summary>One lesson still open to a character, empty when every stance is learned or none missing.</summary>
        public static string Next(LodgeState state)
        {
            foreach (StanceInfo s in Growth.Stances)
                if (!Knows(state, s.id)) return s.id;
            return "";
        }

        /// <summary>The share of a blow that still reaches flesh held in a stance.</summary>
        /// <remarks>A guard thins every blow; front thins a blow from within the front angle, rear adds to one from outside
        /// it. Without a stance the blow is whole.</remarks>
        public static float Taken(StanceInfo stance, float angleFromFront, float share)
        {
            if (stance == null) return 1;
            float reshaped = Math.Max(0, Math.Min(1, share));
            float taken = 1;
            // Each reduction stops at 0.9, so a single factor lets at least a tenth of the blow
            // through.
            if (stance.guard > 0) taken *= 1 - Math.Min(0.9f, stance.guard * reshaped);
            if (stance.front > 0 || stance.rear > 0)
            {
                if (angleFromFront <= Growth.FrontAngle) taken *= 1 - Math.Min(0.9f, stance.front * reshaped);
                else taken *= 1 + Math.Max(0, stance.rear);
            }
            return taken;
        }

        /// <summary>The opening factor of a stance, one without a stance.</summary>
        public static float Open(StanceInfo stance)
        {
            return stance != null ? 1 + Math.Max(0, stance.open) : 1;
        }

        /// <summary>The magnitude factor of a pulse's buff.</summary>
        public static float Boost(StanceInfo stance)
        {
            return stance != null ? 1 + Math.Max(0, stance.boost) : 1;
        }

        /// <summary>The cost factor of a stance, never below one.</summary>
        public static float CostTimes(StanceInfo stance)
        {
            return stance != null ? Math.Max(1, stance.costTimes) : 1;
        }

        /// <summary>The order number of a stance, zero when it is unknown.</summary>
        public static int Index(string id)
        {
            StanceInfo s = Growth.Stance(id);
            return s != null ? s.order : 0;
        }
    }
}
