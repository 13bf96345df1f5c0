using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using MidgardPlus.Api;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Casting the families Shapes hands on: signature powers, Megin arts, forms and Forms-1b.</summary>
    [Collection("world")]
    public class CastFamilyTests : IDisposable
    {
        private static readonly int Cloak = "MPL_SigCloak".GetStableHashCode();
        private readonly World _world;
        private readonly HashSet<Character> _there = new HashSet<Character>(Character.GetAllCharacters());

        public CastFamilyTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        /// <summary>A fresh full-power character with the bosses down, its arts learnt, its power keys F9 to F12 and no cooldown running.</summary>
        private void Fresh(params string[] arts)
        {
            if (Me.IsDead()) _world.Run("!wait 11");
            Me.SetHealth(Me.GetMaxHealth());
            Me.GetSEMan().RemoveAllStatusEffects();
            // The powers aim where the caster looks, and the creatures are set down before them,
            // on a clear spot of its own away from what other tests left standing.
            Me.transform.position = new Vector3(60f, ZoneSystem.instance.GetGroundHeight(new Vector3(60f, 0f, 60f)), 60f);
            Me.SetLookDir(Me.transform.forward);
            foreach (ItemDrop.ItemData made in Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name.StartsWith("MPL_Art_")).ToList())
                Me.GetInventory().RemoveItem(made);
            World.Set("Lodge - Megin arts", "Catalog arts", true);
            World.Set("Lodge - Signatures", "Hulinhjalmr", true);
            World.Set("Lodge - Forms", "Fylgja", true);
            for (int slot = 0; slot < 4; slot++)
                World.Set("Lodge - Keys", "Power key " + (slot + 1), new KeyboardShortcut(KeyCode.F9 + slot));
            _world.Run("mpl_admin reset", "mpl_admin max", "!wait 2");
            foreach (string boss in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                ZoneSystem.instance.SetGlobalKey(boss);
            // The arts a character learnt travel with it, and the server reads them at its hello.
            Lodge.State(Me).arts.AddRange(arts);
            Lodge.SaveState(Me);
            LodgeNet.SendHello();
            // Swearing a paid slot again costs coin.
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 6000 - LodgeNet.Coins(Me));
            // The cooldowns are the client's own clock, so a cast of another test is forgotten.
            ((IDictionary)typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Cooldowns")
                .GetField("ReadyAt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            _world.Run("!wait 0.3");
            Lodge.State(Me).megin = Lodge.MeginMax(Me);
        }

        /// <summary>Sends the draft as the builder's swear does and hands back the server's verdict.</summary>
        private string Submit(int slot, string shape, string tier = "")
        {
            string verdict = "none";
            Action<int, bool, string> heard = (s, ok, why) => verdict = ok ? "" : why;
            LodgeNet.Verdict += heard;
            LodgeNet.SendSubmit(new PowerDef { slot = slot, name = "Power" + slot, shape = shape, tier = tier });
            _world.Run("!wait 0.3");
            LodgeNet.Verdict -= heard;
            return verdict;
        }

        private void Swear(int slot, string shape, string tier = "")
        {
            Assert.Equal("", Submit(slot, shape, tier));
            Assert.True(LodgeNet.Approved(slot));
        }

        private string Press(int slot) => _world.Run("!key F" + (9 + slot), "!wait 0.2");

        private static Character Spawned(string prefab, float metres)
        {
            Transform me = Me.transform;
            return ValheimHost.Spawn(prefab, me.position + me.forward * metres).GetComponent<Character>();
        }

        // The creatures a test brought, and the beasts its powers called, leave with it.
        public void Dispose()
        {
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !_there.Contains(c)).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
        }

        [Fact]
        public void Signature_power_cloaks_the_caster_and_spends_its_megin()
        {
            Fresh();
            Swear(0, "hulin");
            float before = Lodge.Megin;
            Press(0);
            Assert.True(Me.GetSEMan().HaveStatusEffect(Cloak));
            Assert.Equal(before - 25f, Lodge.Megin, 0);
            Assert.True(Caster.CooldownLeft(0) > 50f);
        }

        [Fact]
        public void Megin_arts_mark_a_foe_lay_a_trap_and_conjure_a_sword()
        {
            Fresh("feigdarmark", "gryfja", "aedileikr", "hvellr");
            Swear(0, "art.feigdarmark");
            Swear(1, "art.gryfja");
            Swear(2, "art.aedileikr");
            Swear(3, "art.hvellr");
            // The mark takes the troll in sight, and the trap falls where the caster aims, at the art's range.
            Character troll = Spawned("Troll", 15f);
            troll.GetComponent<BaseAI>().enabled = false;
            // The burst strikes all round the caster, so a troll standing behind is struck too.
            Character behind = Spawned("Troll", -3f);
            behind.GetComponent<BaseAI>().enabled = false;
            float before = Lodge.Megin;
            Press(0);
            Press(1);
            Press(3);
            _world.Run("!wait 2");
            Press(2);
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());
            Assert.True(behind.GetHealth() < behind.GetMaxHealth());
            Assert.True(Caster.CooldownLeft(0) > 0f && Caster.CooldownLeft(1) > 0f && Caster.CooldownLeft(2) > 0f);
            Assert.True(Lodge.Megin < before);
            ItemDrop.ItemData sword = Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "MPL_Art_aedileikr");
            Assert.Same(sword, Me.GetCurrentWeapon());
        }

        [Fact]
        public void Megin_form_calls_a_wolf_and_bound_will_takes_a_boar()
        {
            Fresh();
            Swear(0, "fylgja_wolf");
            Swear(1, "beizl");
            Character boar = Spawned("Boar", 5f);
            // With Mímir's wheel on, the wolf costs what the builder shows.
            float before = Lodge.Megin;
            Press(0);
            Assert.Equal(before - 25f, Lodge.Megin, 0);
            Press(1);
            _world.Run("!wait 0.5");
            Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("Wolf") && c.IsTamed());
            Assert.True(boar.IsTamed());
            Assert.True(Caster.CooldownLeft(0) > 0f && Caster.CooldownLeft(1) > 0f);
        }

        [Fact]
        public void Too_little_megin_or_a_running_cooldown_refuses_with_its_reason()
        {
            Fresh();
            Swear(0, "hulin");
            Lodge.State(Me).megin = 10f;
            Assert.Contains(TextApi.T("lodge_cast_no_megin_have", 25, 10), Press(0));
            Assert.True(Lodge.Megin >= 10f);
            Assert.False(Me.GetSEMan().HaveStatusEffect(Cloak));

            Lodge.State(Me).megin = Lodge.MeginMax(Me);
            Press(0);
            Me.GetSEMan().RemoveStatusEffect(Cloak);
            float after = Lodge.Megin;
            Assert.Contains(TextApi.T("lodge_cast_wait", "Power0", "|").Split('|')[0], _world.Run("!wait 2") + Press(0));
            Assert.True(Lodge.Megin >= after);
            Assert.False(Me.GetSEMan().HaveStatusEffect(Cloak));
        }

        [Fact]
        public void Form_of_a_family_switched_off_rests_and_held_back_forms_are_refused()
        {
            Fresh();
            Assert.Equal("shape", Submit(1, "fylgja_raven"));
            Swear(0, "fylgja_wolf");
            World.Set("Lodge - Forms", "Fylgja", false);
            try
            {
                float before = Lodge.Megin;
                Assert.Contains(TextApi.T("lodge_cast_later"), Press(0));
                Assert.Equal(before, Lodge.Megin);
                Assert.Equal(0f, Caster.CooldownLeft(0));
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("Wolf"));
            }
            finally { World.Set("Lodge - Forms", "Fylgja", true); }
        }

        [Fact]
        public void Art_sworn_under_the_life_oath_is_spent_by_its_cast()
        {
            Fresh("aedileikr");
            Swear(0, "art.aedileikr", "lifeidr");
            Press(0);
            _world.Run("!wait 0.3");
            Assert.Contains("aedileikr", Lodge.State(Me).artSpent);
            Assert.DoesNotContain(Lodge.Powers(Me).slots, d => d.slot == 0);
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "MPL_Art_aedileikr");
        }
    }
}
