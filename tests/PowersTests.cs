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
    /// <summary>Powers in play: Shapes' own kinds by their keys, triggers, chant, combos, looks, oaths, packs and the PvP guards.</summary>
    [Collection("world")]
    public class PowersTests : IDisposable
    {
        private readonly World _world;
        private readonly HashSet<Character> _there = new HashSet<Character>(Character.GetAllCharacters());
        private readonly List<string> _used = new List<string>();

        public PowersTests(World world)
        {
            _world = world;
            LodgeNet.Used += Heard;
        }

        private static Player Me => Player.m_localPlayer;

        private void Heard(int slot, int uses, string combo) => _used.Add(slot + ":" + combo);

        /// <summary>A full-power character with the bosses down, its power keys F9 to F12, no cooldown running, at the world's centre looking north.</summary>
        private void Fresh()
        {
            if (Me.IsDead()) _world.Run("!wait 11");
            Me.SetHealth(Me.GetMaxHealth());
            Me.GetSEMan().RemoveAllStatusEffects();
            for (int slot = 0; slot < 4; slot++)
                World.Set("Lodge - Keys", "Power key " + (slot + 1), new KeyboardShortcut(KeyCode.F9 + slot));
            _world.Run("mpl_admin reset", "mpl_admin max", "!wait 2");
            foreach (string boss in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                ZoneSystem.instance.SetGlobalKey(boss);
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 6000 - LodgeNet.Coins(Me));
            Ready();
        }

        /// <summary>Back at the centre, looking north, with full Megin and every cooldown forgotten (they are the client's own clock).</summary>
        private void Ready()
        {
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            Me.SetLookDir(Vector3.forward);
            ((IDictionary)typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Cooldowns")
                .GetField("ReadyAt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            _world.Run("!wait 0.3");
            Lodge.State(Me).megin = Lodge.MeginMax(Me);
            _used.Clear();
        }

        /// <summary>Sends the draft as the builder's swear does and hands back the server's verdict.</summary>
        private string Submit(PowerDef def)
        {
            string verdict = "none";
            Action<int, bool, string> heard = (s, ok, why) => verdict = ok ? "" : why;
            LodgeNet.Verdict += heard;
            LodgeNet.SendSubmit(def);
            _world.Run("!wait 0.3");
            LodgeNet.Verdict -= heard;
            return verdict;
        }

        private void Swear(int slot, string shape, string trigger = "key", string element = "megin", params string[] oaths)
        {
            Assert.Equal("", Submit(new PowerDef { slot = slot, name = "Power" + slot, shape = shape, trigger = trigger, element = element, oaths = oaths.ToList() }));
            Assert.True(LodgeNet.Approved(slot));
        }

        private string Press(int slot) => _world.Run("!key F" + (9 + slot), "!wait 0.2");

        private static Character Spawned(string prefab, float metres)
        {
            Character made = ValheimHost.Spawn(prefab, Vector3.forward * metres).GetComponent<Character>();
            made.GetComponent<BaseAI>().enabled = false;
            return made;
        }

        private static bool Has(Character who, string status) => who.GetSEMan().HaveStatusEffect(status.GetStableHashCode());

        public void Dispose()
        {
            LodgeNet.Used -= Heard;
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !_there.Contains(c)).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
        }

        [Fact]
        public void Each_kind_of_shape_spends_megin_starts_its_cooldown_is_recorded_and_lands()
        {
            Fresh();
            // A wall five metres ahead stops the aim, so the placed and falling powers come down by the troll before it.
            GameObject wall = ValheimHost.Spawn("stone_wall_2x1", Vector3.forward * 5f);
            try
            {
                // The server counts a use only once the slot's own cooldown has run since its last one,
                // so the ultimate waits out the longest, and the others take turns on three slots.
                _world.Run("!wait 100");
                int turn = 0;
                foreach (string shape in new[] { "hendr", "bolt", "pillar", "nova", "mist", "ironhide", "strike", "rush", "fetter", "stake" })
                {
                    int slot = shape == "hendr" ? 3 : turn++ % 3;
                    Ready();
                    Character troll = Spawned("Troll", 4f);
                    Swear(slot, shape);
                    float before = Lodge.Megin;
                    // The sky's bolt falls at a scattered spot; a still generator lets it fall on the aim.
                    UnityEngine.Random.State was = UnityEngine.Random.state;
                    UnityEngine.Random.state = default;
                    try { Press(slot); }
                    finally { UnityEngine.Random.state = was; }
                    Assert.True(Lodge.Megin < before, shape + " spent no Megin");
                    Assert.True(Caster.CooldownLeft(slot) > 0f, shape + " started no cooldown");
                    _world.Run("!wait 1");
                    Assert.True(_used.Contains(slot + ":"), shape + " was not recorded by the server");
                    switch (shape)
                    {
                        case "ironhide": Assert.True(Has(Me, "MPL_SE_Ironhide")); break;
                        case "strike": Assert.True(Has(Me, "MPL_SE_Armed")); break;
                        case "rush": Assert.True(Me.transform.position.z > 2f); break;
                        case "fetter": Assert.True(Has(troll, "MPL_SE_Fettered")); break;
                        default: Assert.True(troll.GetHealth() < troll.GetMaxHealth(), shape + " did not hurt the troll"); break;
                    }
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
            Assert.Contains("Power1", Press(0));
            MidgardPlus.Api.PowerApi.Trigger(Me, null, "parry", troll, troll.transform.position);
            _world.Run("!wait 0.5");
            Assert.True(troll.GetHealth() < troll.GetMaxHealth());

            Me.SetHealth(Me.GetMaxHealth() * 0.2f);
            _world.Run("!wait 0.2");
            Assert.True(Has(Me, "MPL_SE_Ironhide"));

            for (int swing = 0; swing < 3; swing++) _world.Run("!hit me Troll", "!wait 1");
            Assert.False(Has(Me, "MPL_SE_Mend"));
            _world.Run("!hit me Troll");
            Assert.True(Has(Me, "MPL_SE_Mend"));

            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1);
            Me.EquipItem(Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "SwordIron"));
            Spawned("Boar", 2f);
            _world.Run("!wait 1", "!hit me Boar");
            Assert.True(Has(Me, "MPL_SE_Skin"));

            Swear(3, "foresight", "bar");
            MidgardPlus.Api.PowerApi.LooseFinisher("gram", true);
            _world.Run("!wait 0.2");
            Assert.True(Has(Me, "MPL_SE_Foresight"));
        }
    }
}
