using System;
using System.Linq;
using System.Text.RegularExpressions;
using MidgardPlus.Api;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Spellcraft: the spell menu, casting from empty hands, Ond, the tomes and the tome stall.</summary>
    [Collection("world")]
    public class SpellTests
    {
        private readonly World _world;
        public SpellTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;
        private static SpellState State => Spellcraft.State(Me);

        // Each test starts as a new student: the spells given known, every school at its first
        // level, a full pool, empty hands, nothing near and no menu open.
        private void Fresh(params string[] spells)
        {
            for (int i = 0; i < 12 && Me.IsDead(); i++) _world.Run("!wait 1");
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray())
                ZNetScene.instance.Destroy(c.gameObject);
            Input.Release(KeyCode.Mouse0);
            _world.Run("!key Escape", "!wait 0.1");
            Steady();
            Me.UnequipAllItems();
            foreach (ItemDrop.ItemData tome in Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name.StartsWith("$lodge_tome_")).ToArray())
                Me.GetInventory().RemoveItem(tome);
            PlayerDataApi.Set(Me, "MPL_Spells", null);
            Spellcraft.Forget();
            State.known.AddRange(spells);
            // A clear spot of its own, looking north, away from what other tests left standing.
            Me.transform.position = new Vector3(-60f, ZoneSystem.instance.GetGroundHeight(new Vector3(-60f, 0f, -60f)), -60f);
            Me.transform.rotation = Quaternion.identity;
            Me.SetLookDir(Vector3.forward);
            Me.Heal(1000f);
            _world.Run("!wait 0.2");
        }

        // A staggered body casts nothing, so a blow taken waits out its stagger.
        private void Steady()
        {
            for (int i = 0; i < 12 && Me.IsStaggering(); i++) _world.Run("!wait 0.5");
        }

        // Holds the attack key (the right hand) for a while, then lets it go.
        private string Hold(float seconds) => _world.Run("!hold Mouse0 " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // A creature standing still in front of the player, in the line of its look: its brain is
        // off, so it neither strikes (a staggered body casts nothing) nor walks away.
        private Character Before(string prefab)
        {
            GameObject made = ValheimHost.Spawn(prefab, Me.transform.position + Me.transform.forward * 3f);
            made.GetComponent<MonsterAI>().enabled = false;
            _world.Run("!wait 0.1");
            return made.GetComponent<Character>();
        }

        private static string Name(string id) => TextApi.T("lodge_spell_" + id + "_name");

        // ---------------------------------------------------------------- the menu

        [Fact]
        public void Menu_key_opens_schools_ranks_and_cards_and_its_buttons_set_the_hands_and_favourites()
        {
            Fresh("eldtunga", "laeknishond");
            string shown = _world.Run("!key LeftAlt+K", "!screen");
            Assert.True(SpellMenu.IsOpen);
            foreach (SchoolInfo school in SpellBook.Schools)
                Assert.Contains("[screen] " + TextApi.T("lodge_school_" + school.id + "_name") + "\n", shown);
            Assert.Contains("[screen] " + TextApi.T("lodge_spell_rank_all") + "\n", shown);
            Assert.Contains("[screen] " + Name("eldtunga") + "\n", shown);
            Assert.Contains("[screen] " + TextApi.T("lodge_spell_learned") + "\n", shown);

            _world.Run("!click " + TextApi.T("lodge_school_graedsla_name"), "!click " + Name("laeknishond"),
                "!click " + TextApi.T("lodge_spell_put_right"), "!click " + TextApi.T("lodge_spell_fav_on"));
            Assert.Equal("laeknishond", State.right);
            Assert.Equal(new[] { "laeknishond" }, State.favs);
            shown = _world.Run("!screen");
            Assert.Contains("[screen] " + TextApi.T("lodge_spell_hand_right", TextApi.T("lodge_spell_laeknishond_name")), shown);

            _world.Run("!click " + TextApi.T("lodge_spell_put_away"));
            Assert.Equal("", State.right);
            _world.Run("!key LeftAlt+K");
            Assert.False(SpellMenu.IsOpen);
        }

        // ---------------------------------------------------------------- casting and Ond

        [Fact]
        public void Casting_from_an_empty_hand_by_stream_charge_and_toggle_spends_Ond_and_raises_the_school()
        {
            Fresh("eldtunga", "eldskeyti", "logahamr");
            // A stream looses a tick four times a second while the key is held.
            Spellcraft.Equip(0, "eldtunga");
            float full = Spellcraft.Ond;
            int casts = Spellcraft.Casts;
            Hold(1f);
            Assert.InRange(Spellcraft.Casts - casts, 4, 5);
            Assert.True(Spellcraft.Ond < full - 8f);
            Assert.True(Spellcraft.SkillLevel(SpellBook.Eyding) > 1);

            // A charge let go early casts nothing; held full, it casts once at its whole cost.
            Spellcraft.Equip(0, "eldskeyti");
            Spellcraft.FillOnd();
            full = Spellcraft.Ond;
            casts = Spellcraft.Casts;
            Hold(0.2f);
            Assert.Equal(casts, Spellcraft.Casts);
            Hold(0.7f);
            Assert.Equal(casts + 1, Spellcraft.Casts);
            Assert.Equal(full - Spellcraft.LastCost, Spellcraft.Ond, 1);

            // A toggle is worn from one press to the next and drains while worn.
            Spellcraft.Equip(0, "logahamr");
            Spellcraft.FillOnd();
            Hold(0.05f);
            Assert.Equal("logahamr", Spellcraft.Cloak);
            _world.Run("!wait 1");
            Assert.True(Spellcraft.Ond < Spellcraft.OndMax - 5f);
            Hold(0.05f);
            Assert.Equal("", Spellcraft.Cloak);
        }

        [Fact]
        public void Ond_bar_shows_once_a_spell_is_known_refills_and_hides_by_its_option()
        {
            Fresh();
            Assert.DoesNotContain("[screen] " + TextApi.T("lodge_spell_ond_name") + " ", _world.Run("!screen"));
            Fresh("eldtunga");
            State.ond = 10f;
            _world.Run("!wait 2");
            Match bar = Regex.Match(_world.Run("!screen"), @"\[screen\] " + TextApi.T("lodge_spell_ond_name") + @" (\d+) / (\d+)");
            Assert.True(bar.Success, "no Ond bar shown");
            Assert.InRange(int.Parse(bar.Groups[1].Value), 14, 20);
            Assert.Equal((int)Spellcraft.OndMax, int.Parse(bar.Groups[2].Value));
            World.Set("Spellcraft", "Hide the Ond bar", true);
            try { Assert.DoesNotContain("[screen] " + TextApi.T("lodge_spell_ond_name") + " ", _world.Run("!wait 0.1", "!screen")); }
            finally { World.Set("Spellcraft", "Hide the Ond bar", false); }
        }

        [Fact]
        public void Spells_of_destruction_and_restoration_strike_lay_a_rune_heal_and_ward()
        {
            Fresh("eldtunga", "eldrun", "laeknishond", "vordr");
            // The beam burns what stands in its line.
            Character foe = Before("Greydwarf");
            Spellcraft.Equip(0, "eldtunga");
            Hold(0.5f);
            Assert.True(foe.GetHealth() < foe.GetMaxHealth());

            // The rune waits on the ground and bursts when something is near.
            foe.SetHealth(foe.GetMaxHealth());
            Spellcraft.Equip(0, "eldrun");
            Spellcraft.FillOnd();
            Hold(0.7f);
            _world.Run("!wait 0.5");
            Assert.True(foe.GetHealth() < foe.GetMaxHealth());
            ZNetScene.instance.Destroy(foe.gameObject);

            // The mend heals the caster.
            Me.SetHealth(Me.GetMaxHealth() - 10f);
            float hurt = Me.GetHealth();
            Spellcraft.Equip(0, "laeknishond");
            Hold(0.3f);
            Assert.True(Me.GetHealth() > hurt);

            // A ward held up takes a blow from an attacker, and lapses soon after it is let go.
            Character brute = Before("Greydwarf");
            Spellcraft.Equip(0, "vordr");
            Spellcraft.FillOnd();
            float Blow()
            {
                Me.Heal(1000f);
                HitData h = new HitData();
                h.m_damage.m_blunt = 4f;
                h.m_staggerMultiplier = 0f;
                h.SetAttacker(brute);
                Me.Damage(h);
                return Me.GetMaxHealth() - Me.GetHealth();
            }
            float bare = Blow();
            Assert.True(bare > 0f);
            Input.Press(KeyCode.Mouse0);
            _world.Run("!wait 0.6");
            Assert.Equal(0f, Blow(), 2);
            Input.Release(KeyCode.Mouse0);
            _world.Run("!wait 0.6");
            Assert.Equal(bare, Blow(), 2);
        }

        [Fact]
        public void Spells_of_change_summoning_and_illusion_coat_the_skin_call_a_wolf_conjure_a_sword_and_calm()
        {
            Fresh("barkarhud", "vargstefna", "ljosmaekir", "fridgaldr");
            // The bark coat's armour of 6 takes 3 off a blow of 10.
            Spellcraft.Equip(0, "barkarhud");
            Hold(0.6f);
            float whole = Me.GetHealth();
            HitData blow = new HitData();
            blow.m_damage.m_blunt = 10f;
            blow.m_staggerMultiplier = 0f;
            Me.Damage(blow);
            Assert.Equal(7f, whole - Me.GetHealth(), 2);

            // The calm holds the creature it is aimed at.
            Character foe = Before("Greydwarf");
            Spellcraft.Equip(0, "fridgaldr");
            Spellcraft.FillOnd();
            Hold(0.7f);
            Assert.True(foe.GetSEMan().HaveStatusEffect("MPL_SE_Spell_fridgaldr".GetStableHashCode()));
            ZNetScene.instance.Destroy(foe.gameObject);

            // The wolf comes tamed to the caster's side.
            Spellcraft.Equip(0, "vargstefna");
            Spellcraft.FillOnd();
            Hold(1.2f);
            Character wolf = Character.GetAllCharacters().Single(c => c.name.StartsWith("Wolf"));
            Assert.True(wolf.IsTamed());

            // The sword of light comes into the empty hand.
            Spellcraft.Equip(0, "ljosmaekir");
            Spellcraft.FillOnd();
            Hold(0.7f);
            Assert.Equal("MPL_SpellConj_sword", Me.GetRightItem()?.m_dropPrefab?.name);
        }

        // ---------------------------------------------------------------- tomes and the stall

        [Fact]
        public void Tomes_of_the_chest_rank_are_found_in_crypt_chests()
        {
            Fresh();
            GameObject[] chests = Enumerable.Range(0, 300)
                .Select(i => ValheimHost.Spawn("TreasureChest_forestcrypt", Me.transform.position + Vector3.right * 40f)).ToArray();
            try
            {
                var tomes = chests.SelectMany(c => c.GetComponent<Container>().GetInventory().GetAllItems()).ToArray();
                Assert.NotEmpty(tomes);
                Assert.All(tomes, t => Assert.Equal(2, SpellBook.Spell(t.m_dropPrefab.name.Substring("MPL_Tome_".Length)).rank));
            }
            finally { foreach (GameObject chest in chests) ZNetScene.instance.Destroy(chest); }
        }

        [Fact]
        public void Tome_bought_at_the_stall_is_read_and_its_spell_cast_spends_Ond_that_refills()
        {
            Fresh();
            Me.GetInventory().RemoveItem("$item_coins", LodgeNet.Coins(Me));
            _world.Run("!spawn Coins 80");
            GameObject stall = ValheimHost.Spawn("MPL_SpellStall", Me.transform.position + Vector3.forward * 3f);
            string shown = _world.Run("!use MPL_SpellStall", "!screen");
            Assert.Contains(TextApi.T("lodge_spell_stall_greet"), shown);
            shown = _world.Run("!click " + TextApi.T("lodge_spell_shop_tome", Name("eldtunga"), 50),
                "!click " + TextApi.T("lodge_spell_shop_buy", 50), "!screen");
            Assert.Contains(TextApi.T("lodge_spell_shop_bought", Glossary.Named("lodge_spell_eldtunga_name")), shown);
            Assert.Equal(30, LodgeNet.Coins(Me));
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MPL_Tome_eldtunga");
            _world.Run("!key Escape");
            ZNetScene.instance.Destroy(stall);

            // Reading the tome teaches its spell into the right hand and uses the tome up.
            shown = _world.Run("!item MPL_Tome_eldtunga");
            Assert.Contains(TextApi.T("lodge_spell_read", Glossary.Named("lodge_spell_eldtunga_name")), shown);
            Assert.Equal("eldtunga", State.right);
            Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_shared.m_name.StartsWith("$lodge_tome_"));
            // Cast from that hand: the Ond spent comes back.
            Hold(0.3f);
            Assert.True(Spellcraft.Ond < Spellcraft.OndMax);
            _world.Run("!wait 5");
            Assert.Equal(Spellcraft.OndMax, Spellcraft.Ond, 1);
        }

        // ---------------------------------------------------------------- refusals

        [Fact]
        public void Casting_short_of_Ond_is_refused_with_what_it_needs_and_costs_nothing()
        {
            Fresh("eldskeyti");
            Spellcraft.Equip(0, "eldskeyti");
            State.ond = 1f;
            int casts = Spellcraft.Casts;
            string shown = Hold(0.7f);
            Assert.Equal(casts, Spellcraft.Casts);
            Assert.Matches(Regex.Escape(TextApi.T("lodge_spell_no_ond", 28, "#")).Replace(@"\#", @"\d+"), shown);
            Assert.True(State.ond > 1f);
        }

        [Fact]
        public void Reading_a_tome_above_the_school_skill_is_refused_and_the_tome_kept()
        {
            Fresh();
            string shown = _world.Run("!spawn MPL_Tome_eldrun", "!item MPL_Tome_eldrun");
            Assert.Contains(TextApi.T("lodge_spell_no_skill", TextApi.T("lodge_school_eyding_name"), 40), shown);
            Assert.False(Spellcraft.Known("eldrun"));
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MPL_Tome_eldrun");
        }
    }
}
