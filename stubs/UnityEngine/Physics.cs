// Stand-in for UnityEngine's PhysicsModule: colliders, Rigidbody, and queries over the live colliders' world bounds
// (boxes aligned to the world axes; no physics simulation runs).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class Collider : Component
    {
        public Collider() { }
        public Collider(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => transform.WorldBounds(LocalBounds);
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public SphereCollider() { }
        public SphereCollider(IntPtr pointer) : base(pointer) { }
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public MeshCollider() { }
        public MeshCollider(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component
    {
        public Rigidbody() { }
        public Rigidbody(IntPtr pointer) : base(pointer) { }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void WakeUp() { }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // Velocity changes at once here, and the Force and Acceleration modes scale by
            // Time.deltaTime; Unity applies forces at its next physics step.
            velocity += mode switch
            {
                ForceMode.Impulse => force / mass,
                ForceMode.VelocityChange => force,
                ForceMode.Acceleration => force * Time.deltaTime,
                _ => force / mass * Time.deltaTime,
            };
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Always the collider's own transform in this stub, whereas Unity returns the transform of
        /// the attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    public sealed class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// Triggers count only with Collide, so UseGlobal skips them here; in Unity, UseGlobal
        /// follows Physics.queriesHitTriggers, which is true by default, so triggers are hit.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
            => StandIn.Live<Collider>(false).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        // Hits of a ray against the colliders' world boxes, nearest first.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
            {
                Bounds b = c.bounds;
                float tMin = 0f, tMax = maxDistance; int axis = -1; float sign = 0f;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                    if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) miss = true; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d; float s = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                    if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                    tMax = Math.Min(tMax, t2);
                    if (tMin > tMax) miss = true;
                }
                if (miss || axis < 0) continue;   // a ray starting inside a collider does not hit it, as in Unity
                var n = Vector3.zero; n[axis] = sign;
                hits.Add(new RaycastHit { point = origin + dir * tMin, normal = n, distance = tMin, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).FirstOrDefault();
            return hitInfo.collider != null;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Il2CppArrayBase<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => StandIn.Array(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction));

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Colliders whose world box comes within radius of position.
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => (Vector3.Max(c.bounds.min, Vector3.Min(position, c.bounds.max)) - position).sqrMagnitude <= radius * radius).ToArray();
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius)
            => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
