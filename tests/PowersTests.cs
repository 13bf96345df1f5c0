using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MidgardPlus.Lodge.Tests
{
    [Collection("world")]
    public class PowersTests : IDisposable
    {
        private readonly World _world;
        private readonly ITestOutputHelper _out;
        private readonly HashSet<Character> _there = new HashSet<Character>(Character.GetAllCharacters());

        public PowersTests(World world, ITestOutputHelper output) { _world = world; _out = output; }

        private static Player Me => Player.m_localPlayer;

        private void Fresh()
        {
            if (Me.IsDead()) _world.Run("!wait 11");
            Me.SetHealth(Me.GetMaxHealth());
            Me.GetSEMan().RemoveAllStatusEffects();
            Me.SetLookDir(Me.transform.forward);
            for (int slot = 0; slot < 4; slot++)
                World.Set("Lodge - Keys", "Power key " + (slot + 1), new KeyboardShortcut(KeyCode.F9 + slot));
            _world.Run("mpl_admin reset", "mpl_admin max", "!wait 2");
            foreach (string boss in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                ZoneSystem.instance.SetGlobalKey(boss);
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 6000 - LodgeNet.Coins(Me));
            ((IDictionary)typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Cooldowns")
                .GetField("ReadyAt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            _world.Run("!wait 0.3");
            Lodge.State(Me).megin = Lodge.MeginMax(Me);
        }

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

        private string Press(int slot) => _world.Run("!key F" + (9 + slot), "!wait 0.2");

        private static Character Spawned(string prefab, float metres)
        {
            Transform me = Me.transform;
            return ValheimHost.Spawn(prefab, me.position + me.forward * metres).GetComponent<Character>();
        }

        public void Dispose()
        {
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !_there.Contains(c)).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
        }

        static string Log = "";
        static void Pre(MidgardPlus.Api.CastSpec spec, Vector3 point) { Log += $"cast {spec.Kind} {spec.Aim} dmg {spec.Damage} r {spec.Radius} at {point} hp {spec.HitPlayers}\n"; }
        [Fact]
        public void Probe()
        {
            Fresh();
            var blows = typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Blows");
            Me.SetLookDir((Me.transform.forward * 6f - Me.GetEyePoint() + Me.transform.position).normalized);
            var aim = (Vector3)blows.GetMethod("AimPoint", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Me, 25f });
            _out.WriteLine($"aim {aim} eye {Me.GetEyePoint()}");
            Character troll = Spawned("Troll", 25f);
            var r = MidgardPlus.Api.PowerApi.Cast(Me, new MidgardPlus.Api.CastSpec { Kind = MidgardPlus.Api.CastKind.Burst, Aim = MidgardPlus.Api.CastAim.Point, Damage = 10, Radius = 5 }, null, aim);
            _out.WriteLine($"fired {r.Fired} {r.Problem} troll {troll.GetHealth()} {troll.transform.position}");
            new HarmonyLib.Harmony("probe").Patch(typeof(MidgardPlus.Api.PowerApi).GetMethod("Cast"), prefix: new HarmonyLib.HarmonyMethod(typeof(PowersTests).GetMethod("Pre", BindingFlags.Static | BindingFlags.NonPublic)));
            Submit(new PowerDef { slot = 0, name = "P", shape = "mist" });
            Press(0); _world.Run("!wait 1");
            _out.WriteLine(Log + $" troll {troll.GetHealth()}");
            var live = System.Activator.CreateInstance(typeof(Plugin).Assembly.GetType("MidgardPlus.Lodge.Live"), true);
            _out.WriteLine($"me {Me.transform.position} eye {Me.GetEyePoint()} look {Me.GetLookDir()} fwd {Me.transform.forward} aim {aim} ground {ZoneSystem.instance.GetGroundHeight(aim)}");
        }

        [Fact]
        public void Explore()
        {
            string[] shapes = { "mist", "stake", "pull", "pillar" };
            foreach (string s in shapes)
            {
                Fresh();
                string v = Submit(new PowerDef { slot = 0, name = "P", shape = s });
                if (s == "echo" || s == "thread") { Lodge.State(Me).aff = (int)Affinity.Odr; Lodge.SaveState(Me); LodgeNet.SendHello(); _world.Run("!wait 0.3"); }
                float far = s == "mist" || s == "snare" ? 25f : s == "pillar" ? 30f : s == "comet" ? 35f : s == "stake" ? 20f : 6f;
                Character troll = Spawned("Troll", far);
                troll.GetComponent<BaseAI>().enabled = false;
                if (s == "echo") { Submit(new PowerDef { slot = 1, name = "B", shape = "bolt" }); Press(1); }
                Vector3 tat = troll.transform.position;
                float m = Lodge.Megin; Vector3 at = Me.transform.position; float th = troll.GetHealth();
                string said = Press(0) + _world.Run("!wait 1");
                _out.WriteLine($"{s}: verdict='{v}' megin {m}->{Lodge.Megin} cd={Caster.CooldownLeft(0)} troll {th}->{troll.GetHealth()} moved={(Me.transform.position-at).magnitude} tmoved={(troll.transform.position-tat).magnitude} se=[{string.Join(",", Me.GetSEMan().GetStatusEffects().Select(e => e.name))}] tse=[{string.Join(",", troll.GetSEMan().GetStatusEffects().Select(e => e.name))}] said={said.Replace("\n"," | ")}");
                ZNetScene.instance.Destroy(troll.gameObject);
            }
        }
    }
}
