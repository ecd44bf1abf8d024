// Stand-in for Unity's physics queries (UnityEngine): rays and lines against the enabled box
// colliders of the scene (as world-aligned boxes), by layer mask, skipping triggers when told.
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Behaviour
    {
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// This is the world-aligned box around the rotated collider, as Unity's Collider.bounds
        /// is. Raycast here also tests this box, where Unity tests the rotated box itself.
        /// </summary>
        public override Bounds bounds => Physics.WorldBox(transform, center, size);
    }

    public static class Physics
    {
        /// <summary>The world-aligned box around a local box of a transform.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            hit.distance = float.MaxValue;
            Vector3 d = direction.normalized;
            // Only box colliders take part, whereas Unity's queries hit every collider type.
            foreach (BoxCollider c in Object.FindObjectsOfType<BoxCollider>().Where(c => c.enabled))
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                if (b.Contains(origin) || !Slab(origin, d, b, out float t) || t > maxDistance || t >= hit.distance) continue;
                hit = new RaycastHit { point = origin + d * t, distance = t, collider = c };
            }
            return hit.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, query);

        // distance along the ray to where it enters the box
        private static bool Slab(Vector3 o, Vector3 d, Bounds b, out float near)
        {
            near = 0f;
            float far = float.MaxValue;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(dd[i]) < 1e-8f)
                {
                    if (oo[i] < lo[i] || oo[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            return near <= far;
        }
    }
}
