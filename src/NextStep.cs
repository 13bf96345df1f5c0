using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// One place that knows what a new hunter should do next, read by the onboarding
    /// panel, the personal guide and the objective tracker so they never disagree.
    /// Everything here is local state the client already holds, read to show the
    /// player their own progress.
    /// </summary>
    internal static class NextStep
    {
        /// <summary>How many steps the hall's onboarding checklist has.</summary>
        internal const int Onboard = 6;

        /// <summary>
        /// Four flags, one per power slot, held only in memory. A slot that was hinted once stays
        /// hinted until the game restarts.
        /// </summary>
        private static readonly bool[] KeyTold = new bool[4];

        /// <summary>
        /// The board this hunter has been dealt, or none while quests are off.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<QuestRunner.Run> Runs
        {
            // NoRuns is one shared empty list, so callers must not add to it.
            get { return QuestSettings.On && QuestNet.Ready ? QuestRunner.All : NoRuns; }
        }
        private static readonly System.Collections.Generic.List<QuestRunner.Run> NoRuns =
            new System.Collections.Generic.List<QuestRunner.Run>();

        /// <summary>The next step as one line of text.</summary>
        internal static string Line(Player player)
        {
            StepView now = Now(player);
            return now == null ? "" : now.Line;
        }

        /// <summary>The next step, in the parts the tracker draws separately.</summary>
        internal static StepView Now(Player player)
        {
            if (player == null || !Lodge.On) { return null; }

            StepView start = Start(player);
            // Onboarding steps come before any quest. A hunter still onboarding never sees quest
            // steps here, apart from the "way" quests Guest reads itself.
            if (start != null) { return start; }

            foreach (QuestRunner.Run run in Runs)
            {
                StepView step = Of(run, player);
                if (step != null) { return step; }
            }

            // With no quest step left, a sworn hunter is sent to the board. Without quests there
            // is no next step.
            return QuestSettings.On && QuestNet.Ready && Lodge.RankOf(player) >= Rank.Sveinn
                ? Hall(TextApi.T("lodgew_next_board"))
                : null;
        }

        /// <summary>A quest's next step, from the run itself so every quest reads the same.</summary>
        internal static StepView Of(QuestRunner.Run run, Player player)
        {
            if (run == null || run.Job == null || run.Info == null) { return null; }

            StepView view = new StepView();
            view.Title = QuestText.JobTitle(run.Info, run.Job.tier, run.Job.seed);
            view.Quest = true;

            if (run.Failed)
            {
                view.Line = TextApi.T("lodgew_next_failed");
                return view;
            }

            // A run that is done, or has no current task, is waiting to be claimed at the hall, so
            // the step points there.
            if (run.Done || run.Task == null) { view.Line = TextApi.T("lodgew_next_claim"); Pin(view); return view; }

            QuestTask task = run.Task;
            view.Line = QuestText.TaskLine(task);

            // A counter shows only for counted tasks. Timed tasks reuse Need and Progress as
            // seconds and show a clock of the remainder instead.
            if (task.Need > 1 && !task.Timed)
            {
                view.Have = Mathf.Clamp(run.Progress, 0, task.Need);
                view.Need = task.Need;
            }
            else if (task.Timed)
            {
                view.Extra = QuestText.Clock(System.Math.Max(0, task.Need - run.Progress));
            }

            // Channeling replaces any timed clock set above instead of joining it.
            if (run.Channeling.Length > 0) { view.Extra = QuestText.Clock(run.Channel); }

            double limit = QuestRules.LimitSeconds(run.Job, run.Info);
            if (limit > 0d)
            {
                string left = TextApi.T("lodgeq_track_left",
                    QuestText.Clock(limit - QuestRules.Seconds(QuestNet.Now - run.Job.acceptedAt)));
                view.Extra = view.Extra.Length > 0 ? view.Extra + "  " + left : left;
            }

            if (run.Job.vows.Count > 0)
            {
                string vows = run.Broken ? TextApi.T("lodgeq_track_broken") : QuestText.Vows(run.Job.vows);
                view.Extra = view.Extra.Length > 0 ? view.Extra + "  " + vows : vows;
            }

            if (QuestRunner.Sited(task))
            {
                view.HasWhere = true;
                view.Where = QuestRunner.SiteNow(run);
                // Warm is set only for "find" tasks.
                view.Warm = task.Kind == "find";
            }
            return view;
        }

        private static StepView Hall(string line)
        {
            StepView view = new StepView { Title = TextApi.T("lodgew_next_title"), Line = line };
            Pin(view);
            return view;
        }

        /// <summary>Points the step at the hall once its place is known.</summary>
        private static void Pin(StepView step)
        {
            if (!Ydalir.Known) { return; }
            step.HasWhere = true;
            step.Where = Ydalir.Where;
        }

        internal static StepView Start(Player player)
        {
            Rank rank = Lodge.RankOf(player);

            if (rank == Rank.Gestr)
            {
                return Guest(player);
            }

            // A hunter who has sworn but not yet woken.
            if (rank == Rank.Sveinn)
            {
                return Hall(TextApi.T("lodgew_next_wake"));
            }

            if (Lodge.AffinityOf(player) == Affinity.None)
            {
                return Hall(TextApi.T(LodgeItems.HasTwig(player) ? "lodgew_next_twig_throw" : "lodgew_next_twig_carve"));
            }

            if (!HasPower(player))
            {
                return Hall(TextApi.T("lodgew_next_power"));
            }

            int empty = Keyless(player);
            if (empty >= 0)
            {
                StepView key = new StepView();
                key.Title = TextApi.T("lodgew_next_title");
                // The slot is shown 1-based. Slot 0 reads as key 1.
                key.Line = TextApi.T("lodgew_next_key", Caster.NameOf(Caster.Find(player, empty)), empty + 1);
                return key;
            }

            return null;
        }

        private static StepView Guest(Player player)
        {
            if (!Ydalir.Known)
            {
                return new StepView { Title = TextApi.T("lodgew_next_title"), Line = TextApi.T("lodgew_next_find_hall") };
            }

            if (QuestSettings.On && QuestNet.Ready)
            {
                QuestView view = QuestNet.View;
                // Going by this code, exam state 2 leads to the oath, 1 is an exam in progress,
                // and anything above 0 counts as having reached the hall.
                if (view.examState == 2) { return Hall(TextApi.T("lodgew_next_swear")); }

                foreach (QuestRunner.Run run in QuestRunner.All)
                {
                    if (run.Info == null || run.Info.list != "way") { continue; }

                    StepView step = Of(run, player);
                    if (step != null) { return step; }
                }

                if (view.examState == 1 && view.examStage >= 0 && view.examStage < view.examPlan.Count)
                {
                    string marker = view.examPlan[view.examStage] ?? "";
                    int sep = marker.IndexOf(':');
                    // Only the part before the first ':' names the trial. A marker with no ':', or
                    // one that starts with ':', is used whole.
                    string raun = sep > 0 ? marker.Substring(0, sep) : marker;
                    ElderInfo elder = QuestBook.Elder(raun);

                    return Hall(TextApi.T("lodgew_next_exam_stage",
                        view.examStage + 1, view.examPlan.Count,
                        TextApi.T("lodgeq_raun_" + raun), TextApi.T("lodgeq_elder_" + (elder != null ? elder.id : "hringvordr"))));
                }

                return Hall(TextApi.T("lodgew_next_exam_talk"));
            }

            // Without quests, the first trial not yet met is the next step.
            foreach (KeyValuePair<string, bool> step in Trials.Lines(player, "ring"))
            {
                if (!step.Value)
                {
                    return new StepView { Title = TextApi.T("lodgew_next_trials"), Line = step.Key };
                }
            }

            return Hall(TextApi.T("lodgew_next_swear"));
        }

        /// <summary>True when the hunter holds at least one oath power.</summary>
        internal static bool HasPower(Player player)
        {
            PowerSet set = Lodge.Powers(player);
            if (set == null || set.slots == null) { return false; }

            foreach (PowerDef power in set.slots)
            {
                if (power != null && !string.IsNullOrEmpty(power.shape)) { return true; }
            }
            return false;
        }

        /// <summary>True while the slot's cast button has no key of its own.</summary>
        internal static bool KeyFree(int slot)
        {
            // A slot outside the key array counts as free, so powers in slots without a
            // configurable key are still hinted.
            return slot < 0 || slot >= CastSettings.Keys.Length || CastSettings.Keys[slot] == null ||
                   CastSettings.Keys[slot].Value.MainKey == KeyCode.None;
        }

        /// <summary>The first slot holding a key-cast power whose cast has no key and was not yet told.</summary>
        internal static int Keyless(Player player)
        {
            for (int slot = 0; slot < 4; slot++)
            {
                PowerDef power = Caster.Find(player, slot);
                if (power == null) { continue; }

                // An empty trigger means the power is cast by key.
                string mode = string.IsNullOrEmpty(power.trigger) ? "key" : power.trigger;
                if (mode != "key") { continue; }

                if (KeyFree(slot) && !Told(slot)) { return slot; }
            }
            return -1;
        }

        private static bool Told(int slot)
        {
            return slot >= 0 && slot < KeyTold.Length && KeyTold[slot];
        }

        internal static void CastWithoutKey(int slot)
        {
            if (slot >= 0 && slot < KeyTold.Length) { KeyTold[slot] = true; }
        }

        /// <summary>
        /// The hall's onboarding as checklist steps a player can see, each in the
        /// words it would say and whether it is done.
        /// </summary>
        internal static List<KeyValuePair<string, bool>> Checklist(Player player)
        {
            List<KeyValuePair<string, bool>> steps = new List<KeyValuePair<string, bool>>();
            Rank rank = Lodge.RankOf(player);
            // "Bound" needs a power and no slot waiting for a key hint. A key-cast power in a
            // keyless slot counts once its hint was given.
            bool bound = HasPower(player) && Keyless(player) < 0;

            steps.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_onboard_hall"),
                rank != Rank.Gestr || (QuestSettings.On && QuestNet.Ready && QuestNet.View.examState > 0)));
            steps.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_onboard_trials"), rank != Rank.Gestr));
            steps.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_onboard_wake"), rank >= Rank.Veidimadr));
            steps.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_onboard_well"), Lodge.AffinityOf(player) != Affinity.None));
            steps.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_onboard_power"), HasPower(player)));
            steps.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_onboard_key"), bound));
            return steps;
        }
    }

    /// <summary>The next step in the parts the tracker draws them in.</summary>
    internal sealed class StepView
    {
        internal string Title = "";
        internal string Line = "";
        internal bool HasWhere;
        internal Vector3 Where;
        internal bool Warm;
        internal string Extra = "";
        internal int Have;
        internal int Need;
        internal bool Quest;
    }
}
