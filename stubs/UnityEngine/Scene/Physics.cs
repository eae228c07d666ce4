// Stand-in for part of the Unity engine (not the engine): colliders, RaycastHit and Physics.Raycast against mesh triangles.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        /// <summary>The UV (channel 0) at the hit point, interpolated across the triangle.</summary>
        public Vector2 textureCoord { get; internal set; }
        internal float distance;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public Bounds bounds => Physics.WorldBounds(Shape, transform);

        internal virtual Mesh Shape => null;

        /// <summary>A ray against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return enabled && gameObject.activeInHierarchy && Physics.Hit(Shape, transform, ray, maxDistance, ref hitInfo);
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh Shape => sharedMesh;
    }

    /// <summary>
    /// Raycasts test every triangle of each enabled, active MeshCollider's mesh, read live from its transform
    /// (so SyncTransforms has nothing to do). As Unity's default, faces are hit from their front only: the side
    /// from which the triangle's corners run clockwise.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~(1 << 2), QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                var hit = default(RaycastHit);
                if (Hit(collider.Shape, collider.transform, ray, found ? hitInfo.distance : maxDistance, ref hit))
                { hitInfo = hit; found = true; }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Colliders read their transforms when cast against, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// The nearest front-facing triangle of the mesh within maxDistance. The ray is taken into the mesh's
        /// own space unnormalised, so its parameter stays the world distance.
        /// </summary>
        internal static bool Hit(Mesh mesh, Transform transform, Ray ray, float maxDistance, ref RaycastHit hit)
        {
            if (mesh == null) return false;
            var toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyVector(ray.direction);
            var v = mesh.positions;
            var tris = mesh.indices;
            int best = -1;
            float nearest = maxDistance, bestU = 0f, bestV = 0f;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                // Möller–Trumbore; det > 0 when the ray meets the clockwise (front) side
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (det <= 1e-12f) continue;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) / det;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t < 0f || t > nearest) continue;
                nearest = t; best = i; bestU = u; bestV = w;
            }
            if (best < 0) return false;
            var toWorld = transform.localToWorldMatrix;
            Vector3 wa = toWorld.MultiplyPoint3x4(v[tris[best]]), wb = toWorld.MultiplyPoint3x4(v[tris[best + 1]]),
                wc = toWorld.MultiplyPoint3x4(v[tris[best + 2]]);
            hit.distance = nearest;
            hit.point = ray.origin + ray.direction * nearest;
            hit.normal = Vector3.Cross(wb - wa, wc - wa).normalized;
            var uv = mesh.channels[0];
            if (uv != null && uv.Length == v.Length)
            {
                Vector4 ua = uv[tris[best]], ub = uv[tris[best + 1]], uc = uv[tris[best + 2]];
                float r = 1f - bestU - bestV;
                hit.textureCoord = new Vector2(ua.x * r + ub.x * bestU + uc.x * bestV, ua.y * r + ub.y * bestU + uc.y * bestV);
            }
            return true;
        }

        /// <summary>The world-space box around a mesh's bounds; an empty box at the transform without a mesh.</summary>
        internal static Bounds WorldBounds(Mesh mesh, Transform transform)
        {
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            var m = transform.localToWorldMatrix;
            Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
            var world = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return world;
        }
    }
}
