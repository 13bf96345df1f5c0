using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MidgardPlus.Api;
using System;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public sealed class NetModule : ILodgeModule
    {
        public int Order => 30;

        private static float _knock = 3f;           // the first attempt comes quickly, later ones at most every ten seconds

        public void Init(BaseUnityPlugin plugin)
        {
            MidgardApi.LocalPlayerReady += Spawned;

            // After the settings change, send the character again under the new rules.
            SettingsApi.Changed += Resettle;

            Plugin.Frame += Knock;

            try { CommandManager.Instance.AddConsoleCommand(new AdminCommand()); }
            catch (Exception ex) { Plugin.Log.LogWarning("The mpl_admin console command could not be added: " + ex.Message); }
        }

        // A client that turns the companion on has no second trigger, so it keeps knocking until the server answers.
        private static void Knock(float dt)
        {
            // The countdown runs every frame, even once the server has answered; the hello itself
            // is held back by the check below.
            _knock -= dt;
            if (_knock > 0f) return;
            // After the first attempt the wait is reset to ten seconds, so hellos go out at most
            // that often.
            _knock = 10f;
            if (LodgeNet.Ready) return;
            if (Player.m_localPlayer != null && Lodge.On) LodgeNet.SendHello();
        }

        public void WorldStart() { LodgeNet.Register(); }

        /// <summary>
        /// The record is flushed before leaving, so what is pending goes out while the connection
        /// is still held.
        /// </summary>
        public void WorldEnd()
        {
            LodgeNet.Flush();
            LodgeNet.Leave();
        }

        private static void Spawned(Player player)
        {
            // Only the local player's own spawn inside a world registers and greets; other players
            // spawning change nothing.
            if (player != null && player == Player.m_localPlayer && Plugin.InWorld) { LodgeNet.Register(); LodgeNet.SendHello(); }
        }

        private static void Resettle()
        {
            // Only an answered client resends, since one still waiting is already knocked for by
            // the frame loop.
            if (Plugin.InWorld && Player.m_localPlayer != null && LodgeNet.Ready) LodgeNet.SendHello();
        }
    }

}
