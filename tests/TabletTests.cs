using System.Linq;
using MidgardPlus.Lodge.Example;
using UnityEngine;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    [Collection("world")]
    public class TabletTests
    {
        private readonly World _world;
        public TabletTests(World world) { _world = world; }

        // The thing keeps the wall clock and steps at most every quarter second.
        private string Beat(params string[] lines)
        {
            System.Threading.Thread.Sleep(300);
            return _world.Run(lines.Concat(new[] { "!wait 0.1" }).ToArray());
        }

        private static void Go(Vector3 at) { Player.m_localPlayer.transform.position = at; }
        private static Vector3 At(HuntSpot s) => new Vector3(s.x, s.y, s.z);

        private string Until(System.Func<bool> done, params string[] lines)
        {
            string s = Beat(lines);
            for (int i = 0; i < 40 && !done(); i++) s += Beat();
            return s;
        }

        private string NextStage(string stage) => Until(() => HuntNet.View.phase == "stage" && HuntNet.View.stage == stage, "mpl_thing skip");

        [Fact]
        public void Explore()
        {
            Player me = Player.m_localPlayer;
            Go(Ydalir.Where + new Vector3(0, 0, 5));
            string s = _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "mpl_thing fast");
            s += Beat("!spawn MPL_Hringvordr", "!use MPL_Hringvordr", "!click Menu thing", "!click Menu sign");
            s += NextStage("skeid");
            foreach (HuntSpot p in HuntNet.View.route) { Go(At(p)); s += Beat(); }
            s += Until(() => HuntNet.View.phase == "rest");
            s += Until(() => HuntNet.View.phase == "rest", "mpl_thing skip");
            s += NextStage("spor");
            System.Console.WriteLine("DBG phase " + HuntNet.Phase + " view " + HuntNet.View.stage + " beast " + At(HuntNet.View.beast) + " prey " + HuntNet.View.prey);
            Go(At(HuntNet.View.beast) + new Vector3(0, 0, 3));
            s += Beat(); s += Beat();
            System.Threading.Thread.Sleep(3000);
            s += Beat("!hit me " + HuntNet.View.prey, "!hit me " + HuntNet.View.prey, "!hit me " + HuntNet.View.prey, "!hit me " + HuntNet.View.prey);
            s += Beat();
            Go(Ydalir.Where + new Vector3(0, 0, 5));
            s += Beat(); s += Beat("mpl_thing status");
            System.Console.WriteLine("DBG phase " + HuntNet.Phase + " view " + HuntNet.View.stage + " felled " + HuntNet.View.felled);
            System.Console.WriteLine("DBGEND");
            Assert.True(false);
        }
    }
}
