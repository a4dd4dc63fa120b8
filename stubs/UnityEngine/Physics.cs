// Stand-in for the Unity engine: layers, colliders and ray / overlap queries against the colliders in the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        // The layer names the plug-ins ask for, at the game's indices.
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            // Only these indices have names in this stub, so NameToLayer gives -1 for Unity's
            // other built-in layers, such as "Water" or "UI". Unity maps those to 4 and 5, and
            // GetMask here silently leaves them out of the mask.
            Names[0] = "Default"; Names[9] = "character"; Names[10] = "piece"; Names[11] = "terrain";
            Names[12] = "item"; Names[13] = "ghost"; Names[15] = "static_solid"; Names[16] = "piece_nonsolid";
            Names[28] = "vehicle"; Names[29] = "piece_pot";
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // Local box (centre, half size) that this collider occupies; spheres and capsules answer with their box.
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalHalf => Vector3.zero;
        public Bounds bounds
        {
            get
            {
                var m = transform.localToWorldMatrix; var h = LocalHalf; var c = m.MultiplyPoint3x4(LocalCenter);
                var e = new Vector3(
                    Math.Abs(m.m00) * h.x + Math.Abs(m.m01) * h.y + Math.Abs(m.m02) * h.z,
                    Math.Abs(m.m10) * h.x + Math.Abs(m.m11) * h.y + Math.Abs(m.m12) * h.z,
                    Math.Abs(m.m20) * h.x + Math.Abs(m.m21) * h.y + Math.Abs(m.m22) * h.z);
                return new Bounds(c, e * 2f);
            }
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - LocalCenter; var h = LocalHalf;
            var q = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(q + LocalCenter);
        }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, maxDistance, out hit);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalf => size * 0.5f;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalf => Vector3.one * radius;
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalf => new Vector3(radius, Math.Max(radius, height * 0.5f), radius);
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// A mesh collider answers with the bounding box of its mesh in this stub. Unity tests rays
        /// and overlaps against the mesh's triangles.
        /// </summary>
        internal override Vector3 LocalCenter => sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero;
        internal override Vector3 LocalHalf => sharedMesh != null ? sharedMesh.bounds.extents : Vector3.zero;
    }

    public partial class TerrainCollider : Collider
    {
        // A flat ground: everything below the transform's height, 1 km each way.
        internal override Vector3 LocalCenter => new Vector3(0, -50f, 0);
        internal override Vector3 LocalHalf => new Vector3(1000f, 50f, 1000f);
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// In this stub the velocity changes at once, with Force and Acceleration scaled by
        /// Time.fixedDeltaTime. Unity keeps the force and applies it during the next physics step,
        /// so reading velocity right after the call shows the change here but not in Unity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
            => velocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / mass : force * Time.fixedDeltaTime / (mode == ForceMode.Acceleration ? 1f : mass);
    }
    public enum ForceMode { Force, Acceleration, Impulse = 1, VelocityChange = 2 }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
            => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            if (dir == Vector3.zero) return false;
            var inv = c.transform.worldToLocalMatrix;
            var o = inv.MultiplyPoint3x4(origin) - c.LocalCenter;
            var d = inv.MultiplyVector(dir);
            var h = c.LocalHalf;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { var t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // A ray that starts inside a collider does not hit it, as in the engine.
            if (axis < 0 || tmin < 0f) return false;
            var lp = o + d * tmin;
            var wp = c.transform.TransformPoint(lp + c.LocalCenter);
            float dist = Vector3.Distance(origin, wp);
            if (dist > max) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            hit = new RaycastHit { point = wp, distance = dist, collider = c, normal = c.transform.TransformDirection(ln).normalized };
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q)) if (Cast(c, origin, direction, maxDistance, out var h)) hits.Add(h);
            // This stub sorts the hits nearest first, so the RaycastNonAlloc overloads keep the
            // nearest hits when the results array is short. Unity gives the hits of RaycastAll and
            // RaycastNonAlloc in no defined order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(origin, direction, maxDistance, layerMask, q).Length > 0;
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Fill(RaycastAll(ray.origin, ray.direction, maxDistance, layerMask), results);

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // Oriented box against oriented box, by the separating axis test.
        private static bool Overlaps(Collider c, Vector3 center, Vector3 half, Quaternion rot)
        {
            var m = c.transform.localToWorldMatrix;
            var cc = m.MultiplyPoint3x4(c.LocalCenter);
            var ax = new[] { m.MultiplyVector(Vector3.right), m.MultiplyVector(Vector3.up), m.MultiplyVector(Vector3.forward) };
            var ch = new float[3];
            for (int i = 0; i < 3; i++) { ch[i] = c.LocalHalf[i] * ax[i].magnitude; ax[i] = ax[i].normalized; }
            var bx = new[] { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            var axes = new List<Vector3>(ax); axes.AddRange(bx);
            foreach (var a in ax) foreach (var b in bx) { var x = Vector3.Cross(a, b); if (x.sqrMagnitude > 1e-8f) axes.Add(x.normalized); }
            var t = center - cc;
            foreach (var L in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += ch[i] * Math.Abs(Vector3.Dot(ax[i], L)); rb += half[i] * Math.Abs(Vector3.Dot(bx[i], L)); }
                if (Math.Abs(Vector3.Dot(t, L)) > ra + rb) return false;
            }
            return true;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Where(c => Overlaps(c, center, halfExtents, orientation)).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, mask, q), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layermask, q).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);
    }
}
