// Stand-in for UnityEngine's physics: colliders and rigidbodies hold their state and forces change
// velocity; there is no geometry, so every ray and line cast hits nothing.
namespace UnityEngine
{
    public enum ForceMode { VelocityChange = 2 }
    public enum RigidbodyInterpolation { Interpolate }
    public enum CollisionDetectionMode { ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Collider : Component
    {
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public class SphereCollider : Collider
    {
    }

    public class Joint : Component
    {
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;

        public Vector3 position => transform.position;

        // Kinematic bodies ignore forces, as in Unity; a velocity change adds as it is.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The mode is not read: the vector is always added to the velocity as a VelocityChange
            // would be, while Unity divides a Force or Impulse by mass.
            if (!isKinematic) linearVelocity += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic) angularVelocity += torque;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    }
}
