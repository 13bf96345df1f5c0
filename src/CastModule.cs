using System;
using BepInEx;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Order 50 places this module in the Lodge's start-up order.
    /// </summary>
    internal sealed class CastModule : ILodgeModule
    {
        private static HarmonyLib.Harmony _harmony;

        /// <summary>Whether the watch on what a player has struck is up. A fall would leave a power fizzling
        /// for want of words to work with, so the keys refuse instead: a refusal is better than a magic that does nothing while seeming to.</summary>
        internal static bool Watching { get; private set; }

        /// <summary>Where this module sits in the Lodge's start-up order.</summary>
        public int Order => 50;

        public void Init(BaseUnityPlugin plugin)
        {
            CastSettings.Bind(plugin);
            Statuses.Register();
            PrefabManager.OnVanillaPrefabsAvailable += PowerFx.RegisterCalm;

            _harmony = new HarmonyLib.Harmony("midgardplus.lodge.cast");
            try
            {
                // The watch on what a player's own lines do is the load-bearing half: the vows keyed
                // on harmed souls cannot be measured without it.
                _harmony.PatchAll(typeof(HitWatch));
                // Set only once the hit patch is in, so the keys refuse whenever it failed.
                Watching = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("The Lodge could not watch its own hits, so oath powers are off: " + e.Message);
                // Returning here also skips the other patches, the event hooks and the frame tick.
                return;
            }

            // A failure here costs the colours and nothing else.
            try { _harmony.PatchAll(typeof(PowerFx)); }
            catch (Exception e) { Plugin.Log.LogWarning("Megin shots keep their plain look in this game build: " + e.Message); }

            // Likewise the stance's quiet walk.
            try { _harmony.PatchAll(typeof(StanceWatch)); }
            catch (Exception e) { Plugin.Log.LogWarning("The hidden stance cannot quiet your steps in this game build: " + e.Message); }

            // And the watch for a body's fall: a stance drops on a respawn anyway.
            try { _harmony.PatchAll(typeof(StanceDeath)); }
            catch (Exception e) { Plugin.Log.LogWarning("Stances cannot watch for your death in this game build, they still drop on respawn: " + e.Message); }

            // These handlers are added once here and never removed at a world's end.
            PowerApi.Triggered += Triggers.Heard;
            PowerApi.FinisherLoosed += Triggers.Finisher;
            LodgeNet.Looked += Looks.Seen;
            LodgeNet.Used += Combos.Used;
            LodgeNet.Verdict += Rebuilt;
            Arts.RegisterAll();

            Plugin.Frame += Frame;
            Plugin.Frame += Aura.Step;
            // The growth table failing is logged but does not stop start-up.
            if (!Growth.Ready)
                Plugin.Log.LogError("The Lodge growth table could not be read, so tiers, stances and mastery are off.");
        }

        public void WorldStart()
        {
            Statuses.WorldStart();
        }

        public void WorldEnd()
        {
            Caster.Forget();
            Chant.Forget();
            HitWatch.Forget();
            Riders.Forget();
            Triggers.Forget();
            OathChecks.Forget();
            Stances.Forget();
            Combos.Forget();
            Echo.Forget();
            Ultimate.Forget();
            Aura.Forget();
            MeginFx.Forget();
            PowerFx.Forget();
            Arts.Forget();
        }

        /// <summary>A working the book rebuilt is one no story has been set down against yet, so its
        /// combos start anew.</summary>
        private static void Rebuilt(int slot, bool ok, string reason)
        {
            // A failed rebuild keeps the seat's combos.
            if (ok) Combos.Reset(slot);
        }

        private static void Frame(float dt)
        {
            if (!Lodge.On) return;
            var player = Player.m_localPlayer;
            // The oath checks tick even with no local player, before the null test.
            OathChecks.Tick(player);
            // With no player, stances are dropped and nothing else ticks.
            if (player == null) { Stances.Gone(); return; }
            Chant.Tick(player);
            Stances.Tick(player, dt);
            Triggers.Tick(player);
            Arts.Tick(player, dt);
        }
    }
}
