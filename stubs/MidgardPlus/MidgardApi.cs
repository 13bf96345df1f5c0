// Stand-in for the MidgardPlus main mod's MidgardApi (the main mod is not available here): the
// contract an add-on registers against, the coroutine runner and the local player's arrival.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>
    /// The front door of the main mod's API: add-ons register here, and get their coroutines run
    /// and their word of the local player's spawn.
    /// </summary>
    public static class MidgardApi
    {
        /// <summary>The API's major version; an add-on asking for another one is refused.</summary>
        public static int Major { get; set; } = 1;

        /// <summary>The newest API version served; an add-on asking for a newer one is refused.</summary>
        public static int Version { get; set; } = 5;

        /// <summary>Add-ons registered so far, by GUID, with their titles.</summary>
        public static readonly Dictionary<string, string> AddOns = new Dictionary<string, string>();

        internal static readonly ManualLogSource Log = new ManualLogSource("MidgardPlus");

        /// <summary>Raised once each time a local player has spawned.</summary>
        public static event Action<Player> LocalPlayerReady;

        private static Runner _runner;

        /// <summary>
        /// Registers an add-on that needs the given API major and version. False, with the reason
        /// in refused, when this API cannot serve it.
        /// </summary>
        public static bool Register(string guid, string title, int major, int version, out string refused)
        {
            refused = null;
            if (major != Major)
            {
                refused = title + " needs the MidgardPlus API " + major + ".x, and this MidgardPlus serves " + Major + "." + Version + ".";
            }
            else if (version > Version)
            {
                refused = title + " needs the MidgardPlus API " + major + "." + version + " or newer, and this MidgardPlus serves " + Major + "." + Version + ".";
            }
            else if (string.IsNullOrEmpty(guid))
            {
                refused = "An add-on without a GUID cannot register.";
            }
            if (refused != null)
            {
                Log.LogWarning(refused);
                return false;
            }
            AddOns[guid] = title;
            MidgardHooks.Apply();
            MidgardItems.Apply();
            EnsureRunner();
            Log.LogInfo("Add-on " + title + " (" + guid + ") registered on API " + major + "." + version + ".");
            return true;
        }

        /// <summary>Runs a coroutine on the main mod's runner; a step that throws is logged and ends it.</summary>
        public static Coroutine Run(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            return EnsureRunner().StartCoroutine(Guarded(routine));
        }

        /// <summary>
        /// Whether the main mod asks the add-on's setting at this path ("Section/Key") to stand
        /// aside, as listed in midgardplus.cfg.
        /// </summary>
        public static bool IsSteppedAside(string path)
        {
            string listed = MidgardConfig.Entry("Add-ons", "Stepped aside", "",
                "Add-on settings (Section/Key, comma-separated) that the main mod asks to stand aside.").Value;
            return !string.IsNullOrEmpty(path) && listed.Split(',').Any(p => p.Trim() == path);
        }

        private static IEnumerator Guarded(IEnumerator routine)
        {
            while (true)
            {
                object step;
                try
                {
                    if (!routine.MoveNext())
                    {
                        yield break;
                    }
                    step = routine.Current;
                }
                catch (Exception ex)
                {
                    Log.LogError("A routine run for an add-on failed: " + ex);
                    yield break;
                }
                yield return step;
            }
        }

        private static Runner EnsureRunner()
        {
            if (_runner == null)
            {
                GameObject host = new GameObject("MidgardPlus");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _runner = host.AddComponent<Runner>();
            }
            return _runner;
        }

        /// <summary>The main mod's object: runs routines, holds the HUD bars and watches for the local player.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private Player _seen;

            private void Update()
            {
                BarApi.Draw(transform);
                Player now = Player.m_localPlayer;
                if (ReferenceEquals(now, _seen))
                {
                    return;
                }
                _seen = now;
                if (now == null || LocalPlayerReady == null)
                {
                    return;
                }
                // One listener that throws does not keep the word from the others.
                foreach (Action<Player> listener in LocalPlayerReady.GetInvocationList())
                {
                    try { listener(now); }
                    catch (Exception ex) { Log.LogError("A listener of the local player's spawn failed: " + ex); }
                }
            }
        }
    }
}
