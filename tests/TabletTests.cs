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

        // Another blow the hunter lands: the nearest creature falls on its owner's machine.
        private static Character Near() => Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead()
            && !c.name.StartsWith("MPL_Hringvordr") && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 40f)
            .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();

        private void FellNearest(bool spare = false)
        {
            Until(() => Near() != null);
            Character body = Near();
            HitData hit = new HitData();
            // A named rival is won when he yields below 30% health, a beast when it falls.
            hit.m_damage.m_damage = spare ? body.GetHealth() - body.GetMaxHealth() * 0.2f : 100000f;
            body.Damage(hit);
            System.Console.WriteLine("DBG felled " + body.name + " " + body.IsDead() + " " + body.GetHealth());
        }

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
            s += NextStage("spor");
            System.Threading.Thread.Sleep(3000);
            Go(At(HuntNet.View.beast) + new Vector3(0, 0, 3));
            s += Beat();
            FellNearest();
            Go(Ydalir.Where + new Vector3(0, 0, 5));
            s += Until(() => HuntNet.View.phase == "rest");
            s += NextStage("vaka");
            Go(At(HuntNet.View.ring));
            s += Beat();
            s += NextStage("holm");
            System.Threading.Thread.Sleep(3000);
            Go(At(HuntNet.View.duel) + new Vector3(0, 1, -6));
            FellNearest(true);
            s += Until(() => HuntNet.View.phase == "");
            System.Console.WriteLine("DBG licensed " + HuntNet.Licensed + " tablet " + me.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MPL_Ullarspjald"));
            System.Console.WriteLine("DBGEND");
            Assert.True(false);
        }
    }
}
