// Stand-in for Valheim's ZDOMan and SimulationDistance (the game's assembly, not available here), written
// for this project: keeps every ZDO of the world by id, makes and destroys them, and finds them by zone
// or by prefab.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>How many zones around a zone a search takes in, near and distant.</summary>
public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

/// <summary>The world's networked objects, made and destroyed here.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    // While a peer joined in this process acts on its own objects, it is that peer's session.
    internal static long s_acting;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    /// <summary>The id of this session, the owner of what it makes.</summary>
    public static long GetSessionID() => s_acting != 0L ? s_acting : instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Destroys the record and, through HandleDestroyedZDO, the object made from it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && zdo.IsValid())
        {
            HandleDestroyedZDO(zdo.m_uid);
        }
    }

    // Kept out of line so that Harmony patches of it are always reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.OnZDODestroyed(zdo);
        }
        m_objectsByID.Remove(uid);
        zdo.m_destroyed = true;
    }

    /// <summary>The objects in the zones around a sector: near ones in the first list, distant ones in the second.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int reach = Mathf.Max(area.m_area, area.m_distantArea);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s at = zdo.GetSector();
            int dx = Mathf.Abs(at.x - sector.x);
            int dy = Mathf.Abs(at.y - sector.y);
            if (dx > reach || dy > reach)
            {
                continue;
            }
            bool near = dx <= area.m_area && dy <= area.m_area;
            if (zdo.Distant && distantSectorObjects != null && (area.m_includeDistant || !near))
            {
                distantSectorObjects.Add(zdo);
            }
            else if (near)
            {
                sectorObjects.Add(zdo);
            }
        }
    }

    /// <summary>Adds every object of the prefab to the list; true once the search is through (here, at once).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index++;
        return true;
    }

    /// <summary>Every record, for the scene's loading of objects.</summary>
    internal IEnumerable<ZDO> All() => m_objectsByID.Values;
}
