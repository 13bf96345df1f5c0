// Stand-in for Jotunn's ZoneManager (the Jotunn modding library, not available here): the plug-ins'
// custom locations, put on the game's ZoneSystem list of locations (which places them when a world
// is made) now and whenever a world opens, and the event that tells the game's locations are there.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Keeps and lists custom locations.</summary>
    public class ZoneManager
    {
        private static ZoneManager _instance;
        private readonly List<CustomLocation> _locations = new List<CustomLocation>();

        public static ZoneManager Instance { get { return _instance ?? (_instance = new ZoneManager()); } }

        /// <summary>Raised each time a world's ZoneSystem has the game's locations, before it places them.</summary>
        public static event Action OnVanillaLocationsAvailable;

        /// <summary>Every biome given, as one mask.</summary>
        public static Heightmap.Biome AnyBiomeOf(params Heightmap.Biome[] biomes)
        {
            Heightmap.Biome any = 0;
            foreach (Heightmap.Biome biome in biomes) any |= biome;
            return any;
        }

        /// <summary>An empty object to build a location in, kept inactive out of the world.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            GameObject made = new GameObject(name);
            made.transform.SetParent(PrefabManager.Container, false);
            return made;
        }

        /// <summary>Lists the location with the game; one without prefab or with a name taken is refused.</summary>
        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation == null || !customLocation.Prefab) return false;
            if (GetCustomLocation(customLocation.Name) != null)
            {
                Main.Logger.LogWarning("A custom location named " + customLocation.Name + " already exists; the new one is left out.");
                return false;
            }
            _locations.Add(customLocation);
            List(customLocation);
            return true;
        }

        public CustomLocation GetCustomLocation(string name)
        {
            return _locations.Find(l => l.Name == name);
        }

        /// <summary>The custom location's entry, else the game's own one of that name.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            CustomLocation custom = GetCustomLocation(name);
            if (custom != null) return custom.ZoneLocation;
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetLocation(name) : null;
        }

        /// <summary>The host calls this when a world's ZoneSystem exists, before the locations are placed.</summary>
        internal static void RaiseVanillaLocationsAvailable()
        {
            PrefabManager.Raise(OnVanillaLocationsAvailable, "OnVanillaLocationsAvailable");
            foreach (CustomLocation location in Instance._locations) List(location);
        }

        private static void List(CustomLocation location)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_locations.Contains(location.ZoneLocation)) return;
            zones.m_locations.RemoveAll(l => l.m_prefabName == location.Name);
            zones.m_locations.Add(location.ZoneLocation);
        }
    }
}
