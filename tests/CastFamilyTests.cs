using System;
using System.Collections;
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

        /// <summary>A fresh full-power character with the bosses down, slot 1 sworn through the server as the builder sends it, and its key bound.</summary>
        private string Sworn(string shape, string element = "megin", string tier = "")
        {
            _world.Run("mpl_admin reset", "mpl_admin max", "!wait 0.5");
            foreach (string boss in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                ZoneSystem.instance.SetGlobalKey(boss);
            // The cooldowns are the client's own clock; a cast of another test is forgotten.
            ((IDictionary)typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Cooldowns")
                .GetField("ReadyAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            LodgeNet.SendSubmit(new PowerDef { slot = 0, name = "Test", shape = shape, element = element, tier = tier });
            string said = _world.Run("!wait 0.5");
            World.Set("Lodge - Keys", "Power key 1", new KeyboardShortcut(KeyCode.F9));
            Lodge.State(Me).megin = Lodge.MeginMax(Me);
            return said + " refusal=" + LodgeNet.Refusal(0) + " approved=" + LodgeNet.Approved(0);
        }

        [Theory]
        [InlineData("hulin", "megin")]
        [InlineData("thorstak", "megin")]
        [InlineData("hvellr", "megin")]
        [InlineData("art.hvellr", "megin")]
        [InlineData("gryfja", "megin")]
        [InlineData("fylgja_wolf", "megin")]
        [InlineData("fetch_decoy", "megin")]
        [InlineData("beizl", "megin")]
        [InlineData("graedi", "megin")]
        public void Probe(string shape, string element)
        {
            string sworn = Sworn(shape, element);
            float before = Lodge.Megin;
            string cast = _world.Run("!key F9", "!wait 0.3");
            Assert.Fail(shape + ": " + sworn + "\n---\n" + cast + "\nmegin " + before + " -> " + Lodge.Megin + " cd " + Caster.CooldownLeft(0));
        }
    }
}
