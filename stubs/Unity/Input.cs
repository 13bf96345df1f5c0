// Stand-in for UnityEngine's Input (Unity engine, not available here), written for this project:
// answers from the keys the host holds; Press, Release and Tap are the host's side.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keyboard and mouse state, set by the host between frames.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        /// <summary>Host: holds a key down; GetKeyDown answers true during the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            if (held.Add(key))
            {
                down.Add(key);
            }
        }

        /// <summary>Host: lets a held key go; GetKeyUp answers true during the next frame.</summary>
        public static void Release(KeyCode key)
        {
            if (held.Remove(key))
            {
                up.Add(key);
            }
        }

        /// <summary>Host: presses the keys together for one frame, then lets them go.</summary>
        public static void Tap(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
            {
                Press(key);
                tapped.Add(key);
            }
        }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode key in tapped)
            {
                Release(key);
            }
            tapped.Clear();
        }

        internal static void ResetAll()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            tapped.Clear();
            axes.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
