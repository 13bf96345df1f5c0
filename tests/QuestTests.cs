using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The Lodge's quests: the board, the runner, the elders, callings, rivals, trials and the next step.</summary>
    [Collection("world")]
    public class QuestTests
    {
        private readonly World _world;
        private readonly ITestOutputHelper _out;
        public QuestTests(World world, ITestOutputHelper output) { _world = world; _out = output; }

        [Fact]
        public void Contract_taken_with_a_vow_is_done_by_kills_and_handed_in_for_its_pay()
        {
            Fresh(2);
            _world.Run("!use MPL_Maldagi", "!click offers", "!click Prey", "!click Swift", "!click Take", "!wait 0.5", "!key Escape");
            ActiveJob job = Held("c_prey");
            Assert.Contains("swift", job.vows);
            QuestTask task = QuestRules.Resolve(QuestBook.Job(job.job), 0, job.tier, 0, job.seed);
            for (int i = 0; i < task.Need; i++) _world.Run("!spawn " + task.Target, "!hit me " + task.Target);
            _world.Run("!wait 2");
            Assert.Equal(1, Held("c_prey").step);

            int coins = Coins();
            string shown = _world.Run("!use MPL_Maldagi", "!click held", "!click Prey", "!click Hand in", "!wait 1", "!key Escape");
            _out.WriteLine(shown);
            Assert.DoesNotContain(QuestNet.View.jobs, j => j.job == "c_prey");
            JsonElement record = Record();
            Assert.Equal(1, record.GetProperty("done").GetInt32());
            Assert.True(record.GetProperty("standing").GetInt32() > 0);
            Assert.True(Coins() > coins);
        }

        [Fact]
        public void Scouting_contract_pins_its_site_and_dropping_it_clears_pin_and_record()
        {
            Fresh(2);
            int pins = Minimap.instance.GetPins().Count;
            _world.Run("!use MPL_Maldagi", "!click offers", "!click Scout", "!click Take", "!wait 1");
            Held("c_scout");
            Minimap.PinData pin = Minimap.instance.GetPins().Last();
            Assert.Equal(pins + 1, Minimap.instance.GetPins().Count);
            Assert.InRange(Utils.DistanceXZ(pin.m_pos, Ydalir.Where), 250f, 400f);

            _world.Run("!click held", "!click Scout", "!click Drop", "!wait 0.5", "!key Escape");
            Assert.DoesNotContain(QuestNet.View.jobs, j => j.job == "c_scout");
            Assert.DoesNotContain(pin, Minimap.instance.GetPins());
            JsonElement record = Record();
            Assert.Empty(record.GetProperty("jobs").EnumerateArray());
            Assert.True(record.GetProperty("abandonedAt").GetInt64() > 0);
        }

        [Fact]
        public void Handing_in_unfinished_work_or_taking_a_contract_again_is_refused_with_its_reason()
        {
            Fresh(2);
            _world.Run("!use MPL_Maldagi", "!click offers", "!click Prey", "!click Take", "!wait 0.5", "!key Escape");
            string key = Held("c_prey").key;

            string undone = Asked("claim", key);
            Assert.Contains(TextApi.T("lodgeq_reason_undone"), undone);
            Assert.Equal(0, Held("c_prey").step);

            string taken = Asked("accept", key);
            Assert.Contains(TextApi.T("lodgeq_reason_taken"), taken);
            Assert.Single(QuestNet.View.jobs, j => j.job == "c_prey");
        }

        [Fact]
        public void Tracker_follows_the_running_contract_unless_hidden()
        {
            Fresh(2);
            _world.Run("!use MPL_Maldagi", "!click offers", "!click Prey", "!click Take", "!wait 0.5", "!key Escape");
            ActiveJob job = Held("c_prey");
            string count = "(0 / " + QuestRules.Resolve(QuestBook.Job(job.job), 0, job.tier, 0, job.seed).Need + ")";
            Assert.Contains(count, _world.Run("!wait 1", "!screen"));
            try
            {
                World.Set("Lodge - Display", "Hide the contract tracker", true);
                Assert.DoesNotContain(count, _world.Run("!wait 1", "!screen"));
            }
            finally
            {
                World.Set("Lodge - Display", "Hide the contract tracker", false);
            }
        }

        [Fact]
        public void Scratch()
        {
            Fresh(0);
            Await("MPL_Profari_steinarr");
            string s = _world.Run("!use MPL_Profari_steinarr", "!click raun_afl", "!screen", "!click Fast", "!wait 0.5");
            foreach (ActiveJob j in QuestNet.View.jobs) s += "\nJOB " + j.key + " " + j.job + " vows " + string.Join(",", j.vows);
            ActiveJob job = QuestNet.View.jobs[0];
            QuestTask task = QuestRules.Resolve(QuestBook.Job(job.job), 0, job.tier, 0, job.seed);
            for (int i = 0; i < task.Need; i++) _world.Run("!spawn " + task.Target, "!hit me " + task.Target);
            s += _world.Run("!wait 2", "!use MPL_Profari_steinarr", "!screen", "!click Report", "!wait 1");
            s += "\nOBJ " + string.Join(",", UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name.Contains("Profari") || g.name.Contains("Maldagi") || g.name.Contains("Keeper")).Select(g => g.name + "@" + g.transform.position + "/" + g.activeInHierarchy + "/" + (g.GetComponentInParent<Interactable>() != null)));
            s += "\nVIEW state " + QuestNet.View.examState + " stage " + QuestNet.View.examStage + " plan " + string.Join(",", QuestNet.View.examPlan);
            _out.WriteLine(s);
        }

        // ---- helpers

        private static long Me => Player.m_localPlayer.GetPlayerID();

        /// <summary>A fresh Lodge character of the rank, armed, standing in the hall, with a board that holds its offers all day.</summary>
        private void Fresh(int rank)
        {
            World.Set("Lodge - Quests", "Contract refresh minutes", 1440);
            _world.Run("!key Escape", "mpl_lodge reset confirm", "mpl_lodge rank " + rank);
            Arm();
            if (!global::Console.instance.m_cheat) _world.Run("devcommands");
            Vector3 hall = Ydalir.Where;
            _world.Run("goto " + Mathf.RoundToInt(hall.x) + " " + Mathf.RoundToInt(hall.z), "!wait 1");
        }

        /// <summary>Sends a quest ask to the server as the plug-in's own buttons send it, and hands back what was shown.</summary>
        private static string Asked(string op, string a)
        {
            return StartTests.Capture(() => { Host.Line("!wait 0.3"); QuestNet.Ask(op, a); Host.Line("!wait 0.5"); });
        }

        /// <summary>Lets the world run until the named folk stand in it, as the host sets them down at the hall.</summary>
        private void Await(string name)
        {
            for (int i = 0; i < 40 && !UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.activeInHierarchy && t.name.Replace("(Clone)", "").Trim() == name); i++)
                _world.Run("!wait 1");
        }

        private static ActiveJob Held(string job)
        {
            return QuestNet.View.jobs.Single(j => j.job == job);
        }

        private static int Coins()
        {
            return Player.m_localPlayer.GetInventory().CountItems("$item_coins");
        }

        /// <summary>The player's quests file as the server wrote it.</summary>
        private static JsonElement Record()
        {
            string path = Path.Combine(Ledger.Folder(), Me + ".quests.json");
            return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        }

        /// <summary>A heavy blade in hand and a helm on the head, as a hunter comes to the hunt.</summary>
        private static void Arm()
        {
            Player me = Player.m_localPlayer;
            if (me.GetCurrentWeapon() != null && me.GetCurrentWeapon().m_shared.m_name == "Test blade") return;
            var blade = new ItemDrop.ItemData { m_stack = 1, m_shared = new ItemDrop.ItemData.SharedData { m_name = "Test blade", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_maxStackSize = 1, m_skillType = Skills.SkillType.Swords, m_damages = new HitData.DamageTypes { m_slash = 500f }, m_attack = new Attack { m_attackRange = 2f } } };
            var helm = new ItemDrop.ItemData { m_stack = 1, m_shared = new ItemDrop.ItemData.SharedData { m_name = "Test helm", m_itemType = ItemDrop.ItemData.ItemType.Helmet, m_maxStackSize = 1, m_armor = 200f } };
            me.GetInventory().AddItem(blade);
            me.GetInventory().AddItem(helm);
            me.EquipItem(blade);
            me.EquipItem(helm);
        }
    }
}
