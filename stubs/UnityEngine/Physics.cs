// Stand-in for Unity physics: colliders with box-shaped bounds, layers, a rigidbody, and queries
// over the colliders that exist, on flat ground at height 0 (the "terrain" layer).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public override Bounds bounds => new Bounds(transform.position + new Vector3(0f, height * 0.5f, 0f),
            new Vector3(radius * 2f, height, radius * 2f));
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public static class LayerMask
    {
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Default_small", "Water", "UI", "effect", "static_solid",
            "piece", "character", "character_net", "character_ghost", "terrain", "vehicle", "item", "piece_nonsolid"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public static class Physics
    {
        private static bool Hits(Collider collider, int layerMask, QueryTriggerInteraction triggers) =>
            collider && collider.enabled && (layerMask & 1 << collider.gameObject.layer) != 0 &&
            !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var count = 0;
            foreach (var collider in Engine.FindAll<Collider>())
            {
                if (count == results.Length) break;
                // Distance is measured to the collider's axis-aligned box, so a capsule counts as
                // its bounding box. Unity tests the real shape.
                if (Hits(collider, layerMask, queryTriggerInteraction) &&
                    (collider.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    results[count++] = collider;
            }
            return count;
        }

        /// <summary>Casts against the colliders' boxes and the flat ground; the nearest hit wins.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            var best = maxDistance;
            var found = false;
            if ((layerMask & 1 << LayerMask.NameToLayer("terrain")) != 0 && dir.y < 0f && origin.y >= 0f)
            {
                var distance = origin.y / -dir.y;
                if (distance <= best)
                {
                    best = distance; found = true;
                    hitInfo = new RaycastHit { point = origin + dir * distance, normal = Vector3.up };
                }
            }
            foreach (var collider in Engine.FindAll<Collider>())
            {
                if (!Hits(collider, layerMask, queryTriggerInteraction)) continue;
                var box = collider.bounds;
                // Slab test against the axis-aligned box.
                float near = 0f, far = best;
                var hitNormal = Vector3.zero;
                var hit = true;
                for (var axis = 0; axis < 3 && hit; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                    float lo = axis == 0 ? box.min.x : axis == 1 ? box.min.y : box.min.z;
                    float hi = axis == 0 ? box.max.x : axis == 1 ? box.max.y : box.max.z;
                    if (Math.Abs(d) < 1e-8f) { hit = o >= lo && o <= hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    var normal = axis == 0 ? new Vector3(-Math.Sign(d), 0, 0) : axis == 1 ? new Vector3(0, -Math.Sign(d), 0) : new Vector3(0, 0, -Math.Sign(d));
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    // Because near starts at 0, a ray that begins inside a box hits it at distance
                    // 0. Unity ignores colliders that contain the ray's origin.
                    if (t1 > near) { near = t1; hitNormal = normal; }
                    far = Math.Min(far, t2);
                    hit = near <= far;
                }
                if (!hit || near > best) continue;
                best = near; found = true;
                hitInfo = new RaycastHit { point = origin + dir * near, normal = hitNormal == Vector3.zero ? Vector3.up : hitNormal, collider = collider };
            }
            return found;
        }

        /// <summary>True when a collider's box comes within radius of the segment between the two points.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var collider in Engine.FindAll<Collider>())
            {
                if (!Hits(collider, layerMask, queryTriggerInteraction)) continue;
                var box = collider.bounds;
                // Only nine evenly spaced points on the segment are tested, so a thin box lying
                // between two samples can be missed. Unity sweeps the whole capsule.
                for (var step = 0; step <= 8; step++)
                {
                    var point = start + (end - start) * (step / 8f);
                    if ((box.ClosestPoint(point) - point).sqrMagnitude <= radius * radius) return true;
                }
            }
            return false;
        }
    }
}
