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

        private void Dump(string s) { _out.WriteLine(s); }

        [Fact]
        public void Scratch2()
        {
            string s = _world.Run("!spawn Boar");
            var me = Player.m_localPlayer;
            for (int i = 0; i < 3; i++)
            {
                s += _world.Run("!hit me Boar");
                var last = (HitData)typeof(Character).GetField("m_lastHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(me);
                s += "\nhp " + me.GetHealth() + "/" + me.GetMaxHealth() + " last " + (last == null ? "none" : last.GetAttacker()?.name + " " + last.GetTotalDamage()) + " boars " + string.Join(",", Character.GetAllCharacters().Where(c => !c.IsPlayer()).Select(c => c.name + ":" + c.GetHealth()));
            }
            var boar = Character.GetAllCharacters().First(c => !c.IsPlayer());
            s += "\nstamina " + me.GetStamina() + " inattack " + me.InAttack() + " stagger " + me.IsStaggering() + " weapon " + me.GetCurrentWeapon()?.m_shared.m_name + " start " + me.StartAttack(boar, false) + " boar " + boar.GetHealth();
            var hit = new HitData(); hit.m_damage.m_blunt = 6f; hit.m_point = boar.transform.position; hit.SetAttacker(me);
            boar.Damage(hit);
            s += "\nafter direct " + boar.GetHealth() + " total " + hit.GetTotalDamage();
            var hit2 = new HitData(); hit2.m_damage.m_damage = 6f; hit2.m_point = boar.transform.position;
            boar.Damage(hit2);
            s += "\nafter plain " + boar.GetHealth();
            Dump(s);
        }
        [Fact]
        public void Scratch()
        {
            string s = _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2", "devcommands");
            Vector3 at = Ydalir.Where;
            s += _world.Run("goto " + (int)at.x + " " + (int)at.z, "!wait 3", "!use MPL_Maldagi", "!click Prey", "!click Swift", "!screen", "!click Take", "!wait 1", "!screen");
            foreach (ActiveJob j in QuestNet.View.jobs) s += "\nJOB " + j.key + " " + j.job + " vows " + string.Join(",", j.vows);
            foreach (ActiveJob j in QuestNet.View.jobs) { var t = QuestRules.Resolve(QuestBook.Job(j.job), j.step, j.tier, 0, j.seed); s += "\nTASK " + t.Kind + " " + t.Target + " need " + t.Need; }
            var job = QuestNet.View.jobs[0];
            var task = QuestRules.Resolve(QuestBook.Job(job.job), job.step, job.tier, 0, job.seed);
            for (int i = 0; i < task.Need; i++) { s += _world.Run("!spawn " + task.Target) + " hp " + Player.m_localPlayer.GetHealth() + " at " + Player.m_localPlayer.transform.position; s += _world.Run("!hit me " + task.Target)+ " hp " + Player.m_localPlayer.GetHealth() + " n " + string.Join(",", Character.GetAllCharacters().Where(c => !c.IsPlayer()).Select(c => c.name + ":" + c.GetHealth() + "/" + c.IsDead() + "@" + Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position))); s+= _world.Run("!hit me " + task.Target, "!hit me " + task.Target, "!wait 1.5")+ " hp " + Player.m_localPlayer.GetHealth(); }
            s += _world.Run("!wait 2", "!screen");
            s += "\nJOB " + string.Join(",", QuestNet.View.jobs.Select(j => j.key + " step " + j.step + " prog " + j.progress));
            Dump(s);
        }
    }
}
