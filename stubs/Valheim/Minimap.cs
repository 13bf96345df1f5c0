// Stand-in for Valheim's Minimap (the game's assembly, not available here), written for this project:
// the map's pins, kept in a list (added, found, removed), and the explored spots. Nothing is drawn.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

/// <summary>The world map and its pins.</summary>
public class Minimap : MonoBehaviour
{
    /// <summary>The icon a pin shows.</summary>
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    /// <summary>One pin on the map.</summary>
    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public float m_worldSize;
    }

    public static Minimap instance;

    private static bool s_open;

    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<Vector3> m_explored = new List<Vector3>();

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen() => s_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_name = name ?? "",
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    public List<PinData> GetPins() => m_pins;

    /// <summary>Marks the circle around the point as explored; true when it was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        if (IsExplored(p))
        {
            return false;
        }
        m_explored.Add(new Vector3(p.x, radius, p.z));
        return true;
    }

    public bool IsExplored(Vector3 worldPos)
    {
        return m_explored.Exists(e => new Vector2(e.x - worldPos.x, e.z - worldPos.z).magnitude <= e.y);
    }
}
