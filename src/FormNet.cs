/*
 * Carries three routed calls for the Megin forms. AskSummon packs a request and sends it to the
 * server, where OnSummon checks it before FormBeings spawns anything. SendLook broadcasts a
 * throttled visual that each receiver plays only if it is close enough. SendCall goes to the peer
 * owning the target's body, which hands it to BifrostGate. Handlers register lazily through
 * Online(), and Forget clears the per-world state when a world ends.
 */
using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The routed calls the forms need: a summon asked of the server, a look
    // played for the players nearby, and a call sent to the one being called.
    internal static class FormNet
    {
        internal const string RpcSummon = "MPL_FA_Summon";
        internal const string RpcLook = "MPL_FA_Look";
        internal const string RpcCall = "MPL_FA_Call";
        /// <summary>
        /// Minimum gap in seconds between looks: 0.25 s allows at most four per second.
        /// </summary>
        private const float LookEvery = 0.25f;

        /// <summary>
        /// The routed-RPC instance the handlers were last registered on, compared by reference.
        /// </summary>
        private static ZRoutedRpc _registered;
        /// <summary>
        /// Starts at -10 so the first SendLook always clears the throttle.
        /// </summary>
        private static float _lookAt = -10f;
        /// <summary>
        /// Server-side time of each peer's last accepted summon, keyed by sender uid.
        /// </summary>
        private static readonly Dictionary<long, float> SummonedAt = new Dictionary<long, float>();

        // Registers once per routed-RPC instance, so a new world registers again.
        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Repeat calls, from Online and the frame step, return here and cost almost nothing.
            if (rpc == null || rpc == _registered) return;
            _registered = rpc;
            // A new instance means a new session, so the old rate history is dropped.
            SummonedAt.Clear();
            rpc.Register<ZPackage>(RpcSummon, OnSummon);
            rpc.Register<ZPackage>(RpcLook, OnLook);
            rpc.Register<ZPackage>(RpcCall, OnCall);
        }

        internal static void Forget()
        {
            // Nulling this makes the next Register treat even the same instance as new.
            _registered = null;
            SummonedAt.Clear();
            _lookAt = -10f;
        }

        private static bool Online()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            // A true result therefore also means the handlers are in place.
            Register();
            return true;
        }

        private static long ServerId()
        {
            // On a host the server is this machine; a client without a server peer gets 0, which
            // callers treat as failure.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0L;
        }

        // Asks the server to bring a beast or a double into being.
        internal static bool AskSummon(Player player, string shape, Vector3 at, float yaw, float life, float share, float strength)
        {
            if (player == null || !Online()) return false;
            long server = ServerId();
            if (server == 0L) return false;

            // The write order must match the read order in OnSummon. Shifting one field misaligns
            // every later read.
            ZPackage pkg = new ZPackage();
            pkg.Write(shape);
            pkg.Write(player.GetZDOID());
            pkg.Write(player.GetPlayerID());
            pkg.Write(player.GetPlayerName());
            pkg.Write(at);
            pkg.Write(yaw);
            pkg.Write(life);
            pkg.Write(share);
            pkg.Write(strength);
            pkg.Write((int)Lodge.AffinityOf(player));
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcSummon, pkg);
            return true;
        }

        // The server's side: the request is checked against the rules before
        // anything is spawned, and the numbers the sender sent are clamped.
        private static void OnSummon(long sender, ZPackage package)
        {
            // Clients that receive this ignore it; only the server spawns.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            string id;
            ZDOID body;
            long playerId;
            string name;
            Vector3 at;
            float yaw, life, share, strength;
            int affinity;
            try
            {
                id = package.ReadString();
                body = package.ReadZDOID();
                playerId = package.ReadLong();
                name = package.ReadString();
                at = package.ReadVector3();
                yaw = package.ReadSingle();
                life = package.ReadSingle();
                share = package.ReadSingle();
                strength = package.ReadSingle();
                affinity = package.ReadInt();
            }
            catch (Exception) { return; }

            ShapeInfo shape = Catalog.Shape(id);
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(body) : null;
            // The body must exist, be owned by the sending peer and carry the claimed player id,
            // so a peer cannot summon under another player's id.
            if (zdo == null || zdo.GetOwner() != sender || zdo.GetLong("playerID") != playerId) return;
            // The name stored on the body wins; the sent name is only the fallback.
            name = zdo.GetString("playerName", name);
            float gap = Vector3.Distance(zdo.GetPosition(), at);
            float last;
            // A first summon gets 999 so it never counts as "soon". Example: last accepted at 100
            // s and now 103 s gives 3 s, under SummonEvery (5 s), so the request is refused.
            float sinceLast = SummonedAt.TryGetValue(sender, out last) ? Time.time - last : 999f;
            // The family must be switched on and the Lodge on. For life, a shape time of 20 allows
            // at most 40.01.
            string problem = shape == null
                ? "shape"
                : FormRules.SummonProblem(id, FormSettings.On(FormRules.FamilyOf(id)) && Lodge.On, gap, sinceLast, life, shape.time);
            if (problem.Length > 0)
            {
                Plugin.Log.LogInfo($"A Megin form summoning was refused ({problem}) for {name ?? "someone"}: {id}");
                return;
            }
            // Recorded only on acceptance, so a refused request does not restart the wait.
            SummonedAt[sender] = Time.time;
            // Life was already bounded by SummonProblem; share is clamped to [0, 1] and strength
            // to [0.5, 2].
            FormBeings.Spawn(id, playerId, name, at, yaw, life, Mathf.Clamp(share, 0f, 1f), Mathf.Clamp(strength, FormRules.StrengthFloor, FormRules.StrengthCeiling), affinity);
        }

        // Shows a form's look to everyone else, no more than four times a second.
        internal static void SendLook(string kind, Vector3 at, Vector3 dir, float size, int affinity)
        {
            Player local = Player.m_localPlayer;
            // Uses unscaled time, so the throttle does not depend on the game's time scale.
            if (local == null || !Online() || Time.unscaledTime - _lookAt < LookEvery) return;
            _lookAt = Time.unscaledTime;

            ZPackage pkg = new ZPackage();
            pkg.Write(local.GetZDOID());
            pkg.Write(kind);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(size);
            pkg.Write(affinity);
            // Target 0 reaches every peer. The caster has already played the look locally, so
            // OnLook drops its own echo.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcLook, pkg);
        }

        private static void OnLook(long sender, ZPackage package)
        {
            if (sender == ZNet.GetUID() || Player.m_localPlayer == null || Lodge.Headless) return;
            try
            {
                package.ReadZDOID();
                string kind = package.ReadString();
                Vector3 at = package.ReadVector3();
                Vector3 dir = package.ReadVector3();
                float size = package.ReadSingle();
                int affinity = package.ReadInt();
                // Receivers more than 80 m away skip the look, and an oversized or undersized sent
                // size is clamped.
                if (Vector3.Distance(Player.m_localPlayer.transform.position, at) > 80f) return;
                FormLooks.Play(kind, at, dir, Mathf.Clamp(size, 0.5f, 2f), MeginFx.Tone(affinity));
            }
            catch (Exception ex) { Forms.Warn("look", ex); }
        }

        // Sends a call to the machine that owns the target.
        internal static bool SendCall(Player target, Player caster)
        {
            if (target == null || caster == null || !Online()) return false;
            ZNetView view = target.GetComponent<ZNetView>();
            // Goes to the peer simulating the target's body; with no valid view there is nowhere
            // to send.
            long owner = view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0L;
            if (owner == 0L) return false;

            ZPackage pkg = new ZPackage();
            pkg.Write(caster.GetPlayerName());
            pkg.Write(caster.GetPlayerID());
            pkg.Write(target.GetPlayerID());
            pkg.Write(caster.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcCall, pkg);
            return true;
        }

        private static void OnCall(long sender, ZPackage package)
        {
            Player local = Player.m_localPlayer;
            if (local == null || !Lodge.On) return;
            try
            {
                string callerName = package.ReadString();
                long callerId = package.ReadLong();
                long targetId = package.ReadLong();
                Vector3 from = package.ReadVector3();
                // Confirms the local player is the one called, and uses the receiver's own Bifrost
                // switch.
                if (targetId != local.GetPlayerID() || !FormSettings.On(FormRules.Bifrost)) return;
                BifrostGate.Asked(local, callerName, callerId, from);
            }
            catch (Exception ex) { Forms.Warn("call", ex); }
        }
    }
}
