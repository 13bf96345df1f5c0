// Stand-in for UnityEngine's Rigidbody (Unity engine, not available here), written for this project:
// holds its physical values; the stand-in does not simulate bodies.
namespace UnityEngine
{
    /// <summary>A physical body's settings and velocity.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 angularVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public bool isKinematic { get; set; }

        public bool detectCollisions { get; set; } = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }
}
