// Stand-in for UnityEngine's Mesh and MeshFilter (Unity engine, not available here), written for this project:
// a mesh keeps its vertices and bounds; a filter holds its mesh.
namespace UnityEngine
{
    /// <summary>Geometry: vertices, triangles and the box around them.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles { get; set; } = new int[0];

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (points.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points)
            {
                b.Encapsulate(p);
            }
            bounds = b;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer shows.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
