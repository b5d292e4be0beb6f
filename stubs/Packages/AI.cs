// Stand-in for Unity's navigation (UnityEngine.AI): no NavMesh is baked here, so queries find nothing and agents stay off the mesh, as in a level without one.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            return false;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        /// <summary>
        /// Every agent query is fixed at false or zero and the path methods do nothing, so callers
        /// always see an agent that is off the mesh and has no path, whatever speed or destination
        /// is set.
        /// </summary>
        public bool isOnNavMesh => false;
        public bool isOnOffMeshLink => false;
        public bool hasPath => false;
        public bool pathPending => false;
        public float remainingDistance => 0f;

        public bool SetDestination(Vector3 target) => false;
        public void ResetPath() { }
        public bool Warp(Vector3 newPosition) => false;
        public void Move(Vector3 offset) { }
    }
}
