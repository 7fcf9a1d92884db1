// Stand-in for the game engine's physics types; no physics engine runs: the terrain is met by downward rays, and colliders, as points at their objects' places, by sphere queries.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        /// <summary>Ground height at a point, set by the world that has terrain; null while there is none.</summary>
        public static System.Func<Vector3, float> TerrainHeight;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            if (TerrainHeight == null || direction.y >= 0f || (layerMask & LayerMask.GetMask("terrain")) == 0) return false;
            float drop = origin.y - TerrainHeight(origin), distance = drop / -direction.normalized.y;
            if (drop < 0f || distance > maxDistance) return false;
            hit.point = origin + direction.normalized * distance;
            hit.point.y = TerrainHeight(hit.point);
            hit.normal = Vector3.up;
            // hit.collider stays null, unlike Unity, which sets it to the collider the ray struck.
            hit.distance = distance;
            return true;
        }
        /// <summary>
        /// This always reports no hits and leaves results untouched, unlike Unity, which fills
        /// results with the colliders the ray meets.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) => 0;
        /// <summary>
        /// This always returns false, unlike Unity, which tests the segment against colliders on
        /// the mask's layers.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => false;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) => false;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>The live colliders on the mask's layers whose object stands within the radius; triggers only when asked.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var go in GameObject.all)
                if (go.activeInHierarchy && (layerMask & 1 << go.layer) != 0)
                    foreach (var c in go.GetComponents<Collider>())
                        if (n < results.Length && c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide) && Vector3.Distance(c.transform.position, position) <= radius) results[n++] = c;
            return n;
        }
        public static void SyncTransforms() { }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// These are zero-size bounds at the object's position, unlike Unity, which gives the box
        /// enclosing the collider's shape in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - position);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Bounds b)
        {
            Vector3 lo = Vector3.Min(min, b.min), hi = Vector3.Max(max, b.max);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
    }

    // Layers by name: index 0 is "Default"; the rest are the names the plug-in's masks use, in a fixed order.
    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "item", "piece", "terrain", "static_solid", "Default_small", "piece_nonsolid", "vehicle" };
        public static int NameToLayer(string name) => System.Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }
}
