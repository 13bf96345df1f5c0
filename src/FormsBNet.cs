/*
 * Connects the Megin forms' routed RPC names to BoundWill and CleansingFire through Guard, which
 * drops a null package and logs any exception instead of letting it escape. Registration is
 * remembered per ZRoutedRpc instance, so repeated calls do nothing until a new instance appears or
 * Leave clears the memo. Send registers lazily through Online, skips a zero peer, and counts each
 * call in RpcTally before routing it.
 */
using System;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The Megin forms' messages. The caster never knows whether his mark is a boss, so he asks and the
    // host applies.
    internal static class FormsBNet
    {
        internal const string RpcBindAsk = "MPL_FB_BindAsk";
        internal const string RpcBindApply = "MPL_FB_BindApply";
        internal const string RpcBindNo = "MPL_FB_BindNo";
        internal const string RpcCleanse = "MPL_FB_Cleanse";

        private static ZRoutedRpc _registered;

        internal static void Register()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || routed == _registered) return;
            _registered = routed;
            routed.Register<ZPackage>(RpcBindAsk, Guard(BoundWill.Asked));
            routed.Register<ZPackage>(RpcBindApply, Guard(BoundWill.Applied));
            routed.Register<ZPackage>(RpcBindNo, Guard(BoundWill.Refused));
            routed.Register<ZPackage>(RpcCleanse, Guard(CleansingFire.Asked));
        }

        /// <summary>
        /// Clearing the memo makes the next Register register again, even on the same instance.
        /// </summary>
        internal static void Leave() { _registered = null; }

        internal static bool Online()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            Register();
            return true;
        }

        internal static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            // The host answers with its own uid and a client with its server peer's; 0 means
            // neither, and Send drops it.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null ? peer.m_uid : 0;
        }

        internal static void Send(long peer, string call, ZPackage package)
        {
            if (peer == 0 || !Online()) return;
            RpcTally.Count(call);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, call, package);
        }

        private static Action<long, ZPackage> Guard(Action<long, ZPackage> inner)
        {
            return delegate (long sender, ZPackage package)
            {
                try { if (package != null) inner(sender, package); }
                catch (Exception e) { Plugin.Log.LogWarning("A Megin form message could not be read: " + e.Message); }
            };
        }
    }
}
