// Stand-in for Valheim's ZNetScene (the game's assembly, not available here), written for this project:
// the networked prefabs by name and hash, and the live objects of the world's ZDOs. It makes the object
// of a ZDO that has none once its zone is loaded, keeps each ZDO's place in step with its object, and
// destroys objects with their ZDOs.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The world's networked prefabs and the objects made from ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The game's own prefabs, which the host gives to every scene it opens.
    internal static readonly List<GameObject> s_vanillaPrefabs = new List<GameObject>();

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(s_vanillaPrefabs);
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        // The world's objects go with the scene; their ZDOs stay until ZDOMan goes too.
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null)
            {
                Object.Destroy(view.gameObject);
            }
        }
        m_instances.Clear();
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        // Every object is simulated here for its owner, so each tells its ZDO where it is now.
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value != null)
            {
                pair.Key.SetPosition(pair.Value.transform.position);
                pair.Key.SetRotation(pair.Value.transform.rotation);
            }
        }
        CreateObjects();
    }

    // Makes the object of each ZDO that never had one, once its zone is loaded.
    private void CreateObjects()
    {
        var waiting = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.All())
        {
            if (!zdo.m_created && (ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())))
            {
                waiting.Add(zdo);
            }
        }
        foreach (ZDO zdo in waiting)
        {
            zdo.m_created = true;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                continue;
            }
            ZNetView.s_initZDO = zdo;
            GameObject made = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
            if (!made.activeSelf)
            {
                made.SetActive(true);
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;

    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    /// <summary>Destroys a networked object together with its ZDO; any other object is just destroyed.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid() && ZDOMan.instance != null)
        {
            ZDO zdo = view.GetZDO();
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go != null)
        {
            Object.Destroy(go);
        }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView held) && ReferenceEquals(held, view))
        {
            m_instances.Remove(zdo);
        }
    }

    // The ZDO is gone, so its object goes too.
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                Object.Destroy(view.gameObject);
            }
        }
    }
}
