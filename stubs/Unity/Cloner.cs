// Stand-in only (no counterpart in Unity), written for this project: the copying behind Object.Instantiate.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Copies a GameObject with its components and children, or a single asset object.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Type type = original.GetType();
                Object copy;
                if (type.GetConstructor(new[] { type }) != null)
                {
                    copy = (Object)Activator.CreateInstance(type, original);
                }
                else
                {
                    copy = (Object)Activator.CreateInstance(type, true);
                    CopyFields(original, copy, new Dictionary<Object, Object>());
                }
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            Engine.Suspend();
            GameObject clone;
            try
            {
                clone = CopyTree(sourceGo, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                {
                    if (pair.Key is Component)
                    {
                        CopyFields(pair.Key, pair.Value, map);
                    }
                }
                clone.name = sourceGo.name + "(Clone)";
                Transform t = clone.transform;
                if (pose.HasValue)
                {
                    t.SetParent(parent, false);
                    t.position = pose.Value.position;
                    t.rotation = pose.Value.rotation;
                }
                else
                {
                    t.SetParent(parent, worldPositionStays);
                    if (worldPositionStays)
                    {
                        t.position = sourceGo.transform.position;
                        t.rotation = sourceGo.transform.rotation;
                    }
                }
            }
            finally
            {
                Engine.Resume();
            }
            Engine.WakeTree(clone);
            return original is GameObject ? clone : map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform st = source.transform;
            var copy = new GameObject(source.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActive(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            map[st] = copy.transform;
            foreach (Component c in source.components)
            {
                if (!(c is Transform) && !c.isDestroyed)
                {
                    map[c] = copy.AddComponent(c.GetType());
                }
            }
            foreach (Transform child in st.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>Copies every instance field (public, private and inherited); references into the copied tree
        /// are pointed at their copies.</summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Unity's Instantiate copies only serialized fields, meaning public ones and those
            // marked SerializeField, and leaves other private fields at their initial values. This
            // stub copies every instance field, including private and non-serialized ones, so a
            // clone here can carry state it would not get in Unity.
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Component) || t == typeof(MonoBehaviour) || (t == typeof(Transform) && !f.Name.Contains("k__")))
                    {
                        continue;
                    }
                    object value = f.GetValue(from);
                    if (!(value is System.Collections.IDictionary))
                    {
                        f.SetValue(to, CopyValue(value, map));
                    }
                }
            }
        }

        /// <summary>Objects of the copied tree become their copies; arrays and lists are copied so that the copy does
        /// not share them with the original. Dictionaries are not copied: as in Unity, they are not saved state, so the
        /// copy keeps the one its constructor made.</summary>
        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy.GetValue(i) is Object item && map.TryGetValue(item, out Object m))
                        {
                            copy.SetValue(m, i);
                        }
                    }
                    return copy;
                case System.Collections.IList _ when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (System.Collections.IList)Activator.CreateInstance(value.GetType(), value);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is Object element && map.TryGetValue(element, out Object mappedElement))
                        {
                            list[i] = mappedElement;
                        }
                    }
                    return list;
                // Unity serializes fields holding Serializable class objects by value, so its
                // clone gets its own instance. Here such objects are shared between original and
                // copy, like every other reference that points outside the copied tree.
                default:
                    return value;
            }
        }
    }
}
