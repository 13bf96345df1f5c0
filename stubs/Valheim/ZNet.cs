// Stand-in for Valheim's ZNet and ZNetPeer (the game's assembly, not available here), written for this
// project: the network of a hosted game in one process. The local session is the server; players who
// join are peers of the same process, and what is sent to them is kept in their inbox. While a joined
// player's session acts, this process is that player's client.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Another player's connection, as the server sees it.</summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;

    /// <summary>The routed calls sent to this peer, in order (its own game is not run here).</summary>
    public readonly List<(string method, object[] args)> m_received = new List<(string method, object[] args)>();

    public bool IsReady() => true;
}

/// <summary>The session's network: who is the server, the peers, the world's name and clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The world and session set by the host before the component is added.
    internal static string s_worldName = "Midgard";
    private static long s_uid;

    // While a joined player's session acts (ValheimHost.As), this process is that player's client.
    internal static ZNetPeer s_client;

    // A new world's clock starts on the first morning.
    private const double StartTime = 2340.0;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;
    private long m_worldUID;
    private string m_worldName;

    private void Awake()
    {
        instance = this;
        m_worldName = s_worldName;
        // The world's id stays the same for the same name, so per-world files are found again.
        m_worldUID = Math.Abs((long)m_worldName.GetStableHashCode()) + 1L;
        s_uid = NewUID();
        m_netTime = StartTime;
        new ZDOMan(s_uid);
        new ZRoutedRpc(true);
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (body != null)
            {
                peer.m_refPos = body.GetPosition();
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
        }
    }

    /// <summary>This session's id.</summary>
    public static long GetUID() => s_client != null ? s_client.m_uid : s_uid;

    /// <summary>The hosting session's id, whichever session acts.</summary>
    internal static long ServerUID => s_uid;

    internal static long NewUID() => (long)(UnityEngine.Random.value * int.MaxValue) * 7919L + Environment.TickCount % 7919 + 1L;

    public bool IsServer() => s_client == null;

    public bool IsDedicated() => false;

    public long GetWorldUID() => m_worldUID;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>The server's peer: none while the host acts, the host while a joined player's client acts.</summary>
    public ZNetPeer GetServerPeer() => s_client != null ? new ZNetPeer { m_uid = s_uid, m_playerName = Game.s_playerName } : null;

    internal void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
}
