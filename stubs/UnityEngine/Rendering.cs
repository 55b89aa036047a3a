// Stand-in for the Unity engine: renderers, meshes, colliders and raycasts. Nothing is drawn; meshes keep their data.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        private Material instance;
        public bool enabled { get; set; } = true;
        /// <summary>Like the engine, the first read gives this renderer its own copy.</summary>
        public Material material
        {
            get => instance = instance == null ? new Material() : instance;
            set => instance = value == null ? null : new Material { name = value.name, color = value.color };
        }
    }

    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }
    public class Sprite : Object { }
    public class Camera : Behaviour { }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; }
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = null; }
        /// <summary>
        /// Empty in this stub; Unity recomputes the mesh's normals.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Collider : Component { }

    /// <summary>Hit by rays through the triangles of its mesh, placed by its transform.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal bool Hit(Ray ray, float maxDistance, out float distance)
        {
            distance = float.MaxValue;
            if (sharedMesh == null) return false;
            var v = sharedMesh.vertices.Select(p => transform.position + transform.rotation *
                new Vector3(p.x * transform.localScale.x, p.y * transform.localScale.y, p.z * transform.localScale.z)).ToArray();
            var t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                // Moeller-Trumbore ray/triangle test.
                Vector3 e1 = v[t[i + 1]] - v[t[i]], e2 = v[t[i + 2]] - v[t[i]], p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                // A near-zero det is the only skip, so triangles are hit from both sides; Unity by
                // default misses mesh collider back faces.
                if (Mathf.Abs(det) < 1e-8f) continue;
                Vector3 s = ray.origin - v[t[i]], q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(ray.direction, q) / det, d = Vector3.Dot(e2, q) / det;
                if (u >= 0 && w >= 0 && u + w <= 1 && d >= 0 && d <= maxDistance && d < distance) distance = d;
            }
            return distance != float.MaxValue;
        }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            // Only mesh colliders are tested, and hits hold just the collider; Unity also fills in
            // point, normal and distance.
            foreach (var c in Object.FindObjectsOfType<MeshCollider>())
                if (c.Hit(ray, maxDistance, out _)) hits.Add(new RaycastHit { collider = c });
            return hits.ToArray();
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
