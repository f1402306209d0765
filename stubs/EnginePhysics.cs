// Stand-in for the engine's physics queries and colliders (UnityEngine): raycasts against boxes,
// spheres and capsules in the world, written for the plug-in's calls. No simulation runs; the real
// engine is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        private bool enabledField = true;
        public bool enabled { get => enabledField; set => enabledField = value; }
        public bool isTrigger;
        public Vector3 center = Vector3.zero;

        /// <summary>Distance along a unit ray in this collider's local space, or null.</summary>
        internal abstract float? LocalHit(Vector3 o, Vector3 d);

        internal bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = transform;
            Vector3 lo = t.InverseTransformPoint(ray.origin);
            Vector3 lp = t.InverseTransformPoint(ray.origin + ray.direction);
            Vector3 ld = lp - lo;
            // A ray that starts inside a shape hits it at distance 0 here, because the box
            // interval starts at 0 and the sphere returns 0. Unity's raycasts do not report a
            // collider that contains the ray's origin.
            float? lt = LocalHit(lo - center, ld);
            if (lt == null) return false;
            Vector3 world = t.TransformPoint(lo + ld * lt.Value);
            float dist = Vector3.Distance(ray.origin, world);
            if (dist > maxDistance) return false;
            // The normal is always the reversed ray direction here, not the surface normal that
            // Unity reports.
            hit = new RaycastHit { point = world, distance = dist, collider = this, normal = -ray.direction };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override float? LocalHit(Vector3 o, Vector3 d)
        {
            float tmin = 0f, tmax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float half = Mathf.Abs(size[i]) * 0.5f;
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half || o[i] > half) return null;
                    continue;
                }
                float t1 = (-half - o[i]) / d[i], t2 = (half - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return null;
            }
            return tmin;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override float? LocalHit(Vector3 o, Vector3 d) => Shapes.Sphere(o, d, radius);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>The axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction = 1;
        internal override float? LocalHit(Vector3 o, Vector3 d)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Math.Max(0f, height * 0.5f - radius);
            float? best = null;
            void Take(float? t) { if (t != null && (best == null || t < best)) best = t; }
            Take(Shapes.Sphere(o - axis * half, d, radius));
            Take(Shapes.Sphere(o + axis * half, d, radius));
            // The cylinder between the two caps.
            Vector3 op = o - axis * Vector3.Dot(o, axis), dp = d - axis * Vector3.Dot(d, axis);
            float a = Vector3.Dot(dp, dp), b = 2f * Vector3.Dot(op, dp), c = Vector3.Dot(op, op) - radius * radius;
            if (c <= 0f && Mathf.Abs(Vector3.Dot(o, axis)) <= half) Take(0f);
            else if (a > 1e-12f)
            {
                float disc = b * b - 4f * a * c;
                if (disc >= 0f)
                {
                    float t = (-b - Mathf.Sqrt(disc)) / (2f * a);
                    if (t >= 0f && Mathf.Abs(Vector3.Dot(o + d * t, axis)) <= half) Take(t);
                }
            }
            return best;
        }
    }

    internal static class Shapes
    {
        internal static float? Sphere(Vector3 o, Vector3 d, float r)
        {
            float a = Vector3.Dot(d, d), b = 2f * Vector3.Dot(o, d), c = Vector3.Dot(o, o) - r * r;
            if (c <= 0f) return 0f;
            float disc = b * b - 4f * a * c;
            if (disc < 0f || a < 1e-12f) return null;
            float t = (-b - Mathf.Sqrt(disc)) / (2f * a);
            return t >= 0f ? t : (float?)null;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        /// <summary>A unit mass: an impulse or a velocity change adds to the velocity at once.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            velocity += mode == ForceMode.VelocityChange || mode == ForceMode.Impulse ? force : force * Time.fixedDeltaTime;
        }
    }

    public static class Physics
    {
        private static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            foreach (var go in World.objects.ToList())
            {
                if (go.isDestroyed || ((1 << go.layer) & layerMask) == 0 || !go.activeInHierarchy) continue;
                foreach (var c in go.GetComponents<Collider>())
                {
                    if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                    if (c.Raycast(ray, maxDistance, out RaycastHit h)) yield return h;
                }
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            var all = Hits(ray, maxDistance, layerMask, q).OrderBy(h => h.distance).ToList();
            if (all.Count == 0) return false;
            hitInfo = all[0];
            return true;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Hits(ray, maxDistance, layerMask, q).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            Vector3 d = end - start;
            // Triggers are always skipped here, while Unity's Linecast uses the global setting,
            // which hits triggers by default.
            return Raycast(new Ray(start, d), out _, d.magnitude, layerMask, QueryTriggerInteraction.Ignore);
        }
    }
}
