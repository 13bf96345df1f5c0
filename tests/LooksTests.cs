using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Cast looks and Megin auras: what a cast shows here and tells the players nearby.</summary>
    [Collection("world")]
    public class LooksTests
    {
        private readonly World _world;

        public LooksTests(World world)
        {
            _world = world;
        }

        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void A_cast_shows_its_look_here_sends_it_to_a_near_player_and_flares_the_published_aura()
        {
            if (Me.IsDead()) _world.Run("!wait 11");
            World.Set("Lodge - Keys", "Power key 1", new KeyboardShortcut(KeyCode.F9));
            _world.Run("mpl_admin reset", "mpl_admin max", "!wait 2");
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 6000 - LodgeNet.Coins(Me));
            if (!Player.GetAllPlayers().Any(p => p.GetPlayerName() == "Hervor")) _world.Run("!join Hervor");
            ZNetPeer hervor = ZNet.instance.GetPeers().First(p => p.m_playerName == "Hervor");
            Me.transform.position = Vector3.zero;
            Player.GetAllPlayers().First(p => p.GetPlayerName() == "Hervor").transform.position = Vector3.right * 3f;

            string verdict = "none";
            Action<int, bool, string> heard = (s, ok, why) => verdict = ok ? "" : why;
            LodgeNet.Verdict += heard;
            LodgeNet.SendSubmit(new PowerDef { slot = 0, name = "Hide", shape = "ironhide", trigger = "key", element = "megin" });
            _world.Run("!wait 2");
            LodgeNet.Verdict -= heard;
            Assert.Equal("", verdict);
            ZDO mine = Me.GetComponent<ZNetView>().GetZDO();
            int aura = mine.GetInt("MPL_Aura");
            hervor.m_received.Clear();

            _world.Run("!key F9", "!wait 0.3");

            // The ward's look stands here, and the nearby player is told of it with the caster and the shape.
            Assert.NotNull(GameObject.Find("fx_guardstone_activate(Clone)"));
            ZPackage look = hervor.m_received.Where(r => r.method == "MPL_Look").Select(r => (ZPackage)r.args[0]).First();
            Assert.Equal(Me.GetZDOID(), look.ReadZDOID());
            Assert.Equal("ironhide", look.ReadString());
            // The caster's aura is published on its body for others to draw, flared by the cast, and worn here.
            Assert.True(mine.GetInt("MPL_Rank") >= 2 && mine.GetInt("MPL_Aff") > 0);
            Assert.NotEqual(0, mine.GetInt("MPL_Aura"));
            Assert.NotEqual(aura, mine.GetInt("MPL_Aura"));
            Assert.NotNull(GameObject.Find("vfx_Wishbone_glow(Clone)"));
        }
    }
}
