/*
 * Swears an Odr hunter through the Mimisbrunnr quiz and raises them to full power. It then swears
 * a bolt into slot 0 and an echo into slot 1, and checks that pressing the echo after the bolt
 * costs Megin, starts a cooldown and hits the troll again for 0.75 to 1 of the first blow. Every
 * step drives the shared "world" through console-style commands. Dispose destroys any creature
 * that appeared after construction and resets admin state, so later tests in the collection start
 * clear.
 */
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
    /// <summary>Echo, the Odr power that casts the hunter's last conjured power again.</summary>
    [Collection("world")]
    public class EchoTests : IDisposable
    {
        private readonly World _world;
        /// <summary>
        /// Characters alive when this instance is built; Dispose destroys only non-players outside
        /// this set.
        /// </summary>
        private readonly HashSet<Character> _there = new HashSet<Character>(Character.GetAllCharacters());

        public EchoTests(World world) { _world = world; }

        private static Player Me => Player.m_localPlayer;

        private void Swear(int slot, string shape)
        {
            string verdict = "none";
            // The verdict starts as "none", so a submit that is never answered fails the assert.
            // Only a reply sets it, to "" when accepted or to the refusal reason otherwise. The
            // handler is removed after the wait so later submits cannot write into this closure.
            Action<int, bool, string> heard = (s, ok, why) => verdict = ok ? "" : why;
            LodgeNet.Verdict += heard;
            LodgeNet.SendSubmit(new PowerDef { slot = slot, name = "Power" + slot, shape = shape, trigger = "key", element = "megin" });
            _world.Run("!wait 0.3");
            LodgeNet.Verdict -= heard;
            Assert.Equal("", verdict);
        }

        /// <summary>
        /// Slot 0 presses F9 and slot 1 presses F10, matching the shortcuts bound in the test.
        /// </summary>
        private string Press(int slot) => _world.Run("!key F" + (9 + slot), "!wait 0.2");

        public void Dispose()
        {
            // The matches are copied into a list before any destroy, so the loop does not walk a
            // collection that is being emptied.
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !_there.Contains(c)).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
            _world.Run("mpl_admin reset", "!wait 1");
        }

        [Fact]
        public void Odr_hunter_named_by_odd_answers_echoes_the_last_power_on_the_troll()
        {
            // A player left dead by an earlier test gets 11 seconds to come back before the reset.
            if (Me.IsDead()) _world.Run("!wait 11");
            // A newcomer at the well whose odd answers name Odr.
            _world.Run("mpl_admin reset", "!wait 1", "mpl_lodge reset confirm", "mpl_lodge rank 2");
            // The quiz is closed and its offered flag cleared so the well offers it anew.
            MimirQuiz.Close();
            MimirQuiz.SetOffered(Me, false);
            _world.Run("!spawn MPL_Mimisbrunnr", "!use MPL_Mimisbrunnr", "!click Begin", "!click Ask the troll what it wants.",
                "!click A dream I cannot explain.", "!click Quick feet.", "!click Leap to the sail and turn the ship.", "!click Run it down on foot.",
                "!click Already behind them in the dark.", "!click Wrestling with friends.", "!click A knife.", "!click Watch him from the dark first.",
                "!click No one. I go my own way.", "!click Slip away down the slope.", "!click That I never fell back.", "!click " + TextApi.T("lodge_quiz_swear"), "!wait 0.5");
            Assert.Equal(Affinity.Odr, Lodge.AffinityOf(Me));

            // Full power keeps the sworn affinity; power keys F9 and F10, the bosses down, coins for the swears.
            for (int slot = 0; slot < 2; slot++)
                World.Set("Lodge - Keys", "Power key " + (slot + 1), new KeyboardShortcut(KeyCode.F9 + slot));
            _world.Run("mpl_admin max", "!wait 2");
            // Raising to max must not overwrite the affinity the quiz gave.
            Assert.Equal(Affinity.Odr, Lodge.AffinityOf(Me));
            foreach (string boss in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                ZoneSystem.instance.SetGlobalKey(boss);
            // Tops the purse up to exactly 6000, whatever was held before.
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 6000 - LodgeNet.Coins(Me));
            // At the origin facing +z, the troll spawned at forward * 4 stands straight ahead in
            // the bolt's line.
            Me.transform.position = Vector3.zero;
            Me.transform.rotation = Quaternion.identity;
            Me.SetLookDir(Vector3.forward);
            ((IDictionary)typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Cooldowns")
                .GetField("ReadyAt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // The cooldown table was emptied just above through reflection, so neither power
            // starts on cooldown from an earlier test.
            Swear(0, "bolt");
            Swear(1, "echo");
            Character troll = ValheimHost.Spawn("Troll", Vector3.forward * 4f).GetComponent<Character>();
            // With its AI off, the troll stays put and does not strike back.
            troll.GetComponent<BaseAI>().enabled = false;
            _world.Run("!wait 0.3");
            Lodge.State(Me).megin = Lodge.MeginMax(Me);

            Press(0);
            _world.Run("!wait 1");
            // The first bolt's damage is max health minus this value.
            float once = troll.GetHealth();
            Assert.True(once < troll.GetMaxHealth());
            float before = Lodge.Megin;
            Press(1);
            _world.Run("!wait 0.5");
            // The echo spends its own Megin, starts its own cooldown and looses the bolt again,
            // scaled by the echo's own coefficient (0.75, with the caster's bonuses), not a tenth.
            Assert.True(Lodge.Megin < before);
            Assert.True(Caster.CooldownLeft(1) > 0f);
            // Second hit over first hit: with max 600 and 500 left after the bolt (100 damage),
            // 420 left after the echo gives 80 / 100 = 0.8, inside the range.
            Assert.InRange((once - troll.GetHealth()) / (troll.GetMaxHealth() - once), 0.75f, 1f);
        }
    }
}
