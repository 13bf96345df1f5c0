/*
 * Builds the lodge's talk menus: the exam overview, elder halls, one trial stage and its ways, a
 * running job, the judging of cases, callings, rumours and the next-rank checklist. Every view
 * reads the current QuestNet.View snapshot and shows it with TalkMenu.Say. Buttons carry Action
 * lambdas that re-render another view or send a request through QuestNet.Ask, such as begin,
 * claim, abandon, calling or rumour. Two static fields hold state across views: _claimWhenDone,
 * the single job key waiting to be claimed, and _answers, which Judge fills one case at a time.
 * ClaimWhenDone hooks Settle onto QuestNet.Changed the first time it runs, so a claim can be sent
 * later, once the job's steps are complete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// This file is the exam hall: the Raun trials, the stages of a chain, and the elders who hold them.

    internal static class QuestTalk
    {
        /// <summary>
        /// Set by Listen so that Settle is subscribed to QuestNet.Changed once; without it, each
        /// ClaimWhenDone would add another handler.
        /// </summary>
        private static bool _hooked;

        /// <summary>
        /// Pairs a button label with its action; every menu here collects these pairs in a list and
        /// hands them to TalkMenu.Say as an array.
        /// </summary>
        private static KeyValuePair<string, Action> Pick(string label, Action act)
        {
            return new KeyValuePair<string, Action>(label, act);
        }

        /// <summary>
        /// The standard back button, leading to whichever menu the caller names.
        /// </summary>
        private static KeyValuePair<string, Action> Back(Action to)
        {
            return Pick(TextApi.T("lodgew_menu_back"), to);
        }

        /// Hooks Settle onto QuestNet.Changed once, so a waiting claim is sent when its job is done.
        private static void Listen()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            QuestNet.Changed += Settle;
        }

        /// <summary>
        /// Runs on every QuestNet.Changed and once directly from ClaimWhenDone. If the waiting job
        /// has vanished from the view, or its id is unknown to QuestBook, the wait is dropped
        /// without a claim. If the job's step has reached its step count (for example step 3 of a
        /// 3-step job), the claim is sent. Otherwise the key stays and the next change checks
        /// again.
        /// </summary>
        private static void Settle()
        {
            if (_claimWhenDone.Length == 0)
            {
                return;
            }
            ActiveJob job = QuestNet.View.jobs.Find(j => j.key == _claimWhenDone);
            JobInfo info = job != null ? QuestBook.Job(job.job) : null;
            if (job == null || info == null)
            {
                _claimWhenDone = "";
                return;
            }
            if (job.step >= info.steps.Count)
            {
                // The key is copied and cleared before Ask, so if the request raises Changed while
                // it is still running, the nested Settle finds nothing waiting and cannot claim
                // twice.
                string key = _claimWhenDone;
                _claimWhenDone = "";
                QuestNet.Ask("claim", key);
            }
        }

        /// <summary>
        /// Only one claim can wait at a time, and a new key replaces the old one. A null key is
        /// stored as empty, which means nothing waits. Settle is called right away so a job that is
        /// already finished is claimed without waiting for a change.
        /// </summary>
        internal static void ClaimWhenDone(string key)
        {
            Listen();
            _claimWhenDone = key ?? "";
            Settle();
        }

        /// The greeting, which changes with the work, and with the standing once a rank is held.
        internal static string Greeting(Player player)
        {
            QuestView view = QuestNet.View;
            Rank rank = Lodge.RankOf(player);
            string word = QuestText.Line(player);
            // An empty line from QuestText falls back to the plain greeting for the rank, looked
            // up by the rank's numeric value.
            if (word.Length == 0)
            {
                word = TextApi.T("lodgew_greet_" + ((int)rank).ToString());
            }
            if (rank >= Rank.Sveinn)
            {
                // With no calling title, the rank name stands in its place after the standing.
                string title = QuestText.Title(view.calling, view.stars);
                word = word + "\n\n" + TextApi.T("lodgeq_greet_standing", view.standing,
                    title.Length > 0 ? title : Progression.RankName(rank));
            }
            return word;
        }

        /// <summary>
        /// Kinds with no elder entry in QuestBook fall back to the id "hringvordr".
        /// </summary>
        private static string ElderOf(string kind)
        {
            ElderInfo elder = QuestBook.Elder(kind);
            return elder != null ? elder.id : "hringvordr";
        }

        private static string ElderName(string kind)
        {
            return TextApi.T("lodgeq_elder_" + ElderOf(kind));
        }

        /// A plan row reads like "kind:stage"; a row without a kind gives false.
        private static bool Split(string row, out string kind, out string stage)
        {
            // The split happens at the first colon, and the kind needs at least one character
            // before it: "a:b" gives "a" and "b" and true, while ":b", "ab" and null give two
            // empty strings and false. Substring only runs when at > 0, so a null row never
            // reaches it.
            int at = (row ?? "").IndexOf(':');
            kind = at > 0 ? row.Substring(0, at) : "";
            stage = at > 0 ? row.Substring(at + 1) : "";
            return at > 0;
        }

        /// <summary>
        /// Returns false when the exam is passed (examState 2), when examStage is outside the plan,
        /// or when QuestBook knows no stage by that id. In the last case kind is still filled in
        /// from the row.
        /// </summary>
        private static bool Current(out string kind, out StageInfo stage)
        {
            QuestView view = QuestNet.View;
            kind = "";
            stage = null;
            if (view.examState == 2 || view.examStage < 0 || view.examStage >= view.examPlan.Count)
            {
                return false;
            }
            string stageId;
            Split(view.examPlan[view.examStage], out kind, out stageId);
            stage = QuestBook.Stage(stageId);
            return stage != null;
        }

        internal static void Exam()
        {
            Transform speaker = TalkMenu.Speaker;
            Player player = Player.m_localPlayer;
            if (speaker == null || player == null)
            {
                return;
            }
            QuestView view = QuestNet.View;
            StringBuilder head = new StringBuilder();
            head.Append(TextApi.T(view.examState == 2 ? "lodgeq_exam_passed" : "lodgeq_exam_intro")).Append("\n\n");
            // Rows before examStage are ticked, the row at examStage is marked as current, and
            // later rows stay hidden. Once examState is 2 every row is ticked. Example: with three
            // rows and examStage 1, row 0 shows [x] with its trial and elder, row 1 shows [>], and
            // row 2 shows the unknown text.
            for (int i = 0; i < view.examPlan.Count; i++)
            {
                string kind;
                string stageId;
                Split(view.examPlan[i], out kind, out stageId);
                bool done = view.examState == 2 || i < view.examStage;
                bool here = view.examState != 2 && i == view.examStage;
                head.Append(done ? "[x] " : here ? "[>] " : "[  ] ");
                head.Append(done || here
                    ? TextApi.T("lodgeq_raun_" + kind) + ", " + ElderName(kind)
                    : TextApi.T("lodgeq_exam_unknown"));
                head.Append('\n');
            }
            // The failure count is always shown when non-zero, but the last failure's text is
            // added only when LastExamFail ties it to the current stage.
            if (view.examFails > 0)
            {
                head.Append(TextApi.T("lodgeq_exam_fails", view.examFails)).Append('\n');
                string fail = LastExamFail(view);
                if (fail.Length > 0)
                {
                    head.Append(TextApi.T("lodgeq_exam_last_fail", fail)).Append('\n');
                }
            }
            // Rival news rows use the same "kind:stage" form as the plan, read here as rival and
            // news. Rows without a colon are skipped, and the entries run on one line separated by
            // two spaces.
            if (view.examState != 2 && view.rivalNews.Count > 0)
            {
                head.Append('\n');
                foreach (string row in view.rivalNews)
                {
                    string rival;
                    string news;
                    if (Split(row, out rival, out news))
                    {
                        head.Append(TextApi.T("lodgeq_news_" + news, QuestText.Rival(rival))).Append("  ");
                    }
                }
            }
            var buttons = new List<KeyValuePair<string, Action>>();
            string currentKind;
            StageInfo stage;
            // The go and rivals buttons exist only while there is a current stage, so a passed or
            // malformed exam offers just the back button.
            if (Current(out currentKind, out stage))
            {
                buttons.Add(Pick(TextApi.T("lodgeq_exam_go", ElderName(currentKind)),
                    () => StageView(speaker, true)));
                buttons.Add(Pick(TextApi.T("lodgeq_exam_rivals"), RivalsView));
            }
            buttons.Add(Back(TalkMenu.Home));
            TalkMenu.Say(speaker, TextApi.T("lodgeq_exam_title"), head.ToString(), buttons.ToArray());
        }

        private static void RivalsView()
        {
            Transform speaker = TalkMenu.Speaker;
            StringBuilder body = new StringBuilder();
            foreach (RivalInfo rival in QuestBook.Rivals)
            {
                // Only rivals flagged as candidates are described; the rest are left out.
                if (!rival.candidate)
                {
                    continue;
                }
                body.Append(QuestText.Rival(rival.id)).Append(": ")
                    .Append(TextApi.T("lodgeq_rival_" + rival.id + "_about")).Append("\n\n");
            }
            TalkMenu.Say(speaker, TextApi.T("lodgeq_exam_rivals"), body.ToString(), Back(Exam));
        }

        // A hall
        /// One elder's hall.
        internal static void Elder(Transform speaker, string elderId)
        {
            Player player = Player.m_localPlayer;
            if (player == null || speaker == null)
            {
                return;
            }
            string who = TextApi.T("lodgeq_elder_" + elderId);
            // Until QuestNet is ready, a hello is sent and the elder shows a waiting notice with
            // only a close button. The player must speak again once data has arrived.
            if (!QuestNet.Ready)
            {
                QuestNet.SendHello(false);
                TalkMenu.Say(speaker, who, TextApi.T("lodgeq_not_ready"),
                    Pick(TextApi.T("lodgew_menu_close"), TalkMenu.Close));
                return;
            }

            string kind;
            StageInfo stage;
            // A Gestr whose current stage belongs to this elder goes straight to the stage view.
            // With viaWarden false, that view closes instead of going back.
            if (Current(out kind, out stage) && ElderOf(kind) == elderId
                && Lodge.RankOf(player) == Rank.Gestr)
            {
                StageView(speaker, false);
                return;
            }

            string body = TextApi.T("lodgeq_elder_" + elderId + "_about");
            // Current is called again here, filling kind anew, so a Gestr whose stage is held by
            // another elder is told which elder to seek.
            if (Lodge.RankOf(player) == Rank.Gestr && Current(out kind, out stage))
            {
                body = body + "\n\n" + TextApi.T("lodgeq_elder_elsewhere", ElderName(kind));
            }
            var buttons = new List<KeyValuePair<string, Action>>();
            // Chains appear only for Sveinn and above with QuestSettings.On, and only those held
            // by this elder. ChainAt gives the index of the next step: with 4 steps, at 1 reads as
            // step 2 of 4, and at 4 or more reads as finished.
            if (Lodge.RankOf(player) >= Rank.Sveinn && QuestSettings.On)
            {
                foreach (ChainInfo chain in QuestBook.Chains)
                {
                    if (chain.elder != elderId)
                    {
                        continue;
                    }
                    int at = QuestRules.ChainAt(QuestNet.View.chains, chain.id);
                    string progress = at >= chain.steps.Count
                        ? TextApi.T("lodgeq_chain_finished")
                        : TextApi.T("lodgeq_chain_step", at + 1, chain.steps.Count);
                    body = body + "\n\n" + QuestText.Chain(chain.id) + ": " + progress;
                    string picked = chain.id;
                    buttons.Add(Pick(TextApi.T("lodgeq_chain_hear", QuestText.Chain(chain.id)),
                        () => { TalkMenu.Close(); QuestBoard.Open("chain", "k:" + picked); }));
                }
            }
            buttons.Add(Pick(TextApi.T("lodgew_menu_close"), TalkMenu.Close));
            TalkMenu.Say(speaker, who, body, buttons.ToArray());
        }

        private static string LastExamFail(QuestView view)
        {
            string scope;
            string key;
            string token;
            // A failure counts only if it parses and its scope is "e:" plus the current stage
            // index, the same key StageView uses for that stage's job. Failures from other stages
            // or other work give an empty string.
            if (!QuestText.FailParts(view.lastFail, out scope, out key, out token)
                || scope != "e:" + view.examStage.ToString())
            {
                return "";
            }
            return QuestText.FailText(view.lastFail);
        }

        // A stage
        /// One stage of one trial: what it asks, and the ways it can be asked.
        private static void StageView(Transform speaker, bool viaWarden)
        {
            QuestView view = QuestNet.View;
            string kind;
            StageInfo stage;
            if (!Current(out kind, out stage))
            {
                TalkMenu.Close();
                return;
            }
            // The warden path returns to Exam with a back label; the elder path closes the menu
            // with a close label.
            Action back = viaWarden ? Exam : new Action(TalkMenu.Close);
            string backLabel = TextApi.T(viaWarden ? "lodgew_menu_back" : "lodgew_menu_close");
            string title = ElderName(kind);
            // Exam jobs are keyed by stage index, so a job already running for this stage sends
            // the player to the running view instead of the list of ways.
            string key = "e:" + view.examStage.ToString();
            ActiveJob running = view.jobs.Find(j => j.key == key);
            if (running != null)
            {
                Running(speaker, running, title, back, backLabel, viaWarden);
                return;
            }

            StringBuilder body = new StringBuilder();
            body.Append(TextApi.T("lodgeq_elder_" + ElderOf(kind) + "_about")).Append("\n\n");
            body.Append(TextApi.T("lodgeq_raun_" + kind)).Append(". ")
                .Append(TextApi.T("lodgeq_raun_" + kind + "_rule")).Append("\n\n");
            body.Append(TextApi.T("lodgeq_stage_" + stage.id));
            var buttons = new List<KeyValuePair<string, Action>>();
            string fail = LastExamFail(view);
            if (fail.Length > 0)
            {
                body.Append("\n\n").Append(TextApi.T("lodgeq_exam_last_fail", fail));
            }
            // While the retry time lies in the future, only the wait is shown and no way can be
            // started. Ways are offered once the remaining seconds reach zero or less.
            double wait = QuestRules.Seconds(view.examRetryAt - QuestNet.Now);
            if (wait > 0)
            {
                body.Append("\n\n").Append(TextApi.T("lodgeq_exam_wait", QuestText.Clock(wait)));
            }
            else
            {
                foreach (string id in stage.ways)
                {
                    JobInfo way = QuestBook.Job(id);
                    // && binds tighter than ||, so a way is skipped when it is unknown, when its
                    // first step is a bounty while bounties are off, or when its first step is a
                    // replay while the book is off. The check reads steps[0], so each listed way
                    // needs at least one step.
                    if (way == null || way.steps[0].kind == "bounty" && !SagaApi.BountiesOn
                        || way.steps[0].kind == "replay" && !SagaApi.BookOn)
                    {
                        continue;
                    }
                    JobInfo picked = way;
                    // Way ids may hold dots, which become underscores in the text key.
                    buttons.Add(Pick(TextApi.T("lodgeq_way_" + way.id.Replace('.', '_')),
                        () => WayView(speaker, picked, title, viaWarden)));
                }
            }
            buttons.Add(Pick(backLabel, back));
            TalkMenu.Say(speaker, title, body.ToString(), buttons.ToArray());
        }

        /// What one way asks, what it takes, and whether an oath goes with it.
        private static void WayView(Transform speaker, JobInfo way, string title, bool viaWarden)
        {
            QuestView view = QuestNet.View;
            // The tier is worked out for step 0 at the current world tier, and JobLines lists the
            // way's demands at that tier and the player's megin.
            int tier = QuestRules.TierOf(way, 0, view.worldTier);
            StringBuilder body = new StringBuilder();
            body.Append(TextApi.T("lodgeq_way_" + way.id.Replace('.', '_'))).Append("\n\n");
            body.Append(QuestText.JobLines(way, tier, view.megin, 0));
            if (way.limit > 0f)
            {
                body.Append(TextApi.T("lodgeq_limit", QuestText.Clock(way.limit))).Append('\n');
            }
            if (way.vows.Count > 0)
            {
                body.Append(TextApi.T("lodgeq_vows_forced", QuestText.Vows(way.vows))).Append('\n');
            }
            body.Append('\n').Append(TextApi.T("lodgeq_exam_vow_tip", QuestBook.Rules.examVow));

            var buttons = new List<KeyValuePair<string, Action>>();
            // A plain begin sends "e:" plus the way id with no vow.
            buttons.Add(Pick(TextApi.T("lodgeq_begin"), () =>
            {
                TalkMenu.Close();
                QuestNet.Ask("begin", "e:" + way.id);
            }));
            // Ways with forced vows offer no optional oath. Otherwise the shown counter stops at
            // two, so only the first two entries of OfferedVows are offered, each as its own begin
            // button that sends the vow as a third argument.
            if (way.vows.Count == 0)
            {
                int shown = 0;
                foreach (string vow in OfferedVows)
                {
                    if (shown >= 2)
                    {
                        break;
                    }
                    shown++;
                    string sworn = vow;
                    buttons.Add(Pick(TextApi.T("lodgeq_begin_vow", TextApi.T("lodgeq_vow_" + vow)),
                        () =>
                        {
                            TalkMenu.Close();
                            QuestNet.Ask("begin", "e:" + way.id, sworn);
                        }));
                }
            }
            // Going back rebuilds the stage view with the same viaWarden, so the route home is
            // kept.
            buttons.Add(Back(() => StageView(speaker, viaWarden)));
            TalkMenu.Say(speaker, title, body.ToString(), buttons.ToArray());
        }

        /// A job is running: tell how it stands, and offer the step's own exit.
        private static void Running(Transform speaker, ActiveJob job, string title,
            Action back, string backLabel, bool viaWarden)
        {
            QuestRunner.Run run = QuestRunner.Find(job.key);
            JobInfo info = QuestBook.Job(job.job);
            StringBuilder body = new StringBuilder();
            // A live run from QuestRunner gives its status; without one, the job's title stands
            // in.
            body.Append(run != null
                ? QuestRunner.Status(run)
                : QuestText.JobTitle(info, job.tier, job.seed));

            var buttons = new List<KeyValuePair<string, Action>>();
            // A finished job offers the report button, which claims it. Otherwise the current task
            // is resolved from the job's step, tier, megin and seed, and its kind decides the
            // extra button. Tasks of other kinds, or a job unknown to QuestBook, get only the
            // give-up and back buttons.
            bool finished = info != null && job.step >= info.steps.Count;
            QuestTask current = !finished && info != null
                ? QuestRules.Resolve(info, job.step, job.tier, QuestNet.View.megin, job.seed)
                : null;
            if (finished)
            {
                buttons.Add(Pick(TextApi.T("lodgeq_report"), () =>
                {
                    TalkMenu.Close();
                    QuestNet.Ask("claim", job.key);
                }));
            }
            else if (current != null && current.Kind == "judge")
            {
                buttons.Add(Pick(TextApi.T("lodgeq_judge_hear"), () =>
                {
                    // _answers is emptied here, before case 0, because Judge only appends and
                    // sends whatever the list holds when it reaches the end.
                    _answers = new List<string>();
                    Judge(speaker, job.key, title, 0);
                }));
            }
            else if (current != null && current.Kind == "bring")
            {
                buttons.Add(Pick(TextApi.T("lodgeq_hand_over"), () =>
                {
                    // HandOver returns a non-empty message while something is still missing, and
                    // that message is shown with the back button. An empty result means the items
                    // went over, so the menu closes and the claim waits until the job's steps are
                    // complete.
                    string left = QuestRunner.HandOver(job.key);
                    if (left.Length > 0)
                    {
                        TalkMenu.Say(speaker, title, left,
                            Pick(backLabel, back));
                        return;
                    }
                    TalkMenu.Close();
                    ClaimWhenDone(job.key);
                }));
            }
            buttons.Add(Pick(TextApi.T("lodgeq_give_up"), () =>
            {
                // Giving up asks first, naming the retry minutes, and only the yes button sends
                // abandon.
                TalkMenu.Say(speaker, title, TextApi.T("lodgeq_give_up_sure", QuestSettings.RetryMinutes),
                    Pick(TextApi.T("lodgew_menu_yes"), () =>
                    {
                        TalkMenu.Close();
                        QuestNet.Ask("abandon", job.key);
                    }),
                    Pick(backLabel, back));
            }));
            buttons.Add(Pick(backLabel, back));
            TalkMenu.Say(speaker, title, body.ToString(), buttons.ToArray());
        }

        // Judging
        private static void Judge(Transform speaker, string key, string title, int index)
        {
            // Walks examCases one index at a time, and each answer button calls Judge again with
            // the next index. A case unknown to QuestBook records "0" and moves on without asking.
            // Past the last case, the answers go out comma-joined, for example answers 1, 0 and 2
            // to three cases send "1,0,2", and then the claim waits for the job to finish.
            List<string> cases = QuestNet.View.examCases;
            if (index >= cases.Count)
            {
                TalkMenu.Close();
                QuestRunner.Answer(key, string.Join(",", _answers.ToArray()));
                ClaimWhenDone(key);
                return;
            }
            CaseInfo info = QuestBook.Case(cases[index]);
            if (info == null)
            {
                _answers.Add("0");
                Judge(speaker, key, title, index + 1);
                return;
            }
            var buttons = new List<KeyValuePair<string, Action>>();
            // One button per answer; the chosen number n is captured as answer, so each button
            // records its own index.
            for (int n = 0; n < info.answers; n++)
            {
                int answer = n;
                buttons.Add(Pick(TextApi.T("lodgeq_case_" + info.id + "_" + n.ToString()), () =>
                {
                    _answers.Add(answer.ToString());
                    Judge(speaker, key, title, index + 1);
                }));
            }
            TalkMenu.Say(speaker, title,
                TextApi.T("lodgeq_judge_case", index + 1, cases.Count)
                + "\n\n" + TextApi.T("lodgeq_case_" + info.id), buttons.ToArray());
        }

        internal static void Verdict(bool pass, string why = "")
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            QuestView view = QuestNet.View;
            // A pass means the stage has already moved on, so the verdict belongs to the row
            // before it. A failure belongs to the current row. Example: passing stage 1 of 3
            // leaves examStage at 2, so at is 1. When the whole exam is passed, the last row is
            // used. An out-of-range at shows nothing.
            int at = pass ? view.examStage - 1 : view.examStage;
            if (view.examState == 2 && pass)
            {
                at = view.examPlan.Count - 1;
            }
            if (at < 0 || at >= view.examPlan.Count)
            {
                return;
            }
            string kind;
            string stage;
            Split(view.examPlan[at], out kind, out stage);
            string mind = ElderOf(kind);
            string line = TextApi.T("lodgeq_elder_" + mind) + ": "
                + TextApi.T("lodgeq_elder_" + mind + (pass ? "_pass" : "_fail"));
            if (pass && view.examState == 2)
            {
                line = line + "\n" + TextApi.T("lodgeq_exam_done");
            }
            else if (!pass)
            {
                // A failure adds the given reason, if any, and the remaining wait, if the retry
                // time is still ahead.
                if (!string.IsNullOrEmpty(why))
                {
                    line = line + "\n" + why;
                }
                double wait = QuestRules.Seconds(view.examRetryAt - QuestNet.Now);
                if (wait > 0)
                {
                    line = line + "\n" + TextApi.T("lodgeq_exam_wait", QuestText.Clock(wait));
                }
            }
            player.Message(MessageHud.MessageType.Center, line);
        }

        // The holds that are not trials
        /// Hringvordr is the one who tells the tales, so the chains open with his.
        internal static void Tales()
        {
            TalkMenu.Close();
            // With no chain held by hringvordr, the chain board opens with an empty filter.
            ChainInfo first = QuestBook.Chains.Find(c => c.elder == "hringvordr");
            QuestBoard.Open("chain", first != null ? "k:" + first.id : "");
        }

        internal static void Work()
        {
            TalkMenu.Close();
            QuestBoard.Open();
        }

        internal static void Callings()
        {
            Transform speaker = TalkMenu.Speaker;
            Player player = Player.m_localPlayer;
            if (speaker == null || player == null)
            {
                return;
            }
            QuestView view = QuestNet.View;
            QuestRulesInfo rules = QuestBook.Rules;
            StringBuilder body = new StringBuilder();
            body.Append(TextApi.T("lodgeq_idn_intro")).Append('\n');
            // A held calling shows its title. Without one, the earned amount is compared with
            // callingAt, and nothing is added once it is reached. Every calling gets a button
            // either way.
            if (view.calling.Length > 0)
            {
                body.Append(TextApi.T("lodgeq_idn_own", QuestText.Title(view.calling, view.stars))).Append('\n');
            }
            else if (view.earned < rules.callingAt)
            {
                body.Append(TextApi.T("lodgeq_idn_need", rules.callingAt, view.earned)).Append('\n');
            }
            var buttons = new List<KeyValuePair<string, Action>>();
            foreach (CallingInfo calling in QuestBook.Callings)
            {
                CallingInfo picked = calling;
                buttons.Add(Pick(QuestText.Calling(calling.id), () => CallingView(speaker, picked)));
            }
            buttons.Add(Back(TalkMenu.Home));
            TalkMenu.Say(speaker, TextApi.T("lodgeq_menu_calling"), body.ToString(), buttons.ToArray());
        }

        private static void CallingView(Transform speaker, CallingInfo calling)
        {
            QuestView view = QuestNet.View;
            QuestRulesInfo rules = QuestBook.Rules;
            StringBuilder body = new StringBuilder();
            body.Append(QuestText.Calling(calling.id)).Append(", ")
                .Append(TextApi.T("lodgeq_idn_" + calling.id + "_mean")).Append("\n\n");
            body.Append(TextApi.T("lodgeq_idn_" + calling.id + "_desc")).Append("\n\n");
            body.Append(TextApi.T("lodgeq_idn_stars")).Append('\n');

            var buttons = new List<KeyValuePair<string, Action>>();
            // The swear button is left out only for the calling already held. Switching from
            // another calling shows its coin cost and any remaining wait, but the button is still
            // offered and the request is sent regardless.
            if (view.calling != calling.id)
            {
                if (view.calling.Length > 0)
                {
                    double wait = QuestRules.Seconds(view.callingFree - QuestNet.Now);
                    body.Append('\n').Append(TextApi.T("lodgeq_idn_change", rules.callingCoin));
                    if (wait > 0)
                    {
                        body.Append(' ').Append(TextApi.T("lodgeq_exam_wait", QuestText.Clock(wait)));
                    }
                }
                buttons.Add(Pick(TextApi.T("lodgeq_idn_swear", QuestText.Calling(calling.id)), () =>
                {
                    TalkMenu.Close();
                    QuestNet.Ask("calling", calling.id);
                }));
            }
            buttons.Add(Back(Callings));
            TalkMenu.Say(speaker, QuestText.Calling(calling.id), body.ToString(), buttons.ToArray());
        }

        internal static void Rumours()
        {
            Transform speaker = TalkMenu.Speaker;
            Player player = Player.m_localPlayer;
            if (speaker == null || player == null)
            {
                return;
            }
            int rank = (int)Lodge.RankOf(player);
            CallingInfo calling = QuestBook.Calling(QuestNet.View.calling);
            var buttons = new List<KeyValuePair<string, Action>>();
            int locked = 0;
            foreach (RumourInfo rumour in QuestBook.Rumours)
            {
                // Rumours above the player's rank are counted as shut rather than listed, and the
                // count is given in the intro.
                if (rank < rumour.minRank)
                {
                    locked++;
                    continue;
                }
                RumourInfo picked = rumour;
                // The price is scaled by the calling's rumour factor, or by 1 with no calling: 40
                // coins at 0.75 rounds to 30.
                int coins = QuestRules.Round(rumour.coins * (calling != null ? calling.rumour : 1f));
                buttons.Add(Pick(TextApi.T("lodgeq_rumour_" + rumour.id)
                    + " (" + TextApi.T("lodgeq_pay_coins", coins) + ")", () =>
                {
                    TalkMenu.Close();
                    QuestNet.Ask("rumour", picked.id);
                }));
            }
            buttons.Add(Back(TalkMenu.Home));
            string line = TextApi.T("lodgeq_rumour_intro");
            if (locked > 0)
            {
                line = line + "\n\n" + TextApi.T("lodgeq_rumour_shut", locked);
            }
            TalkMenu.Say(speaker, TextApi.T("lodgeq_menu_rumours"), line, buttons.ToArray());
        }

        /// A told rumour arrives with a pin on the map and the distance to it.
        internal static void RumourTold(Vector3 where)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null)
            {
                return;
            }
            // The pin is added before the message; the distance is measured across the ground
            // only, ignoring height, and rounded to a whole number.
            Minimap.instance.AddPin(where, Minimap.PinType.Icon3, TextApi.T("lodgeq_rumour_pin"),
                true, false, 0L, default(Splatform.PlatformUserID));
            player.Message(MessageHud.MessageType.Center,
                TextApi.T("lodgeq_rumour_told", Mathf.RoundToInt(Utils.DistanceXZ(where, player.transform.position))));
        }

        private static string Tick(bool ok, string line)
        {
            return (ok ? "[x] " : "[  ] ") + line + "\n";
        }

        internal static void RankView()
        {
            Transform speaker = TalkMenu.Speaker;
            Player player = Player.m_localPlayer;
            if (speaker == null || player == null)
            {
                return;
            }
            QuestView view = QuestNet.View;
            // The checklist is for the rank one above the current one; NeedFor returning null
            // means there is none, and the home menu is shown instead.
            int next = (int)Lodge.RankOf(player) + 1;
            RankNeed need = QuestRules.NeedFor(next);
            if (need == null)
            {
                TalkMenu.Home();
                return;
            }
            int megin = Lodge.MeginLevel(player);
            StringBuilder body = new StringBuilder();
            body.Append(TextApi.T("lodgew_rank_intro", Progression.RankName((Rank)next))).Append("\n\n");
            body.Append(Tick(megin >= need.megin, TextApi.T("lodgew_trial_megin", megin, need.megin)));
            body.Append(Tick(view.standing >= need.standing,
                TextApi.T("lodgeq_need_standing", view.standing, need.standing, need.spend)));
            if (need.calling)
            {
                body.Append(Tick(view.calling.Length > 0, TextApi.T("lodgeq_need_calling")));
            }
            // Story and ordeal lines appear only when their need is above zero, and the shown
            // progress is capped with Min, so 7 of a needed 5 reads as 5 of 5.
            int storyNeed = QuestRules.StoryNeed(need);
            if (storyNeed > 0)
            {
                body.Append(Tick(view.story >= storyNeed,
                    TextApi.T("lodgeq_need_story", Mathf.Min(view.story, storyNeed), storyNeed)));
            }
            if (need.stars > 0)
            {
                body.Append(Tick(view.stars >= need.stars,
                    TextApi.T("lodgeq_need_stars", view.stars, need.stars)));
            }
            int ordealNeed = QuestRules.OrdealNeed(need);
            if (ordealNeed > 0)
            {
                body.Append(Tick(view.ordeal >= ordealNeed,
                    TextApi.T("lodgeq_need_ordeal", Mathf.Min(view.ordeal, ordealNeed), ordealNeed)));
            }
            body.Append('\n').Append(TextApi.T("lodgeq_rank_perks_" + next.ToString()));

            TalkMenu.Say(speaker, TextApi.T("lodgew_master_name"), body.ToString(),
                Pick(TextApi.T("lodgew_menu_rank_ask"), () =>
                {
                    TalkMenu.Close();
                    Progression.Ask("rank");
                }),
                Back(TalkMenu.Home));
        }

        /// <summary>
        /// Order matters here, because WayView offers only the first two.
        /// </summary>
        private static readonly string[] OfferedVows = { "deathless", "fast", "bare", "alone", "night" };
        /// <summary>
        /// The job key waiting to be claimed; empty means nothing waits.
        /// </summary>
        private static string _claimWhenDone = "";
        /// <summary>
        /// The case answers gathered by Judge, in case order, as numbers in text form.
        /// </summary>
        private static List<string> _answers = new List<string>();
    }
}
