// Stand-in for UnityEngine's LayerMask (Unity engine, not available here), written for this project:
// layer names get their numbers from a fixed table of the built-in ones, then the next free number as asked.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A set of layers as bits.</summary>
    public struct LayerMask
    {
        private static readonly List<string> names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", ""
        };

        /// <summary>The layer's number; a name never asked before gets the next free one (-1 when none is left).</summary>
        public static int NameToLayer(string layerName)
        {
            int i = names.IndexOf(layerName);
            if (i >= 0 && !string.IsNullOrEmpty(layerName))
            {
                return i;
            }
            if (string.IsNullOrEmpty(layerName) || names.Count >= 32)
            {
                return -1;
            }
            names.Add(layerName);
            return names.Count - 1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
