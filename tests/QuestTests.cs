/*
 * Walks the local player through the Lodge's quest folk by clicking buttons whose labels are
 * looked up with TextApi.T, so each click matches the text the interface shows. Fresh(rank) resets
 * the character's Lodge record, sets its rank, arms it and takes it to the hall. Results are
 * checked in three places: the client's QuestNet.View, the screen text that `_world.Run` returns,
 * and the server's quests file read by Record. Kill works out a job's current step with
 * QuestRules.Resolve and spawns and strikes its target as often as the step needs. Any setting a
 * test changes is restored in its own finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The Lodge's quests: the board, the runner, the elders, callings, rivals, trials and the next step.</summary>
    [Collection("world")]
    public class QuestTests
    {
        private readonly World _world;
        /// <summary>
        /// The shared world fixture, taken from the "world" collection so quest tests never run
        /// alongside the powers tests.
        /// </summary>
        public QuestTests(World world) { _world = world; }

        [Fact]
        public void Contract_taken_with_a_vow_is_done_by_kills_and_handed_in_for_its_pay()
        {
            // Rank 2 is the rank that contract offers are taken at throughout these tests.
            Fresh(2);
            // The board shows the contract's Megin as a share of a level.
            Assert.Contains(TextApi.T("lodgeq_pay_megin", 12), _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_offers"), Click("lodgeq_job_c_prey"), "!screen"));
            // The vow is picked before Take so that it goes with the contract; Escape closes the
            // board.
            _world.Run(Click("lodgeq_vow_swift"), Click("lodgeq_take"), "!wait 0.5", "!key Escape");
            ActiveJob job = Held("c_prey");
            Assert.Contains("swift", job.vows);
            Kill(job);
            // The kills must move the job from step 0 to step 1.
            Assert.Equal(1, Held("c_prey").step);

            // Coins are counted before the hand-in, so the pay shows as a rise.
            int coins = Coins();
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_held"), Click("lodgeq_job_c_prey"), Click("lodgeq_hand_in"), "!wait 1", "!key Escape");
            Assert.DoesNotContain(QuestNet.View.jobs, j => j.job == "c_prey");
            // The file's "done" count, its standing and the purse are all checked, so the server,
            // and not just the board, has kept the result.
            JsonElement record = Record();
            Assert.Equal(1, record.GetProperty("done").GetInt32());
            Assert.True(record.GetProperty("standing").GetInt32() > 0);
            Assert.True(Coins() > coins);
        }

        [Fact]
        public void Scouting_contract_pins_its_site_and_dropping_it_clears_pin_and_record()
        {
            Fresh(2);
            // The pin count before taking the contract; the contract must add exactly one.
            int pins = Minimap.instance.GetPins().Count;
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_offers"), Click("lodgeq_job_c_scout"), Click("lodgeq_take"), "!wait 1");
            // Held doubles as an assertion, since Single throws unless exactly one such job is
            // held.
            Held("c_scout");
            Minimap.PinData pin = Minimap.instance.GetPins().Last();
            Assert.Equal(pins + 1, Minimap.instance.GetPins().Count);
            // The pin must lie 250 to 400 metres from the hall, measured flat on the XZ plane.
            Assert.InRange(Utils.DistanceXZ(pin.m_pos, Ydalir.Where), 250f, 400f);

            _world.Run(Click("lodgeq_tab_held"), Click("lodgeq_job_c_scout"), Click("lodgeq_drop"), "!wait 0.5", "!key Escape");
            Assert.DoesNotContain(QuestNet.View.jobs, j => j.job == "c_scout");
            Assert.DoesNotContain(pin, Minimap.instance.GetPins());
            JsonElement record = Record();
            // Dropping the contract empties the jobs list and stamps a positive abandonedAt time.
            Assert.Empty(record.GetProperty("jobs").EnumerateArray());
            Assert.True(record.GetProperty("abandonedAt").GetInt64() > 0);
        }

        [Fact]
        public void Handing_in_unfinished_work_or_taking_a_contract_again_is_refused_with_its_reason()
        {
            Fresh(2);
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_offers"), Click("lodgeq_job_c_prey"), Click("lodgeq_take"), "!wait 0.5", "!key Escape");
            string key = Held("c_prey").key;

            // Asks the server directly with the job's key, bypassing the board's buttons, and
            // keeps the shown reason.
            string undone = Asked("claim", key);
            Assert.Contains(TextApi.T("lodgeq_reason_undone"), undone);
            // The refused claim leaves the job at step 0.
            Assert.Equal(0, Held("c_prey").step);

            string taken = Asked("accept", key);
            Assert.Contains(TextApi.T("lodgeq_reason_taken"), taken);
            // A second accept leaves exactly one copy of the job.
            Assert.Single(QuestNet.View.jobs, j => j.job == "c_prey");
        }

        [Fact]
        public void Stance_is_learned_through_its_training_job_and_refused_before_it()
        {
            Fresh(2);
            // Before its training the stance oath is refused; the board's job teaches it.
            LodgeNet.SendSwear("stance:hlif");
            _world.Run("!wait 0.5");
            Assert.False(StanceRules.Knows(Lodge.State(Player.m_localPlayer), "hlif"));

            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_train"), Click("lodgeq_job_train_hlif"), Click("lodgeq_begin"), "!wait 0.5", "!key Escape");
            Kill(Held("train_hlif"));
            // The hand-in's screen text must say that the stance was learned, naming it by its own
            // text key.
            string learned = _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_held"), Click("lodgeq_job_train_hlif"), Click("lodgeq_hand_in"), "!wait 1", "!key Escape");
            Assert.Contains(TextApi.T("lodge_stance_learned", TextApi.T("lodge_stance_hlif_name")), learned);
            Assert.True(StanceRules.Knows(Lodge.State(Player.m_localPlayer), "hlif"));
        }

        [Fact]
        public void Tracker_follows_the_running_contract_unless_hidden()
        {
            Fresh(2);
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_offers"), Click("lodgeq_job_c_prey"), Click("lodgeq_take"), "!wait 0.5", "!key Escape");
            ActiveJob job = Held("c_prey");
            // The tracker's count is built from step 0's Need: if Need is 5, the string is "(0 /
            // 5)".
            string count = "(0 / " + QuestRules.Resolve(QuestBook.Job(job.job), 0, job.tier, 0, job.seed).Need + ")";
            Assert.Contains(count, _world.Run("!wait 1", "!screen"));
            try
            {
                World.Set("Lodge - Display", "Hide the contract tracker", true);
                Assert.DoesNotContain(count, _world.Run("!wait 1", "!screen"));
            }
            finally
            {
                // The tracker is shown again even if the hidden check fails.
                World.Set("Lodge - Display", "Hide the contract tracker", false);
            }
        }

        [Fact]
        public void Elder_sets_the_exam_stage_a_way_begun_with_a_vow_and_gives_the_verdict()
        {
            // Rank 0 starts the player before any exam stage.
            Fresh(0);
            // The elder's object name is built from the id of the elder for the first stage in
            // StageOrder.
            string elder = "MPL_Profari_" + QuestBook.Elder(QuestBook.StageOrder[0]).id;
            Await(elder);
            string stage = _world.Run("!use " + elder, "!screen");
            Assert.Contains(TextApi.T("lodgeq_stage_raun_afl"), stage);
            // The way's "a" button starts it; the vow button's label carries the vow's name as its
            // argument.
            _world.Run(Click("lodgeq_way_raun_afl_a"), Click("lodgeq_begin_vow", TextApi.T("lodgeq_vow_fast")), "!wait 0.5");
            ActiveJob way = Held("raun_afl.a");
            Assert.Equal("e:0", way.key);
            Assert.Equal(new[] { "fast" }, way.vows);

            Kill(way);
            string verdict = _world.Run("!use " + elder, Click("lodgeq_report"), "!wait 1");
            Assert.Contains(TextApi.T("lodgeq_elder_steinarr_pass"), verdict);
            // The pass moves the exam to stage 1, on the client and in the server's file alike.
            Assert.Equal(1, QuestNet.View.examStage);
            JsonElement exam = Record().GetProperty("exam");
            Assert.Equal(1, exam.GetProperty("stage").GetInt32());
            // Standing after the pass must equal the pass reward plus the vow reward, which holds
            // only if Fresh's reset left standing at zero.
            Assert.Equal(QuestBook.Rules.examPass + QuestBook.Rules.examVow, Record().GetProperty("standing").GetInt32());
        }

        [Fact]
        public void Warden_talk_swears_callings_tells_rumours_for_coin_and_shows_the_rank_checklist()
        {
            Fresh(2);
            // Standing is raised to callingAt, so the Warden will offer callings.
            QuestNet.Honour(Me, QuestBook.Rules.callingAt);
            QuestNet.GiveCoins(Player.m_localPlayer, 600);
            int coins = Coins();
            Await("MPL_Hringvordr");
            _world.Run("!use MPL_Hringvordr", Click("lodgeq_menu_calling"), Click("lodgeq_idn_vargr"), Click("lodgeq_idn_swear", TextApi.T("lodgeq_idn_vargr")), "!wait 0.5");
            Assert.Equal("vargr", QuestNet.View.calling);
            // Swearing the first calling costs no coin.
            Assert.Equal(coins, Coins());
            // The board's first slot holds the calling's own contract; handed in, it earns the calling's first star.
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_offers"), Click("lodgeq_job_c_vargr"), Click("lodgeq_take"), "!wait 0.5", "!key Escape");
            Kill(Held("c_vargr"));
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_held"), Click("lodgeq_job_c_vargr"), Click("lodgeq_hand_in"), "!wait 1", "!key Escape");
            Assert.Equal(1, QuestNet.View.stars);
            coins = Coins();
            // A change of calling, once its wait is over, costs coin.
            _world.Run("mpl_admin cleartimers", "!use MPL_Hringvordr", Click("lodgeq_menu_calling"), Click("lodgeq_idn_skati"), Click("lodgeq_idn_swear", TextApi.T("lodgeq_idn_skati")), "!wait 0.5");
            Assert.Equal("skati", QuestNet.View.calling);
            Assert.Equal(coins - QuestBook.Rules.callingCoin, Coins());

            int pins = Minimap.instance.GetPins().Count;
            string told = _world.Run("!use MPL_Hringvordr", Click("lodgeq_menu_rumours"), Click("lodgeq_rumour_r_stones"), "!wait 0.5");
            // Price is the rumour's coins times the calling's rumour factor, rounded by
            // QuestRules.Round: 40 coins at 0.5 would cost 20.
            int price = QuestRules.Round(QuestBook.Rumour("r_stones").coins * QuestBook.Calling("skati").rumour);
            Assert.Equal(coins - QuestBook.Rules.callingCoin - price, Coins());
            Assert.Equal(pins + 1, Minimap.instance.GetPins().Count);
            Assert.Contains(TextApi.T("lodgeq_rumour_pin"), Minimap.instance.GetPins().Last().m_name);

            string checklist = _world.Run("!use MPL_Hringvordr", Click("lodgew_menu_rank"), "!screen");
            // The rank line must show as unchecked ("[  ] "), with the current standing filled
            // into the text.
            Assert.Contains("[  ] " + TextApi.T("lodgeq_need_standing", QuestNet.View.standing, 600, 300), checklist);
            string refused = _world.Run(Click("lodgew_menu_rank_ask"), "!wait 0.5");
            Assert.Contains(TextApi.T("lodgew_reason_level"), refused);
        }

        [Fact]
        public void Rival_talk_pays_off_the_holder_and_slays_the_yielded_duellist()
        {
            Fresh(2);
            QuestNet.GiveCoins(Player.m_localPlayer, 100);
            int coins = Coins();
            Await("MPL_Profari_ylfa");
            // The button label is built once with the chain's name and used for both visits to
            // Ylfa.
            string chain = Click("lodgeq_chain_hear", TextApi.T("lodgeq_chain_k_kolfinna"));
            _world.Run("!use MPL_Profari_ylfa", chain, Click("lodgeq_begin"), "!wait 2", "!key Escape");
            Await("MPL_Keppir");
            _world.Run("!use MPL_Keppir", Click("lodgeq_choice_pay"), "!wait 2");
            // Paying the holder off costs exactly 20 coins and moves the first job to step 1.
            Assert.Equal(coins - 20, Coins());
            Assert.Equal(1, Held("k_kolfinna_1").step);

            // The first step handed in, the chain's duel begins and the rival stands to fight.
            _world.Run("!use MPL_Maldagi", Click("lodgeq_tab_held"), Click("lodgeq_job_k_kolfinna_1"), Click("lodgeq_hand_in"), "!wait 0.5", "!key Escape");
            _world.Run("!use MPL_Profari_ylfa", chain, Click("lodgeq_begin"), "!wait 2", "!key Escape");
            // Exactly one living rival in the "duel" role must be standing.
            LodgeRival rival = UnityEngine.Object.FindObjectsOfType<LodgeRival>().Single(r => r.Role == "duel" && !r.Body.IsDead());
            // The blade's slash is set to three quarters of the rival's maximum health, short of
            // the whole; the rival is then expected to have yielded.
            Player.m_localPlayer.GetCurrentWeapon().m_shared.m_damages.m_slash = rival.Body.GetMaxHealth() * 0.75f;
            _world.Run("!hit me MPL_Keppir", "!wait 0.5");
            Assert.True(rival.Yielded);
            _world.Run("!use MPL_Keppir", Click("lodgeq_choice_slay"), "!wait 2");
            // A destroyed Unity object compares equal to null, so either a removed rival or a dead
            // body passes.
            Assert.True(rival == null || rival.Body.IsDead());
            Assert.Equal(1, Held("k_kolfinna_2").step);
            Assert.Contains("kolfinna:-2", QuestNet.View.rivals);
        }

        [Fact]
        public void Arena_keeper_sends_an_unsworn_hunter_down_the_trial_road_to_his_elder()
        {
            Fresh(0);
            Vector3 arena = Himinbjorg.Where;
            // Coordinates are rounded because the goto command is given whole numbers.
            _world.Run("goto " + Mathf.RoundToInt(arena.x) + " " + Mathf.RoundToInt(arena.z), "!wait 1");
            Await("MPL_Vardrun");
            // Talks to the arena keeper, waits, then opens the trials menu.
            string sent = _world.Run("!use MPL_Vardrun", "!wait 0.5", Click("lodgea_menu_trials"), "!wait 1");
            string elder = QuestBook.Elder(QuestBook.StageOrder[0]).id;
            Assert.Contains(TextApi.T("lodgea_trials_sent", TextApi.T("lodgew_hall_name"), TextApi.T("lodgeq_elder_" + elder)), sent);
            Await("MPL_Profari_" + elder);
            // Matched by name prefix, so a "(Clone)" suffix does not stop the match.
            Transform stands = UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name.StartsWith("MPL_Profari_" + elder));
            // The player must end up within four metres of the elder, having been sent down the
            // road to him.
            Assert.InRange(Vector3.Distance(Player.m_localPlayer.transform.position, stands.position), 0f, 4f);
        }

        [Fact]
        public void Next_step_leads_a_guest_from_the_exam_talk_to_the_way_in_hand()
        {
            Fresh(0);
            Await("MPL_Hringvordr");
            // The Warden's screen is captured before the talk is closed.
            string talk = _world.Run("!use MPL_Hringvordr", "!screen", Click("lodgew_menu_close"));
            Assert.Contains(TextApi.T("lodgew_next_title") + ": " + TextApi.T("lodgew_next_exam_talk"), talk);

            string elder = "MPL_Profari_" + QuestBook.Elder(QuestBook.StageOrder[0]).id;
            Await(elder);
            _world.Run("!use " + elder, Click("lodgeq_way_raun_afl_a"), Click("lodgeq_begin"), "!wait 0.5");
            ActiveJob way = Held("raun_afl.a");
            int need = QuestRules.Resolve(QuestBook.Job(way.job), 0, way.tier, 0, way.seed).Need;
            // After the way begins, the tracker shows "0 / need" for its first step.
            Assert.Contains("0 / " + need, _world.Run("!wait 1", "!screen"));
        }

        [Fact]
        public void Replayed_boss_grants_the_rank_trial_and_the_rank_step_passes()
        {
            string cfg = Path.Combine(World.Config, "midgardplus.cfg");
            // The config text is saved, and the finally block writes it back unchanged.
            string was = File.ReadAllText(cfg);
            World.Set("Lodge - Quests", "Lodge quests", false);
            try
            {
                // Switches the saga book on, either by rewriting the false entry or by adding the
                // section when the file has none.
                File.WriteAllText(cfg, was.Contains("Saga book = false") ? was.Replace("Saga book = false", "Saga book = true") : was + "\n[Saga Book]\nSaga book = true\n");
                Fresh(2);
                Player me = Player.m_localPlayer;
                // Meets the Drengr rank's deeds, bounties and Megin, so only the boss trial
                // remains.
                SagaApi.EarnDeed(me, Trials.DrengrDeeds);
                for (int i = 0; i < Trials.DrengrBounties; i++) SagaApi.DoBounty(me, "b" + i, 1);
                _world.Run("mpl_lodge megin " + Trials.DrengrMegin, "!wait 1");
                Assert.DoesNotContain("boss_2", Lodge.State(me).trials);

                // A huge slash makes the single blow fell the dragon.
                me.GetCurrentWeapon().m_shared.m_damages.m_slash = 100000f;
                // Its brain off, the boss takes the felling blow before it strikes.
                ValheimHost.Spawn("Dragon", me.transform.position + me.transform.forward * 3f).GetComponent<BaseAI>().enabled = false;
                string granted = _world.Run("!hit me Dragon", "!wait 1");
                // The main mod's Saga Book tells that the boss fell in a replay.
                granted += StartTests.Capture(() => SagaApi.FellReplayBoss("defeated_dragon"));
                Assert.Contains("boss_2", Lodge.State(me).trials);
                Assert.Contains(TextApi.T("lodgew_trial_boss_done"), granted);

                Await("MPL_Hringvordr");
                // Asks the Warden for the rank; the player must become Drengr, and the sworn
                // message must name that rank.
                string sworn = _world.Run("!use MPL_Hringvordr", Click("lodgew_menu_rank"), Click("lodgew_menu_rank_ask"), "!wait 1");
                Assert.Equal(Rank.Drengr, Lodge.RankOf(me));
                Assert.Contains(TextApi.T("lodgew_sworn_rank", Progression.RankName(Rank.Drengr)), sworn);
            }
            finally
            {
                File.WriteAllText(cfg, was);
                World.Set("Lodge - Quests", "Lodge quests", true);
            }
        }

        // ---- helpers

        private static long Me => Player.m_localPlayer.GetPlayerID();

        /// <summary>A fresh Lodge character of the rank, armed, standing in the hall, with a board that holds its offers all day.</summary>
        private void Fresh(int rank)
        {
            // 1440 minutes is 24 hours, so the offers on the board do not change while a test
            // runs.
            World.Set("Lodge - Quests", "Contract refresh minutes", 1440);
            // Escape first closes any dialog left open, then the Lodge record is reset and the
            // rank set.
            _world.Run("!key Escape", "mpl_lodge reset confirm", "mpl_lodge rank " + rank);
            Arm();
            // devcommands toggles cheats, so it is sent only when they are off.
            if (!global::Console.instance.m_cheat) _world.Run("devcommands");
            Vector3 hall = Ydalir.Where;
            _world.Run("goto " + Mathf.RoundToInt(hall.x) + " " + Mathf.RoundToInt(hall.z), "!wait 1");
        }

        /// <summary>Sends a quest ask to the server as the plug-in's own buttons send it, and hands back what was shown.</summary>
        private static string Asked(string op, string a)
        {
            // Waits 0.3 seconds before the ask and 0.5 after it, so the server's answer is shown
            // inside the capture.
            return StartTests.Capture(() => { Host.Line("!wait 0.3"); QuestNet.Ask(op, a); Host.Line("!wait 0.5"); });
        }

        /// <summary>Lets the world run until the named folk stand in it, as the host sets them down at the hall.</summary>
        private void Await(string name)
        {
            // Up to forty one-second waits for an active object whose name, without "(Clone)",
            // matches. After that it returns quietly and the test's own checks decide.
            for (int i = 0; i < 40 && !UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.activeInHierarchy && t.name.Replace("(Clone)", "").Trim() == name); i++)
                _world.Run("!wait 1");
        }

        /// <summary>Kills what the job's kill step asks for, one blow each, and lets the reports reach the server.</summary>
        private void Kill(ActiveJob job)
        {
            // Resolved at the job's current step, so a later call handles the step that is running
            // now.
            QuestTask task = QuestRules.Resolve(QuestBook.Job(job.job), job.step, job.tier, 0, job.seed);
            for (int i = 0; i < task.Need; i++)
            {
                _world.Run("!spawn " + task.Target);
                // A blow can miss its moment (out of breath, still swinging): the hunter strikes again.
                for (int blow = 0; blow < 5 && Alive(task.Target) > 0; blow++) _world.Run("!hit me " + task.Target, "!wait 0.5");
            }
            // The two-second wait lets the kill reports reach the server before the test checks
            // the step.
            _world.Run("!wait 2");
        }

        private static int Alive(string prefab)
        {
            // Counts living characters whose name, without "(Clone)", matches the prefab.
            return Character.GetAllCharacters().Count(c => !c.IsDead() && c.name.Replace("(Clone)", "").Trim() == prefab);
        }

        /// <summary>Clicks the shown button that carries the text of the key.</summary>
        private static string Click(string key, params object[] args)
        {
            // Builds the click from the key's text with its arguments filled in, the same text the
            // button shows.
            return "!click " + TextApi.T(key, args);
        }

        private static ActiveJob Held(string job)
        {
            // Single throws when the job is missing or held twice, so each call is also an
            // assertion.
            return QuestNet.View.jobs.Single(j => j.job == job);
        }

        private static int Coins()
        {
            // Coins are counted by their item name token "$item_coins".
            return Player.m_localPlayer.GetInventory().CountItems("$item_coins");
        }

        /// <summary>The player's quests file as the server wrote it.</summary>
        private static JsonElement Record()
        {
            // The server keeps one file per player, named by player ID, e.g. "12345.quests.json"
            // in the ledger folder.
            string path = Path.Combine(Ledger.Folder(), Me + ".quests.json");
            return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        }

        /// <summary>A heavy blade in hand, as a hunter comes to the hunt.</summary>
        private static void Arm()
        {
            Player me = Player.m_localPlayer;
            // A blade kept from an earlier test has its slash set back to 500, since some tests
            // raise it for a single blow.
            if (me.GetCurrentWeapon() != null && me.GetCurrentWeapon().m_shared.m_name == "Test blade")
            {
                me.GetCurrentWeapon().m_shared.m_damages.m_slash = 500f;
                return;
            }
            // The blade is built in code as a one-handed sword with 500 slash and a two-metre
            // reach; it has no drop prefab.
            var blade = new ItemDrop.ItemData { m_stack = 1, m_shared = new ItemDrop.ItemData.SharedData { m_name = "Test blade", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_maxStackSize = 1, m_skillType = Skills.SkillType.Swords, m_damages = new HitData.DamageTypes { m_slash = 500f }, m_attack = new Attack { m_attackRange = 2f } } };
            me.GetInventory().AddItem(blade);
            me.EquipItem(blade);
        }
    }
}
