using System;
using System.Linq;
using System.Reflection;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The power builder: the classic panel, the Hall's window, swearing, the coin fee and the preview.</summary>
    [Collection("world")]
    public class BuilderTests : IDisposable
    {
        private readonly World _world;
        public BuilderTests(World world) { _world = world; }

        // The builder holds the input while open, so it is put away after each test.
        public void Dispose()
        {
            BuilderPanel.Close();
        }

        [Fact]
        public void Classic_builder_swears_the_draft_on_the_servers_verdict_and_unswears_it()
        {
            Fresh();
            string shown = Open("!click Slot 1");
            Assert.Contains("This slot is empty.", shown);
            Type("_name", "Iron Fist");
            shown = _world.Run("!click Bar", "!click Strike", "!click Fire", "!click + beside Mighty", "!click beside Night", "!screen");
            // The points: strike 2, fire 1, bar 1, mighty 2 = 6, at x0.75 for Styrkr's own family 5, less 2 for the oath.
            Assert.Contains("= 5", shown);
            Assert.Contains("3 / 12", shown);
            // The description names the shape, the element and the oath it is bound by.
            Assert.Contains("Your next melee blow carries the power.  Fire: Deals fire harm.", shown);
            Assert.Contains("Bound by Night.", shown);

            shown = _world.Run("!click Swear", "!wait 0.3", "!screen");
            Assert.Contains("Sworn: the power is yours.", shown);
            PowerDef held = LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0);
            Assert.Equal(("strike", "Iron Fist", "bar", "fire"), (held.shape, held.name, held.trigger, held.element));
            Assert.Equal("mighty", Assert.Single(held.mods).id);
            Assert.Equal(new[] { "night" }, held.oaths);

            shown = _world.Run("!click Unswear", "!wait 0.3", "!screen");
            Assert.Contains("Unsworn: the slot is empty.", shown);
            Assert.Null(LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0));
        }

        [Fact]
        public void Changing_a_paid_slot_costs_a_hundred_coins_a_point_taken_on_the_verdict()
        {
            Fresh();
            Open("!click Strike", "!click Swear", "!wait 0.3");
            Assert.Equal("strike", LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0).shape);
            // Quake costs 3 points at x0.75, rounded up to 3: changing the sworn slot asks 300 coins.
            string shown = _world.Run("!click Quake", "!screen");
            Assert.Contains("Swear for 300 coins", shown);
            Assert.Equal("not enough coins", Status());
            Assert.False(SwearButton().interactable);

            Give(450);
            shown = _world.Run("!click Quake", "!click Swear for 300", "!wait 0.3", "!screen");
            Assert.Contains("Sworn: the power is yours.", shown);
            Assert.Equal("quake", LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0).shape);
            Assert.Equal(150, LodgeNet.Coins(Player.m_localPlayer));
        }

        [Fact]
        public void Coins_spent_before_the_verdict_make_the_server_refuse_and_the_slot_keeps_its_power()
        {
            Fresh();
            Open("!click Strike", "!click Swear", "!wait 0.3");
            Give(300);
            _world.Run("!click Quake");
            Assert.True(SwearButton().interactable);
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 300);
            string shown = _world.Run("!click Swear for 300", "!wait 0.3", "!screen");
            Assert.Contains("Refused: not enough coins", shown);
            Assert.Equal("strike", LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0).shape);
        }

        [Fact]
        public void Builder_refusals_name_their_reason()
        {
            // Without an affinity the warden sends the hunter to the well first, and the builder stays shut.
            BuilderPanel.Close();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Classic);
            string shown = _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "mpl_lodge megin 10",
                "!spawn MPL_Hringvordr", "!use MPL_Hringvordr", "!click Forge a power", "!screen");
            Assert.Contains("You have no affinity yet.", shown);
            Assert.False(BuilderPanel.IsOpen);

            Fresh();
            // A slot above the Megin level is named with the level that opens it.
            Open("!click Slot 2");
            Assert.Equal("Slot 2 opens at Megin 20.", Status());
            // Over the budget: Mist 3, Low 2, Spirit 2 and Mighty three times 2 = 13, at x1.25 for Stjorn = 17 of 12.
            shown = _world.Run("!click Mist", "!click Low", "!click Spirit", "!click + beside Mighty", "!click + beside Mighty",
                "!click + beside Mighty", "!screen");
            Assert.Contains("17 / 12", shown);
            Assert.Equal("it costs more points than you have", Status());
            Assert.False(SwearButton().interactable);
        }

        [Fact]
        public void Hall_builder_shows_the_wheel_filters_the_cards_and_swears_the_chosen_card()
        {
            Fresh();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Hall);
            string shown = Open("!click Clear filters");
            Assert.NotNull(GameObject.Find("MidgardPlusLodgeBuilderHall"));
            // The wheel: the hunter's own affinity at the hub, Odr shut to a Styrkr.
            Assert.Contains(TextApi.T("lodge_b2_wheel_yours", "Styrkr (strength)"), shown);
            Assert.Contains("[screen] Odr\n[screen] fury\n[screen] shut", shown);
            // Odr's node shows only its cards, each locked and saying why.
            shown = _world.Run("!click Odr", "!screen");
            Assert.Matches(@"[1-9]\d* shown, 0 open, of", shown);
            Assert.Contains("Odr only", shown);
            Assert.True(Card("echo") && !Card("quake"));
            // Search words narrow the cards further, and the open-state filter leaves only open cards.
            Type("_vSearch", "quake");
            Assert.Equal(0, CardsShown());
            shown = _world.Run("!click Clear filters", "!click State: all", "!screen");
            Assert.Matches(@"\] (\d+) shown, \1 open, of", shown);
            Assert.False(Card("echo"));
            Type("_vSearch", "strike");
            Assert.True(Card("strike") && !Card("quake"));

            _world.Run("!click Strike", "!click Swear", "!wait 0.3");
            Assert.Contains("Sworn: the power is yours.", Status());
            Assert.Equal("strike", LodgeNet.Find(Lodge.Powers(Player.m_localPlayer), 0).shape);
        }

        [Fact]
        public void Hall_builder_only_looks_at_a_locked_card()
        {
            Fresh();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Hall);
            Open("!click Clear filters");
            // Hendr waits for a higher rank than the hunter's.
            _world.Run("!click Hendr");
            Assert.Equal("hendr", Field<string>("_focus"));
            Assert.StartsWith("Cannot swear: Needs the rank of ", Status());
            Assert.False(SwearButton().interactable);
            // The draft is left as it was, and an open card becomes it.
            Assert.Equal("quake", Field<PowerDef>("_draft").shape);
            _world.Run("!click Strike");
            Assert.Equal("strike", Field<PowerDef>("_draft").shape);
            Assert.Contains("Ready to swear.", Status());
            Assert.True(SwearButton().interactable);
        }

        [Fact]
        public void Hall_builder_learns_a_masters_art_only_beside_him_and_reswears_it_burned_at_the_ring()
        {
            Fresh();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Hall);
            World.Set("Lodge - Megin arts", "Catalog arts", true);
            Player me = Player.m_localPlayer;
            string[] twice = { "!click Clear filters", "!click Aedileikr", "!click Aedileikr", "!wait 0.5" };
            // Beside Steinarr, before his trial, he does not teach it.
            me.transform.position = Ydalir.Where;
            for (int i = 0; i < 12 && GameObject.Find("MPL_Profari_steinarr(Clone)") == null; i++) _world.Run("!wait 5");
            _world.Run("!use MPL_Profari_steinarr", "!key Escape");
            Assert.Contains(TextApi.T("lodge_reason_art_trial"), Open(twice));

            // As a guest again the hunter passes the Trial of Afl with him, sworn to live through it
            // for the standing his lesson asks.
            BuilderPanel.Close();
            _world.FedAndArmed();
            _world.Run("mpl_lodge reset confirm", "!wait 1", "!use MPL_Profari_steinarr", "!click " + TextApi.T("lodgeq_way_raun_afl_a"),
                "!click " + TextApi.T("lodgeq_begin_vow", TextApi.T("lodgeq_vow_deathless")), "!wait 0.5");
            ActiveJob way = QuestNet.View.jobs.Find(j => j.key == "e:0");
            string prey = QuestRules.Resolve(QuestBook.Job(way.job), 0, way.tier, 0, way.seed).Targets[0];
            for (int i = 0; i < 5; i++) _world.Run("!spawn " + prey, "!hit me " + prey, "!wait 0.5", "!hit me " + prey, "!wait 0.5", "!hit me " + prey, "!wait 0.5");
            Assert.Contains(TextApi.T("lodgeq_elder_steinarr_pass"), _world.Run("!wait 2", "!use MPL_Profari_steinarr", "!click " + TextApi.T("lodgeq_report"), "!wait 1"));
            Assert.Contains("steinarr", Ledger.Load(me.GetPlayerID()).artTrials);
            _world.Run("!key Escape", "mpl_lodge rank 2", "mpl_lodge megin 10");
            Internal("Oathline", "Swear", "omen");
            Give(2000);
            // Away from the hall, at a warden of its own, Steinarr is not there to teach; beside him he is.
            me.transform.position = Ydalir.Where + new Vector3(200f, 0f, 200f);
            Assert.Contains(TextApi.T("lodge_reason_art_teacher"), Open(twice));
            Assert.DoesNotContain("aedileikr", Lodge.State(me).arts);

            BuilderPanel.Close();
            me.transform.position = Ydalir.Where;
            _world.Run("!use MPL_Profari_steinarr", "!key Escape");
            Open(twice);
            Assert.Contains("aedileikr", Lodge.State(me).arts);
            // The card learned opens as the draft, ready to swear.
            Assert.True(SwearButton().interactable);

            // Burned by a broken death oath, the card reswears at the ring for its fee.
            BuilderPanel.Close();
            _world.Run("!wait 2");
            Lodge.State(me).artBurned.Add("aedileikr");
            Lodge.SaveState(me);
            LodgeNet.SendHello();
            int coins = LodgeNet.Coins(me);
            Open(twice);
            Assert.DoesNotContain("aedileikr", Lodge.State(me).artBurned);
            Assert.Equal(coins - ArtRules.ReswearFee(ArtBook.Art("aedileikr")), LodgeNet.Coins(me));
        }

        [Fact]
        public void Preview_panes_show_the_chosen_shape()
        {
            Fresh();
            string shown = Open("!click Bolt");
            Assert.Contains("range 35   damage", shown);
            shown = _world.Run("!click Quake", "!wait 1", "!screen");
            // Both panes give Quake's figures, at the hunter's Megin and at full Megin.
            Assert.Contains("radius 5   damage", shown);
            Assert.Contains("radius 6.5   damage", shown);
            Assert.DoesNotContain("range 35", shown);
            // Each stage plays the shape's look between its figures.
            Transform[] stages = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "MPL_PreviewStage").ToArray();
            Assert.Equal(2, stages.Length);
            foreach (Transform stage in stages)
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.parent == null && t.name.StartsWith("MPL_")
                    && t != stage && Vector3.Distance(t.position, stage.position) < 10f);
        }

        // A hunter of rank 2 at Megin 10 with the omen's affinity, no coins, no powers, the classic look.
        private void Fresh()
        {
            BuilderPanel.Close();
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Classic);
            _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "mpl_lodge megin 10");
            // The omen oath, as the well asks it.
            Internal("Oathline", "Swear", "omen");
            _world.Run("!wait 0.3");
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 100000);
        }

        // Opens the builder from the ring warden's talk menu, then runs the lines.
        private string Open(params string[] then)
        {
            _world.Run("!spawn MPL_Hringvordr", "!use MPL_Hringvordr", "!click Forge a power");
            Assert.True(BuilderPanel.IsOpen);
            return _world.Run(then.Concat(new[] { "!screen" }).ToArray());
        }

        private static object Internal(string type, string method, params object[] args)
        {
            return typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge." + type)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        // Types into one of the panel's fields, as the player does.
        private void Type(string field, string text)
        {
            Field<InputField>(field).text = text;
            _world.Run("!wait 0.1");
        }

        private static void Give(int coins)
        {
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), coins);
        }

        // The builder's status line, in either look.
        private static string Status()
        {
            return Field<Text>("_note").text;
        }

        private static bool Card(string shape)
        {
            return GameObject.Find("Card_" + shape)?.activeInHierarchy == true;
        }

        private static int CardsShown()
        {
            return UnityEngine.Object.FindObjectsOfType<Button>().Count(b => b.gameObject.activeInHierarchy && b.name.StartsWith("Card_"));
        }

        private static T Field<T>(string name)
        {
            return (T)typeof(BuilderPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static Button SwearButton()
        {
            return UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy
                && (b.GetComponentInChildren<Text>()?.text ?? "").StartsWith("Swear"));
        }
    }
}
