// Stand-in for Unity's NavMesh: a flat floor at y = 0 everywhere, with one agent type; paths are
// straight lines along it.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID, areaMask;
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
    }

    public class NavMeshPath
    {
        Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();
        internal void Set(Vector3[] p, NavMeshPathStatus s) { points = p; status = s; }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            // Unlike Unity, which searches the baked mesh, this succeeds whenever the height is
            // within maxDistance of zero, whatever x, z and areaMask are.
            if (Mathf.Abs(sourcePosition.y) > maxDistance) return false;
            hit = new NavMeshHit { position = Floor(sourcePosition) };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is always complete and straight, ignoring areaMask, where Unity may return
            // a bent, partial or invalid path.
            path.Set(new[] { Floor(sourcePosition), Floor(targetPosition) }, NavMeshPathStatus.PathComplete);
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        public static int GetSettingsCount() => 1;

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = 0 };

        static Vector3 Floor(Vector3 p) => new Vector3(p.x, 0f, p.z);
    }
}
