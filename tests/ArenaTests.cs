/*
 * Exercises the arena tower through a running world: each step is a command line passed to
 * World.Run, and the tests assert on the text it returns, on ArenaNet.View, on the coins in the
 * player's bag and on the host's arena.json ledger. All but the first test go through AtTower,
 * which resets the lodge record, sets the rank, sets the player down 8 m from the tower and waits
 * for the keeper to appear. AtTower restores the position afterwards even when an assertion fails.
 * The tests share the "world" collection, and with it one world and one player, so each test
 * builds the state it needs and does not count on another test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Himinbjörg: the tower and its keeper, joining and climbing, the bout and the ledger (its trials send-off is in QuestTests).</summary>
    [Collection("world")]
    public class ArenaTests
    {
        private readonly World _world;
        public ArenaTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// The first keeper within 30 m of the tower, or null until one has spawned; AtTower polls
        /// this.
        /// </summary>
        private static KeeperBody Keeper => UnityEngine.Object.FindObjectsOfType<KeeperBody>()
            .FirstOrDefault(k => Himinbjorg.Near(k.transform.position, 30f));

        // Runs the test by the tower with a fresh record at the rank, then puts the player back where it stood.
        private void AtTower(int rank, Action act)
        {
            Vector3 was = Me.transform.position;
            // Escape closes any menu an earlier test left open before the keeper is used again.
            _world.Run("mpl_lodge reset confirm", "mpl_admin cleartimers", "mpl_lodge rank " + rank, "!key Escape");
            Assert.True(Himinbjorg.Known);
            Me.transform.position = Himinbjorg.Where + new Vector3(0f, 0f, 8f);
            // At most ten waits of 5; if the keeper still has not spawned, the next assertion
            // fails the test.
            for (int i = 0; i < 10 && Keeper == null; i++) _world.Run("!wait 5");
            Assert.NotNull(Keeper);
            try { act(); }
            finally
            {
                _world.Run("!key Escape");
                // The fall test leaves the player dead, so it waits 11 before being moved back.
                if (Me.IsDead()) _world.Run("!wait 11");
                Me.transform.position = was;
            }
        }

        // Clicks the keeper's choice, its label read from the words as the menu builds it.
        private string Click(string key, params object[] args)
        {
            return _world.Run("!click " + TextApi.T(key, args), "!wait 1");
        }

        /// <summary>
        /// With a value, empties the coins and adds exactly that many, so the tests know the bag's
        /// balance before paying; without one, it only counts.
        /// </summary>
        private static int Coins(int? set = null)
        {
            Inventory bag = Me.GetInventory();
            if (set.HasValue)
            {
                bag.RemoveItem("Coins", bag.CountItems("Coins"));
                // A null from AddItem means the coins were not added, and the test stops here.
                if (set.Value > 0) Assert.NotNull(bag.AddItem("Coins", set.Value, 1, 0, 0L, ""));
            }
            return bag.CountItems("Coins");
        }

        // The player's row in the host's ledger, arena.json in the world's config folder.
        private static ArenaRecord Record()
        {
            string path = Path.Combine(Ledger.Folder(), "arena.json");
            Assert.True(File.Exists(path), path);
            // IncludeFields is needed because the book and its rows are read through public
            // fields, which System.Text.Json skips by default.
            ArenaBook book = JsonSerializer.Deserialize<ArenaBook>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
            // Null when the player has no row.
            return book.hunters.FirstOrDefault(h => h.player == Me.GetPlayerID());
        }

        private static Character[] Foes()
        {
            // Only living foes with a Character are counted, so the count falls as they die.
            return UnityEngine.Object.FindObjectsOfType<ArenaFoe>().Select(f => f.GetComponent<Character>())
                .Where(c => c != null && !c.IsDead()).ToArray();
        }

        // Joins at the keeper and steps into the ring for the next floor with the fee in hand.
        private string JoinAndClimb()
        {
            // Exactly the fee, so a paid climb leaves the bag at 0.
            Coins(ArenaSettings.Fee);
            string shown = _world.Run("!use MPL_Vardrun", "!wait 1");
            // A name once on the tower stays there through resets, so only the first climb joins.
            if (!ArenaNet.View.joined) shown += Click("lodgea_menu_join");
            Assert.True(ArenaNet.View.joined, shown);
            Assert.Equal(Me.GetPlayerName(), Record().name);
            // The climb label carries the next floor and the fee as the view reports them, so it
            // matches the menu's text.
            shown += Click("lodgea_menu_climb", ArenaNet.View.floor + 1, ArenaNet.View.fee);
            return shown + Click("lodgea_menu_go");
        }

        [Fact]
        public void Tower_is_placed_and_told_and_a_non_admin_may_not_raise_it()
        {
            Vector3 at = Himinbjorg.Where;
            Assert.True(Himinbjorg.Known);
            // Both answers report the tower's x and z rounded, and raise refuses because the tower
            // already stands.
            string shown = _world.Run("mpl_arena where", "mpl_arena raise");
            Assert.Contains(TextApi.T("lodgea_where", Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z)), shown);
            Assert.Contains(TextApi.T("lodgea_raise_exists", Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z)), shown);

            // The second, non-admin session is joined only once, since the world is shared between
            // tests.
            if (!ZNet.instance.GetPeers().Exists(p => p.m_playerName == "Embla")) _world.Run("!join Embla");
            // The command and the direct RPC both come from that session; the RPC reaches the
            // host's handler at once, so Capture collects the refusal shown to the player and the
            // logged line.
            shown = StartTests.Capture(() => ValheimHost.As("Embla", () =>
            {
                Host.Line("mpl_arena raise");
                ZRoutedRpc.instance.InvokeRoutedRPC(Himinbjorg.RaiseRpc, Player.m_localPlayer.transform.position);
            }));
            Assert.Contains(TextApi.T("lodgew_raise_admin"), shown);
            Assert.Contains("asked to raise Himinbjörg without being an admin", shown);
            // Neither attempt moved the tower.
            Assert.Equal(at, Himinbjorg.Where);
        }

        [Fact]
        public void Keeper_greets_and_tells_the_rules_the_record_and_the_standing()
        {
            AtTower(2, () =>
            {
                string shown = _world.Run("!use MPL_Vardrun", "!wait 1", "!screen");
                Assert.Contains("[screen] " + TextApi.T("lodgea_keeper_title"), shown);
                // The greeting depends on whether the player's name is already on the tower.
                Assert.Contains(ArenaNet.View.joined ? TextApi.T("lodgea_greet_floor", 0, 200)
                    : TextApi.T("lodgea_greet_new", TextApi.T("lodgea_hall_name"), 200), shown);
                shown = Click("lodgea_menu_lore") + Click("lodgea_menu_lore_more") + _world.Run("!screen");
                Assert.Contains(TextApi.T("lodgea_lore_rules", 200, ArenaSettings.Wait), shown);
                Click("lodgew_menu_back");
                if (!ArenaNet.View.joined) Click("lodgea_menu_join");
                shown = Click("lodgea_menu_me") + _world.Run("!screen");
                // A fresh record shows zero for every figure of the player's own entry.
                Assert.Contains(TextApi.T("lodgea_me", 0, 200, 0, 0), shown);
                Click("lodgew_menu_back");
                // The standing lists climbers who have won a floor; a fresh record has none.
                shown = Click("lodgea_menu_top") + _world.Run("!screen");
                Assert.Contains("[screen] " + TextApi.T("lodgea_top_head") + " |  | " + TextApi.T("lodgea_top_none"), shown);
            });
        }

        [Fact]
        public void Climber_pays_the_fee_fells_the_foes_is_paid_and_the_ledger_records_the_win()
        {
            AtTower(2, () =>
            {
                _world.FedAndArmed();
                // FedAndArmed is expected to leave an iron sword in hand for the fight.
                Assert.Equal("SwordIron", Me.GetCurrentWeapon().m_dropPrefab?.name);
                string shown = JoinAndClimb();
                DateTime start = DateTime.UtcNow;
                Assert.Contains(TextApi.T("lodgea_fight_begin", 1, 1), shown);
                // The fee took every coin.
                Assert.Equal(0, Coins());

                // Kills count from two real seconds after the start; the foes rise after four.
                Thread.Sleep(2000);
                _world.Run("!wait 5");
                Assert.Equal(2, Foes().Length);
                // Up to 20 hits, each on the first foe still alive, found by its prefab name.
                for (int i = 0; i < 20 && Foes().Length > 0; i++) _world.Run("!hit me " + Utils.GetPrefabName(Foes()[0].gameObject));
                Assert.Empty(Foes());

                // A floor is won no sooner than six real seconds after the start.
                Thread.Sleep(Math.Max(0, 6200 - (int)(DateTime.UtcNow - start).TotalMilliseconds));
                shown = _world.Run("!wait 2");
                Assert.Contains(TextApi.T("lodgea_won", 1), shown);
                // Only the text before the amount is matched, since the payout is not fixed.
                Assert.Contains(TextApi.T("lodgea_paid").Split("{0}")[0], shown);
                ArenaRecord record = Record();
                Assert.Equal((1, 1, 0), (record.floor, record.wins, record.losses));
                // nextAt is in UtcNow ticks; a value in the future means the climber must wait
                // before the next climb.
                Assert.True(record.nextAt > DateTime.UtcNow.Ticks);
                Assert.True(Coins() > 0, shown);
                // The standing now lists the climber.
                shown = _world.Run("!use MPL_Vardrun", "!wait 1") + Click("lodgea_menu_top") + _world.Run("!screen");
                Assert.Contains("1. " + Me.GetPlayerName() + ": floor 1", shown);
            });
        }

        [Fact]
        public void Join_below_the_rank_and_a_climb_without_the_fee_are_refused_with_their_reasons()
        {
            AtTower(0, () =>
            {
                // Below the rank the keeper speaks of the trials and offers no join; the ask itself is refused.
                string shown = _world.Run("!use MPL_Vardrun", "!wait 1", "!screen");
                Assert.Contains(TextApi.T("lodgea_menu_trials"), shown);
                Assert.DoesNotContain(TextApi.T("lodgea_menu_join"), shown);
                _world.Run("!key Escape");
                // On the host the ask is answered at once.
                Assert.Contains("[message] " + TextApi.T("lodgea_reason_rank") + "\n", StartTests.Capture(() => ArenaNet.Ask("join")));

                _world.Run("mpl_lodge rank 2");
                // One coin short of the fee.
                Coins(ArenaSettings.Fee - 1);
                shown = _world.Run("!use MPL_Vardrun", "!wait 1");
                if (!ArenaNet.View.joined) Click("lodgea_menu_join");
                Click("lodgea_menu_climb", 1, ArenaSettings.Fee);
                shown = Click("lodgea_menu_go");
                Assert.Contains("[message] " + TextApi.T("lodgea_reason_coin", ArenaSettings.Fee), shown);
                // The refused climb started no bout and took no coin.
                Assert.False(ArenaNet.View.mine);
                Assert.Equal(ArenaSettings.Fee - 1, Coins());
                // The seat is fought only from the top floor.
                Assert.Contains("[message] " + TextApi.T("lodgea_reason_not_top") + "\n", StartTests.Capture(() => ArenaNet.Ask("seat")));
            });
        }

        [Fact]
        public void A_climber_who_falls_loses_and_the_admin_reset_clears_the_arena_record()
        {
            AtTower(2, () =>
            {
                Assert.Contains(TextApi.T("lodgea_fight_begin", 1, 1), JoinAndClimb());
                HitData hit = new HitData();
                // A blow large enough to kill outright, so the bout ends in a loss.
                hit.m_damage.m_blunt = 100000f;
                Me.Damage(hit);
                string shown = _world.Run("!wait 1");
                Assert.Contains("lost gauntlet floor 1 (died)", shown);
                ArenaRecord record = Record();
                // The fall puts the floor back to 0 and counts one loss.
                Assert.Equal((0, 1), (record.floor, record.losses));
                Assert.True(record.nextAt > DateTime.UtcNow.Ticks);
                Assert.False(ArenaNet.View.mine);

                // Waits 11 for the player to return before the admin reset.
                _world.Run("!wait 11", "mpl_admin reset", "!wait 1");
                record = Record();
                // The reset zeroes losses, wins and the wait, while the row itself stays.
                Assert.Equal((0, 0, 0L), (record.losses, record.wins, record.nextAt));
            });
        }
    }
}
