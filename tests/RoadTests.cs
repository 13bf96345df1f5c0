/*
 * Walks the Lodge's road inside the shared world: the hall Ydalir and its folk, the ring, wake and
 * rank oaths, the omen and Hamskipti, and the mpl_lodge and mpl_admin console commands. Most tests
 * start from FreshAtHall, which resets the record and timers, runs any extra commands, places the
 * player by the hall door and waits for a ring warden to appear. Keep changes one config entry for
 * the length of a check and always restores the old value. AsEmbla runs an action as a joined
 * non-admin player and returns the captured console output, server log included. A test that moves
 * the hall puts it back, since the world is shared.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The Lodge's own road: the hall and its folk, the oaths and ranks, Hamskipti and the admin commands.</summary>
    [Collection("world")]
    public class RoadTests
    {
        private readonly World _world;
        public RoadTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        // A fresh record, standing in the hall by the door once its folk are there.
        private void FreshAtHall(params string[] lines)
        {
            // Timers are cleared along with the record so waits left by earlier tests do not carry
            // over.
            _world.Run("mpl_lodge reset confirm", "mpl_admin cleartimers");
            _world.Run(lines);
            // Places the player one unit east and six south of the hall's centre, by the door.
            Me.transform.position = Ydalir.Where + new Vector3(1f, 0f, -6f);
            // Polls up to 12 times, five seconds each, so at most a minute, until some RingWarden
            // stands within 20 units of the hall; if none appears the loop just ends.
            for (int i = 0; i < 12 && !UnityEngine.Object.FindObjectsOfType<RingWarden>().Any(w => Utils.DistanceXZ(w.transform.position, Ydalir.Where) < 20f); i++)
                _world.Run("!wait 5");
            // Escape closes whatever window the commands left open.
            _world.Run("!key Escape");
        }

        private static void Give(string prefab, int amount)
        {
            // AddItem returns null when the item cannot be added, so a full inventory fails the
            // test here rather than later.
            Assert.NotNull(Me.GetInventory().AddItem(prefab, amount, 1, 0, 0L, ""));
        }

        private static void Keep(string section, string key, object value, Action act)
        {
            // The entry is read straight from the plugin's config so its old boxed value can be
            // put back whatever its type.
            ConfigEntryBase entry = Host.Plugin.Config[new ConfigDefinition(section, key)];
            object was = entry.BoxedValue;
            World.Set(section, key, value);
            // The finally restores the old value even when an assertion inside act fails, so later
            // tests see the value they expect.
            try { act(); }
            finally { entry.BoxedValue = was; }
        }

        // ---------------------------------------------------------------- world and folk

        [Fact]
        public void Hall_stands_once_is_told_and_shows_on_the_map()
        {
            FreshAtHall();
            Assert.True(Ydalir.Known);
            Vector3 at = Ydalir.Where;
            // raise is run while a hall already stands, so its reply is the refusal.
            string shown = _world.Run("mpl_lodge where", "mpl_lodge raise", "!wait 2");
            Assert.Contains(TextApi.T("lodgew_where", Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z)), shown);
            // A world holds one hall: raising another is refused with where the first stands.
            Assert.Contains(TextApi.T("lodgew_raise_exists", Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z)), shown);
            // The expected map line ends with a newline, so a coordinate that is only the prefix
            // of a longer one cannot match.
            Assert.Contains("[map] " + TextApi.T("lodgew_hall_name") + " at " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.z) + "\n", _world.Run("!map"));
        }

        [Fact]
        public void Admin_moves_clears_and_raises_the_hall_and_a_non_admin_is_refused()
        {
            FreshAtHall();
            Vector3 from = Ydalir.Where;
            // The player stands 96 units east of the hall, so the moved hall lands more than 50
            // units away.
            Me.transform.position = from + new Vector3(96f, 0f, 0f);
            // The unconfirmed move only previews where the hall stands now; the confirmed one
            // moves it, and the six-second wait lets the new place be built.
            string shown = _world.Run("mpl_lodge move", "mpl_lodge move confirm", "!wait 6");
            Assert.Contains(TextApi.T("lodgew_move_preview", Mathf.RoundToInt(from.x), Mathf.RoundToInt(from.z)), shown);
            Vector3 moved = Ydalir.Where;
            Assert.Contains(TextApi.T("lodgew_move_done", Mathf.RoundToInt(moved.x), Mathf.RoundToInt(moved.z)), shown);
            Assert.True(Utils.DistanceXZ(moved, from) > 50f, shown);

            // The live hall is never cleared; what the old camp left is.
            Me.transform.position = moved;
            // Clearing while standing at the live hall is refused, and the reply names the hall's
            // place.
            Assert.Contains(TextApi.T("lodgew_clear_live", Mathf.RoundToInt(moved.x), Mathf.RoundToInt(moved.z)), _world.Run("mpl_lodge clear confirm"));
            Me.transform.position = from;
            shown = _world.Run("mpl_lodge clear", "mpl_lodge clear confirm", "!wait 1");
            // The preview names a 26-unit radius, and the check below finds no OathStone left
            // within that radius of the old place.
            Assert.Contains(TextApi.T("lodgew_clear_preview", 26), shown);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<OathStone>(), t => Utils.DistanceXZ(t.transform.position, from) < 26f);

            // A player who is not an admin is refused by the client, and by the server when the client is bypassed.
            shown = AsEmbla(() => global::Console.instance.TryRunCommand("mpl_lodge move confirm"));
            Assert.Contains(TextApi.T("lodgew_raise_admin"), shown);
            shown = AsEmbla(() => ZRoutedRpc.instance.InvokeRoutedRPC(Ydalir.MoveRpc, Player.m_localPlayer.transform.position));
            Assert.Contains("asked to move Ydalir without being an admin", shown);
            Assert.Equal(moved, Ydalir.Where);

            // A world whose hall lost its place: the admin clears the camp and raises the hall anew.
            ZoneSystem.instance.m_locationInstances.Remove(ZoneSystem.GetZone(moved));
            Me.transform.position = moved;
            shown = _world.Run("mpl_lodge where", "mpl_lodge clear confirm", "mpl_lodge raise", "!wait 6");
            Assert.Contains(TextApi.T("lodgew_where_none"), shown);
            // The new hall is raised near the player, within 20 units of where the old one stood.
            Assert.True(Utils.DistanceXZ(Ydalir.Where, moved) < 20f, shown);
            Assert.Contains(TextApi.T("lodgew_raise_done", Mathf.RoundToInt(Ydalir.Where.x), Mathf.RoundToInt(Ydalir.Where.z)), shown);

            // Back where it stood, for the other tests.
            Me.transform.position = from;
            // Moving back keeps the hall where the other tests in the shared world expect it.
            _world.Run("mpl_lodge move confirm", "!wait 6");
            Assert.True(Utils.DistanceXZ(Ydalir.Where, from) < 20f);
        }

        [Fact]
        public void Hall_folk_open_what_they_open()
        {
            // At rank 1 the warden's menu lists the trials and the well answers that it is still.
            FreshAtHall("mpl_lodge rank 1");
            // Each use is followed by !screen, so the returned text holds the window's title as a
            // line starting with [screen].
            string shown = _world.Run("!use MPL_Hringvordr", "!screen");
            Assert.Contains("[screen] " + TextApi.T("lodgew_master_name"), shown);
            Assert.Contains(TextApi.T("lodgew_menu_trials"), shown);
            shown = _world.Run("!key Escape", "!use MPL_Mimisbrunnr");
            Assert.Contains(TextApi.T("lodgew_well_still"), shown);
            shown = _world.Run("!use MPL_Maldagi", "!screen");
            Assert.Contains("[screen] " + TextApi.T("lodgeq_board_sub"), shown);
            shown = _world.Run("!key Escape", "!use MPL_Profari_bersi", "!screen");
            Assert.Contains("[screen] " + TextApi.T("lodgeq_elder_bersi"), shown);
        }

        // ---------------------------------------------------------------- oaths and ranks

        [Fact]
        public void Ring_oath_at_the_stone_gives_the_ring_and_waits_for_the_trials()
        {
            FreshAtHall();
            // With the default trial setting the stone refuses the ring oath and the rank stays
            // Gestr; only with Trials set to None does the same use swear it.
            Assert.Contains(TextApi.T("lodgew_stone_trials_first"), _world.Run("!use MPL_Hringr"));
            Assert.Equal(Rank.Gestr, Lodge.RankOf(Me));
            Keep("Lodge", "Trials", "None", () =>
            {
                string shown = _world.Run("!use MPL_Hringr");
                Assert.Contains(TextApi.T("lodgew_sworn_ring"), shown);
                Assert.Equal(Rank.Sveinn, Lodge.RankOf(Me));
                Assert.True(LodgeItems.HasRing(Me));
            });
        }

        [Fact]
        public void Wake_oath_wakes_megin_to_level_one()
        {
            // rank 1 is set before the player reaches the stone, so the stone swears the wake oath
            // rather than the ring.
            FreshAtHall("mpl_lodge rank 1");
            string shown = _world.Run("!use MPL_Hringr");
            Assert.Contains(TextApi.T("lodgew_sworn_wake"), shown);
            Assert.Equal(Rank.Veidimadr, Lodge.RankOf(Me));
            Assert.Equal(1, Lodge.MeginLevel(Me));
        }

        [Fact]
        public void Omen_at_the_well_draws_the_affinity_with_the_rare_chance()
        {
            FreshAtHall("mpl_lodge rank 2");
            // Mímir's questions were offered on an earlier visit; the well now asks for the twig.
            MimirQuiz.SetOffered(Me, true);
            Assert.Contains(TextApi.T("lodgew_well_need_twig"), _world.Run("!use MPL_Mimisbrunnr"));
            // One FineWood and one Resin are given for the warden's twig menu; the well then takes
            // the twig, as HasTwig confirms.
            Give("FineWood", 1);
            Give("Resin", 1);
            // With the rare chance set to 25, the expected affinity is computed by Omen.Draw from
            // the player id and the ledger salt, so the test predicts the draw instead of fixing
            // it.
            Keep("Lodge", "Rare affinity chance", 25, () =>
            {
                string shown = _world.Run("!use MPL_Hringvordr", "!click " + TextApi.T("lodgew_menu_twig"), "!key Escape", "!use MPL_Mimisbrunnr");
                Affinity drawn = Omen.Draw(Me.GetPlayerID(), Ledger.Salt(false), 25);
                Assert.Equal(drawn, Lodge.AffinityOf(Me));
                Assert.Contains(TextApi.T("lodgew_omen_named", Progression.AffinityName(drawn), TextApi.T("lodgew_aff_" + Omen.Id(drawn) + "_desc")), shown);
                Assert.False(LodgeItems.HasTwig(Me));
            });
        }

        [Fact]
        public void Rank_oath_is_refused_until_its_trial_is_passed()
        {
            // At megin 10 the first ask is refused with the level reason; after megin 45 the
            // hunter moves from Veidimadr to Drengr.
            FreshAtHall("mpl_lodge rank 2", "mpl_lodge megin 10");
            // Lodge quests and Trials are both turned off for the check; the nested Keep calls
            // restore Trials first, then Lodge quests.
            Keep("Lodge - Quests", "Lodge quests", false, () => Keep("Lodge", "Trials", "None", () =>
            {
                string ask = "!click " + TextApi.T("lodgew_menu_rank_ask");
                string shown = _world.Run("!use MPL_Hringvordr", "!click " + TextApi.T("lodgew_menu_rank"), ask);
                Assert.Contains(Progression.Reason("level"), shown);
                Assert.Equal(Rank.Veidimadr, Lodge.RankOf(Me));
                shown = _world.Run("mpl_lodge megin 45", "!use MPL_Hringvordr", "!click " + TextApi.T("lodgew_menu_rank"), ask);
                Assert.Contains(TextApi.T("lodgew_sworn_rank", Progression.RankName(Rank.Drengr)), shown);
                Assert.Equal(Rank.Drengr, Lodge.RankOf(Me));
            }));
        }

        [Fact]
        public void Hamskipti_at_the_well_costs_coin_and_megin_clears_powers_and_then_waits()
        {
            // Health lost when an earlier test's bonuses were reset counts as a fight for 30 seconds.
            FreshAtHall("mpl_admin max", "!wait 31");
            // After mpl_admin max the hunter holds Styrkr and megin 100; Hamskipti leaves 50 and
            // takes 500 coins.
            Assert.Equal(Affinity.Styrkr, Lodge.AffinityOf(Me));
            // A sworn power in slot 0 gives Hamskipti something to clear, checked after the
            // change.
            Lodge.SavePowers(Me, new PowerSet { slots = { new PowerDef { slot = 0, name = "Sworn" } } });
            int coins = Me.GetInventory().CountItems("$item_coins");
            Give("FineWood", 1);
            Give("Resin", 1);
            string hamr = Progression.AffinityName(Affinity.Hamr);
            // The twig comes first from the warden, then the Hamskipti choice of Hamr and its yes;
            // the change is spoken at the well.
            string shown = _world.Run("!use MPL_Hringvordr", "!click " + TextApi.T("lodgew_menu_twig"), "!use MPL_Hringvordr",
                "!click " + TextApi.T("lodgew_menu_ham"), "!click " + hamr, "!click " + TextApi.T("lodgew_menu_yes"), "!key Escape", "!use MPL_Mimisbrunnr");
            Assert.Equal(Affinity.Hamr, Lodge.AffinityOf(Me));
            Assert.Equal(coins - 500, Me.GetInventory().CountItems("$item_coins"));
            Assert.Equal(50, Lodge.MeginLevel(Me));
            Assert.Empty(Lodge.Powers(Me).slots.Where(p => p != null));
            Assert.Contains(TextApi.T("lodgew_ham_done", hamr, 50, 500), shown);

            // Within the wait the warden names the wait instead of the choices.
            shown = _world.Run("!use MPL_Hringvordr", "!click " + TextApi.T("lodgew_menu_ham"), "!screen", "!key Escape");
            // The wait text is built from Hamskipti.WaitSeconds, so the check follows whatever
            // wait the config sets, and no affinity may be shown as a choice while it runs.
            Assert.Contains(TextApi.T("lodgew_ham_wait", Hamskipti.WaitText(Hamskipti.WaitSeconds())), shown);
            Assert.DoesNotContain("[screen] " + Progression.AffinityName(Affinity.Skot), shown);
        }

        // ---------------------------------------------------------------- admin

        [Fact]
        public void Admin_commands_change_and_show_the_record()
        {
            // megin 7 then add 3 gives 10; state is shown before the unconfirmed reset, which
            // changes nothing, so rank and megin stay.
            string shown = _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 3", "mpl_lodge megin 7", "mpl_lodge megin add 3", "mpl_lodge state", "mpl_lodge reset");
            Assert.Equal(10, Lodge.MeginLevel(Me));
            Assert.Equal(Rank.Drengr, Lodge.RankOf(Me));
            string none = Progression.AffinityName(Affinity.None);
            Assert.Contains(TextApi.T("lodgew_admin_state", "Ask", Progression.RankName(Rank.Drengr), none, 10, 0), shown);
            // Reset without confirm only names the command to type.
            Assert.Contains(TextApi.T("lodgew_admin_reset_ask", "mpl_lodge reset confirm"), shown);
            Embla();
            // state with a name reads another player's record; Embla, never ranked, is Gestr with
            // zero megin.
            Assert.Contains(TextApi.T("lodgew_admin_state", "Embla", Progression.RankName(Rank.Gestr), none, 0, 0), _world.Run("mpl_lodge state Embla"));

            shown = _world.Run("mpl_admin max");
            Assert.Equal(Rank.Meistari, Lodge.RankOf(Me));
            Assert.Equal(100, Lodge.MeginLevel(Me));
            // mpl_admin reset brings the record back to Gestr and megin 0.
            shown = _world.Run("mpl_admin cleartimers", "mpl_admin reset", "mpl_admin help");
            Assert.Contains(TextApi.T("lodgew_admin_cleared"), shown);
            Assert.Contains(TextApi.T("lodgew_admin_help"), shown);
            Assert.Equal(Rank.Gestr, Lodge.RankOf(Me));
            Assert.Equal(0, Lodge.MeginLevel(Me));
        }

        [Fact]
        public void Non_admin_is_refused_by_the_client_and_by_the_server()
        {
            _world.Run("mpl_lodge reset confirm");
            string shown = AsEmbla(() => global::Console.instance.TryRunCommand("mpl_admin max"));
            shown += AsEmbla(() => global::Console.instance.TryRunCommand("mpl_lodge rank 4 Ask"));
            // Splitting on the refusal text and counting pieces minus one counts how often it
            // appears: once for each of the two commands.
            Assert.Equal(2, shown.Split(TextApi.T("lodgew_admin_only")).Length - 1);
            // A client that skips its own check is refused by the server.
            shown = AsEmbla(() => LodgeNet.SendAdmin("max"));
            shown += AsEmbla(() => LodgeNet.SendAdmin("rank:4 Ask"));
            Assert.Contains("asked for mpl_admin max without being an admin", shown);
            Assert.Contains("asked for mpl_admin rank without being an admin", shown);
            // The rank stays Gestr, so neither refused request reached the record.
            Assert.Equal(Rank.Gestr, Lodge.RankOf(Me));
        }

        // Embla, a joined player who is not an admin.
        private void Embla()
        {
            // Embla joins only once; later calls find the peer already there.
            if (!ZNet.instance.GetPeers().Exists(p => p.m_playerName == "Embla")) _world.Run("!join Embla");
        }

        // What Embla's client does and shows (the server's log included).
        private string AsEmbla(Action act)
        {
            Embla();
            // ValheimHost.As runs the action as Embla, and Capture collects everything written to
            // the console meanwhile.
            return StartTests.Capture(() => ValheimHost.As("Embla", act));
        }
    }
}
