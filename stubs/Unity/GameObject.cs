// Stand-in for UnityEngine's GameObject (Unity engine, not available here), written for this project:
// holds its components (the Transform first), its active state, layer and tag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>An object in the scene: a Transform plus the components added to it.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>Set on objects loaded from an asset bundle: they are templates outside the scene, so they take
        /// no part in the frame loop and finds; their copies do.</summary>
        internal bool isAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.Attach(this);
            this.components.Add(t);
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => (Transform)components[0];

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !isDestroyed && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>Turns the object on or off; behaviours below it get their Awake, OnEnable or OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            active = value;
            if (wasActive != activeInHierarchy)
            {
                Engine.HierarchyActivated(this, !wasActive);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                return componentType == typeof(RectTransform) ? transform.ToRect() : transform;
            }
            foreach (Type required in RequireComponent.Of(componentType))
            {
                if (GetComponent(required) == null)
                {
                    AddComponent(required);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.isDestroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>() => Own(typeof(T)).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Below(typeof(T), includeInactive).Cast<T>());
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Above(typeof(T), includeInactive).Cast<T>().ToArray();

        public static GameObject Find(string name)
        {
            return Engine.Live<GameObject>(false).FirstOrDefault(g => g.name == name && g.transform.parent == null)
                ?? Engine.Live<GameObject>(false).FirstOrDefault(g => g.name == name);
        }

        /// <summary>Makes an object with a mesh, a renderer and a collider of the primitive's kind.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is a new Mesh that has only a name, while Unity assigns the built-in
            // primitive's mesh with its geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // Cylinder, Plane and Quad all get a BoxCollider in this stub, while Unity gives a
                // Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider.
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        private IEnumerable<Component> Own(Type type) => components.Where(c => !c.isDestroyed && type.IsInstanceOfType(c));

        private IEnumerable<Component> Below(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            foreach (Component c in Own(type))
            {
                yield return c;
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    foreach (Component c in child.gameObject.Below(type, includeInactive))
                    {
                        yield return c;
                    }
                }
            }
        }

        private IEnumerable<Component> Above(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    foreach (Component c in t.gameObject.Own(type))
                    {
                        yield return c;
                    }
                }
            }
        }
    }

    /// <summary>Kinds of primitive made by GameObject.CreatePrimitive.</summary>
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }
}
