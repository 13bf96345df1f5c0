// Stand-in for UnityEngine's LODGroup and LOD (Unity engine, not available here), written for this project:
// a group holds its levels of detail, each with its renderers (none until levels are given).
using System;

namespace UnityEngine
{
    /// <summary>One level of detail: its renderers.</summary>
    [Serializable]
    public struct LOD
    {
        public Renderer[] renderers;
    }

    /// <summary>The levels of detail of a model.</summary>
    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }
}
