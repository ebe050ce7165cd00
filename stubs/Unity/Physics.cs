// Stand-in for Unity physics as queries only: colliders answer by their world bounds (spheres by
// their radius), terrains by their heights. Rigidbody holds its state; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics as queries only. Colliders are tested against their world-space
    /// axis-aligned bounds, spheres by their radius, and Rigidbody only stores state that no
    /// simulation step advances.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself, creating an empty one only when none is set, whereas
        /// Unity's material property hands out a per-collider copy.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ?? (sharedMaterial = new PhysicsMaterial()); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => Physics.WorldBounds(transform, new Bounds(Vector3.zero, Vector3.one));
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        /// <summary>The first hit of a ray on this collider within maxDistance.</summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            // The box test uses the axis-aligned world bounds, so a rotated collider is hit as its
            // enclosing box. A ray starting inside reports distance 0, while Unity misses
            // colliders that contain the ray origin.
            var b = bounds;
            if (!Physics.RayBox(ray, b, out float d, out var n) || d > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this };
            return true;
        }

        internal virtual bool Overlaps(Bounds area) => bounds.Intersects(area);
        internal virtual bool OverlapsSphere(Vector3 c, float r) => bounds.SqrDistance(c) <= r * r;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Physics.WorldBounds(transform, new Bounds(center, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f);
        internal override bool OverlapsSphere(Vector3 c, float r) => (c - transform.TransformPoint(center)).magnitude <= r + WorldRadius;
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            var c = transform.TransformPoint(center); float r = WorldRadius;
            var oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (disc < 0f) return false;
            float d = -b - Mathf.Sqrt(disc);
            // A ray starting inside the sphere gives a hit at distance 0 here, while Unity's
            // raycast does not report colliders that contain the origin.
            if (d < 0f) d = q <= 0f ? 0f : -1f;
            if (d < 0f || d > maxDistance) return false;
            var p = ray.GetPoint(d);
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = d, collider = this };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return Physics.WorldBounds(transform, new Bounds(center, size));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public override Bounds bounds => Physics.WorldBounds(transform, sharedMesh != null ? sharedMesh.bounds : new Bounds());
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // Velocity changes at once here, while Unity accumulates forces and applies them at
            // the next physics step.
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector3 relativeVelocity { get; set; }
        public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            var m = t.localToWorldMatrix;
            var c = local.center; var e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        internal static bool RayBox(Ray ray, Bounds b, out float dist, out Vector3 normal)
        {
            float tmin = 0f, tmax = float.MaxValue; dist = 0f; normal = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], mn = b.min[i], mx = b.max[i];
                if (Mathf.Abs(d) < 1e-8f) { if (o < mn || o > mx) return false; continue; }
                float t1 = (mn - o) / d, t2 = (mx - o) / d;
                var n = Vector3.zero; n[i] = -Mathf.Sign(d);
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tmin) { tmin = t1; normal = n; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return true;
        }

        /// <summary>
        /// UseGlobal is treated like Ignore here, so triggers are skipped by default. Unity's
        /// default queriesHitTriggers setting lets queries hit them.
        /// </summary>
        static bool Accepts(Collider c, int mask, QueryTriggerInteraction q)
            => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
               && (!c.isTrigger || q == QueryTriggerInteraction.Collide);

        static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => Accepts(c, mask, q));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in All(layerMask, q))
                if (c.Raycast(ray, out var h, maxDistance)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => All(layerMask, q).Where(c => c.OverlapsSphere(position, radius)).ToArray();
        /// <summary>
        /// orientation is ignored, so the box is always tested as axis-aligned.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => All(layerMask, q).Where(c => c.Overlaps(new Bounds(center, halfExtents * 2f))).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var b = new Bounds(point0, Vector3.zero);
            b.Encapsulate(point1);
            b.Expand(radius * 2f);
            return All(layerMask, q).Where(c => c.Overlaps(b)).ToArray();
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { IgnoredPairs.Add((a, b)); IgnoredPairs.Add((b, a)); }
            else { IgnoredPairs.Remove((a, b)); IgnoredPairs.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => IgnoredPairs.Contains((a, b));
        public static void SyncTransforms() { }
    }
}
