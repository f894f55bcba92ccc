// Stand-in for the Unity engine: colliders, rigid bodies, the player's controller and camera, and
// line and ray casts against enabled, solid box colliders of active objects, as axis-aligned boxes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        internal Vector3 Min => transform.position + center - size / 2f;
        internal Vector3 Max => transform.position + center + size / 2f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public sealed class CharacterController : Collider
    {
        public float height = 2f;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public sealed class Camera : Behaviour
    {
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            float length = (end - start).magnitude;
            return length > 0f && Cast(start, (end - start) / length, length, layerMask, queryTriggerInteraction) <= length;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 unit = direction.normalized;
            float distance = Cast(origin, unit, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = new RaycastHit { point = origin + unit * distance };
            return distance <= maxDistance;
        }

        // The distance to the nearest box the ray enters, or infinity. A ray that starts inside a box
        // does not hit that box.
        private static float Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            float nearest = float.PositiveInfinity;
            foreach (BoxCollider box in Boxes())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0
                    || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
                Vector3 min = box.Min, max = box.Max;
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float enter = 0f, exit = maxDistance;
                bool inside = true;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    inside &= o[axis] > lo[axis] && o[axis] < hi[axis];
                    if (System.Math.Abs(d[axis]) < 1e-8f)
                    {
                        if (o[axis] < lo[axis] || o[axis] > hi[axis])
                        {
                            enter = float.PositiveInfinity;
                        }
                        continue;
                    }
                    float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                }
                if (!inside && enter <= exit && enter < nearest)
                {
                    nearest = enter;
                }
            }
            return nearest;
        }

        /// <summary>Whether a standing body of this radius and height at the point overlaps static geometry.</summary>
        internal static bool Blocks(Vector3 point, float radius, float height) =>
            Boxes().Any(box => box.gameObject.isStatic && !box.isTrigger
                && point.x + radius > box.Min.x && point.x - radius < box.Max.x
                && point.z + radius > box.Min.z && point.z - radius < box.Max.z
                && point.y + height > box.Min.y && point.y < box.Max.y);

        /// <summary>
        /// The part of a sideways step such a body can take: the whole step, else its move along one
        /// axis, else none, so it slides along a box rather than stepping into it.
        /// </summary>
        internal static Vector3 Slide(Vector3 from, Vector3 step, float radius, float height)
        {
            foreach (Vector3 tried in new[] { step, new Vector3(step.x, 0f, 0f), new Vector3(0f, 0f, step.z) })
            {
                if (tried.sqrMagnitude > 1e-8f && !Blocks(from + tried, radius, height))
                {
                    return tried;
                }
            }
            return Vector3.zero;
        }

        private static IEnumerable<BoxCollider> Boxes() =>
            Object.live.OfType<BoxCollider>().Where(box => box.enabled && box.gameObject.activeInHierarchy).ToList();
    }
}
