/*
 * Drives the local player in the shared world through `_world.Run` commands such as "!key",
 * "!wait" and "!hit", and checks Megin, cooldowns, health and status effects after each cast. A
 * power is sworn through the same server submission the builder uses, and its verdict comes back
 * through the Verdict event. Each test begins with Fresh, which resets the character and its keys.
 * Between casts inside a test, Ready puts the player back at the centre and clears cooldowns. From
 * construction to Dispose, the Used event feeds `_used`, and Dispose destroys every non-player
 * character that was not in the `_there` snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Powers in play: Shapes' own kinds by their keys, triggers, chant, combos, refusals, oaths, packs, PvP and the guards.</summary>
    [Collection("world")]
    public class PowersTests : IDisposable
    {
        /// <summary>
        /// The shared world fixture handed in by the "world" collection; tests in one xUnit
        /// collection never run in parallel, so they take turns on it.
        /// </summary>
        private readonly World _world;
        /// <summary>
        /// Taken when the instance is built, and xUnit builds one instance per test, so Dispose
        /// removes only the creatures spawned during that one test.
        /// </summary>
        private readonly HashSet<Character> _there = new HashSet<Character>(Character.GetAllCharacters());
        /// <summary>
        /// Each entry is "slot:combo": a fire-then-frost use on slot 1 is stored as "1:gufa", and a
        /// use with no combo as "1:", because concatenating a null or empty string adds nothing.
        /// </summary>
        private readonly List<string> _used = new List<string>();

        public PowersTests(World world)
        {
            _world = world;
            // Paired with the unsubscribe in Dispose; without it, the instances of earlier tests
            // would keep adding to their own lists on every server report.
            LodgeNet.Used += Heard;
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// The uses count is dropped; tests only ask whether a slot was used and with which combo.
        /// </summary>
        private void Heard(int slot, int uses, string combo) => _used.Add(slot + ":" + combo);

        /// <summary>A full-power character with the bosses down, its power keys F9 to F12, no cooldown running, at the world's centre looking north.</summary>
        private void Fresh()
        {
            // A dead character is given eleven seconds before it is touched, the same wait the
            // doom test leaves after its own death.
            if (Me.IsDead()) _world.Run("!wait 11");
            // PvP starts off, so only the tests that switch it on, and then off again in their
            // finally blocks, can hurt another player.
            Me.SetPVP(false);
            Me.SetHealth(Me.GetMaxHealth());
            Me.GetSEMan().RemoveAllStatusEffects();
            // KeyCode.F9 + slot relies on F9 to F12 being consecutive enum values: slot 0 is
            // "Power key 1" on F9 and slot 3 is "Power key 4" on F12, matching Press's "F" + (9 +
            // slot).
            for (int slot = 0; slot < 4; slot++)
                World.Set("Lodge - Keys", "Power key " + (slot + 1), new KeyboardShortcut(KeyCode.F9 + slot));
            _world.Run("mpl_admin reset", "mpl_admin max", "!wait 2");
            // devcommands is a toggle, so it is only sent when cheats are off; sending it while
            // they are on would switch them off.
            if (!global::Console.instance.m_cheat) _world.Run("devcommands");
            // Marks all six bosses as defeated with one setkey command each, built from the name
            // list.
            _world.Run(new[] { "eikthyr", "gdking", "bonemass", "dragon", "goblinking", "queen" }.Select(boss => "setkey defeated_" + boss).ToArray());
            // Tops the purse up to exactly 6000: with 4500 coins held, 1500 are added.
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 6000 - LodgeNet.Coins(Me));
            Ready();
        }

        /// <summary>Back at the centre, looking north, with full Megin and every cooldown forgotten (they are the client's own clock).</summary>
        private void Ready()
        {
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            // Looks along +z, so creatures spawned at Vector3.forward * metres stand straight
            // ahead. The next statement reaches the private static ReadyAt dictionary of Cooldowns
            // by reflection and clears it, so every slot is ready on the client at once.
            Me.SetLookDir(Vector3.forward);
            ((IDictionary)typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Cooldowns")
                .GetField("ReadyAt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // Megin is filled after the short wait, so whatever happens during the wait cannot
            // leave the reading below the maximum.
            _world.Run("!wait 0.3");
            Lodge.State(Me).megin = Lodge.MeginMax(Me);
            // Cleared here, so the Contains checks that follow see only uses made after this
            // point.
            _used.Clear();
        }

        /// <summary>Sends the draft as the builder's swear does and hands back the server's verdict.</summary>
        private string Submit(PowerDef def)
        {
            // Stays "none" if no verdict arrives within the wait, so a silent server fails the
            // empty-string check in Swear instead of passing it.
            string verdict = "none";
            // The slot argument is ignored: an approval becomes "" and a refusal becomes its
            // reason (for example "shape"), and the last verdict heard wins.
            Action<int, bool, string> heard = (s, ok, why) => verdict = ok ? "" : why;
            LodgeNet.Verdict += heard;
            LodgeNet.SendSubmit(def);
            _world.Run("!wait 0.3");
            // Unhooked before returning, so later submits do not write into this closure's
            // variable.
            LodgeNet.Verdict -= heard;
            return verdict;
        }

        /// <summary>
        /// Names the power "Power" + slot, so slot 0 is "Power0", the name the trigger refusal
        /// quotes in the triggered-powers test.
        /// </summary>
        private void Swear(int slot, string shape, string trigger = "key", string element = "megin", params string[] oaths)
        {
            Assert.Equal("", Submit(new PowerDef { slot = slot, name = "Power" + slot, shape = shape, trigger = trigger, element = element, oaths = oaths.ToList() }));
            // A verdict alone is not enough: the client must also record the slot as approved.
            Assert.True(LodgeNet.Approved(slot));
        }

        /// <summary>
        /// Returns the text the run produced, which tests search for refusal and chant messages.
        /// </summary>
        private string Press(int slot) => _world.Run("!key F" + (9 + slot), "!wait 0.2");

        /// <summary>
        /// Places the creature the given number of metres along +z, the direction Ready faces.
        /// </summary>
        private static Character Spawned(string prefab, float metres)
        {
            Character made = ValheimHost.Spawn(prefab, Vector3.forward * metres).GetComponent<Character>();
            // Its AI is switched off, so it neither moves nor strikes back, and any change in its
            // health comes from the power alone.
            made.GetComponent<BaseAI>().enabled = false;
            return made;
        }

        /// <summary>
        /// Status effects are looked up by the stable hash of their name, e.g. "MPL_SE_Ironhide".
        /// </summary>
        private static bool Has(Character who, string status) => who.GetSEMan().HaveStatusEffect(status.GetStableHashCode());

        public void Dispose()
        {
            LodgeNet.Used -= Heard;
            // ToList copies the matches first, so characters are not destroyed while the live list
            // is being enumerated; players are never destroyed.
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !_there.Contains(c)).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
        }

        /// <summary>
        /// Casts ten shapes one after another. Each must spend Megin, start a client cooldown, be
        /// reported back by the server, and either hurt a troll standing four metres ahead or leave
        /// its own mark.
        /// </summary>
        [Fact]
        public void Each_kind_of_shape_spends_megin_starts_its_cooldown_is_recorded_and_lands()
        {
            Fresh();
            // A low wall five metres ahead, looked at, stops the aim, so the placed and falling powers come down by the troll before it.
            GameObject wall = ValheimHost.Spawn("stone_wall_2x1", Vector3.forward * 5f);
            // The finally block removes the wall even when an assertion fails partway through the
            // loop.
            try
            {
                // The server counts a use only once the slot's own cooldown has run since its last one,
                // so the ultimate waits out the longest, and the others take turns on three slots.
                _world.Run("!wait 100");
                // Counts only the non-ultimate shapes, so they rotate through slots 0 to 2.
                int turn = 0;
                foreach (string shape in new[] { "hendr", "bolt", "pillar", "nova", "mist", "ironhide", "strike", "rush", "fetter", "stake" })
                {
                    // "hendr" takes slot 3 and does not advance turn; the rest go bolt 0, pillar
                    // 1, nova 2, mist 0, ironhide 1, strike 2, rush 0, fetter 1, stake 2. Each
                    // slot comes round again every third shape.
                    int slot = shape == "hendr" ? 3 : turn++ % 3;
                    // Ready is called each turn, so the client's cooldowns and the Megin bar never
                    // block the next shape.
                    Ready();
                    // Aims from the eye at the wall, not along the floor, so the aim meets the
                    // wall rather than passing over it.
                    Me.SetLookDir(wall.transform.position - Me.GetEyePoint());
                    // Four metres out, the troll stands between the player and the wall at five.
                    Character troll = Spawned("Troll", 4f);
                    Swear(slot, shape);
                    float before = Lodge.Megin;
                    // The sky's bolt falls at a scattered spot; a still generator lets it fall on the aim.
                    UnityEngine.Random.State was = UnityEngine.Random.state;
                    UnityEngine.Random.state = default;
                    // The finally restores the generator's state even if Press throws, so later
                    // random draws elsewhere are not left fixed.
                    try { Press(slot); }
                    finally { UnityEngine.Random.state = was; }
                    Assert.True(Lodge.Megin < before, shape + " spent no Megin");
                    Assert.True(Caster.CooldownLeft(slot) > 0f, shape + " started no cooldown");
                    // The server's report needs a moment; the check on `_used` below would
                    // otherwise run ahead of it.
                    _world.Run("!wait 1");
                    // Expects the slot with an empty combo, since a single shape cast alone makes
                    // no combo.
                    Assert.True(_used.Contains(slot + ":"), shape + " was not recorded by the server");
                    // Self-buffs are checked by status on the player, rush by the player ending
                    // more than two metres forward of the origin, fetter by status on the troll,
                    // and every other shape by damage to the troll.
                    switch (shape)
                    {
                        case "ironhide": Assert.True(Has(Me, "MPL_SE_Ironhide")); break;
                        case "strike": Assert.True(Has(Me, "MPL_SE_Armed")); break;
                        case "rush": Assert.True(Me.transform.position.z > 2f); break;
                        case "fetter": Assert.True(Has(troll, "MPL_SE_Fettered")); break;
                        default: Assert.True(troll.GetHealth() < troll.GetMaxHealth(), shape + " did not hurt the troll"); break;
                    }
                    // After the wait, statuses are cleared and the troll destroyed, so each shape
                    // starts against a fresh, full-health troll with no buff carried over.
                    _world.Run("!wait 4.5");
                    Me.GetSEMan().RemoveAllStatusEffects();
                    ZNetScene.instance.Destroy(troll.gameObject);
                }
            }
            finally
            {
                ZNetScene.instance.Destroy(wall);
            }
        }

        /// <summary>
        /// Swears four triggered powers and fires each trigger in turn: a parry, low health, the
        /// fourth swing and a kill. It then swaps slot 3 to a full-bar trigger.
        /// </summary>
        [Fact]
        public void Triggered_powers_cast_on_parry_low_health_every_fourth_swing_a_kill_and_a_full_bar()
        {
            Fresh();
            Swear(0, "bolt", "parry");
            Swear(1, "ironhide", "low");
            Swear(2, "mend", "nth");
            Swear(3, "skin", "kill");
            Character troll = Spawned("Troll", 4f);

            // A power set to a trigger keeps its key shut.
            Assert.Contains("Power0 goes off by its own trigger", Press(0));
            // The parry is raised straight through the API, with the troll as target and its
            // position as the point.
            MidgardPlus.Api.PowerApi.Trigger(Me, null, "parry", troll, troll.transform.position);
            _world.Run("!wait 0.5");
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());

            // Drops to a fifth of full health to set off the "low" trigger on slot 1.
            Me.SetHealth(Me.GetMaxHealth() * 0.2f);
            _world.Run("!wait 0.2");
            Assert.True(Has(Me, "MPL_SE_Ironhide"));

            // Three blows, a second apart, are not enough; the fourth blow is the one that must
            // bring on Mend.
            for (int swing = 0; swing < 3; swing++) _world.Run("!hit me Troll", "!wait 1");
            Assert.False(Has(Me, "MPL_SE_Mend"));
            _world.Run("!hit me Troll");
            Assert.True(Has(Me, "MPL_SE_Mend"));

            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1);
            Me.EquipItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron"));
            // A boar two metres out, with the iron sword equipped, so the next blow is meant to
            // kill it and fire the "kill" trigger on slot 3.
            Spawned("Boar", 2f);
            _world.Run("!wait 1", "!hit me Boar");
            Assert.True(Has(Me, "MPL_SE_Skin"));

            // The slot's cooldown from the kill stays with the slot, so it is let run out first.
            Swear(3, "foresight", "bar");
            Ready();
            // Loosing a finisher with a full bar through the API fires the "bar" trigger now sworn
            // on slot 3.
            MidgardPlus.Api.PowerApi.LooseFinisher("gram", true);
            Assert.True(Has(Me, "MPL_SE_Foresight"));
        }

        /// <summary>
        /// A "spoken" power first chants, then spends its Megin and strikes when the chant ends. A
        /// blow on the caster during the chant breaks it and gives the slot a short rest.
        /// </summary>
        [Fact]
        public void Spoken_chant_looses_at_its_end_and_a_blow_on_the_caster_breaks_it()
        {
            Fresh();
            Swear(0, "bolt", "key", "megin", "spoken");
            Character troll = Spawned("Troll", 4f);
            float full = Lodge.Megin;
            // Power1 is the one-based entry for slot 0, the only slot sworn here; the output must
            // mention the chant.
            Assert.Contains("chant", _world.Run("!call MidgardPlus.Lodge.Caster.Power1").ToLowerInvariant());
            // Nothing is spent and nothing is hit when the chant begins; both happen only after
            // the 2.5-second wait below.
            Assert.Equal(full, Lodge.Megin);
            Assert.Equal(troll.GetMaxHealth(), troll.GetHealth());
            _world.Run("!wait 2.5");
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
            Assert.True(Lodge.Megin < full);

            // A blow taken while chanting breaks it: part of the Megin is lost and the slot rests two seconds.
            Ready();
            float health = troll.GetHealth();
            Press(0);
            // "!hit Troll me" has the troll strike the player mid-chant.
            Assert.Contains("broken", _world.Run("!hit Troll me").ToLowerInvariant());
            Assert.True(Lodge.Megin < Lodge.MeginMax(Me));
            // The slot rests between 0.1 and 2 seconds after the break, not for its full cooldown.
            Assert.InRange(Caster.CooldownLeft(0), 0.1f, 2f);
            _world.Run("!wait 2.5");
            // The broken chant never lands: after the wait, the troll's health is the same as it
            // was before the key was pressed.
            Assert.Equal(health, troll.GetHealth());
        }

        [Fact]
        public void Fire_then_frost_makes_the_server_answer_a_burst_combo_and_the_book_shows_the_cooldown()
        {
            Fresh();
            Swear(0, "bolt", "key", "fire");
            Swear(1, "bolt", "key", "frost");
            Character troll = Spawned("Troll", 4f);
            // Twelve seconds pass first, as the first test does with its longer wait, so the
            // server counts both uses.
            _world.Run("!wait 12");
            Press(0);
            // The press's output and the following wait's output are joined, so the combo message
            // is caught even if it shows a little late.
            string said = Press(1) + _world.Run("!wait 0.5");
            // The frost bolt on slot 1, following the fire bolt, is reported with the combo name
            // "gufa".
            Assert.Contains("1:gufa", _used);
            Assert.Contains("Combo Gufa", said);

            // Opens the book with LeftAlt+J, clicks the Powers tab, captures the screen and closes
            // it again with the same keys; the fresh cooldown must read "Ready in".
            string book = _world.Run("!key LeftAlt+J", "!click Powers", "!screen", "!key LeftAlt+J");
            Assert.Contains("Ready in", book);
        }

        [Fact]
        public void Key_of_an_empty_or_unapproved_slot_is_refused_with_its_reason()
        {
            Fresh();
            // Slot 2 is empty after Fresh, so its key gives the empty-slot reason.
            Assert.Contains("No power is sworn in that slot", Press(2));
            // A power written into the character by hand, never approved by the server, is not cast.
            Lodge.Powers(Me).slots.Add(new PowerDef { slot = 2, name = "Forged", shape = "bolt" });
            Character troll = Spawned("Troll", 4f);
            string said = Press(2);
            Assert.False(LodgeNet.Approved(2));
            Assert.Contains("not approved", said);
            // The refused cast spends no Megin and leaves the troll whole.
            Assert.Equal(Lodge.MeginMax(Me), Lodge.Megin);
            Assert.Equal(troll.GetMaxHealth(), troll.GetHealth());
            // The forged entry is removed again, so it does not stay in the character's slots for
            // later tests.
            Lodge.Powers(Me).slots.RemoveAll(d => d.name == "Forged");
        }

        [Fact]
        public void Another_players_power_is_scaled_and_capped_with_pvp_on_and_harmless_with_it_off()
        {
            Fresh();
            // A player of this test's own, whom no other test fells.
            if (!Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Sigrun")) _world.Run("!join Sigrun");
            Player sigrun = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Sigrun");
            Swear(0, "quake");
            // Out in the wilds, far from any ward another test raised, she stands in the quake's reach.
            float Quake()
            {
                Ready();
                Me.transform.position = new Vector3(900f, 0f, 900f);
                sigrun.transform.position = Me.transform.position + Vector3.right * 2f;
                sigrun.SetHealth(sigrun.GetMaxHealth());
                Press(0);
                return sigrun.GetMaxHealth() - sigrun.GetHealth();
            }
            World.Set("Lodge - PvP", "Megin powers hit players", true);
            try
            {
                // Her own game takes the hit: a quarter of full health at most, though the power deals more than all of it.
                _world.Run("!pvp me on", "!pvp Sigrun on");
                // For a maximum health of 100, the allowed hit is 1 to 25.01; the extra 0.01
                // absorbs float rounding at the cap.
                Assert.InRange(Quake(), 1f, sigrun.GetMaxHealth() * 0.25f + 0.01f);

                // With her PvP switch off she is spared.
                _world.Run("!pvp Sigrun off");
                Assert.Equal(0f, Quake());

                // With the setting off no power of a player harms another.
                _world.Run("!pvp Sigrun on");
                World.Set("Lodge - PvP", "Megin powers hit players", false);
                Assert.Equal(0f, Quake());
            }
            finally
            {
                // Both the setting and both PvP switches are put back even if an assertion fails.
                World.Set("Lodge - PvP", "Megin powers hit players", false);
                _world.Run("!pvp me off", "!pvp Sigrun off");
            }
        }

        [Fact]
        public void Power_hits_spare_buildings_carts_and_tamed_creatures()
        {
            Fresh();
            WearNTear wall = ValheimHost.Spawn("stone_wall_2x1", Vector3.forward * 8f).GetComponent<WearNTear>();
            GameObject cart = new GameObject("Cart");
            cart.AddComponent<Vagon>();
            // A Destructible made a child of the cart, so the check covers a breakable part
            // carried on a cart.
            Destructible bed = new GameObject("Bed").AddComponent<Destructible>();
            bed.transform.SetParent(cart.transform);
            try
            {
                // Builds a 30-blunt blow from the player that carries the given skill, so only the
                // skill differs between blows.
                HitData Blow(Skills.SkillType skill)
                {
                    HitData hit = new HitData { m_skill = skill };
                    hit.m_damage.m_blunt = 30f;
                    hit.SetAttacker(Me);
                    return hit;
                }
                // Blows carrying the Megin skill leave the wall and the bed at full health.
                wall.Damage(Blow(Lodge.MeginSkill));
                bed.Damage(Blow(Lodge.MeginSkill));
                Assert.Equal(wall.m_health, wall.GetHealth());
                Assert.Equal(bed.m_health, bed.GetHealth());
                // The same 30 blunt under the Clubs skill does harm the wall, which shows the
                // sparing goes by skill, not by amount.
                wall.Damage(Blow(Skills.SkillType.Clubs));
                Assert.True(wall.GetHealth() < wall.m_health);

                // Even a power let loose on players passes over the hunter's own tamed beasts.
                World.Set("Lodge - PvP", "Megin powers hit players", true);
                _world.Run("!pvp me on");
                // The tame boar is three metres out and the troll three and a half, so the nova's
                // reach takes in both.
                Character tame = Spawned("Boar", 3f);
                tame.SetTamed(true);
                Character troll = Spawned("Troll", 3.5f);
                Swear(0, "nova");
                Press(0);
                Assert.True(troll.GetHealth() < troll.GetMaxHealth());
                Assert.Equal(tame.GetMaxHealth(), tame.GetHealth());
            }
            finally
            {
                World.Set("Lodge - PvP", "Megin powers hit players", false);
                _world.Run("!pvp me off");
                ZNetScene.instance.Destroy(wall.gameObject);
                // Destroying the cart's GameObject in Unity also destroys its child bed.
                UnityEngine.Object.Destroy(cart);
            }
        }

        /// <summary>
        /// With full Megin, a Styrkr character's jarl-marked sledge gets a bar scale above 1 and
        /// deals more damage. With Megin at zero, the scale is exactly 1 and the blow is weaker.
        /// </summary>
        [Fact]
        public void Styrkr_synergy_scales_a_jarl_weapons_bar_and_a_two_handed_blow_while_megin_holds()
        {
            Fresh();
            Assert.Equal(Affinity.Styrkr, Lodge.AffinityOf(Me));
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SledgeIron"), 1);
            ItemDrop.ItemData sledge = Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SledgeIron");
            // Marks the sledge as a jarl weapon by setting the API's custom-data key to "1".
            sledge.m_customData[MidgardPlus.Api.PowerApi.JarlKey] = "1";
            Me.EquipItem(sledge);
            Character troll = Spawned("Troll", 2f);

            Assert.True(MidgardPlus.Api.PowerApi.PartScale(Me, sledge, "bar") > 1f);
            _world.Run("!hit me Troll", "!wait 1");
            // The damage dealt by the first blow, at full Megin.
            float full = troll.GetMaxHealth() - troll.GetHealth();

            Lodge.State(Me).megin = 0f;
            Assert.Equal(1f, MidgardPlus.Api.PowerApi.PartScale(Me, sledge, "bar"));
            float before = troll.GetHealth();
            _world.Run("!hit me Troll");
            // The second blow, with no Megin, must deal less than the first.
            Assert.True(full > before - troll.GetHealth());
            Me.GetInventory().RemoveItem(sledge);
        }

        [Fact]
        public void Pack_toggles_open_and_close_their_shapes_and_oaths_and_held_ids_stay_refused()
        {
            Fresh();
            try
            {
                // Both pack toggles go off before the drafts are sent, and the finally block turns
                // them back on.
                World.Set("Lodge", "New Megin shapes", false);
                World.Set("Lodge", "New Megin oaths", false);
                // With shapes closed, the new shape "spear" is refused with the reason "shape".
                Assert.Equal("shape", Submit(new PowerDef { slot = 0, name = "Spear", shape = "spear" }));
                Assert.NotEqual("", Submit(new PowerDef { slot = 1, name = "Storm", shape = "bolt", oaths = new List<string> { "storm" } }));
                Assert.False(LodgeNet.Approved(0) || LodgeNet.Approved(1));

                World.Set("Lodge", "New Megin shapes", true);
                World.Set("Lodge", "New Megin oaths", true);
                Swear(0, "spear");
                Swear(1, "bolt", "key", "megin", "storm");
                // "taumr" is refused with "shape" even while both toggles are on.
                Assert.Equal("shape", Submit(new PowerDef { slot = 2, name = "Taumr", shape = "taumr" }));
            }
            finally
            {
                World.Set("Lodge", "New Megin shapes", true);
                World.Set("Lodge", "New Megin oaths", true);
            }
        }

        [Fact]
        public void Oath_is_checked_before_the_cast_and_a_doom_oath_takes_a_level_at_death()
        {
            Fresh();
            // Swears the oath that does not hold at this moment, so the refusal is certain
            // whatever the hour.
            bool day = EnvMan.IsDay();
            Swear(0, "bolt", "key", "megin", day ? "night" : "day");
            Assert.Contains(day ? "works only at night" : "works only by day", Press(0));
            // The refusal comes before any Megin is spent or any cooldown starts.
            Assert.Equal(Lodge.MeginMax(Me), Lodge.Megin);
            Assert.Equal(0f, Caster.CooldownLeft(0));

            // A Great Rune of the oath, carried, lowers the cost of a power bound by that oath.
            string now = day ? "day" : "night";
            Swear(2, "bolt", "key", "megin", now);
            // Bare cost is Megin before minus Megin after one press; lifted is the same with the
            // rune carried, after Ready refills the bar.
            float bare = Lodge.Megin;
            Press(2);
            bare -= Lodge.Megin;
            Ready();
            Assert.True(Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(OathRules.RunePrefix + now), 1));
            float lifted = Lodge.Megin;
            Press(2);
            lifted -= Lodge.Megin;
            Me.GetInventory().RemoveItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab?.name == OathRules.RunePrefix + now));
            // The lifted cost must equal the bare cost times RuneCost(1), compared to one decimal
            // place.
            Assert.Equal(bare * OathRules.RuneCost(1), lifted, 1);

            Swear(1, "bolt", "key", "megin", "doom");
            Spawned("Troll", 4f);
            Press(1);
            int level = Lodge.MeginLevel(Me);
            HitData fall = new HitData();
            // 100000 damage is far beyond full health, so the blow is sure to kill.
            fall.m_damage.m_damage = 100000f;
            Me.Damage(fall);
            Assert.Contains("Doom: you lose a Megin level", _world.Run("!wait 0.3"));
            // The death rule takes its own share as well.
            Assert.True(Lodge.MeginLevel(Me) < level);
            // Waits out the death, as Fresh does for a dead character.
            _world.Run("!wait 11");
        }
    }
}
