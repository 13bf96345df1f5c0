using System.Linq;
using System.Text.RegularExpressions;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The Veiðiþing and Ullr's tablet: the thing and its trials, the tablet's card, and the arts it opens.</summary>
    [Collection("world")]
    public class TabletTests
    {
        private readonly World _world;
        public TabletTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void Thing_signs_up_runs_the_trials_and_grants_the_tablet_and_the_admin_words_work()
        {
            _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "mpl_thing stop", "mpl_thing revoke");
            string shown = EarnTablet();
            Assert.Contains("Ask passed skeid.", shown);
            Assert.Contains("Ask passed holm.", shown);
            Assert.True(HuntNet.Licensed);
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MPL_Ullarspjald");

            shown = _world.Run("mpl_thing status", "mpl_thing revoke");
            Assert.Contains(TextApi.T("lodgeh_admin_revoked"), shown);
            Assert.False(HuntNet.Licensed);
            shown = Beat("mpl_thing start 5");
            Assert.Equal(HuntRules.PhaseMuster, HuntNet.Phase);
            shown += _world.Run("mpl_thing stop");
            Assert.Contains(TextApi.T("lodgeh_say_stopped"), shown);
            Assert.Equal("", HuntNet.Phase);
        }

        [Fact]
        public void Thing_is_refused_to_a_player_who_is_not_an_admin()
        {
            _world.Run("mpl_thing stop");
            if (!ZNet.instance.GetPeers().Any(p => p.m_playerName == "Bo")) _world.Run("!join Bo");
            ValheimHost.As("Bo", () => Host.Line("mpl_thing start"));
            string shown = Beat();
            Assert.Equal("", HuntNet.Phase);
            Assert.DoesNotContain("Say muster", shown);
        }

        [Fact]
        public void Tablet_key_opens_the_card_with_the_tablets_facts()
        {
            if (!HuntNet.Licensed) { _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2"); EarnTablet(); }
            _world.Run("!key Escape");
            Assert.Null(GameObject.Find("MidgardPlusUllarspjald"));
            string shown = _world.Run("!key LeftAlt+L", "!wait 0.3", "!screen");
            Assert.NotNull(GameObject.Find("MidgardPlusUllarspjald"));
            Assert.Contains(TextApi.T("lodgeh_card_number", HuntRules.Number(HuntNet.Mine.number)), shown);
            _world.Run("!key Escape");
        }

        [Fact]
        public void Licensed_art_is_refused_without_the_tablet_and_learned_with_it()
        {
            World.Set("Lodge - Megin arts", "Catalog arts", true);
            World.Set(BuilderLook.Section, BuilderLook.Key, BuilderLook.Hall);
            BuilderPanel.Close();
            _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "mpl_lodge megin 10", "mpl_thing revoke");
            // The quiz names the hunter's affinity; the lesson's coin and standing are in hand.
            MimirQuiz.SetOffered(Me, false);
            Go(Ydalir.Where + new Vector3(0f, 0f, 5f));
            _world.Run("!spawn MPL_Mimisbrunnr", "!use MPL_Mimisbrunnr", "!click Begin", "!click Shoot it from the ridge.",
                "!click A new trophy.", "!click A sharp eye.", "!click Leap to the sail and turn the ship.", "!click Wait downwind with my bow.",
                "!click On the roof with my bow.", "!click Fletching arrows for the morning.", "!click A bow.", "!click Watch him from the dark first.",
                "!click No one. I go my own way.", "!click Climb a rock and shoot.", "!click That my arrows never missed.", "!click " + TextApi.T("lodge_quiz_swear"), "!wait 0.5");
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 200);
            QuestNet.Honour(Me.GetPlayerID(), 20);

            string shown = Learn();
            Assert.Contains(TextApi.T("lodge_build_refused", TextApi.T("lodge_reason_art_license")), shown);
            Assert.DoesNotContain("ullarskot", Lodge.State(Me).arts);
            // Every refusal the art rules give reads as a text of its own, never as its key.
            Assert.All(ArtRules.Reasons, code => Assert.NotEqual("lodge_reason_" + code, TextApi.T("lodge_reason_" + code)));

            BuilderPanel.Close();
            EarnTablet();
            Go(Ydalir.Where + new Vector3(0f, 0f, 5f));
            shown = Learn();
            Assert.Contains("ullarskot", Lodge.State(Me).arts);
            Assert.DoesNotContain(TextApi.T("lodge_reason_art_license"), shown);
            BuilderPanel.Close();
        }

        // Opens the Hall builder at the warden and clicks the tablet's art twice: a look, then the lesson.
        private string Learn()
        {
            _world.Run("!spawn MPL_Hringvordr", "!use MPL_Hringvordr", "!click Forge a power", "!click Clear filters");
            Assert.True(BuilderPanel.IsOpen);
            return _world.Run("!click Ullarskot", "!click Ullarskot", "!wait 0.5", "!screen");
        }

        // A whole fast Veiðiþing: the sign-up at the warden's talk menu, then the run, the track, the watch and the duel.
        private string EarnTablet()
        {
            Go(Ydalir.Where + new Vector3(0f, 0f, 5f));
            // A hunter fed and armed for the track and the duel.
            _world.FedAndArmed();
            if (!global::Console.instance.m_cheat) _world.Run("devcommands");
            string s = _world.Run("mpl_thing fast");
            s += Beat("!spawn MPL_Hringvordr", "!use MPL_Hringvordr", "!click " + TextApi.T("lodgeh_menu_thing"), "!click " + TextApi.T("lodgeh_menu_sign"));
            s += NextStage(HuntRules.Run);
            // The cairns and home are read off the map, as the player walks them.
            for (int i = 1; i < HuntNet.View.route.Count; i++) { s += Walk(TextApi.T("lodgeh_pin_cairn", i)); s += Beat(); }
            s += Walk(TextApi.T("lodgeh_pin_home")) + Beat();
            s += Until(() => HuntNet.View.phase == HuntRules.PhaseRest);
            s += NextStage(HuntRules.Track);
            // The marked beast counts only after the tracking time, and the hunter brings word home.
            System.Threading.Thread.Sleep(3000);
            Go(At(HuntNet.View.beast) + new Vector3(0f, 0f, 3f));
            s += Strike(HuntNet.View.prey, () => HuntNet.View.felled);
            Go(Ydalir.Where + new Vector3(0f, 0f, 5f));
            s += Until(() => HuntNet.View.phase == HuntRules.PhaseRest);
            s += NextStage(HuntRules.Watch);
            s += Walk(TextApi.T("lodgeh_pin_ring")) + Beat();
            s += NextStage(HuntRules.Duel);
            System.Threading.Thread.Sleep(3000);
            Go(At(HuntNet.View.duel) + new Vector3(0f, 1f, -6f));
            s += Strike(TextApi.T("lodgeq_rival_" + HuntNet.View.champion), () => HuntNet.View.passed);
            s += Until(() => HuntNet.View.phase == "" && HuntNet.Licensed);
            // The new tablet's card shows itself; the hunter puts it away.
            _world.Run("!key Escape", "!wait 0.1");
            return s;
        }

        // The thing keeps the wall clock and steps at most every quarter second.
        private string Beat(params string[] lines)
        {
            System.Threading.Thread.Sleep(300);
            return _world.Run(lines.Concat(new[] { "!wait 0.1" }).ToArray());
        }

        private string Until(System.Func<bool> done, params string[] lines)
        {
            string s = Beat(lines);
            for (int i = 0; i < 40 && !done(); i++) s += Beat();
            return s;
        }

        private string NextStage(string stage) => Until(() => HuntNet.View.phase == HuntRules.PhaseStage && HuntNet.View.stage == stage, "mpl_thing skip");

        private static void Go(Vector3 at) { Me.transform.position = at; }

        // Goes to the map's pin of that name with the game's goto.
        private string Walk(string pin)
        {
            Match at = Regex.Match(_world.Run("!map"), @"\[map\] " + Regex.Escape(pin) + @" at (-?\d+) (-?\d+)");
            Assert.True(at.Success, pin);
            return _world.Run("goto " + at.Groups[1].Value + " " + at.Groups[2].Value);
        }

        private static Vector3 At(HuntSpot s) => new Vector3(s.x, s.y, s.z);

        // The hunter's sword on the foe the field raised, by its name: a beast falls, a named champion yields below 30% health.
        private string Strike(string foe, System.Func<bool> won)
        {
            string s = Beat();
            // The win is told a beat after the blow, so the hunter looks before striking again.
            for (int i = 0; i < 30 && !won(); i++) s += Beat("!hit me " + foe) + Beat();
            Assert.True(won(), s);
            return s;
        }
    }
}
