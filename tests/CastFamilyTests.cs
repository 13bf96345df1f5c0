using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Casting the families Shapes hands on: signature powers, Megin arts, forms and Forms-1b.</summary>
    [Collection("world")]
    public class CastFamilyTests
    {
        private readonly World _world;
        public CastFamilyTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        /// <summary>A fresh full-power character with the bosses down, its arts learnt, its power keys F9 to F12 and no cooldown running.</summary>
        private void Fresh(params string[] arts)
        {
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

        /// <summary>Sends the draft as the builder's swear does, and waits for the server's verdict.</summary>
        private void Swear(int slot, string shape, string tier = "")
        {
            string verdict = "none";
            System.Action<int, bool, string> heard = (s, ok, why) => verdict = ok + why;
            LodgeNet.Verdict += heard;
            LodgeNet.SendSubmit(new PowerDef { slot = slot, name = "Power" + slot, shape = shape, tier = tier });
            _world.Run("!wait 0.3");
            LodgeNet.Verdict -= heard;
            Assert.True(LodgeNet.Approved(slot), shape + " was not approved: " + verdict);
        }

        private string Press(int slot) => _world.Run("!key F" + (9 + slot), "!wait 0.2");

        private static Character Spawned(string prefab, float metres)
        {
            Transform me = Me.transform;
            GameObject go = ValheimHost.Spawn(prefab, me.position + me.forward * metres);
            return go.GetComponent<Character>();
        }

        [Fact]
        public void Signature_power_cloaks_the_caster_and_spends_its_megin()
        {
            Fresh();
            Swear(0, "hulin");
            float before = Lodge.Megin;
            Press(0);
            Assert.True(Me.GetSEMan().HaveStatusEffect("MPL_SigCloak".GetStableHashCode()));
            Assert.True(Lodge.Megin < before);
            Assert.True(Caster.CooldownLeft(0) > 50f);
        }

        [Fact]
        public void Megin_arts_mark_a_foe_lay_a_trap_and_conjure_a_sword()
        {
            Fresh("feigdarmark", "gryfja", "aedileikr");
            Swear(0, "art.feigdarmark");
            Swear(1, "art.gryfja");
            Swear(2, "art.aedileikr");
            Character foe = Spawned("Greydwarf", 6f);
            float health = foe.GetHealth();
            string said = "hp " + Me.GetHealth() + Press(0) + "hp " + Me.GetHealth() + Press(1) + "hp " + Me.GetHealth() + _world.Run("!wait 2") + Press(2);
            Assert.Fail(said + "\nhealth " + health + " -> " + foe.GetHealth() + " se " + string.Join(",", foe.GetSEMan().GetStatusEffects().Select(s => s.name))
                + " cd " + Caster.CooldownLeft(0) + "," + Caster.CooldownLeft(1) + "," + Caster.CooldownLeft(2)
                + " items " + string.Join(",", Me.GetInventory().GetAllItems().Select(i => i.m_shared.m_name)));
        }

        [Fact]
        public void Megin_form_calls_a_wolf_and_bound_will_takes_a_boar()
        {
            Fresh();
            Swear(0, "fylgja_wolf");
            Swear(1, "beizl");
            Character boar = Spawned("Boar", 5f);
            string said = Press(0) + Press(1) + _world.Run("!wait 0.5");
            Assert.Fail(said + " tamed " + string.Join(",", Character.GetAllCharacters().Where(c => c.IsTamed()).Select(c => c.name))
                + " cd " + Caster.CooldownLeft(0) + "," + Caster.CooldownLeft(1));
        }

        [Fact]
        public void Too_little_megin_or_a_running_cooldown_refuses_with_its_reason()
        {
            Fresh();
            Swear(0, "hulin");
            Lodge.State(Me).megin = 10f;
            string poor = Press(0);
            Assert.Fail(poor + " megin " + Lodge.Megin + " dead " + Me.IsDead() + " blocked " + Caster.Blocked(0));
            Assert.Contains("No megin have: 25, 10", poor);
            Assert.Equal(10f, Lodge.Megin);
            Assert.Equal(0f, Caster.CooldownLeft(0));

            Lodge.State(Me).megin = Lodge.MeginMax(Me);
            Press(0);
            float after = Lodge.Megin;
            Me.GetSEMan().RemoveAllStatusEffects();
            string cooling = _world.Run("!wait 2") + Press(0);
            Assert.Contains("Wait: Power0", cooling);
            Assert.Equal(after, Lodge.Megin, 0);
            Assert.False(Me.GetSEMan().HaveStatusEffect("MPL_SigCloak".GetStableHashCode()));
        }
    }
}
