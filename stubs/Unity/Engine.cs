// Stand-in only (no counterpart in Unity), written for this project: the host side of the stand-in engine.
// It keeps every live object, calls the MonoBehaviour messages and runs frames when the host asks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Runs the stand-in engine: Frame runs one frame, Run runs frames for a time, Reset clears the scene.</summary>
    public static class Engine
    {
        private static readonly List<Object> all = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float due)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static int suspended;

        /// <summary>Runs one frame: pending Starts, Updates, coroutines, LateUpdates, the destroy queue; then time moves on.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            MonoBehaviour[] snapshot = behaviours.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator routine)
                    {
                        b.StartCoroutine(routine);
                    }
                }
            }
            Each(snapshot, "Update");
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.coroutines.Count > 0 && !b.isDestroyed && b.gameObject.activeInHierarchy)
                {
                    foreach (Coroutine c in b.coroutines.ToArray())
                    {
                        if (c.LastFrame != Time.frameCount)
                        {
                            c.Step();
                        }
                    }
                    b.coroutines.RemoveAll(c => c.IsDone);
                }
            }
            Each(snapshot, "LateUpdate");
            float end = Time.time + Time.deltaTime;
            foreach (var item in destroyQueue.ToArray())
            {
                if (item.due <= end)
                {
                    destroyQueue.Remove(item);
                    DestroyNow(item.target);
                }
            }
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.frameCount++;
            Input.EndFrame();
            all.RemoveAll(o => o.isDestroyed);
            behaviours.RemoveAll(o => o.isDestroyed);
        }

        /// <summary>Runs frames of dt seconds until the given time has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Frame(dt);
            }
        }

        /// <summary>Destroys every object at once and sets time and input back to their start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in all.OfType<GameObject>().Where(g => !g.isDestroyed && g.transform.parent == null).ToArray())
            {
                DestroyNow(go);
            }
            foreach (Object o in all)
            {
                o.isDestroyed = true;
            }
            all.Clear();
            behaviours.Clear();
            destroyQueue.Clear();
            Time.time = Time.unscaledTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Input.ResetAll();
        }

        internal static void Register(Object o) => all.Add(o);

        internal static IEnumerable<T> Live<T>(bool includeInactive) => Live(typeof(T), includeInactive).Cast<T>();

        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            // Indexed, so objects made while a caller walks the result are seen and nothing is copied.
            for (int i = 0; i < all.Count; i++)
            {
                Object o = all[i];
                if (o.isDestroyed || !type.IsInstanceOfType(o))
                {
                    continue;
                }
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (!includeInactive && go != null && !go.activeInHierarchy)
                {
                    continue;
                }
                yield return o;
            }
        }

        /// <summary>Holds back Awake and OnEnable while a copy is being filled in.</summary>
        internal static void Suspend() => suspended++;

        internal static void Resume() => suspended--;

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (suspended == 0 && mb.gameObject.activeInHierarchy)
                {
                    Wake(mb);
                }
            }
        }

        internal static void HierarchyActivated(GameObject go, bool nowActive)
        {
            if (suspended > 0)
            {
                return;
            }
            foreach (MonoBehaviour mb in Behaviours(go))
            {
                if (nowActive)
                {
                    Wake(mb);
                }
                else if (mb.awoken && mb.enabled)
                {
                    Send(mb, "OnDisable");
                    mb.StopAllCoroutines();
                }
            }
        }

        /// <summary>Wakes every behaviour of a finished copy whose object is active.</summary>
        internal static void WakeTree(GameObject go)
        {
            if (go.activeInHierarchy)
            {
                foreach (MonoBehaviour mb in Behaviours(go))
                {
                    Wake(mb);
                }
            }
        }

        /// <summary>
        /// Unity calls neither Awake nor OnEnable or OnDisable on a behaviour whose GameObject is
        /// inactive. This stub differs: it sends Awake to a behaviour not yet awoken whatever its
        /// object's state. It also sends OnEnable or OnDisable to an awoken behaviour even when its
        /// object is inactive.
        /// </summary>
        internal static void EnabledChanged(MonoBehaviour mb, bool value)
        {
            if (!mb.awoken)
            {
                Wake(mb);
            }
            else
            {
                Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        internal static void QueueDestroy(Object o, float delay) => destroyQueue.Add((o, Time.time + delay));

        /// <summary>
        /// Unity refuses to destroy a Transform and logs an error. This stub does nothing and logs
        /// nothing when given one.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (o.isDestroyed)
            {
                return;
            }
            if (o is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    foreach (MonoBehaviour mb in Behaviours(go))
                    {
                        if (mb.awoken && mb.enabled)
                        {
                            Send(mb, "OnDisable");
                        }
                    }
                }
                DestroyTree(go);
                go.transform.DetachFromParent();
            }
            else if (o is Component c && !(o is Transform))
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken && mb.isActiveAndEnabled)
                    {
                        Send(mb, "OnDisable");
                    }
                    if (mb.awoken)
                    {
                        Send(mb, "OnDestroy");
                    }
                    mb.StopAllCoroutines();
                }
                c.gameObject?.components.Remove(c);
                c.isDestroyed = true;
            }
            else if (!(o is Component))
            {
                o.isDestroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken)
                    {
                        Send(mb, "OnDestroy");
                    }
                    mb.StopAllCoroutines();
                }
                c.isDestroyed = true;
            }
            go.isDestroyed = true;
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && !mb.isDestroyed && mb.gameObject.activeInHierarchy)
            {
                Send(mb, "OnEnable");
            }
        }

        /// <summary>Behaviours of go and of its children that are active (all when go itself is being switched).</summary>
        private static IEnumerable<MonoBehaviour> Behaviours(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.isDestroyed)
                {
                    yield return mb;
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    foreach (MonoBehaviour mb in Behaviours(child.gameObject))
                    {
                        yield return mb;
                    }
                }
            }
        }

        private static void Each(MonoBehaviour[] snapshot, string message)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (b.started && b.isActiveAndEnabled)
                {
                    Send(b, message);
                }
            }
        }

        /// <summary>Calls the named parameterless method of the behaviour's type (private ones too), logging what it throws.</summary>
        private static object Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
