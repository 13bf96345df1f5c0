// Stand-in for Valheim's ZoneSystem with ZoneLocation, LocationInstance, SpawnMode and GlobalKeys (the
// game's assembly, not available here), written for this project: the world's 64 m zones, which load
// around the players and are generated the first time they load; the locations of the world, listed by
// zone and built when their zone is generated; location icons; the world's global keys, kept in a file
// of the world's beside the characters in the config folder; ground heights from WorldGenerator.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Keys that change the rules of a whole world.</summary>
public enum GlobalKeys
{
    NoMap,
    NoPortals,
    TeleportAll,
    PlayerDamage,
    EnemyDamage,
    NoBuildCost,
    PlayerEvents,
    DeathKeepEquip,
    DeathDeleteItems
}

/// <summary>The world's zones, locations, ground and global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    /// <summary>How much of a location is built: all of it, a client's part, or ghosts only.</summary>
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    /// <summary>A kind of location the world can hold, and the rules of where it goes.</summary>
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public GameObject m_prefab;
        public Location m_location;
        public int m_hash;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minDistanceFromSimilar;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_exteriorRadius = 10f;
        public bool m_clearArea;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public bool m_inForest;
        public bool m_iconAlways;
        public bool m_iconPlaced;
    }

    /// <summary>One location of the world: its kind, where it stands, and whether it is built.</summary>
    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float c_ZoneSize = 64f;

    // Zones within this many zones of a player are loaded.
    private const int ActiveArea = 2;

    public static ZoneSystem instance;

    public float m_waterLevel = -30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    private readonly Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool LocationsGenerated { get; private set; }

    private void Awake()
    {
        instance = this;
        if (File.Exists(KeysFile()))
        {
            m_globalKeys.UnionWith(File.ReadAllLines(KeysFile()));
        }
    }

    private void Start()
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<ZPackage>("LocationIcons", RPC_LocationIcons);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        // A zone is generated the first time a player comes near it; its listed location is built then.
        foreach (Vector3 centre in PlayerSpots())
        {
            Vector2s zone = GetZone(centre);
            for (int dx = -ActiveArea; dx <= ActiveArea; dx++)
            {
                for (int dy = -ActiveArea; dy <= ActiveArea; dy++)
                {
                    var near = new Vector2s(zone.x + dx, zone.y + dy);
                    if (m_generatedZones.Add(near))
                    {
                        PlaceZoneLocation(near);
                    }
                }
            }
        }
    }

    private void PlaceZoneLocation(Vector2s zone)
    {
        if (!m_locationInstances.TryGetValue(zone, out LocationInstance place) || place.m_placed || place.m_location == null)
        {
            return;
        }
        Quaternion turn = place.m_location.m_randomRotation ? Quaternion.Euler(0f, Random.Range(0, 16) * 22.5f, 0f) : Quaternion.identity;
        SpawnLocation(place.m_location, Random.Range(0, 99999), place.m_position, turn, SpawnMode.Full, new List<GameObject>(), false);
        place.m_placed = true;
        m_locationInstances[zone] = place;
    }

    private static IEnumerable<Vector3> PlayerSpots()
    {
        if (Player.m_localPlayer != null)
        {
            yield return Player.m_localPlayer.transform.position;
        }
        if (ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                yield return peer.m_refPos;
            }
        }
    }

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zone)
    {
        foreach (Vector3 spot in PlayerSpots())
        {
            Vector2s at = GetZone(spot);
            if (Mathf.Abs(at.x - zone.x) <= ActiveArea && Mathf.Abs(at.y - zone.y) <= ActiveArea)
            {
                return true;
            }
        }
        return false;
    }

    private bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return WorldGenerator.instance != null;
    }

    /// <summary>The height of what stands solid at the point; the world has no buildings to stand on, so the ground.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);

    public bool IsLava(Vector3 p, bool defaultIfNoHeightmap = false)
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.AshLands : defaultIfNoHeightmap;

    public static bool IsLavaPreHeightmap(Vector3 p, float lavaValue)
        => WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.AshLands;

    // ---- locations

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    public bool ZoneHasLocation(Vector2s zone) => m_locationInstances.ContainsKey(zone);

    public bool ZoneHasLocation(Vector3 point) => ZoneHasLocation(GetZone(point));

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance place in m_locationInstances.Values)
        {
            float d = Vector3.Distance(place.m_position, point);
            if (place.m_location != null && place.m_location.m_prefabName == name && d < best)
            {
                best = d;
                closest = place;
            }
        }
        return best < float.MaxValue;
    }

    /// <summary>Lists a location at the point, to be built when its zone is generated; false if unknown or the zone has one.</summary>
    public bool SpawnLocationMidGame(string name, Vector3 point, out Vector3 position)
    {
        position = point;
        ZoneLocation location = GetLocation(name);
        Vector2s zone = GetZone(point);
        if (location == null || m_locationInstances.ContainsKey(zone))
        {
            return false;
        }
        position.y = GetGroundHeight(point);
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = position, m_placed = false };
        return true;
    }

    /// <summary>Builds a location: its proxy record (which location, which seed) and a copy of its prefab at the spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool isLocationProxy)
    {
        if (ZDOMan.instance != null)
        {
            ZDO proxy = ZDOMan.instance.CreateNewZDO(pos, "LocationProxy".GetStableHashCode());
            proxy.SetRotation(rot);
            proxy.Set(ZDOVars.s_location, location.m_prefabName.GetStableHashCode());
            proxy.Set(ZDOVars.s_seed, seed);
        }
        if (location.m_prefab == null)
        {
            return null;
        }
        GameObject made = Instantiate(location.m_prefab, pos, rot);
        made.name = location.m_prefabName;
        if (!made.activeSelf)
        {
            made.SetActive(true);
        }
        if (mode == SpawnMode.Ghost)
        {
            spawnedGhostObjects.Add(made);
        }
        return made;
    }

    /// <summary>Lists the world's locations once: each enabled kind with a quantity gets that many spots that fit it.</summary>
    internal void GenerateLocations(int seed)
    {
        var random = new System.Random(seed);
        foreach (ZoneLocation location in m_locations)
        {
            if (!location.m_enable || location.m_quantity <= 0)
            {
                continue;
            }
            int wanted = location.m_unique ? 1 : location.m_quantity;
            int placed = 0;
            float far = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
            for (int tries = 0; tries < 2000 && placed < wanted; tries++)
            {
                float angle = (float)(random.NextDouble() * Mathf.PI * 2.0);
                float distance = location.m_minDistance + (float)random.NextDouble() * Mathf.Max(0f, far - location.m_minDistance);
                var spot = new Vector3(Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
                spot.y = GetGroundHeight(spot);
                float altitude = spot.y - m_waterLevel;
                if ((WorldGenerator.instance.GetBiome(spot) & location.m_biome) == 0 || altitude < location.m_minAltitude
                    || altitude > location.m_maxAltitude || ZoneHasLocation(spot) || TooNearSimilar(location, spot))
                {
                    continue;
                }
                m_locationInstances[GetZone(spot)] = new LocationInstance { m_location = location, m_position = spot };
                placed++;
            }
        }
        LocationsGenerated = true;
    }

    private bool TooNearSimilar(ZoneLocation location, Vector3 spot)
    {
        foreach (LocationInstance place in m_locationInstances.Values)
        {
            bool similar = place.m_location == location || (location.m_group.Length > 0 && place.m_location.m_group == location.m_group);
            if (similar && Vector3.Distance(place.m_position, spot) < location.m_minDistanceFromSimilar)
            {
                return true;
            }
        }
        return false;
    }

    // ---- location icons

    /// <summary>The icons the map shows: locations whose icon is always shown, or shown once built.</summary>
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            UpdateLocationIcons();
        }
        foreach (KeyValuePair<Vector3, string> icon in m_locationIcons)
        {
            icons[icon.Key] = icon.Value;
        }
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        var icons = new Dictionary<Vector3, string>();
        GetLocationIcons(icons);
        foreach (KeyValuePair<Vector3, string> icon in icons)
        {
            if (icon.Value == name)
            {
                pos = icon.Key;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    private void UpdateLocationIcons()
    {
        m_locationIcons.Clear();
        foreach (LocationInstance place in m_locationInstances.Values)
        {
            if (place.m_location != null && (place.m_location.m_iconAlways || (place.m_location.m_iconPlaced && place.m_placed)))
            {
                m_locationIcons[place.m_position] = place.m_location.m_prefabName;
            }
        }
    }

    /// <summary>Sends the location icons to one peer, or to everybody for 0.</summary>
    private void SendLocationIcons(long peer)
    {
        UpdateLocationIcons();
        var pkg = new ZPackage();
        pkg.Write(m_locationIcons.Count);
        foreach (KeyValuePair<Vector3, string> icon in m_locationIcons)
        {
            pkg.Write(icon.Key);
            pkg.Write(icon.Value);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "LocationIcons", pkg);
    }

    private void RPC_LocationIcons(long sender, ZPackage pkg)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            return;
        }
        m_locationIcons.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_locationIcons[pkg.ReadVector3()] = pkg.ReadString();
        }
    }

    // ---- global keys

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    /// <summary>Sets the key; the world's keys are written at once, so the next start of the world has them.</summary>
    public void SetGlobalKey(string name)
    {
        if (m_globalKeys.Add(name.ToLowerInvariant()))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeysFile()));
            File.WriteAllLines(KeysFile(), m_globalKeys);
        }
    }

    private static string KeysFile() => Path.Combine(BepInEx.Paths.ConfigPath, "worlds", ZNet.s_worldName + ".keys");
}
