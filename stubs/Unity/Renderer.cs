// Stand-in for UnityEngine's Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer and TrailRenderer (Unity engine,
// not available here), written for this project: they hold their materials and settings; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Base of everything that would draw: materials and switches.</summary>
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool ownMaterials;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(System.Collections.Generic.List<Material> m)
        {
            m.Clear();
            m.AddRange(shared);
        }

        /// <summary>This renderer's own copy of its first material, made on first use as Unity does.</summary>
        public Material material
        {
            get => materials.Length > 0 ? shared[0] : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (!ownMaterials)
                {
                    ownMaterials = true;
                    for (int i = 0; i < shared.Length; i++)
                    {
                        if (shared[i])
                        {
                            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                        }
                    }
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>Property values set over the materials, copied from the last block given.</summary>
        internal MaterialPropertyBlock PropertyBlock { get; private set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            PropertyBlock = new MaterialPropertyBlock();
            foreach (var pair in properties.values)
            {
                PropertyBlock.values[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>Draws the mesh of its MeshFilter.</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Draws a skinned mesh.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public bool updateWhenOffscreen { get; set; }

        /// <summary>Copies the mesh in its current pose into mesh (the stand-in has no skinning, so the rest pose),
        /// scaled by the object's scale when useScale.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Vector3[] points = sharedMesh != null ? sharedMesh.vertices : new Vector3[0];
            Vector3 scale = useScale ? transform.lossyScale : Vector3.one;
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = Vector3.Scale(points[i], scale);
            }
            mesh.vertices = points;
            mesh.triangles = sharedMesh != null ? (int[])sharedMesh.triangles.Clone() : new int[0];
        }
    }

    /// <summary>A line through positions.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }

        public bool useWorldSpace { get; set; } = true;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int numCapVertices { get; set; }

        public bool loop { get; set; }

        public float widthMultiplier { get; set; } = 1f;

        public LineTextureMode textureMode { get; set; }

        public LineAlignment alignment { get; set; }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < Mathf.Min(positions.Length, points.Length); i++)
            {
                points[i] = positions[i];
            }
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    /// <summary>A trail behind a moving object.</summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public float minVertexDistance { get; set; } = 0.1f;

        public int numCapVertices { get; set; }

        public LineTextureMode textureMode { get; set; }
    }

    /// <summary>Which way a line faces.</summary>
    public enum LineAlignment
    {
        View,
        TransformZ
    }

    /// <summary>How a line's texture is laid along it.</summary>
    public enum LineTextureMode
    {
        Stretch,
        Tile,
        DistributePerSegment,
        RepeatPerSegment
    }
}
