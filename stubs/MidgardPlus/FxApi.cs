// Stand-in for the MidgardPlus main mod's FxApi (the main mod is not available here): shows the
// game's effect prefabs for a while, within a budget of effects alive that the effect level sets.
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>Effects shown for add-ons, and how many and how big the effect level allows.</summary>
    public static class FxApi
    {
        /// <summary>Placement that lays the effect on the ground below the point.</summary>
        public const int Ground = 1;

        private static readonly List<GameObject> Alive = new List<GameObject>();

        /// <summary>The effect level chosen in midgardplus.cfg: 0 light, 1 tame, 2 full.</summary>
        public static int Level
        {
            get { return Mathf.Clamp(MidgardConfig.Entry("Effects", "Effect level", 2, "0 light, 1 tame, 2 full effects.").Value, 0, 2); }
        }

        /// <summary>Whether one more effect may be shown now: the effects alive stay under the level's budget.</summary>
        public static bool Allow()
        {
            Alive.RemoveAll(go => !go);
            return Alive.Count < Many(40, 160);
        }

        /// <summary>A count for the effect level: the low one at light, the high one at full.</summary>
        public static int Many(int low, int high)
        {
            return Mathf.RoundToInt(Mathf.Lerp(low, high, Level / 2f));
        }

        /// <summary>A size for the effect level: the low one at light, the high one at full.</summary>
        public static float Big(float low, float high)
        {
            return Mathf.Lerp(low, high, Level / 2f);
        }

        /// <summary>
        /// Shows the game's prefab at the point, turned and scaled, for life seconds. Null when the
        /// game has no such prefab or the budget is spent.
        /// </summary>
        public static GameObject Show(string prefab, Vector3 at, Quaternion turn, float scale, float life, int place = 0)
        {
            GameObject source = !string.IsNullOrEmpty(prefab) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (source == null || !Allow())
            {
                return null;
            }
            if (place == Ground && ZoneSystem.instance != null)
            {
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            }
            GameObject made = Object.Instantiate(source, at, turn);
            made.transform.localScale = source.transform.localScale * scale;
            Alive.Add(made);
            Object.Destroy(made, Mathf.Max(0.1f, life));
            return made;
        }
    }
}
