// Stand-in for Valheim's building pieces (the game's assembly, not available here), written for this
// project: Piece (who built it, kept in its ZDO), CraftingStation (found by name near a point),
// PrivateArea (a ward: access and faction areas), Recipe, Fireplace (fuel), and the marker components
// Ship, Vagon, TeleportWorld (with its connect effect) and Trader.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A building piece.</summary>
public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;

    private ZNetView m_nview;
    private long m_creator;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static List<Piece> GetAllPieces() => s_allPieces;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

/// <summary>A workbench, forge or other crafting station.</summary>
public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";

    protected virtual void Awake()
    {
        s_allStations.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    /// <summary>The nearest station with the name within the range of the point, or null.</summary>
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDistance = range;
        foreach (CraftingStation station in s_allStations)
        {
            float d = Vector3.Distance(station.transform.position, point);
            if (station.m_name == name && d <= bestDistance)
            {
                best = station;
                bestDistance = d;
            }
        }
        return best;
    }
}

/// <summary>A ward: inside its radius only its permitted players may build and open things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public List<long> m_permitted = new List<long>();
    public long m_creator;

    protected virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private bool Covers(Vector3 point, float radius) => Vector3.Distance(transform.position, point) <= m_radius + radius;

    /// <summary>Whether the local player may act at the point: no ward of someone else covers it.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area.m_enabledByDefault && area.Covers(point, radius) && area.m_creator != me && !area.m_permitted.Contains(me))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether a ward of the faction covers the point.</summary>
    public static bool InsideFactionArea(Vector3 point, Character.Faction faction)
    {
        return s_allAreas.Exists(a => a.m_ownerFaction == faction && a.Covers(point, 0f));
    }
}

/// <summary>How an item is crafted.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
}

/// <summary>A fire that burns fuel.</summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;

    private float m_fuel = -1f;

    protected virtual void Update()
    {
        if (m_fuel < 0f)
        {
            m_fuel = m_startFuel;
        }
        if (!m_infiniteFuel && m_fuel > 0f)
        {
            m_fuel = Mathf.Max(0f, m_fuel - Time.deltaTime / Mathf.Max(0.01f, m_secPerFuel));
        }
    }

    public float GetFuel() => m_fuel < 0f ? m_startFuel : m_fuel;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
}

/// <summary>A ship.</summary>
public class Ship : MonoBehaviour
{
}

/// <summary>A cart.</summary>
public class Vagon : MonoBehaviour
{
}

/// <summary>A portal; m_connected plays when it links.</summary>
public class TeleportWorld : MonoBehaviour
{
    public EffectList m_connected = new EffectList();
}

/// <summary>A merchant.</summary>
public class Trader : MonoBehaviour
{
}
