// Stand-in for UnityEngine's MaterialPropertyBlock (Unity engine, not available here), written for this project:
// per-renderer property values, kept by the renderer that receives them.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Property values to apply over a renderer's materials.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
    }
}
