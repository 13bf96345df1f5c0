// Stand-in for Valheim's ZNetView and ZSyncTransform (the game's assembly, not available here), written
// for this project: the link between a GameObject and its ZDO, with per-object calls run on the object's
// owner (every object of the game lives in this process).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Gives a GameObject its ZDO when it wakes and runs the calls sent to the object.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>While set, waking views take no ZDO (the game sets it while it copies prefabs).</summary>
    public static bool m_forceDisableInit;

    // The record ZNetScene hands to the next view that wakes, when it makes an object of a ZDO.
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        // Copies of a live object share its fields until now, so each view starts its own.
        m_zdo = null;
        m_functions = new Dictionary<int, Delegate>();
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.m_created = true;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>The prefab the object was made from: its name without the "(Clone)" ending.</summary>
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>A call to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid())
        {
            InvokeRPC(m_zdo.GetOwner(), method, parameters);
        }
    }

    /// <summary>
    /// A call to the object on one session or on everybody's. The object is simulated here for its
    /// owner, so a call to the owner runs as that owner's session; a call to another peer that does
    /// not own it goes to that peer's inbox.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        long sender = ZDOMan.GetSessionID();
        parameters = parameters ?? new object[0];
        ZNetPeer peer = ZNet.instance != null && targetID != Everybody ? ZNet.instance.GetPeer(targetID) : null;
        if (peer != null && m_zdo.GetOwner() != targetID)
        {
            peer.m_received.Add((method, ZRoutedRpc.Copy(parameters)));
            return;
        }
        long saved = ZDOMan.s_acting;
        ZDOMan.s_acting = peer != null ? peer.m_uid : saved;
        try
        {
            ZRoutedRpc.Invoke(m_functions, method, sender, parameters);
        }
        finally
        {
            ZDOMan.s_acting = saved;
        }
    }
}

/// <summary>Keeps an object's place and turn in its ZDO (ZNetScene copies them for every object).</summary>
public class ZSyncTransform : MonoBehaviour
{
}
