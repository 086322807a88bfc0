// Stand-in for Unity's navigation (UnityEngine.AI): a flat navmesh on which every point lies (a
// sampled point drops onto a floor found within the sample distance below it);
// paths are straight lines, and a NavMeshAgent moves its transform toward its destination at its
// speed on each tick of the player loop.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results) { int n = System.Math.Min(results.Length, points.Length); System.Array.Copy(points, results, n); return n; }
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Always returns true, unlike Unity, which returns false when no navmesh lies within
            // maxDistance. The point drops onto a box floor below it, or else stays where it was.
            var onFloor = Physics.Raycast(sourcePosition + Vector3.up * 0.5f, Vector3.down, out var floor, maxDistance + 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            hit = new NavMeshHit { position = onFloor ? floor.point : sourcePosition, normal = Vector3.up, hit = true };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // This is always a complete two-corner straight line, where Unity routes around
            // obstacles and can report a partial or invalid path.
            path.points = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        /// <summary>The flat mesh has no edge: a ray along it never hits one.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.up, distance = (targetPosition - sourcePosition).magnitude };
            return false;
        }
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = float.PositiveInfinity };
            return false;
        }
    }

    /// <summary>Carves nothing out of the flat navmesh.</summary>
    public class NavMeshObstacle : Behaviour { }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 target;
        private bool hasPath;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// Always false here. In Unity it is true while a path is still being computed.
        /// </summary>
        public bool pathPending => false;
        public bool hasPathToFollow => hasPath;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 destination { get => hasPath ? target : transform.position; set => SetDestination(value); }
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, target) : 0f;
        public Vector3 desiredVelocity => hasPath && !isStopped ? (target - transform.position).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public bool SetDestination(Vector3 d) { target = d; hasPath = true; return true; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);
        public bool Warp(Vector3 position) { transform.position = position; hasPath = false; velocity = Vector3.zero; return true; }
        public void Move(Vector3 offset) => transform.position += offset;
        public void ResetPath() => hasPath = false;

        /// <summary>Moves the agent one tick toward its destination (called by the player loop).</summary>
        internal void Step(float dt)
        {
            // Unlike Unity's agent, this moves at a constant speed and ignores acceleration,
            // stoppingDistance, autoBraking and avoidance. It also turns at once rather than at
            // angularSpeed.
            if (!isActiveAndEnabled || !hasPath || isStopped || !updatePosition) { velocity = Vector3.zero; return; }
            Vector3 to = target - transform.position;
            float step = speed * dt;
            Vector3 move = to.magnitude <= step ? to : to.normalized * step;
            velocity = dt > 0 ? move / dt : Vector3.zero;
            transform.position += move;
            Vector3 flat = new Vector3(move.x, 0f, move.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
