// Stand-in for Unity's physics queries (UnityEngine): rays, lines, sphere casts and overlaps are
// tested against the enabled BoxColliders in the scene (axis-aligned boxes from the transform's
// position and scale and the collider's center and size), honouring the layer mask.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Colliders other than boxes report a box built from the transform's position and scale,
        /// where Unity measures the collider's own shape.
        /// </summary>
        public Bounds bounds => this is BoxCollider box ? box.World() : new Bounds(transform.position, transform.lossyScale);
    }
    /// <summary>A player's mover; it moves nothing itself.</summary>
    public class CharacterController : Collider
    {
        public Vector3 velocity { get; set; }
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 velocity { get; set; }
        /// <summary>Only an impulse or a velocity change is kept, as velocity (unit mass); nothing moves the body.</summary>
        public void AddForce(Vector3 force, ForceMode mode) { if (mode == ForceMode.Impulse || mode == ForceMode.VelocityChange) velocity += force; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal Bounds World()
        {
            Vector3 s = Vector3.Scale(transform.lossyScale, size);
            return new Bounds(transform.TransformPoint(center), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
    public class MeshCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names are fixed here, where Unity reads them from the project's settings.
        /// </summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser", "Vehicle" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int NameToLayer(string name) => System.Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>
        /// Only box colliders take part, so sphere, capsule and mesh colliders are never hit or
        /// overlapped, unlike in Unity.
        /// </summary>
        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled && (mask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Slab test of a ray against a box, grown by radius; gives entry distance and face normal.
        /// A ray that starts inside or on the box misses it, as in Unity.</summary>
        private static bool Cast(Bounds b, Vector3 o, Vector3 d, float radius, float max, out float dist, out Vector3 normal)
        {
            // Growing the box by the radius squares off its edges and corners. A sphere cast can
            // therefore hit near a corner where Unity's rounded sweep would pass by.
            Vector3 lo = b.min - Vector3.one * radius, hi = b.max + Vector3.one * radius;
            float tmin = 0f, tmax = max; normal = -d; dist = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = o[axis], da = d[axis];
                if (Mathf.Abs(da) < 1e-8f) { if (oa < lo[axis] || oa > hi[axis]) return false; continue; }
                float t1 = (lo[axis] - oa) / da, t2 = (hi[axis] - oa) / da;
                float sign = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; sign = 1f; }
                if (t1 > tmin) { tmin = t1; normal = Vector3.zero; normal[axis] = sign; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return tmin > 0f;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = float.MaxValue;
            foreach (var box in Boxes(layerMask, q))
                if (Cast(box.World(), origin, d, radius, maxDistance, out float dist, out Vector3 n) && dist < best)
                {
                    best = dist;
                    // The point is the sphere's centre at contact, not the contact point on the
                    // collider that Unity reports. For a ray the two are the same.
                    hitInfo = new RaycastHit { point = origin + d * dist, normal = n, distance = dist, collider = box };
                }
            return best < float.MaxValue;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
            => Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, DefaultRaycastLayers);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
            => Boxes(layerMask, q).Where(b => (ClosestPoint(b.World(), position) - position).sqrMagnitude <= radius * radius).ToArray<Collider>();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        private static Vector3 ClosestPoint(Bounds b, Vector3 p) => Vector3.Max(b.min, Vector3.Min(b.max, p));
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }
}
