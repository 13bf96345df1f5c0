/*
 * Covers the Megin skill and its regen bar, the Megin book, the death rule, the skills tooltip,
 * path changes at the warden and the stances, all against the shared world. Fresh waits out death,
 * removes creatures other tests left (names starting "MPL_" are kept), resets the lodge and clears
 * timers before the caller's commands. Keep sets a config value for one action and restores it
 * even when an assert throws. Most checks compare game state with the text that "!screen" prints,
 * formatted through TextApi.T.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Megin (skill, bar, book, death rule, tooltip), the Megin paths and the stances.</summary>
    [Collection("world")]
    public class MeginTests
    {
        private readonly World _world;
        public MeginTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        private static void Keep(string section, string key, object value, Action act)
        {
            // The old value is read before World.Set changes it, and the finally block writes it
            // back through BoxedValue.
            ConfigEntryBase entry = Host.Plugin.Config[new ConfigDefinition(section, key)];
            object was = entry.BoxedValue;
            World.Set(section, key, value);
            try { act(); }
            finally { entry.BoxedValue = was; }
        }

        // The Megin the bar shows, read from the screen.
        private int BarMegin()
        {
            // Takes the first number of the bar's "current / max" line; "12 / 40" gives 12.
            Match m = Regex.Match(_world.Run("!screen"), @"\[screen\] " + TextApi.T(MeginFlow.BarId) + @" (\d+) / (\d+)");
            Assert.True(m.Success, "no Megin bar shown");
            return int.Parse(m.Groups[1].Value);
        }

        // Each test starts alive, healed and without the creatures other tests left behind (the hall's folk stay).
        private string Fresh(params string[] lines)
        {
            // Waits at most twelve one-second steps for a respawn.
            for (int i = 0; i < 12 && Me.IsDead(); i++) _world.Run("!wait 1");
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.name.StartsWith("MPL_")).ToArray())
                ZNetScene.instance.Destroy(c.gameObject);
            // Escape closes any open window first; the reset and the timer clear come before the
            // caller's lines, and a half-second wait closes the run.
            string shown = _world.Run(new[] { "!key Escape", "mpl_lodge reset confirm", "mpl_admin cleartimers" }.Concat(lines).Concat(new[] { "!wait 0.5" }).ToArray());
            Me.Heal(1000f);
            return shown;
        }

        private static bool Has(string status) => Me.GetSEMan().HaveStatusEffect(status.GetStableHashCode());

        // ---------------------------------------------------------------- Megin

        [Fact]
        public void Megin_skill_fills_its_bar_thrice_as_fast_sitting_out_at_night_and_is_kept()
        {
            Fresh("mpl_lodge rank 2", "mpl_lodge megin 10");
            Assert.Contains(Skills.s_registeredDefs, d => d.m_skill == Lodge.MeginSkill && d.m_skill != Skills.SkillType.None);
            Assert.Equal(10, Lodge.MeginLevel(Me));
            // The player is put on the ground at (40, 40), then waits in 60-second steps, at most
            // 40 times, until night.
            Me.transform.position = new Vector3(40f, ZoneSystem.instance.GetGroundHeight(new Vector3(40f, 0f, 40f)), 40f);
            for (int i = 0; i < 40 && !EnvMan.IsNight(); i++) _world.Run("!wait 60");

            Lodge.State(Me).megin = 0f;
            _world.Run("!wait 5");
            // Five seconds of regen from zero while standing must give 4 to 7.
            int standing = BarMegin();
            Assert.InRange(standing, 4, 7);
            Lodge.State(Me).megin = 0f;
            _world.Run("!key X", "!wait 5");
            Assert.True(Me.IsSitting() && MeginFlow.Utiseta);
            int sitting = BarMegin();
            _world.Run("!key X");
            // Sitting must fill about thrice as fast: standing 5 allows 13 to 18.
            Assert.InRange(sitting, standing * 3 - 2, standing * 3 + 3);

            // The server's ledger keeps the level; its refusals reach the player as well.
            Assert.Contains(TextApi.T("lodgew_admin_state", "Ask", Progression.RankName(Rank.Veidimadr), Progression.AffinityName(Affinity.None), 10, 0), _world.Run("mpl_lodge state"));
            Assert.Contains(TextApi.T("lodgew_admin_no_player"), _world.Run("mpl_lodge state Nobody"));
            string admins = SettingsApi.AdminIds.Value;
            // An empty admin list makes the command refuse; the finally block restores the list.
            SettingsApi.AdminIds.Value = "";
            try { Assert.Contains(TextApi.T("lodgew_admin_only"), _world.Run("mpl_lodge megin 50")); }
            finally { SettingsApi.AdminIds.Value = admins; }
        }

        [Fact]
        public void Megin_book_opens_on_its_key_with_tabs_cards_and_details_and_escape_closes_it()
        {
            Fresh("mpl_lodge rank 2", "mpl_lodge megin 10");
            string shown = _world.Run("!key LeftAlt+J", "!screen");
            Assert.True(MeginBook.IsOpen);
            foreach (string tab in new[] { "next", "quests", "powers" })
                Assert.Contains("[screen] " + TextApi.T("lodgew_book_tab_" + tab) + "\n", shown);
            shown = _world.Run("!click " + TextApi.T("lodgew_book_tab_quests"), "!screen");
            Assert.DoesNotContain(TextApi.T("lodgew_book_all_powers"), shown);
            shown = _world.Run("!click " + TextApi.T("lodgew_book_tab_powers"), "!screen");
            Assert.Contains("[screen] " + TextApi.T("lodgew_book_all_powers") + "\n", shown);
            // A card picked shows its details in the side pane.
            shown = _world.Run("!click Orb", "!screen");
            // The Orb card's side pane line must end with its stats, 18 and 6.
            Assert.Matches(@"\[screen\] Orb \| [^\n]*" + Regex.Escape(TextApi.T("lodge_build_stats", 18, 6)), shown);
            _world.Run("!key Escape");
            Assert.False(MeginBook.IsOpen);
            Assert.DoesNotContain(TextApi.T("lodgew_book_all_powers"), _world.Run("!screen"));
        }

        [Fact]
        public void Death_takes_of_the_Megin_skill_what_the_rule_says_and_the_new_body_keeps_it()
        {
            // From level 40, "Off" keeps 40, "Small" leaves 37.5 and "As now" leaves 30.
            foreach ((string rule, float kept) in new[] { ("Off", 40f), ("Small", 37.5f), ("As now", 30f) })
            {
                Fresh("mpl_lodge rank 2", "mpl_lodge megin 40");
                Keep("Lodge", "Megin lost on death", rule, () =>
                {
                    HitData hit = new HitData();
                    // A 100000 blunt hit kills outright whatever armour the player has.
                    hit.m_damage.m_blunt = 100000f;
                    Me.Damage(hit);
                    Assert.True(Me.IsDead());
                    Assert.Equal(kept, Me.GetSkills().GetSkillLevel(Lodge.MeginSkill), 2);
                    // The respawn happens inside Keep so the rule is still set; the level is
                    // checked again on the new body after the rule is restored.
                    _world.Run("!wait 11");
                });
                Assert.False(Me.IsDead());
                Assert.Equal(kept, Me.GetSkills().GetSkillLevel(Lodge.MeginSkill), 2);
            }
        }

        [Fact]
        public void Skills_dialog_shows_the_Megin_skill_with_its_level_and_rank()
        {
            Fresh("mpl_lodge rank 2", "mpl_lodge megin 12");
            // Single fails if no tooltip line, or more than one, carries the level line. The
            // finally block destroys the dialog so later screens do not show it.
            try
            {
                string tip = _world.Run("!skills", "!screen").Split('\n')
                    .Single(t => t.StartsWith("[tooltip] ") && t.Contains(TextApi.T("lodgew_megin_level_line", 12)));
                Assert.Contains(TextApi.T("lodgew_ring_rank", Progression.RankName(Rank.Veidimadr)), tip);
                Assert.StartsWith("[tooltip] " + Localization.instance.Localize(Skills.s_registeredDefs.First(d => d.m_skill == Lodge.MeginSkill).m_description), tip);
            }
            finally { UnityEngine.Object.Destroy(GameObject.Find("SkillsDialog")); }
        }

        // ---------------------------------------------------------------- paths

        // A full record (the Styrkr path with its perks and stats, at least 2000 coins), at the warden's paths.
        private void AtWardenPaths()
        {
            Fresh("mpl_admin max");
            // Stands near Ydalir.Where, then waits up to twelve 5-second steps for the warden,
            // under either its clone or its plain name.
            Me.transform.position = Ydalir.Where + new Vector3(1f, 0f, -6f);
            for (int i = 0; i < 12 && GameObject.Find("MPL_Hringvordr(Clone)") == null && GameObject.Find("MPL_Hringvordr") == null; i++)
                _world.Run("!wait 5");
            _world.Run("!key Escape", "!use MPL_Hringvordr", "!click " + TextApi.T("lodge_menu_growth"), "!click " + TextApi.T("lodge_menu_paths"));
        }

        private string Walk(string path)
        {
            // Picks the path, walks it and confirms, then captures the screen. It reopens the path
            // and backs out twice, so the menu returns to the paths list. The whole output, screen
            // included, is returned.
            return _world.Run("!click " + TextApi.T("lodge_path_others"), "!click " + Leidir.PathName(path),
                "!click " + TextApi.T("lodge_path_walk"), "!click " + TextApi.T("lodgew_menu_yes"), "!wait 1", "!screen",
                "!click " + Leidir.PathName(path), "!click " + TextApi.T("lodgew_menu_back"), "!click " + TextApi.T("lodgew_menu_back"));
        }

        [Fact]
        public void Path_changes_at_the_warden_for_a_doubling_fee_and_its_perk_and_stats_apply()
        {
            AtWardenPaths();
            Assert.Equal("path_styrkr", Lodge.State(Me).path);
            float carry = Me.GetMaxCarryWeight(), stamina = Me.GetMaxStamina();
            int coins = LodgeNet.Coins(Me);
            // With no wait days, the second change is not refused for time.
            Keep("Lodge - Paths", "Path change wait days", 0, () =>
            {
                string shown = Walk("path_smid");
                // The first change costs 300.
                Assert.Contains(TextApi.T("lodge_path_changed", Leidir.PathName("path_smid"), 300), shown);
                Assert.Equal(coins - 300, LodgeNet.Coins(Me));
                shown = _world.Run("!click " + TextApi.T("lodge_path_take", Leidir.PerkName("smid_seigr"), 2), "!wait 1",
                    "!click " + TextApi.T("lodge_path_raise", Leidir.StatName("carry")), "!wait 1");
                Assert.Contains(TextApi.T("lodge_path_perk_taken", Leidir.PerkName("smid_seigr")), shown);
                Assert.Contains(TextApi.T("lodge_path_stat_raised", Leidir.StatName("carry"), 1), shown);
                // One raise of carry on this path adds 20.
                Assert.Equal(carry + 20f, Me.GetMaxCarryWeight());

                // The second change costs twice the first.
                shown = Walk("path_hamr") + _world.Run("!click " + TextApi.T("lodge_path_raise", Leidir.StatName("stamina")), "!wait 1");
                Assert.Contains(TextApi.T("lodge_path_changed", Leidir.PathName("path_hamr"), 600), shown);
                Assert.Equal(coins - 900, LodgeNet.Coins(Me));
                // Carry drops back to base after leaving the path where it was raised.
                Assert.Equal(carry, Me.GetMaxCarryWeight());
                Assert.Equal(stamina + 5f, Me.GetMaxStamina());
            });
            _world.Run("!key Escape");
        }

        [Fact]
        public void Path_change_inside_the_wait_or_short_of_coin_is_refused()
        {
            AtWardenPaths();
            // The first walk is made under the default wait and succeeds, so the second, at once,
            // must be refused.
            Walk("path_smid");
            Assert.Equal("path_smid", Lodge.State(Me).path);
            int coins = LodgeNet.Coins(Me);
            string shown = Walk("path_hamr");
            Assert.Contains(Leidir.Reason("wait"), shown);
            Assert.Equal("path_smid", Lodge.State(Me).path);
            Assert.Equal(coins, LodgeNet.Coins(Me));
            // An admin's cleared timers let the change through at once.
            _world.Run("mpl_admin cleartimers");
            Assert.Contains(TextApi.T("lodge_path_changed", Leidir.PathName("path_hamr"), 600), Walk("path_hamr"));

            Keep("Lodge - Paths", "Path change wait days", 0, () =>
            {
                // The third change would cost 1200.
                Me.GetInventory().RemoveItem("$item_coins", coins - 800);
                shown = Walk("path_smid");
                Assert.Contains(Leidir.Reason("coin"), shown);
                Assert.Equal("path_hamr", Lodge.State(Me).path);
                Assert.Equal(200, LodgeNet.Coins(Me));
            });
            _world.Run("!key Escape");
        }

        [Fact]
        public void Path_health_and_melee_bonus_apply_and_the_melee_bonus_is_scaled_down_against_players()
        {
            Fresh("mpl_admin max");
            // Full power gives the path's 25 extra health.
            Assert.Equal(Me.m_baseHP + 25f, Me.GetMaxHealth());
            _world.Run("!join Hrefna");
            Player other = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Hrefna");
            _world.Run("!pvp me on", "!pvp Hrefna on");
            // Refills the body and returns the damage of one "!hit me" against it.
            float Blow(string whom, Character body)
            {
                body.SetHealth(body.GetMaxHealth());
                float before = body.GetHealth();
                _world.Run("!hit me " + whom);
                return before - body.GetHealth();
            }
            // A thrall of the players' side, which does not strike back.
            _world.Run("!spawn Skeleton_Friendly");
            Character thrall = Character.GetAllCharacters().Where(c => c.name.StartsWith("Skeleton_Friendly"))
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();
            // Measured with paths on; the next pair with paths switched off.
            float man1 = Blow("Hrefna", other), beast1 = Blow("Skeleton_Friendly", thrall);
            float beast0 = 0f, man0 = 0f;
            Keep("Lodge - Paths", "Megin paths", false, () => { man0 = Blow("Hrefna", other); beast0 = Blow("Skeleton_Friendly", thrall); });
            ZNetScene.instance.Destroy(thrall.gameObject);
            _world.Run("!pvp me off");
            // The melee bonus is 15% against the thrall and 7.5% against a player.
            Assert.Equal(1.15f, beast1 / beast0, 2);
            Assert.Equal(1.075f, man1 / man0, 2);
        }

        // ---------------------------------------------------------------- stances

        [Fact]
        public void Stance_key_takes_up_a_learned_stance_that_drains_and_guards_and_drops_it_again()
        {
            Fresh("mpl_admin max", "!wait 1");
            Keep("Lodge - Keys", "Stance key Hlif", new KeyboardShortcut(KeyCode.H), () =>
            {
                HitData Blow() { HitData h = new HitData(); h.m_damage.m_blunt = 10f; return h; }
                Me.Heal(1000f);
                float whole = Me.GetHealth();
                Me.Damage(Blow());
                // Damage of a 10 blunt hit with no stance.
                float bare = whole - Me.GetHealth();
                Me.Heal(1000f);

                string shown = _world.Run("!key H", "!wait 4");
                Assert.Contains(TextApi.T("lodge_stance_entered", TextApi.T("lodge_stance_hlif_name")), shown);
                Assert.True(Has("MPL_SE_Hlif"));
                // Four seconds in the stance cost 1 to 3 Megin from full.
                Assert.InRange(Lodge.Megin, Lodge.MeginMax(Me) - 3f, Lodge.MeginMax(Me) - 1f);
                Me.Damage(Blow());
                // Under Hlif the hit must take 0.8 * 0.8 = 0.64 of the bare damage; 10 bare gives
                // 6.4.
                Assert.Equal(bare * 0.8f * 0.8f, whole - Me.GetHealth(), 2);

                shown = _world.Run("!key H");
                Assert.Contains(TextApi.T("lodge_stance_left", TextApi.T("lodge_stance_hlif_name")), shown);
                Assert.False(Has("MPL_SE_Hlif"));
                Me.Heal(1000f);
            });
        }

        [Fact]
        public void Radial_calls_toggle_every_learned_stance_and_an_unlearned_one_is_refused()
        {
            Fresh("mpl_lodge rank 3", "mpl_lodge megin 30", "!wait 2");
            // At rank 3 with level 30, Modr is not yet learned, so the call is refused.
            string shown = _world.Run("!call MidgardPlus.Lodge.Stances.Modr");
            Assert.Contains(TextApi.T("lodge_stance_unknown", TextApi.T("lodge_stance_modr_name")), shown);
            Assert.False(Has("MPL_SE_Modr"));

            // After max, every named stance is learned and each call turns it on.
            _world.Run("mpl_admin max", "!wait 1.5");
            foreach (string id in new[] { "Hlif", "Modr", "Hljod", "Skjaldborg", "Ofrefli" })
            {
                _world.Run("!call MidgardPlus.Lodge.Stances." + id, "!wait 1");
                Assert.True(Has("MPL_SE_" + id), id);
            }
            // A second call toggles Ofrefli off.
            _world.Run("!call MidgardPlus.Lodge.Stances.Ofrefli", "!wait 1");
            Assert.False(Has("MPL_SE_Ofrefli"));
            // Sjon is a pulse: paid once, it reads what is near and holds nothing.
            float megin = Lodge.Megin;
            shown = _world.Run("!call MidgardPlus.Lodge.Stances.Sjon");
            // Only the text before ':' is compared, so the count of things sensed does not matter.
            Assert.Contains(TextApi.T("lodge_stance_sense_read", 0).Split(':')[0], shown);
            Assert.True(Lodge.Megin < megin);
        }
    }
}
