// Stand-in for Unity's navigation (UnityEngine.AI): the walkable areas are the top faces of boxes
// that the world declares; SamplePosition finds the nearest walkable point within a radius, and an
// agent walks straight toward its destination at its speed each frame, over walkable ground only.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>The walkable areas: the top face of each box. The world declares them.</summary>
        public static readonly List<Bounds> Walkable = new List<Bounds>();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            hit.distance = float.MaxValue;
            foreach (Bounds b in Walkable)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, distance = d, hit = true };
            }
            return hit.hit;
        }

        /// <summary>The height of the walkable ground under a point, within a step of its height.</summary>
        internal static bool GroundAt(Vector3 p, out float y)
        {
            y = p.y;
            bool found = false;
            foreach (Bounds b in Walkable)
                if (p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z && Mathf.Abs(b.max.y - p.y) < 1f
                    && (!found || Mathf.Abs(b.max.y - p.y) < Mathf.Abs(y - p.y)))
                {
                    y = b.max.y;
                    found = true;
                }
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float angularSpeed = 360f;
        public float stoppingDistance;
        private bool hasPath;
        public Vector3 destination { get; private set; }
        public Vector3 velocity { get; private set; }
        public bool isOnNavMesh => enabled && NavMesh.GroundAt(transform.position, out _);

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            return true;
        }

        private void Update()
        {
            velocity = Vector3.zero;
            if (!hasPath || !isOnNavMesh) return;
            Vector3 pos = transform.position, to = destination - pos;
            to.y = 0f;
            float left = to.magnitude;
            if (left <= stoppingDistance || left < 1e-3f) return;
            Vector3 next = pos + to / left * Mathf.Min(speed * Time.deltaTime, left);
            // the edge of the walkable ground stops it
            if (!NavMesh.GroundAt(next, out float y)) return;
            next.y = y;
            velocity = (next - pos) / Time.deltaTime;
            transform.position = next;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), angularSpeed * Time.deltaTime);
        }
    }
}
