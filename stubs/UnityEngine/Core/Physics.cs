// Stand-in for UnityEngine physics (not Unity's code): only what the project calls.
// Raycasts are real against the box and sphere colliders in the scene; with no colliders nothing is hit.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// This always gives the collider's own transform. Unity gives the transform of the hit
        /// collider's attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public partial class Collider
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        /// <summary>Ray against this collider in world space; distance along the ray.</summary>
        internal virtual bool Cast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
    }

    public partial class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            // The box test runs in the collider's local space; distances are measured back in world space.
            Vector3 o = t.InverseTransformPoint(ray.origin), e = t.InverseTransformPoint(ray.origin + ray.direction);
            var local = new Ray(o, e - o);
            if (!new Bounds(m_Center, m_Size).IntersectRay(local, out float d) || d < 0f) return false;
            Vector3 p = t.TransformPoint(local.GetPoint(d));
            float dist = Vector3.Distance(ray.origin, p);
            if (dist > maxDistance) return false;
            Vector3 q = local.GetPoint(d) - m_Center, n = Vector3.zero;
            Vector3 r = new Vector3(q.x / Mathf.Max(1e-6f, m_Size.x), q.y / Mathf.Max(1e-6f, m_Size.y), q.z / Mathf.Max(1e-6f, m_Size.z));
            if (Mathf.Abs(r.x) >= Mathf.Abs(r.y) && Mathf.Abs(r.x) >= Mathf.Abs(r.z)) n.x = Mathf.Sign(r.x);
            else if (Mathf.Abs(r.y) >= Mathf.Abs(r.z)) n.y = Mathf.Sign(r.y);
            else n.z = Mathf.Sign(r.z);
            hit = new RaycastHit { point = p, normal = t.TransformDirection(n).normalized, distance = dist, collider = this };
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }

        /// <summary>The radius scaled by the largest axis of the object's world scale.</summary>
        internal float WorldRadius
        {
            get { var s = transform.lossyScale; return m_Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(m_Center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), k = oc.sqrMagnitude - r * r, disc = b * b - k;
            if (disc < 0f) return false;
            float d = -b - Mathf.Sqrt(disc);
            if (d < 0f || d > maxDistance) return false;
            Vector3 p = ray.GetPoint(d);
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = d, collider = this };
            return true;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>The enabled colliders of active objects on the mask's layers (triggers unless ignored).</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && (layerMask & (1 << c.gameObject.layer)) != 0);

        static IEnumerable<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            // Only BoxCollider and SphereCollider override Cast. Any other collider keeps the base
            // Cast, which returns false, so a ray never hits it. Unity's raycasts hit every
            // enabled collider shape.
            foreach (var c in Colliders(layerMask, q))
                if (c.Cast(ray, maxDistance, out var hit)) yield return hit;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Cast(ray, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
    }
}
