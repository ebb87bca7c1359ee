// Stand-in for Unity's physics queries: box colliders on named layers, ray casts and sphere overlaps
// over the colliders live in the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        // The layer names the game defines, by index.
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] used = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
                "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
                "character_net", "character_noenv", "vehicle", null, "smoke" };
            Array.Copy(used, names, used.Length);
        }
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
            return m;
        }
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>Centre (relative to the object) and size of the collider's box.</summary>
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// The box ignores the object's rotation and scale, unlike Unity, where bounds is the
        /// world-space box around the rotated and scaled collider; every collider here, a
        /// MeshCollider included, is this box.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position + center, size);
    }
    public partial class BoxCollider : Collider { }
    public partial class MeshCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static partial class Physics
    {
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        // Slab test of a ray against an axis-aligned box; the entry distance, or -1 for a miss.
        static float Hit(Vector3 o, Vector3 d, Bounds b, float max)
        {
            // tmin starts at zero, so a ray whose origin lies inside a box hits it at distance 0
            // in this stub, unlike Unity, where ray casts miss colliders they start inside.
            float tmin = 0f, tmax = max;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float l = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, h = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < l || oi > h) return -1f; continue; }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, q))
            {
                float t = Hit(origin, d, c.bounds, maxDistance);
                if (t >= 0f) hits.Add(new RaycastHit { point = origin + d * t, distance = t, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Live(layerMask, q).Where(c =>
            {
                Vector3 p = Vector3.Max(c.bounds.min, Vector3.Min(c.bounds.max, position));
                return (p - position).sqrMagnitude <= radius * radius;
            }).ToArray();
        }
    }
}
