// Stand-in for Jotunn's PrefabManager (the Jotunn modding library, not available here): the
// plug-ins' own prefabs, kept as inactive templates out of the world and registered into the game's
// ZNetScene whenever a world opens, and the event that tells plug-ins the game's prefabs are there.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Makes, keeps and registers custom prefabs.</summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private static GameObject _container;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get { return _instance ?? (_instance = new PrefabManager()); } }

        /// <summary>Raised each time a world's prefabs (ZNetScene and ObjectDB) are there to clone and look up.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The inactive holder of the templates: nothing under it wakes or shows in the world.</summary>
        internal static Transform Container
        {
            get
            {
                if (!_container)
                {
                    _container = new GameObject("_JotunnPrefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        /// <summary>A custom prefab of that name, else the game's networked prefab, else the game's item.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out GameObject own) && own) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public void AddPrefab(GameObject prefab)
        {
            AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>Keeps the prefab under its name and registers it in the open world's scene; a name taken is refused.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab?.Prefab;
            if (!prefab)
            {
                Main.Logger.LogWarning("A custom prefab without a GameObject is left out.");
                return;
            }
            if (_prefabs.TryGetValue(prefab.name, out GameObject had) && had && had != prefab)
            {
                Main.Logger.LogWarning("A custom prefab named " + prefab.name + " already exists; the new one is left out.");
                return;
            }
            _prefabs[prefab.name] = prefab;
            Register(prefab);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Main.Logger.LogWarning("No prefab named " + baseName + " to clone " + name + " from.");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        /// <summary>A copy of the prefab under the new name, kept inactive out of the world until it is added.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            GameObject clone = Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>An empty template, with a ZNetView when asked so the world can save its copies.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject made = new GameObject(name);
            made.transform.SetParent(Container, false);
            if (addZNetView) made.AddComponent<ZNetView>().m_persistent = true;
            return made;
        }

        /// <summary>The host calls this when a world's scene and item database exist.</summary>
        internal static void RaiseVanillaPrefabsAvailable()
        {
            foreach (GameObject prefab in Instance._prefabs.Values)
            {
                if (prefab) Register(prefab);
            }
            ItemManager.Instance.RegisterAll();
            Raise(OnVanillaPrefabsAvailable, "OnVanillaPrefabsAvailable");
        }

        // Each handler has its own try, so one that throws does not keep the rest from hearing it.
        internal static void Raise(Action handlers, string what)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Main.Logger.LogError("A handler of " + what + " failed: " + e); }
            }
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject had) && had == prefab) return;
            scene.m_prefabs.Remove(had);
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }
}
