// Stand-in for UnityEngine (Unity engine): colliders with world shapes (box, sphere, capsule,
// mesh bounds, height-field ground via MeshCollider.StandInHeight), Physics queries against them,
// Rigidbody motion in the fixed step, joints (a plain spring toward the anchor) and LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public float dynamicFriction { get; set; } = 0.6f;
    }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }

        /// <summary>
        /// Layer names come from this fixed table, so every layer not named here has an empty name
        /// and NameToLayer gives -1 for it; in Unity the names come from the project's Tags and
        /// Layers settings.
        /// </summary>
        static readonly string[] s_names = BuildNames();
        static string[] BuildNames()
        {
            var n = new string[32];
            for (int i = 0; i < 32; i++) n[i] = "";
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[9] = "character"; n[10] = "piece"; n[11] = "terrain"; n[12] = "item"; n[13] = "ghost";
            n[14] = "character_trigger"; n[15] = "static_solid"; n[16] = "piece_nonsolid"; n[17] = "character_net";
            n[18] = "character_ghost"; n[19] = "hitbox"; n[20] = "skybox"; n[21] = "Default_small"; n[22] = "WaterVolume";
            n[23] = "weapon"; n[24] = "blocker"; n[25] = "pathblocker"; n[26] = "viewblock"; n[27] = "character_noenv";
            n[28] = "vehicle"; n[29] = "smoke";
            return n;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    // A collider's world shape, for the queries.
    internal struct Shape
    {
        internal enum Kind { None, Sphere, Box, Capsule, Height }
        internal Kind kind;
        internal Vector3 c;          // centre
        internal Quaternion rot;     // box orientation
        internal Vector3 h;          // box half extents (world)
        internal float radius;       // sphere / capsule radius
        internal Vector3 a, b;       // capsule segment
        internal Func<float, float, float> height;
        internal float minX, maxX, minZ, maxZ;  // height-field extent

        // The same solid carried from one transform pose to another.
        internal Shape Moved(Vector3 oldPos, Quaternion oldRot, Vector3 newPos, Quaternion newRot)
        {
            if (kind == Kind.Height || kind == Kind.None) return this;
            Quaternion d = newRot * Quaternion.Inverse(oldRot);
            Shape s = this;
            s.c = newPos + d * (c - oldPos);
            s.a = newPos + d * (a - oldPos);
            s.b = newPos + d * (b - oldPos);
            s.rot = d * rot;
            return s;
        }

        internal bool InExtent(float x, float z) => x >= minX && x <= maxX && z >= minZ && z <= maxZ;

        internal float Sdf(Vector3 p)
        {
            switch (kind)
            {
                case Kind.Sphere: return (p - c).magnitude - radius;
                case Kind.Box:
                {
                    Vector3 q = Quaternion.Inverse(rot) * (p - c);
                    Vector3 d = new Vector3(Mathf.Abs(q.x) - h.x, Mathf.Abs(q.y) - h.y, Mathf.Abs(q.z) - h.z);
                    Vector3 o = Vector3.Max(d, Vector3.zero);
                    return o.magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
                }
                case Kind.Capsule: return (p - Seg(a, b, p)).magnitude - radius;
                case Kind.Height:
                {
                    if (!InExtent(p.x, p.z)) return float.PositiveInfinity;
                    float y = height(p.x, p.z);
                    Vector3 g = Grad(p.x, p.z);
                    return (p.y - y) / Mathf.Sqrt(1f + g.x * g.x + g.z * g.z);
                }
                default: return float.PositiveInfinity;
            }
        }
        internal Vector3 Grad(float x, float z)
        {
            const float e = 0.05f;
            float dx = (height(x + e, z) - height(x - e, z)) / (2f * e);
            float dz = (height(x, z + e) - height(x, z - e)) / (2f * e);
            return new Vector3(dx, 0f, dz);
        }
        internal static Vector3 Seg(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        // Closest point of the solid to p (p itself when inside).
        internal Vector3 Closest(Vector3 p)
        {
            switch (kind)
            {
                case Kind.Sphere:
                {
                    Vector3 d = p - c;
                    return d.magnitude <= radius ? p : c + d.normalized * radius;
                }
                case Kind.Box:
                {
                    Vector3 q = Quaternion.Inverse(rot) * (p - c);
                    q = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
                    return c + rot * q;
                }
                case Kind.Capsule:
                {
                    Vector3 s = Seg(a, b, p);
                    Vector3 d = p - s;
                    return d.magnitude <= radius ? p : s + d.normalized * radius;
                }
                case Kind.Height:
                {
                    float x = Mathf.Clamp(p.x, minX, maxX), z = Mathf.Clamp(p.z, minZ, maxZ);
                    float y = height(x, z);
                    return new Vector3(x, Mathf.Min(p.y, y), z);
                }
                default: return p;
            }
        }
        internal Vector3 Normal(Vector3 p)
        {
            if (kind == Kind.Height)
            {
                Vector3 g = Grad(p.x, p.z);
                return new Vector3(-g.x, 1f, -g.z).normalized;
            }
            const float e = 1e-3f;
            Vector3 n = new Vector3(
                Sdf(p + new Vector3(e, 0, 0)) - Sdf(p - new Vector3(e, 0, 0)),
                Sdf(p + new Vector3(0, e, 0)) - Sdf(p - new Vector3(0, e, 0)),
                Sdf(p + new Vector3(0, 0, e)) - Sdf(p - new Vector3(0, 0, e)));
            return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        }
        internal Bounds Aabb()
        {
            switch (kind)
            {
                case Kind.Sphere: return new Bounds(c, Vector3.one * (2f * radius));
                case Kind.Box:
                {
                    Vector3 ex = rot * new Vector3(h.x, 0, 0), ey = rot * new Vector3(0, h.y, 0), ez = rot * new Vector3(0, 0, h.z);
                    Vector3 e = new Vector3(Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x), Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y), Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
                    return new Bounds(c, e * 2f);
                }
                case Kind.Capsule:
                {
                    var bb = new Bounds(a, Vector3.one * (2f * radius));
                    bb.Encapsulate(new Bounds(b, Vector3.one * (2f * radius)));
                    return bb;
                }
                case Kind.Height:
                {
                    float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
                    for (int i = 0; i <= 8; i++)
                        for (int j = 0; j <= 8; j++)
                        {
                            float y = height(Mathf.Lerp(minX, maxX, i / 8f), Mathf.Lerp(minZ, maxZ, j / 8f));
                            lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                        }
                    var bb = new Bounds();
                    bb.SetMinMax(new Vector3(minX, lo, minZ), new Vector3(maxX, hi, maxZ));
                    return bb;
                }
                default: return new Bounds();
            }
        }

        // Sweeps a sphere of radius r (0 = ray) from o along unit d; false when it starts overlapping.
        internal bool Cast(Vector3 o, Vector3 d, float r, float maxDist, out float dist, out bool startsInside)
        {
            dist = 0f; startsInside = false;
            if (kind == Kind.None) return false;
            float t0 = 0f, t1 = maxDist;
            if (kind == Kind.Height)
            {
                // clip to the x/z extent
                if (!Bounds.StandInSlab(new Vector3(o.x, 0f, o.z), new Vector3(d.x, 0f, d.z), new Vector3(minX, -1f, minZ), new Vector3(maxX, 1f, maxZ), out float a0, out float a1)) return false;
                t0 = Mathf.Max(0f, a0); t1 = Mathf.Min(maxDist, a1);
                if (InExtent(o.x, o.z) && o.y - r <= height(o.x, o.z)) { startsInside = true; return false; }
            }
            else
            {
                Bounds bb = Aabb();
                bb.Expand(2f * r + 1e-3f);
                if (!Bounds.StandInSlab(o, d, bb.min, bb.max, out float a0, out float a1)) return false;
                t0 = Mathf.Max(0f, a0); t1 = Mathf.Min(maxDist, a1);
                if (Sdf(o) - r <= 0f) { startsInside = true; return false; }
            }
            if (t0 > t1) return false;
            float safety = kind == Kind.Height ? 0.7f : 1f;
            float t = t0, prevT = t0;
            for (int i = 0; i < 600; i++)
            {
                Vector3 p = o + d * t;
                float s = Sdf(p) - r;
                if (kind == Kind.Height && InExtent(p.x, p.z) && p.y - r <= height(p.x, p.z) && s < 0f)
                {
                    // overshoot: bisect back
                    float lo = prevT, hi = t;
                    for (int k = 0; k < 30; k++)
                    {
                        float m = (lo + hi) * 0.5f;
                        Vector3 q = o + d * m;
                        if (Sdf(q) - r > 0f) lo = m; else hi = m;
                    }
                    dist = hi; return dist <= maxDist;
                }
                if (s < 1e-4f) { dist = t; return t <= maxDist; }
                prevT = t;
                t += Mathf.Max(s * safety, 1e-4f);
                if (t > t1 + 1e-4f) return false;
            }
            return false;
        }
    }

    public class Collider : Component
    {
        internal bool m_Enabled = true;
        internal bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public PhysicsMaterial sharedMaterial { get; set; }

        internal bool StandInLive => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                    foreach (Component c in t.m_GameObject.m_Components)
                        if (c is Rigidbody rb && !rb.m_Destroyed) return rb;
                return null;
            }
        }
        internal virtual Shape StandInShape() => new Shape { kind = Shape.Kind.None };

        public Bounds bounds => StandInLive ? StandInShape().Aabb() : new Bounds();
        public Vector3 ClosestPoint(Vector3 position) => StandInShape().Closest(position);

        // world centre, rotation and scale of the collider's transform
        internal void StandInPose(Vector3 localCenter, out Vector3 c, out Quaternion r, out Vector3 s)
        {
            Transform t = m_GameObject.m_Transform;
            c = t.TransformPoint(localCenter);
            r = t.rotation;
            Vector3 ls = t.lossyScale;
            s = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Shape StandInShape()
        {
            StandInPose(m_Center, out var c, out var r, out var s);
            Vector3 h = Vector3.Scale(new Vector3(Mathf.Abs(m_Size.x), Mathf.Abs(m_Size.y), Mathf.Abs(m_Size.z)), s) * 0.5f;
            return new Shape { kind = Shape.Kind.Box, c = c, rot = r, h = h };
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override Shape StandInShape()
        {
            StandInPose(m_Center, out var c, out _, out var s);
            return new Shape { kind = Shape.Kind.Sphere, c = c, radius = Mathf.Abs(m_Radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z)) };
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        float m_Height = 2f;
        /// <summary>
        /// The direction has no public setter here, so every capsule lies along its transform's
        /// local Y axis; Unity's CapsuleCollider.direction can choose X, Y or Z.
        /// </summary>
        int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        internal override Shape StandInShape()
        {
            StandInPose(m_Center, out var c, out var r, out var s);
            int dir = Mathf.Clamp(m_Direction, 0, 2);
            float along = s[dir];
            float radial = dir == 0 ? Mathf.Max(s.y, s.z) : dir == 1 ? Mathf.Max(s.x, s.z) : Mathf.Max(s.x, s.y);
            float rad = Mathf.Abs(m_Radius) * radial;
            float half = Mathf.Max(Mathf.Abs(m_Height) * along * 0.5f - rad, 0f);
            Vector3 axis = Vector3.zero; axis[dir] = 1f;
            Vector3 w = r * axis * half;
            return new Shape { kind = Shape.Kind.Capsule, a = c - w, b = c + w, radius = rad, c = c };
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>Stand-in only: when set, this collider is a height field (surface height at world
        /// x,z) over the x/z extent of its mesh's bounds (unbounded without a mesh).</summary>
        public Func<float, float, float> StandInHeight { get; set; }

        internal override Shape StandInShape()
        {
            if (StandInHeight != null)
            {
                var sh = new Shape { kind = Shape.Kind.Height, height = StandInHeight, minX = float.NegativeInfinity, maxX = float.PositiveInfinity, minZ = float.NegativeInfinity, maxZ = float.PositiveInfinity };
                if (sharedMesh != null)
                {
                    Bounds mb = sharedMesh.bounds;
                    StandInPose(mb.center, out var c, out var r, out var s);
                    Bounds wb = new Shape { kind = Shape.Kind.Box, c = c, rot = r, h = Vector3.Scale(mb.extents, s) }.Aabb();
                    sh.minX = wb.min.x; sh.maxX = wb.max.x; sh.minZ = wb.min.z; sh.maxZ = wb.max.z;
                }
                else
                {
                    Vector3 p = m_GameObject.m_Transform.position;
                    sh.minX = p.x - 100000f; sh.maxX = p.x + 100000f; sh.minZ = p.z - 100000f; sh.maxZ = p.z + 100000f;
                }
                return sh;
            }
            // Without a height function, a mesh collider here is the oriented box of its mesh's
            // local bounds, whether or not it is convex; Unity collides with the mesh triangles,
            // or with their convex hull when convex is set.
            if (sharedMesh == null) return new Shape { kind = Shape.Kind.None };
            Bounds b = sharedMesh.bounds;
            StandInPose(b.center, out var cc, out var rr, out var ss);
            return new Shape { kind = Shape.Kind.Box, c = cc, rot = rr, h = Vector3.Scale(b.extents, ss) };
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// This does nothing, because every query here reads the transforms afresh through
        /// StandInShape; in Unity it pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();
        static readonly bool[,] s_ignoredLayers = new bool[32, 32];
        static (int, int) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
        internal static bool Collides(Collider a, Collider b)
            => !s_ignoredLayers[a.m_GameObject.m_Layer & 31, b.m_GameObject.m_Layer & 31] && !s_ignoredPairs.Contains(Pair(a, b));

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.StandInLive) return false;
            if (((1 << (c.m_GameObject.m_Layer & 31)) & layerMask) == 0) return false;
            if (c.m_IsTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return true;
        }

        internal static bool CastOne(Collider c, Shape s, Vector3 origin, Vector3 dir, float radius, float maxDistance, bool reportOverlap, out RaycastHit hit)
        {
            hit = default;
            if (s.Cast(origin, dir, radius, maxDistance, out float t, out bool inside))
            {
                Vector3 center = origin + dir * t;
                Vector3 n = s.Normal(center);
                hit.m_Collider = c;
                hit.m_Distance = t;
                hit.m_Normal = n;
                hit.m_Point = radius > 0f ? s.Closest(center) : center;
                if (radius > 0f && s.kind == Shape.Kind.Height) hit.m_Point = center - n * radius;
                return true;
            }
            if (inside && reportOverlap)
            {
                hit.m_Collider = c; hit.m_Distance = 0f; hit.m_Point = Vector3.zero; hit.m_Normal = -dir;
                return true;
            }
            return false;
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool reportOverlap)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 1e-12f) return hits;
            // An infinite distance, or any distance above 1e6, is clamped to 1e6, so colliders
            // farther than that are never hit here; Unity casts without a limit when given
            // Mathf.Infinity.
            if (float.IsInfinity(maxDistance) || maxDistance > 1e6f) maxDistance = 1e6f;
            foreach (Collider c in Registry.Colliders.ToArray())
            {
                if (!Passes(c, layerMask, q)) continue;
                if (CastOne(c, c.StandInShape(), origin, d, radius, maxDistance, reportOverlap, out RaycastHit h)) hits.Add(h);
            }
            // Hits are sorted nearest first, and this order flows into RaycastAll, SphereCastAll
            // and both NonAlloc variants; Unity gives no guaranteed order for those calls.
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        // ---- raycasts ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        // ---- sphere casts ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- overlaps ----
        static bool OverlapsSphere(Shape s, Vector3 p, float r)
        {
            if (s.kind == Shape.Kind.None) return false;
            if (s.kind == Shape.Kind.Height) return s.InExtent(p.x, p.z) && p.y - r < s.height(p.x, p.z);
            return s.Sdf(p) <= r;
        }
        static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (Collider c in Registry.Colliders.ToArray())
                if (Passes(c, layerMask, q) && OverlapsSphere(c.StandInShape(), position, radius)) l.Add(c);
            return l;
        }
        static int Fill(List<Collider> l, Collider[] results)
        {
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(OverlapSphereList(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        // ---- penetration ----
        /// Minimal translation that separates colliderA (posed at positionA/rotationA) from colliderB.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Shape a = Posed(colliderA, positionA, rotationA), b = Posed(colliderB, positionB, rotationB);
            if (a.kind == Shape.Kind.None || b.kind == Shape.Kind.None) return false;
            if (a.kind == Shape.Kind.Height && b.kind == Shape.Kind.Height) return false;
            if (a.kind == Shape.Kind.Height)
            {
                if (!Penetration.Compute(b, a, out direction, out distance)) return false;
                direction = -direction;
                return true;
            }
            return Penetration.Compute(a, b, out direction, out distance);
        }
        static Shape Posed(Collider c, Vector3 pos, Quaternion rot)
        {
            Shape s = c.StandInShape();
            Transform t = c.transform;
            return s.Moved(t.position, t.rotation, pos, rot);
        }
    }

    public class Rigidbody : Component
    {
        [NonSerialized] internal Vector3 m_Velocity, m_AngularVelocity;
        [NonSerialized] internal Vector3 m_PendingDV, m_PendingDW;
        [NonSerialized] internal Vector3? m_MovePosition;
        [NonSerialized] internal Quaternion? m_MoveRotation;
        internal float m_Mass = 1f;
        internal Vector3? m_CenterOfMass;
        [NonSerialized] internal bool m_Sleeping;

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// The step never reads this value, so transforms move only in whole fixed steps; Unity
        /// uses it to smooth the rendered pose between steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1E+16f;
        public bool automaticCenterOfMass { get; set; } = true;

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) { m_MovePosition = position; }

        public Vector3 centerOfMass
        {
            get
            {
                if (m_CenterOfMass.HasValue) return m_CenterOfMass.Value;
                // The automatic centre is the middle of the world box around the body's solid
                // colliders, turned back into local space; Unity derives it from the collider
                // shapes themselves. An L-shaped body therefore gets its centre inside the notch
                // here.
                Bounds? b = StandInBodyBounds();
                return b.HasValue ? transform.InverseTransformPoint(b.Value.center) : Vector3.zero;
            }
            set { m_CenterOfMass = value; automaticCenterOfMass = false; }
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            m_PendingDV += ToDelta(force, mode, m_Mass);
            m_Sleeping = false;
        }
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            m_PendingDW += ToDelta(torque, mode, StandInInertia());
            m_Sleeping = false;
        }
        static Vector3 ToDelta(Vector3 f, ForceMode mode, float mass)
        {
            switch (mode)
            {
                case ForceMode.Force: return f / mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }
        /// <summary>
        /// A single scalar like a solid sphere's, 0.4·m·r² with r the half-diagonal of the body
        /// bounds. For mass 2 and extents (1,1,1), r = √3 and I = 0.4·2·3 = 2.4 about every axis.
        /// Unity keeps a per-axis inertia tensor with its own rotation, so torques and joint pulls
        /// spin bodies differently.
        /// </summary>
        internal float StandInInertia()
        {
            Bounds? b = StandInBodyBounds();
            float r = b.HasValue ? Mathf.Max(0.1f, b.Value.extents.magnitude) : 0.5f;
            return Mathf.Max(1e-4f, 0.4f * m_Mass * r * r);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        // the colliders that move with this body
        internal List<Collider> StandInColliders()
        {
            var l = new List<Collider>();
            foreach (Collider c in m_GameObject.GetComponentsInChildren<Collider>(false))
                if (c.StandInLive && !c.m_IsTrigger && c.attachedRigidbody == this) l.Add(c);
            return l;
        }
        internal Bounds? StandInBodyBounds()
        {
            Bounds? b = null;
            if (m_GameObject == null || !m_GameObject.activeInHierarchy) return null;
            foreach (Collider c in StandInColliders())
            {
                Bounds cb = c.StandInShape().Aabb();
                if (b.HasValue) { var x = b.Value; x.Encapsulate(cb); b = x; } else b = cb;
            }
            return b;
        }
    }

    public class Joint : Component
    {
        [NonSerialized] internal Vector3 m_CurrentForce;
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public Vector3 currentForce => m_CurrentForce;
        internal virtual bool StandInPulls(out float limit, out float spring, out float damper) { limit = 0f; spring = 0f; damper = 0f; return true; }
    }

    [Serializable]
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
    [Serializable]
    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        /// <summary>
        /// The three axis motions collapse into one rule, since any mix other than all Free becomes
        /// a single radial limit on anchor distance (0 when all are Locked). Unity constrains each
        /// axis separately, so one Locked axis with two Free axes still pulls along all three here.
        /// </summary>
        internal override bool StandInPulls(out float limit, out float spring, out float damper)
        {
            bool allFree = xMotion == ConfigurableJointMotion.Free && yMotion == ConfigurableJointMotion.Free && zMotion == ConfigurableJointMotion.Free;
            bool allLocked = xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;
            limit = allLocked ? 0f : linearLimit.limit;
            spring = linearLimitSpring.spring; damper = linearLimitSpring.damper;
            return !allFree;
        }
    }

    // Penetration depth and direction between two solids (A is pushed along the direction).
    internal static class Penetration
    {
        internal static bool Compute(Shape a, Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = 0f;
            if (b.kind == Shape.Kind.Height)
            {
                float best = 0f;
                foreach (Vector3 p in LowPoints(a))
                {
                    if (!b.InExtent(p.x, p.z)) continue;
                    float d = b.height(p.x, p.z) - p.y;
                    if (d > best) { best = d; dir = b.Normal(p); }
                }
                if (best <= 0f) return false;
                depth = best * Mathf.Max(0.01f, dir.y);
                return true;
            }
            if (a.kind == Shape.Kind.Box && b.kind == Shape.Kind.Box) return BoxBox(a, b, out dir, out depth);
            if (a.kind == Shape.Kind.Box) { bool r = Round(b, a, out dir, out depth); dir = -dir; return r; }
            return Round(a, b, out dir, out depth);
        }

        // lowest points of a solid, for the ground test
        static Vector3[] LowPoints(Shape a)
        {
            switch (a.kind)
            {
                case Shape.Kind.Sphere: return new[] { a.c - Vector3.up * a.radius };
                case Shape.Kind.Capsule: return new[] { a.a - Vector3.up * a.radius, a.b - Vector3.up * a.radius, (a.a + a.b) * 0.5f - Vector3.up * a.radius };
                case Shape.Kind.Box:
                {
                    var l = new Vector3[8];
                    for (int i = 0; i < 8; i++) l[i] = a.c + a.rot * Vector3.Scale(a.h, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    return l;
                }
                default: return new Vector3[0];
            }
        }

        // a: sphere or capsule (a core point/segment plus radius); b: sphere, capsule or box
        static bool Round(Shape a, Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = 0f;
            Vector3 a0 = a.kind == Shape.Kind.Sphere ? a.c : a.a, a1 = a.kind == Shape.Kind.Sphere ? a.c : a.b;
            // core point of a closest to b (alternating projections)
            Vector3 p = (a0 + a1) * 0.5f;
            Vector3 q = p;
            for (int i = 0; i < 16; i++)
            {
                q = Core(b, p);
                p = Shape.Seg(a0, a1, q);
            }
            q = Core(b, p);
            float rb = b.kind == Shape.Kind.Box ? 0f : b.radius;
            Vector3 d = p - q;
            float dist = d.magnitude;
            if (b.kind == Shape.Kind.Box && b.Sdf(p) < 0f)
            {
                // core inside the box: push out through the nearest face
                Vector3 lp = Quaternion.Inverse(b.rot) * (p - b.c);
                int axis = 0; float least = float.PositiveInfinity; float sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float pen = b.h[i] - Mathf.Abs(lp[i]);
                    if (pen < least) { least = pen; axis = i; sign = lp[i] >= 0f ? 1f : -1f; }
                }
                Vector3 n = Vector3.zero; n[axis] = sign;
                dir = b.rot * n;
                depth = least + a.radius;
                return true;
            }
            depth = a.radius + rb - dist;
            if (depth <= 0f) return false;
            dir = dist > 1e-6f ? d / dist : Vector3.up;
            return true;
        }
        static Vector3 Core(Shape b, Vector3 p)
        {
            switch (b.kind)
            {
                case Shape.Kind.Sphere: return b.c;
                case Shape.Kind.Capsule: return Shape.Seg(b.a, b.b, p);
                default: return b.Closest(p);
            }
        }

        // separating axis test between two boxes
        static bool BoxBox(Shape a, Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.PositiveInfinity;
            var ax = new[] { a.rot * Vector3.right, a.rot * Vector3.up, a.rot * Vector3.forward };
            var bx = new[] { b.rot * Vector3.right, b.rot * Vector3.up, b.rot * Vector3.forward };
            var axes = new System.Collections.Generic.List<Vector3>(ax);
            axes.AddRange(bx);
            foreach (Vector3 u in ax) foreach (Vector3 v in bx) { Vector3 c = Vector3.Cross(u, v); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
            Vector3 t = a.c - b.c;
            foreach (Vector3 n in axes)
            {
                float ra = a.h.x * Mathf.Abs(Vector3.Dot(ax[0], n)) + a.h.y * Mathf.Abs(Vector3.Dot(ax[1], n)) + a.h.z * Mathf.Abs(Vector3.Dot(ax[2], n));
                float rb = b.h.x * Mathf.Abs(Vector3.Dot(bx[0], n)) + b.h.y * Mathf.Abs(Vector3.Dot(bx[1], n)) + b.h.z * Mathf.Abs(Vector3.Dot(bx[2], n));
                float dist = Vector3.Dot(t, n);
                float overlap = ra + rb - Mathf.Abs(dist);
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; dir = dist >= 0f ? n : -n; }
            }
            return true;
        }
    }

    // One fixed step of the physics: joints pull, bodies move by velocity and gravity and rest on
    // the ground or on colliders below them.
    internal static class PhysicsStep
    {
        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            foreach (Joint j in Registry.Joints.ToArray()) StepJoint(j, dt);
            // Every live body is stepped each call, and m_Sleeping is never read, so no body
            // sleeps; Unity puts bodies to sleep below its sleep threshold.
            foreach (Rigidbody rb in Registry.Bodies.ToArray()) StepBody(rb, dt);
        }

        static bool Live(Component c) => c != null && !c.m_Destroyed && c.m_GameObject != null && c.m_GameObject.activeInHierarchy;

        /// <summary>
        /// A joint here acts only as a one-sided pull that closes the anchor gap once it exceeds
        /// the limit. It has no angular constraints and no push when the anchors come closer,
        /// unlike Unity's joint solver.
        /// </summary>
        static void StepJoint(Joint j, float dt)
        {
            if (!Live(j)) return;
            Rigidbody a = j.m_GameObject.GetComponent<Rigidbody>();
            if (a == null || !j.StandInPulls(out float limit, out float k, out float c)) { j.m_CurrentForce = Vector3.zero; return; }
            Rigidbody b = j.connectedBody != null && Live(j.connectedBody) ? j.connectedBody : null;
            Vector3 pa = a.transform.TransformPoint(j.anchor);
            Vector3 pb = b != null ? b.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
            Vector3 d = pb - pa;
            float dist = d.magnitude;
            if (dist <= limit || dist < 1e-6f) { j.m_CurrentForce = Vector3.zero; return; }
            Vector3 n = d / dist;
            float stretch = dist - limit;
            bool aMoves = !a.isKinematic, bMoves = b != null && !b.isKinematic;
            Vector3 ra = pa - a.worldCenterOfMass, rb = b != null ? pb - b.worldCenterOfMass : Vector3.zero;
            float ia = aMoves ? a.StandInInertia() : 0f, ib = bMoves ? b.StandInInertia() : 0f;
            float invMass = (aMoves ? 1f / a.m_Mass + Vector3.Cross(ra, n).sqrMagnitude / ia : 0f)
                          + (bMoves ? 1f / b.m_Mass + Vector3.Cross(rb, n).sqrMagnitude / ib : 0f);
            if (invMass <= 0f) return;
            float mEff = 1f / invMass;
            // separating speed along n (positive: the gap grows)
            float relV = Vector3.Dot((b != null ? b.GetPointVelocity(pb) : Vector3.zero) - a.GetPointVelocity(pa), n);
            // the impulse that closes the gap within this step, never more (no overshoot)
            float most = mEff * (0.5f * stretch / dt + relV);
            // With no spring, the full correction "most" is applied. For mEff 1, stretch 0.2, dt
            // 0.02 and relV 0, that is 1·(0.5·0.2/0.02) = 5, which halves the gap within the step.
            float impulse = k > 0f ? (k * stretch + c * relV) * dt : most;
            impulse = Mathf.Clamp(impulse, 0f, Mathf.Max(0f, most));
            Vector3 J = n * impulse;
            j.m_CurrentForce = J / dt;
            if (j.m_CurrentForce.magnitude > j.breakForce)
            {
                float f = j.m_CurrentForce.magnitude;
                GameObject go = j.m_GameObject;
                Lifecycle.DestroyNow(j);
                foreach (Component comp in go.m_Components.ToArray())
                    if (comp is MonoBehaviour mb && !mb.m_Destroyed) Lifecycle.SendMessage(mb, "OnJointBreak", f);
                return;
            }
            if (aMoves)
            {
                a.m_Velocity += J / a.m_Mass;
                a.m_AngularVelocity += Vector3.Cross(ra, J) / ia;
            }
            if (bMoves)
            {
                b.m_Velocity -= J / b.m_Mass;
                b.m_AngularVelocity += Vector3.Cross(rb, -J) / ib;
            }
        }

        /// <summary>
        /// Bodies here only rest on support found below them. Sideways and upward contacts,
        /// restitution and body-to-body pushes are not resolved, so bodies pass through walls and
        /// each other, while Unity resolves contacts in every direction.
        /// </summary>
        static void StepBody(Rigidbody rb, float dt)
        {
            if (!Live(rb)) return;
            Transform t = rb.m_GameObject.m_Transform;
            if (rb.isKinematic)
            {
                if (rb.m_MovePosition.HasValue) t.position = rb.m_MovePosition.Value;
                if (rb.m_MoveRotation.HasValue) t.rotation = rb.m_MoveRotation.Value;
                rb.m_MovePosition = null; rb.m_MoveRotation = null;
                rb.m_PendingDV = Vector3.zero; rb.m_PendingDW = Vector3.zero;
                return;
            }
            if (rb.m_MovePosition.HasValue) { t.position = rb.m_MovePosition.Value; rb.m_MovePosition = null; }
            if (rb.m_MoveRotation.HasValue) { t.rotation = rb.m_MoveRotation.Value; rb.m_MoveRotation = null; }

            Vector3 v = rb.m_Velocity + rb.m_PendingDV;
            Vector3 w = rb.m_AngularVelocity + rb.m_PendingDW;
            rb.m_PendingDV = Vector3.zero; rb.m_PendingDW = Vector3.zero;
            if (rb.useGravity) v += Physics.gravity * dt;
            v *= Mathf.Max(0f, 1f - dt * rb.linearDamping);
            w *= Mathf.Max(0f, 1f - dt * rb.angularDamping);
            if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
            if (v.magnitude > rb.maxLinearVelocity) v = v.normalized * rb.maxLinearVelocity;
            RigidbodyConstraints k = rb.constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;

            List<Collider> own = rb.StandInColliders();
            Bounds? before = rb.StandInBodyBounds();
            Vector3 oldPos = t.position;
            Vector3 newPos = oldPos + v * dt;
            float ang = w.magnitude;
            if (ang > 1e-7f) t.rotation = Quaternion.AngleAxis(ang * dt * Mathf.Rad2Deg, w / ang) * t.rotation;

            // support below the body
            Vector3 shift = newPos - oldPos;
            float bottomOld = before.HasValue ? before.Value.min.y : oldPos.y;
            float bottomNew = bottomOld + shift.y;
            Vector3 cen = (before.HasValue ? before.Value.center : oldPos) + new Vector3(shift.x, 0f, shift.z);
            Vector3 ext = before.HasValue ? before.Value.extents * 0.9f : Vector3.zero;
            float support = float.NegativeInfinity;
            PhysicsMaterial mat = null;
            var samples = new[] { cen, cen + new Vector3(ext.x, 0, ext.z), cen + new Vector3(-ext.x, 0, ext.z), cen + new Vector3(ext.x, 0, -ext.z), cen + new Vector3(-ext.x, 0, -ext.z) };
            // Only the bounds centre and four corners at 90% of the extents are probed, so a body
            // overhanging an edge can drop through where Unity's contact shape would still rest on
            // it.
            foreach (Collider c in Registry.Colliders.ToArray())
            {
                if (!c.StandInLive || c.m_IsTrigger || own.Contains(c)) continue;
                Rigidbody other = c.attachedRigidbody;
                if (other == rb) continue;
                bool collides = true;
                foreach (Collider oc in own) if (!Physics.Collides(oc, c)) { collides = false; break; }
                if (!collides) continue;
                Shape s = c.StandInShape();
                if (s.kind == Shape.Kind.None) continue;
                foreach (Vector3 p in samples)
                {
                    float top;
                    if (s.kind == Shape.Kind.Height)
                    {
                        if (!s.InExtent(p.x, p.z)) continue;
                        top = s.height(p.x, p.z);
                    }
                    else
                    {
                        float startY = bottomOld + 0.1f;
                        float len = startY - bottomNew + 0.01f;
                        if (len <= 0f) continue;
                        if (!s.Cast(new Vector3(p.x, startY, p.z), Vector3.down, 0f, len, out float hd, out _)) continue;
                        top = startY - hd;
                    }
                    if (top > support) { support = top; mat = c.sharedMaterial; }
                }
            }
            if (support > bottomNew)
            {
                newPos.y += support - bottomNew;
                if (v.y < 0f) v.y = 0f;
                // ground friction
                Vector3 hv = new Vector3(v.x, 0f, v.z);
                // Only the supporting collider's dynamicFriction is used, with 0.6 when it has no
                // material. Unity combines both colliders' materials by their friction combine
                // mode and uses static friction at rest. For mu 0.6, gravity 9.81 and dt 0.02, the
                // horizontal speed drops by about 0.118 per step.
                float mu = mat != null ? mat.dynamicFriction : 0.6f;
                float drop = mu * Physics.gravity.magnitude * dt;
                hv = hv.magnitude <= drop ? Vector3.zero : hv - hv.normalized * drop;
                v = new Vector3(hv.x, v.y, hv.z);
                // While supported, the spin decays by a further 2 per second, on top of
                // angularDamping. This extra decay belongs to this step only.
                w *= Mathf.Max(0f, 1f - 2f * dt);
            }
            t.position = newPos;
            rb.m_Velocity = v;
            rb.m_AngularVelocity = w;
        }
    }
}
