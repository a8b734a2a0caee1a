// Plain stand-in for the Unity engine's physics: rigidbodies, colliders, joints, scene queries and a simple
// fixed step (gravity, joint drives, push-out contacts, OnCollisionEnter). Written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's rigidbodies, colliders, joints and scene queries. The step runs in
    /// four parts. Kinematic MovePosition and MoveRotation requests are applied first. Dynamic
    /// bodies then get gravity and joint drives and are integrated. Overlapping pairs are pushed
    /// apart over up to four passes. Last, pairs that begin touching get OnCollisionEnter. The
    /// touching and ignored pair sets are static and survive between calls until Reset clears them.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum RotationDriveMode { XYAndZ, Slerp }

    public class Rigidbody : Component
    {
        float _mass = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => _mass; set => _mass = MathF.Max(value, 1e-7f); }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        internal bool movePending, rotPending, moved; internal Vector3 movePos, moveVel; internal Quaternion moveRot;

        /// <summary>
        /// Velocity changes at once here, whereas Unity gathers added forces and applies them
        /// during the next physics step, so reading velocity right after this call differs from
        /// Unity.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: velocity += f * (dt / mass); break;
                case ForceMode.Acceleration: velocity += f * dt; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                default: velocity += f; break;
            }
        }
        // A kinematic body moves there during the next step; a dynamic one is placed at once.
        public void MovePosition(Vector3 p) { if (isKinematic) { movePos = p; movePending = true; } else position = p; }
        public void MoveRotation(Quaternion q) { if (isKinematic) { moveRot = q; rotPending = true; } else rotation = q; }
        internal override void OnCloned() { movePending = rotPending = moved = false; }
        internal bool PhysLive => !destroyed && gameObject != null && !gameObject.destroyed && gameObject.activeInHierarchy;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds
        {
            get
            {
                var s = GetShape();
                if (s == null) return new Bounds(transform.position, Vector3.zero);
                s.Aabb(out var lo, out var hi);
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
        internal virtual PhysicsShape GetShape() => null;
        internal bool PhysLive => !destroyed && gameObject != null && !gameObject.destroyed && gameObject.activeInHierarchy;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override PhysicsShape GetShape()
        {
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center);
            return PhysicsShape.Round(c, c, radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override PhysicsShape GetShape() => PhysicsShape.Oriented(transform, center, size * 0.5f);
    }

    // Shortcut: the shape is the oriented box of the mesh's bounds, convex or not.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override PhysicsShape GetShape()
        {
            var m = sharedMesh; if (m == null) return null;
            var b = m.bounds; return PhysicsShape.Oriented(transform, b.center, b.extents);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider is null ? null : collider.attachedRigidbody;
    }

    /// <summary>
    /// Only the point is kept here; Unity's ContactPoint also carries the normal, separation and
    /// both colliders.
    /// </summary>
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    /// <summary>
    /// Holds a single contact point here, whereas Unity can report several per collision.
    /// </summary>
    public class Collision
    {
        internal ContactPoint[] points = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => points.Length;
        public ContactPoint GetContact(int i) => points[i];
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public class Joint : Component
    {
        Rigidbody _cb; Vector3 _anchor, _canchor; bool _auto = true;
        internal bool autoDone;
        public Rigidbody connectedBody { get => _cb; set { _cb = value; autoDone = false; } }
        public Vector3 anchor { get => _anchor; set { _anchor = value; autoDone = false; } }
        public Vector3 connectedAnchor { get => _canchor; set { _canchor = value; autoDone = true; } }
        public bool autoConfigureConnectedAnchor { get => _auto; set { _auto = value; autoDone = false; } }
        internal bool PhysLive => !destroyed && gameObject != null && !gameObject.destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Only the linear position drives and the damping of the angular drives act in this stub.
    /// There are no motion locks or limits, and angular positionSpring and any target rotation are
    /// ignored, unlike Unity, where the angular drives also pull towards the target rotation.
    /// </summary>
    public class ConfigurableJoint : Joint
    {
        static JointDrive Free => new JointDrive { maximumForce = float.MaxValue };
        public JointDrive xDrive { get; set; } = Free;
        public JointDrive yDrive { get; set; } = Free;
        public JointDrive zDrive { get; set; } = Free;
        public JointDrive slerpDrive { get; set; } = Free;
        public JointDrive angularXDrive { get; set; } = Free;
        public JointDrive angularYZDrive { get; set; } = Free;
        public RotationDriveMode rotationDriveMode { get; set; }
    }

    // A collider's world-space shape: a segment a–b swept by radius r (sphere when a == b, capsule
    // otherwise), or an oriented box (centre c, unit axes ax, half extents h).
    internal sealed class PhysicsShape
    {
        internal bool box; internal Vector3 a, b, c; internal float r;
        internal readonly Vector3[] ax = new Vector3[3]; internal readonly float[] h = new float[3];

        internal static PhysicsShape Round(Vector3 a, Vector3 b, float r) => new PhysicsShape { a = a, b = b, r = MathF.Max(r, 0f), c = (a + b) * 0.5f };
        internal static PhysicsShape Oriented(Transform t, Vector3 localCenter, Vector3 half)
        {
            var s = new PhysicsShape { box = true, c = t.TransformPoint(localCenter) };
            Vector3 sc = t.lossyScale; Quaternion q = t.rotation;
            s.ax[0] = q * Vector3.right; s.ax[1] = q * Vector3.up; s.ax[2] = q * Vector3.forward;
            for (int i = 0; i < 3; i++) s.h[i] = MathF.Abs(half[i] * sc[i]);
            return s;
        }
        internal void Aabb(out Vector3 lo, out Vector3 hi)
        {
            if (!box) { var e = new Vector3(r, r, r); lo = Vector3.Min(a, b) - e; hi = Vector3.Max(a, b) + e; return; }
            var ext = Vector3.zero;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) ext[i] += MathF.Abs(ax[j][i]) * h[j];
            lo = c - ext; hi = c + ext;
        }
        internal Vector3 OnSegment(Vector3 p)
        {
            Vector3 d = b - a; float l2 = d.sqrMagnitude;
            return l2 < 1e-12f ? a : a + d * Math.Clamp(Vector3.Dot(p - a, d) / l2, 0f, 1f);
        }
        // Closest point of the solid to p (p itself when inside).
        internal Vector3 Closest(Vector3 p)
        {
            if (!box)
            {
                Vector3 q = OnSegment(p), d = p - q; float m = d.magnitude;
                return m <= r ? p : q + d * (r / m);
            }
            Vector3 v = p - c, o = c;
            for (int i = 0; i < 3; i++) o += ax[i] * Math.Clamp(Vector3.Dot(v, ax[i]), -h[i], h[i]);
            return o;
        }
        internal float Dist(Vector3 p) => (p - Closest(p)).magnitude;
        // How deep p lies inside the box (negative outside) and the face it is nearest to.
        internal float Depth(Vector3 p, out int k, out float side)
        {
            Vector3 v = p - c; float best = float.MaxValue; k = 0; side = 1f;
            for (int i = 0; i < 3; i++)
            {
                float l = Vector3.Dot(v, ax[i]), d = h[i] - MathF.Abs(l);
                if (d < best) { best = d; k = i; side = l >= 0f ? 1f : -1f; }
            }
            return best;
        }

        // First contact of a sphere of radius R moving from o along unit d (R = 0: a ray), for an
        // origin outside the shape. Gives the distance, the point on the shape and its normal.
        internal bool Cast(Vector3 o, Vector3 d, float R, float maxT, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            if (!box)
            {
                if (!RayRound(o, d, r + R, out t) || t > maxT) return false;
                Vector3 p = o + d * t, q = OnSegment(p), n = p - q;
                normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d; point = q + normal * r;
                return true;
            }
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity; Vector3 n0 = -d;
            Vector3 w = o - c;
            for (int i = 0; i < 3; i++)
            {
                float ol = Vector3.Dot(w, ax[i]), dl = Vector3.Dot(d, ax[i]), hh = h[i] + R;
                if (MathF.Abs(dl) < 1e-9f) { if (MathF.Abs(ol) > hh) return false; continue; }
                float ta = (-hh - ol) / dl, tb = (hh - ol) / dl;
                if (ta > tb) (ta, tb) = (tb, ta);
                if (ta > t0) { t0 = ta; n0 = ax[i] * (dl > 0f ? -1f : 1f); }
                if (tb < t1) t1 = tb;
            }
            if (t1 < MathF.Max(t0, 0f) || t0 > maxT) return false;
            if (R <= 0f)
            {
                if (t0 < 0f) return false;
                t = t0; point = o + d * t; normal = n0; return true;
            }
            // The inflated box has sharp corners; the true swept shape is rounded. The distance to the
            // box along the ray is convex, so find its minimum, then the first point within R.
            float lo = MathF.Max(t0, 0f), hi = MathF.Min(t1, maxT);
            float F(float x) => Dist(o + d * x) - R;
            if (F(lo) > 1e-5f)
            {
                float tm = Argmin(F, lo, hi);
                if (F(tm) > 1e-5f) return false;
                float a0 = lo, a1 = tm;
                for (int i = 0; i < 40; i++) { float m = (a0 + a1) * 0.5f; if (F(m) > 0f) a0 = m; else a1 = m; }
                lo = a1;
            }
            t = lo; Vector3 pc = o + d * t; point = Closest(pc);
            Vector3 nn = pc - point; normal = nn.sqrMagnitude > 1e-12f ? nn.normalized : n0;
            return true;
        }
        bool RayRound(Vector3 o, Vector3 d, float rr, out float t)
        {
            t = float.PositiveInfinity;
            if ((o - OnSegment(o)).sqrMagnitude < rr * rr) return false;
            bool hit = false;
            if (RaySphere(o, d, a, rr, out float ts)) { t = ts; hit = true; }
            if (RaySphere(o, d, b, rr, out ts) && ts < t) { t = ts; hit = true; }
            Vector3 ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, ao = o - a;
                Vector3 wv = ao - u * Vector3.Dot(ao, u), e = d - u * Vector3.Dot(d, u);
                float A = Vector3.Dot(e, e), B = 2f * Vector3.Dot(wv, e), C = Vector3.Dot(wv, wv) - rr * rr;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - MathF.Sqrt(disc)) / (2f * A), s = Vector3.Dot(ao + d * tc, u);
                    if (tc >= 0f && s >= 0f && s <= len && tc < t) { t = tc; hit = true; }
                }
            }
            return hit;
        }
        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            t = -b - MathF.Sqrt(MathF.Max(disc, 0f));
            return cc > 0f && disc >= 0f && t >= 0f;
        }
        internal static float Argmin(Func<float, float> f, float lo, float hi)
        {
            for (int i = 0; i < 40 && hi - lo > 1e-7f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        // Separation of A and B (negative: penetration depth), the normal from B towards A and a
        // contact point on B's surface.
        internal static float Contact(PhysicsShape A, PhysicsShape B, out Vector3 n, out Vector3 point, bool wantPoint = true)
        {
            if (!A.box && !B.box)
            {
                SegSeg(A.a, A.b, B.a, B.b, out var pa, out var pb);
                Vector3 d = pa - pb; float len = d.magnitude;
                n = len > 1e-6f ? d / len : Fallback(A.c - B.c);
                point = pb + n * B.r;
                return len - A.r - B.r;
            }
            if (!A.box) return RoundBox(A, B, out n, out point, out _);
            if (!B.box)
            {
                float s = RoundBox(B, A, out var nb, out _, out var core);
                n = -nb; point = core - nb * B.r; return s;
            }
            return BoxBox(A, B, out n, out point, wantPoint);
        }
        static Vector3 Fallback(Vector3 d) => d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps) s = t = 0f;
            else if (a <= eps) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > eps ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
        // Round shape R against box X: normal from the box towards R, point on the box, R's core point.
        static float RoundBox(PhysicsShape R, PhysicsShape X, out Vector3 n, out Vector3 point, out Vector3 core)
        {
            Vector3 a = R.a, ab = R.b - R.a; bool seg = ab.sqrMagnitude > 1e-12f;
            float tIn = seg ? Argmin(t => -X.Depth(a + ab * t, out _, out _), 0f, 1f) : 0f;
            core = a + ab * tIn;
            float depth = X.Depth(core, out int k, out float side);
            if (depth > 0f)
            {
                n = X.ax[k] * side;
                point = core + n * depth;
                return -(depth + R.r);
            }
            float tOut = seg ? Argmin(t => X.Dist(a + ab * t), 0f, 1f) : 0f;
            core = a + ab * tOut; point = X.Closest(core);
            Vector3 d = core - point; float len = d.magnitude;
            if (len > 1e-6f) n = d / len; else { X.Depth(core, out k, out side); n = X.ax[k] * side; }
            return len - R.r;
        }
        // Separating axis test over the 15 axes; face axes are preferred over edge axes when close.
        static float BoxBox(PhysicsShape A, PhysicsShape B, out Vector3 n, out Vector3 point, bool wantPoint)
        {
            Vector3 t = A.c - B.c; float bestScore = float.MaxValue, best = 0f, sepMax = float.NegativeInfinity;
            Vector3 bestN = Vector3.up, sepN = Vector3.up;
            for (int i = 0; i < 15; i++)
            {
                Vector3 L; bool edge = i >= 6;
                if (i < 3) L = A.ax[i]; else if (i < 6) L = B.ax[i - 3];
                else { L = Vector3.Cross(A.ax[(i - 6) / 3], B.ax[(i - 6) % 3]); float m = L.magnitude; if (m < 1e-4f) continue; L /= m; }
                float ra = 0f, rb = 0f;
                for (int j = 0; j < 3; j++) { ra += A.h[j] * MathF.Abs(Vector3.Dot(A.ax[j], L)); rb += B.h[j] * MathF.Abs(Vector3.Dot(B.ax[j], L)); }
                float dist = Vector3.Dot(t, L), ov = ra + rb - MathF.Abs(dist);
                Vector3 dir = dist >= 0f ? L : -L;
                if (-ov > sepMax) { sepMax = -ov; sepN = dir; }
                float score = edge ? ov * 1.05f + 1e-4f : ov;
                if (score < bestScore) { bestScore = score; best = ov; bestN = dir; }
            }
            Vector3 q = B.Closest(A.c);
            if (wantPoint) for (int i = 0; i < 6; i++) q = B.Closest(A.Closest(q));
            point = q;
            if (sepMax > 0f) { n = sepN; return sepMax; }
            n = bestN; return -best;
        }
    }

    public static class Physics
    {
        static readonly Vector3 defaultGravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(IntPtr, IntPtr)> ignored = new HashSet<(IntPtr, IntPtr)>();
        static HashSet<(IntPtr, IntPtr)> touching = new HashSet<(IntPtr, IntPtr)>();
        static readonly Dictionary<Type, MethodInfo> enterCache = new Dictionary<Type, MethodInfo>();
        const float TouchSlop = 0.005f;
        public static Vector3 gravity { get; set; } = defaultGravity;

        internal static void Reset() { ignored.Clear(); touching.Clear(); gravity = defaultGravity; }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a is null || b is null) return;
            if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b));
        }
        static (IntPtr, IntPtr) Key(Collider a, Collider b) => (long)a.Pointer < (long)b.Pointer ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);

        // ---- queries ----
        static List<(Collider col, PhysicsShape shape)> Candidates(int mask, QueryTriggerInteraction q)
        {
            var list = new List<(Collider, PhysicsShape)>();
            foreach (var o in Object.live.ToList())
            {
                if (!(o is Collider c) || !c.PhysLive) continue;
                if ((mask & (1 << (c.gameObject.layer & 31))) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                var s = c.GetShape(); if (s != null) list.Add((c, s));
            }
            return list;
        }
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(x => x.shape.Dist(position) <= radius).Select(x => x.col).ToArray();

        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude; if (len < 1e-9f || float.IsNaN(len)) return hits.ToArray();
            Vector3 d = direction / len;
            foreach (var (col, s) in Candidates(mask, q))
            {
                if (radius > 0f && s.Dist(origin) <= radius) { hits.Add(new RaycastHit { collider = col, distance = 0f, point = Vector3.zero, normal = -d }); continue; }
                if (s.Cast(origin, d, MathF.Max(radius, 0f), maxDistance, out float t, out var p, out var n))
                    hits.Add(new RaycastHit { collider = col, distance = t, point = p, normal = n });
            }
            return hits.ToArray();
        }
        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        // ---- the step ----
        // A collider taking part in the step; its shape and box are cached until a push moves it.
        sealed class Entry
        {
            public Collider col; public Rigidbody body; public bool stale = true; PhysicsShape shape; public Vector3 lo, hi;
            public bool Dyn => !(body is null) && !body.isKinematic;
            public PhysicsShape Shape()
            {
                if (stale) { shape = col.GetShape(); shape?.Aabb(out lo, out hi); stale = false; }
                return shape;
            }
        }
        static bool Near(Entry A, Entry B, float slop)
        {
            if (A.Shape() == null || B.Shape() == null) return false;
            for (int i = 0; i < 3; i++) if (A.lo[i] > B.hi[i] + slop || B.lo[i] > A.hi[i] + slop) return false;
            return true;
        }
        // Candidate pairs whose boxes overlap along x (sweep over the sorted box starts).
        static List<(Entry, Entry)> Pairs(List<Entry> entries, float slop)
        {
            var live = entries.Where(e => e.Shape() != null).OrderBy(e => e.lo.x).ToList();
            var pairs = new List<(Entry, Entry)>();
            for (int i = 0; i < live.Count; i++)
                for (int k = i + 1; k < live.Count && live[k].lo.x <= live[i].hi.x + slop; k++) pairs.Add((live[i], live[k]));
            return pairs;
        }

        static int Depth(Component c) { int d = 0; for (var t = c.transform.parent; !(t is null); t = t.parent) d++; return d; }
        static Vector3 AngularVelocity(Quaternion q0, Quaternion q1, float dt)
        {
            Quaternion d = q1 * Quaternion.Inverse(q0);
            float x = d.x, y = d.y, z = d.z, w = d.w;
            if (w < 0f) { x = -x; y = -y; z = -z; w = -w; }
            float s = MathF.Sqrt(x * x + y * y + z * z);
            if (s < 1e-7f) return Vector3.zero;
            return new Vector3(x, y, z) * (2f * MathF.Atan2(s, w) / (s * dt));
        }
        static Quaternion Spin(Quaternion q, Vector3 w, float dt)
        {
            float m = w.magnitude, a = m * dt; if (a < 1e-9f) return q;
            float s = MathF.Sin(a * 0.5f) / m;
            var r = new Quaternion(w.x * s, w.y * s, w.z * s, MathF.Cos(a * 0.5f)) * q;
            float l = MathF.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return new Quaternion(r.x / l, r.y / l, r.z / l, r.w / l);
        }
        // Bodies linked by a joint, or nested in one hierarchy (a ragdoll's bones), do not collide.
        static bool Linked(Rigidbody a, Rigidbody b, List<ConfigurableJoint> joints)
        {
            // Unlike Unity, where a rigidbody nested under another still collides with it unless
            // the pair is ignored, this stub never lets such bodies collide.
            if (a is null || b is null) return false;
            if (a.transform.IsChildOf(b.transform) || b.transform.IsChildOf(a.transform)) return true;
            foreach (var j in joints)
            {
                var jb = j.gameObject.GetComponent<Rigidbody>(); var cb = j.connectedBody;
                if (cb is null || jb is null) continue;
                if ((ReferenceEquals(jb, a) && ReferenceEquals(cb, b)) || (ReferenceEquals(jb, b) && ReferenceEquals(cb, a))) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Unity, this step has no restitution and no torque from contacts. Its friction is
        /// a fixed decay, and it sends no OnCollisionStay, OnCollisionExit or trigger messages.
        /// </summary>
        public static void Simulate(float dt)
        {
            if (dt <= 0f) return;
            var objs = Object.live.ToList();
            var bodies = objs.OfType<Rigidbody>().Where(b => b.PhysLive).OrderBy(Depth).ToList();
            var joints = objs.OfType<ConfigurableJoint>().Where(j => j.PhysLive).ToList();

            // (1) kinematic moves: the pose changes now and the velocity is the move over the step.
            foreach (var b in bodies)
            {
                if (!b.movePending && !b.rotPending)
                {
                    if (b.moved && b.isKinematic && b.velocity.Equals(b.moveVel)) { b.velocity = Vector3.zero; b.angularVelocity = Vector3.zero; }
                    b.moved = false; continue;
                }
                Vector3 p0 = b.position, p1 = b.movePending ? b.movePos : p0;
                Quaternion q0 = b.rotation, q1 = b.rotPending ? b.moveRot : q0;
                b.movePending = b.rotPending = false;
                if (b.isKinematic) { b.velocity = (p1 - p0) / dt; b.angularVelocity = AngularVelocity(q0, q1, dt); b.moveVel = b.velocity; b.moved = true; }
                b.transform.SetPositionAndRotation(p1, q1);
            }

            // (2) dynamic bodies: gravity, joint drives, drag, then integrate.
            var dyn = bodies.Where(b => !b.isKinematic).ToList();
            foreach (var b in dyn) if (b.useGravity) b.velocity += gravity * dt;
            foreach (var j in joints)
            {
                var b = j.gameObject.GetComponent<Rigidbody>();
                if (b is null || !b.PhysLive || b.isKinematic) continue;
                Drive(j, b, dt);
            }
            var poses = new List<(Rigidbody, Vector3, Quaternion)>();
            foreach (var b in dyn)
            {
                Vector3 w = b.angularVelocity * (1f / (1f + b.angularDrag * dt));
                if (w.magnitude > b.maxAngularVelocity) w = w.normalized * b.maxAngularVelocity;
                b.angularVelocity = w;
                poses.Add((b, b.position + b.velocity * dt, Spin(b.rotation, w, dt)));
            }
            foreach (var (b, p, q) in poses) b.transform.SetPositionAndRotation(p, q);

            // (3) contacts of dynamic bodies: push out, drop the approaching normal velocity, ground friction.
            var pre = new Dictionary<Rigidbody, Vector3>(ReferenceEqualityComparer.Instance);
            foreach (var b in bodies) pre[b] = b.velocity;
            var entries = new List<Entry>();
            foreach (var c in objs.OfType<Collider>())
            {
                // Triggers are left out of the step entirely, so no trigger events arise. Unity
                // would send OnTriggerEnter for them.
                if (!c.PhysLive || c.isTrigger) continue;
                var rb = c.attachedRigidbody;
                if (!(rb is null) && (!rb.PhysLive || !rb.detectCollisions)) continue;
                entries.Add(new Entry { col = c, body = rb });
            }
            var ground = new Dictionary<Rigidbody, (Vector3 n, Vector3 v)>(ReferenceEqualityComparer.Instance);
            // Pushing a body moves its whole subtree, so every collider below it goes stale.
            var below = new Dictionary<Rigidbody, List<Entry>>(ReferenceEqualityComparer.Instance);
            foreach (var e in entries)
                for (var t = e.col.transform; !(t is null); t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb is null) continue;
                    if (!below.TryGetValue(rb, out var l)) below[rb] = l = new List<Entry>();
                    l.Add(e);
                }
            void Push(Rigidbody rb, Vector3 delta)
            {
                rb.transform.position += delta;
                if (below.TryGetValue(rb, out var l)) foreach (var e in l) e.stale = true;
            }
            bool pushed = true;
            for (int it = 0; it < 4 && pushed; it++)
            {
                pushed = false;
                foreach (var (P, Q) in Pairs(entries, 0.05f))
                {
                    if (!P.Dyn && !Q.Dyn) continue;
                    var (A, B) = P.Dyn ? (P, Q) : (Q, P);
                    if (ReferenceEquals(A.body, B.body) || !Near(A, B, 0f)) continue;
                    if (ignored.Contains(Key(A.col, B.col)) || Linked(A.body, B.body, joints)) continue;
                    float sep = PhysicsShape.Contact(A.Shape(), B.Shape(), out var n, out _, false);
                    if (sep >= -1e-5f) continue;
                    Rigidbody ba = A.body, bb = B.body; pushed = true;
                    if (!B.Dyn)
                    {
                        Push(ba, n * -sep);
                        Vector3 vo = bb is null ? Vector3.zero : bb.velocity;
                        float vn = Vector3.Dot(ba.velocity - vo, n);
                        if (vn < 0f) ba.velocity -= n * vn;
                        if (n.y > 0.7f) ground[ba] = (n, vo);
                    }
                    else
                    {
                        float wa = 1f / ba.mass, wb = 1f / bb.mass, ws = wa + wb;
                        Push(ba, n * (-sep * wa / ws));
                        Push(bb, n * (sep * wb / ws));
                        float vn = Vector3.Dot(ba.velocity - bb.velocity, n);
                        if (vn < 0f) { float jn = -vn / ws; ba.velocity += n * (jn * wa); bb.velocity -= n * (jn * wb); }
                        if (n.y > 0.7f) ground[ba] = (n, bb.velocity);
                        else if (n.y < -0.7f) ground[bb] = (-n, ba.velocity);
                    }
                }
            }
            foreach (var g in ground)
            {
                var b = g.Key; var (n, vo) = g.Value;
                Vector3 rel = b.velocity - vo, vt = rel - n * Vector3.Dot(rel, n);
                float s = vt.magnitude;
                if (s > 1e-9f) b.velocity -= vt * (1f - MathF.Max(0f, s * 0.9f - 8f * dt) / s);
                // Contacts apply no torque (shortcut); the ground stops spin the same way it stops sliding.
                float w = b.angularVelocity.magnitude;
                if (w > 1e-9f) b.angularVelocity *= MathF.Max(0f, w * 0.9f - 8f * dt) / w;
            }

            // (4) contact events: a pair that touches now but did not last step, for a moving body.
            var now = new HashSet<(IntPtr, IntPtr)>();
            var fire = new List<(Entry self, Entry other, Vector3 rel, Vector3 point)>();
            foreach (var (P, Q) in Pairs(entries, TouchSlop))
                for (int side = 0; side < 2; side++)
                {
                    var (A, B) = side == 0 ? (P, Q) : (Q, P);
                    // A kinematic body moving against a static collider still fires here, whereas
                    // Unity sends no collision messages for kinematic-versus-static or
                    // kinematic-versus-kinematic pairs.
                    if (A.body is null || ReferenceEquals(A.body, B.body) || !Near(A, B, TouchSlop)) continue;
                    if (ignored.Contains(Key(A.col, B.col)) || Linked(A.body, B.body, joints)) continue;
                    float sep = PhysicsShape.Contact(A.Shape(), B.Shape(), out var n, out var pt);
                    if (sep > TouchSlop) continue;
                    var key = (A.col.Pointer, B.col.Pointer);
                    now.Add(key);
                    if (touching.Contains(key)) continue;
                    Vector3 va = pre.TryGetValue(A.body, out var v1) ? v1 : A.body.velocity;
                    if (va.sqrMagnitude <= 0f) continue;
                    Vector3 vb = B.body is null ? Vector3.zero : pre.TryGetValue(B.body, out var v2) ? v2 : B.body.velocity;
                    fire.Add((A, B, va - vb, pt));
                }
            touching = now;
            foreach (var f in fire)
            {
                var col = new Collision { collider = f.other.col, relativeVelocity = f.rel };
                col.points = new[] { new ContactPoint { point = f.point } };
                Send(f.self.body.gameObject, col);
                if (!ReferenceEquals(f.self.col.gameObject, f.self.body.gameObject)) Send(f.self.col.gameObject, col);
            }
        }

        // Linear drive per joint axis, integrated implicitly: with x the offset to the target, v the
        // body's and vo the target's velocity, v' = (v + dt/m·(k·x + (k·dt + c)·vo)) / (1 + dt·c/m + dt²·k/m).
        static void Drive(ConfigurableJoint j, Rigidbody b, float dt)
        {
            var cb = j.connectedBody; bool hasCb = !(cb is null) && cb.PhysLive;
            Vector3 pa = b.transform.TransformPoint(j.anchor);
            if (j.autoConfigureConnectedAnchor && !j.autoDone) j.connectedAnchor = hasCb ? cb.transform.InverseTransformPoint(pa) : pa;
            Quaternion frame = b.rotation;
            Vector3 target = (hasCb ? cb.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor);
            Vector3 vo = (hasCb ? cb.velocity : Vector3.zero);
            float m = b.mass; Vector3 dv = Vector3.zero, force = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                JointDrive d = i == 0 ? j.xDrive : i == 1 ? j.yDrive : j.zDrive;
                float k = MathF.Max(d.positionSpring, 0f), c = MathF.Max(d.positionDamper, 0f);
                if (k <= 0f && c <= 0f) continue;
                Vector3 e = frame * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                float x = Vector3.Dot(target - pa, e), v = Vector3.Dot(b.velocity, e), vt = Vector3.Dot(vo, e);
                float v1 = (v + dt / m * (k * x + (k * dt + c) * vt)) / (1f + dt * c / m + dt * dt * k / m);
                float F = Math.Clamp(m * (v1 - v) / dt, -MathF.Max(d.maximumForce, 0f), MathF.Max(d.maximumForce, 0f));
                dv += e * (F * dt / m); force += e * F;
            }
            b.velocity += dv;
            if (hasCb && !cb.isKinematic) cb.velocity -= force * (dt / cb.mass);
            // Angular drives: damping only (inertia taken as the mass), implicit.
            Vector3 w = b.angularVelocity;
            // Angular damping is divided by the mass, standing in for the inertia that Unity would
            // use.
            if (j.rotationDriveMode == RotationDriveMode.Slerp) w /= 1f + dt * MathF.Max(j.slerpDrive.positionDamper, 0f) / m;
            else
            {
                Vector3 ax = frame * Vector3.right, wx = ax * Vector3.Dot(w, ax);
                w = wx / (1f + dt * MathF.Max(j.angularXDrive.positionDamper, 0f) / m) + (w - wx) / (1f + dt * MathF.Max(j.angularYZDrive.positionDamper, 0f) / m);
            }
            b.angularVelocity = w;
        }

        static void Send(GameObject go, Collision c)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.destroyed) continue;
                var m = EnterMethod(mb.GetType()); if (m == null) continue;
                try { m.Invoke(mb, new object[] { c }); }
                catch (TargetInvocationException e) { Console.Error.WriteLine("OnCollisionEnter: " + (e.InnerException ?? e)); }
            }
        }
        static MethodInfo EnterMethod(Type t)
        {
            if (enterCache.TryGetValue(t, out var m)) return m;
            // Only an OnCollisionEnter that takes one Collision argument is found. Unity also
            // calls a parameterless OnCollisionEnter, which this stub never invokes.
            for (var x = t; x != null && m == null && x != typeof(MonoBehaviour); x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(mi => mi.Name == "OnCollisionEnter" && mi.GetParameters().Length == 1 && mi.GetParameters()[0].ParameterType == typeof(Collision));
            return enterCache[t] = m;
        }
    }
}
