using System;
using System.Linq;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>The Lodge's quests: the board, the runner, the elders, callings, rivals, trials and the next step.</summary>
    [Collection("world")]
    public class QuestTests
    {
        private readonly World _world;
        private readonly ITestOutputHelper _out;
        public QuestTests(World world, ITestOutputHelper output) { _world = world; _out = output; }

        [Fact]
        public void Scratch()
        {
            string s = _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "devcommands", "mpl_lodge where");
            Vector3 at = Ydalir.Where;
            s += _world.Run("goto " + (int)at.x + " " + (int)at.z, "!wait 3", "!use MPL_Maldagi", "!screen");
            s += "\nplayer " + Player.m_localPlayer.transform.position + " hall " + at + " ready " + QuestNet.Ready + " folk " + QuestFolk.Ready;
            _out.WriteLine(s);
        }
    }
}
