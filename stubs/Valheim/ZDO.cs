// Stand-in for Valheim's ZDO and ZDOVars (the game's assembly, not available here), written for this
// project: the networked record of one object (prefab, place, owner and its named values) and the hashes
// of the value names the game itself uses.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The networked record of one object; its values are kept by the hash of their names.</summary>
public class ZDO
{
    /// <summary>How the game sorts objects when it sends them.</summary>
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;

    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    // Set once ZDOMan forgets the record, so a held reference reads as no longer valid.
    internal bool m_destroyed;

    // Set once ZNetScene made (or was given) the object of this record, so it is made only once.
    internal bool m_created;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool Persistent { get; set; } = true;

    public bool Distant { get; set; }

    public ObjectType Type { get; set; }

    public bool IsValid() => !m_destroyed;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos) => m_position = pos;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    /// <summary>The zone the object stands in.</summary>
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value ?? "";
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L)
    {
        // A value stored as an int reads back as a long too, as the sizes widen without loss.
        if (m_values.TryGetValue(hash, out object v))
        {
            if (v is long l)
            {
                return l;
            }
            if (v is int i)
            {
                return i;
            }
        }
        return defaultValue;
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object v) && v is int i ? i != 0 : defaultValue;

    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_values.TryGetValue(hash, out object v) && v is Vector3 p ? p : defaultValue;

    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>The hashes of the value names the game keeps on its objects.</summary>
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
}
