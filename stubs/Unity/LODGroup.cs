// Stand-in for UnityEngine's LODGroup and LOD (Unity engine, not available here), written for this project:
// a group holds its levels of detail, each with its renderers.
using System;

namespace UnityEngine
{
    /// <summary>One level of detail: its renderers and the screen height below which the next one shows.</summary>
    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    /// <summary>The levels of detail of a model.</summary>
    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] levels) => lods = (LOD[])levels.Clone();
    }
}
