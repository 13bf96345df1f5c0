// Stand-in for Valheim's ZRoutedRpc (the game's assembly, not available here), written for this project:
// calls routed by name between the sessions of a game. Handlers are registered by name; a call to the
// host or to everybody runs the host's handler at once with the sender's id, and a call to a peer is
// kept in that peer's inbox.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Named calls between sessions, delivered to the handler registered under the name.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly bool m_server;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>A call to the server, the hosting session.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.ServerUID, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        parameters = parameters ?? new object[0];
        List<ZNetPeer> peers = ZNet.instance != null ? ZNet.instance.GetPeers() : new List<ZNetPeer>();
        if (targetPeerID == Everybody || targetPeerID == ZNet.ServerUID)
        {
            // The host's handler runs in the host's session, whichever session sent the call.
            ZNetPeer client = ZNet.s_client;
            long acting = ZDOMan.s_acting;
            ZNet.s_client = null;
            ZDOMan.s_acting = 0L;
            try
            {
                Invoke(m_functions, methodName, sender, parameters);
            }
            finally
            {
                ZNet.s_client = client;
                ZDOMan.s_acting = acting;
            }
        }
        foreach (ZNetPeer peer in peers)
        {
            if ((targetPeerID == Everybody && peer.m_uid != sender) || targetPeerID == peer.m_uid)
            {
                peer.m_received.Add((methodName, Copy(parameters)));
            }
        }
    }

    /// <summary>Runs the handler registered under the name with the sender and the sent values, as the receiving session does.</summary>
    internal static void Invoke(Dictionary<int, Delegate> functions, string methodName, long sender, object[] parameters)
    {
        if (!functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            return;
        }
        Type[] args = f.GetType().GetGenericArguments();
        if (args.Length - 1 != parameters.Length)
        {
            Debug.LogError("RPC " + methodName + " expects " + (args.Length - 1) + " values but got " + parameters.Length);
            return;
        }
        var call = new object[args.Length];
        call[0] = sender;
        object[] sent = Copy(parameters);
        for (int i = 0; i < sent.Length; i++)
        {
            Type want = args[i + 1];
            call[i + 1] = sent[i] == null || want.IsInstanceOfType(sent[i]) ? sent[i] : Convert.ChangeType(sent[i], want);
        }
        try
        {
            f.DynamicInvoke(call);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
    }

    // Packages are sent as their bytes, so every receiver reads its own copy from the start.
    internal static object[] Copy(object[] parameters)
    {
        var copy = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            copy[i] = parameters[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i];
        }
        return copy;
    }
}
