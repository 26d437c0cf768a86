// Stand-in for Unity's physics: Rigidbody integration with gravity and drag in the fixed step,
// simple push-out collisions, raycasts and overlap queries against box, sphere and capsule colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// The collisionDetectionMode and interpolation values are only stored here, and no step
        /// reads them. Unity uses them to pick continuous collision detection and to smooth the
        /// drawn pose between physics steps.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public bool detectCollisions { get; set; } = true;
        /// <summary>The speed lost in the last step's contacts (what an impact looks like to a caller).</summary>
        Vector3 _force, _torque;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MoveRotation(Quaternion q) => transform.rotation = q;

        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _force += f / mass; break;
                case ForceMode.Acceleration: _force += f; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                case ForceMode.VelocityChange: velocity += f; break;
            }
        }
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        public void AddTorque(Vector3 t) => AddTorque(t, ForceMode.Force);
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                // Torque in Force and Impulse modes is divided by mass in this stub. Unity works
                // torque through the body's inertia tensor instead.
                case ForceMode.Force: _torque += t / mass; break;
                case ForceMode.Acceleration: _torque += t; break;
                case ForceMode.Impulse: angularVelocity += t / mass; break;
                case ForceMode.VelocityChange: angularVelocity += t; break;
            }
        }
        public void AddForceAtPosition(Vector3 f, Vector3 pos) => AddForceAtPosition(f, pos, ForceMode.Force);
        public void AddForceAtPosition(Vector3 f, Vector3 pos, ForceMode mode)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(pos - transform.position, f), mode);
        }
        public void AddExplosionForce(float force, Vector3 at, float radius) => AddExplosionForce(force, at, radius, 0f, ForceMode.Force);
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwards) => AddExplosionForce(force, at, radius, upwards, ForceMode.Force);
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwards, ForceMode mode)
        {
            Vector3 d = transform.position - (at - Vector3.up * upwards);
            float dist = d.magnitude;
            if (radius > 0f && dist > radius) return;
            float k = radius > 0f ? 1f - dist / radius : 1f;
            AddForce((dist > 1e-4f ? d / dist : Vector3.up) * force * k, mode);
        }

        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) { _force = _torque = Vector3.zero; return; }
            Vector3 v = velocity + (_force + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= 1f / (1f + drag * dt);
            Vector3 w = angularVelocity + _torque * dt;
            w *= 1f / (1f + angularDrag * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            _force = _torque = Vector3.zero;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            velocity = v; angularVelocity = w;
            // The step clears only the rotation flags of constraints, so the FreezePosition flags
            // have no effect in this stub. Unity holds the frozen position axes still.
            transform.position += v * dt;
            if (w.sqrMagnitude > 1e-12f)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
            if (detectCollisions) Physics.ResolveContacts(this);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Active => enabled && !Destroyed && gameObject != null && gameObject.activeInHierarchy;
        public virtual Vector3 ClosestPoint(Vector3 p) => transform.position;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0; n = Vector3.up; return false; }
        /// <summary>Spheres (world centre and radius) that make up the collider for a moving body's contacts.</summary>
        internal virtual IEnumerable<(Vector3, float)> Spheres() { yield break; }
        internal static float MaxAbs(Vector3 s) => Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        Vector3 Half => Vector3.Scale(size, transform.lossyScale) * 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 h = Half, l = Quaternion.Inverse(transform.rotation) * (p - WorldCenter);
            h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c == l ? p : WorldCenter + transform.rotation * c;
        }
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(WorldCenter, Vector3.zero);
                Vector3 h = Half;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(WorldCenter + transform.rotation * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                return b;
            }
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 lo = inv * (o - WorldCenter), ld = inv * d, h = Half;
            h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > max || axis < 0) return false; // a ray from inside does not hit
            var ln = Vector3.zero; ln[axis] = sign;
            t = tmin; n = transform.rotation * ln;
            return true;
        }
        internal override IEnumerable<(Vector3, float)> Spheres()
        {
            Vector3 h = Half;
            h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            float r = Math.Max(0.01f, Math.Min(h.x, Math.Min(h.y, h.z)));
            // Spheres of the smallest half extent laid along the box, corners included.
            int nx = Math.Max(1, (int)Math.Ceiling(h.x / r)), ny = Math.Max(1, (int)Math.Ceiling(h.y / r)), nz = Math.Max(1, (int)Math.Ceiling(h.z / r));
            nx = Math.Min(nx, 4); ny = Math.Min(ny, 4); nz = Math.Min(nz, 4);
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) for (int k = 0; k < nz; k++)
                    {
                        var l = new Vector3(Lerp(-h.x + r, h.x - r, i, nx), Lerp(-h.y + r, h.y - r, j, ny), Lerp(-h.z + r, h.z - r, k, nz));
                        yield return (WorldCenter + transform.rotation * l, r);
                    }
        }
        static float Lerp(float a, float b, int i, int n) => n <= 1 ? (a + b) / 2f : a + (b - a) * i / (n - 1);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        float R => radius * MaxAbs(transform.lossyScale);
        Vector3 C => transform.TransformPoint(center);
        public override Vector3 ClosestPoint(Vector3 p) { Vector3 d = p - C; return d.magnitude <= R ? p : C + d.normalized * R; }
        public override Bounds bounds => new Bounds(C, Vector3.one * R * 2f);
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => Physics.RaySphere(o, d, C, R, max, out t, out n);
        internal override IEnumerable<(Vector3, float)> Spheres() { yield return (C, R); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal (Vector3 a, Vector3 b, float r) Segment
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * (direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 1 ? Math.Max(Math.Abs(s.x), Math.Abs(s.z)) : Math.Max(Math.Abs(s.x), Math.Abs(s.y)));
                float half = Math.Max(0f, height * 0.5f * Math.Abs(s[direction]) - r);
                var ax = Vector3.zero; ax[direction] = 1f;
                Vector3 c = transform.TransformPoint(center), w = transform.rotation * ax;
                return (c - w * half, c + w * half, r);
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var (a, b, r) = Segment;
            Vector3 q = Physics.OnSegment(a, b, p), d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
        public override Bounds bounds { get { var (a, b, r) = Segment; var bb = new Bounds(a, Vector3.one * r * 2f); bb.Encapsulate(new Bounds(b, Vector3.one * r * 2f)); return bb; } }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            var (a, b, r) = Segment;
            t = float.MaxValue; n = Vector3.up; bool any = false;
            if (Physics.RaySphere(o, d, a, r, max, out float t1, out Vector3 n1)) { t = t1; n = n1; any = true; }
            if (Physics.RaySphere(o, d, b, r, max, out float t2, out Vector3 n2) && t2 < t) { t = t2; n = n2; any = true; }
            // The cylinder between the two end spheres.
            Vector3 ax = b - a; float len = ax.magnitude;
            if (len > 1e-6f)
            {
                ax /= len;
                Vector3 oc = o - a, dp = d - ax * Vector3.Dot(d, ax), op = oc - ax * Vector3.Dot(oc, ax);
                float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(dp, op), C = op.sqrMagnitude - r * r, disc = B * B - 4 * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / (2 * A);
                    if (tc >= 0f && tc <= max && tc < t)
                    {
                        Vector3 hp = o + d * tc; float s = Vector3.Dot(hp - a, ax);
                        if (s >= 0f && s <= len) { t = tc; n = (hp - (a + ax * s)).normalized; any = true; }
                    }
                }
            }
            return any;
        }
        internal override IEnumerable<(Vector3, float)> Spheres()
        {
            var (a, b, r) = Segment;
            int n = Math.Max(2, Math.Min(6, (int)Math.Ceiling((b - a).magnitude / Math.Max(r, 0.01f)) + 1));
            for (int i = 0; i < n; i++) yield return (Vector3.Lerp(a, b, i / (float)(n - 1)), r);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> All(QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c => c.Active && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { _ignored.Add((a, b)); _ignored.Add((b, a)); }
            else { _ignored.Remove((a, b)); _ignored.Remove((b, a)); }
        }

        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(o, d, out _, max, mask, q);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit) => Raycast(o, d, out hit, float.PositiveInfinity);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var all = RaycastAll(o, d, max, mask, q);
            if (all.Length == 0) return false;
            hit = all.OrderBy(h => h.distance).First();
            return true;
        }
        public static bool Raycast(Ray r, out RaycastHit hit, float max = float.PositiveInfinity, int mask = ~0) => Raycast(r.origin, r.direction, out hit, max, mask);

        /// <summary>
        /// The default mask of ~0 takes in every layer here. Unity's default raycast mask leaves
        /// out the Ignore Raycast layer.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            d = d.normalized;
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (var c in All(q))
            {
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Ray(o, d, max, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c });
            }
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 o, float radius, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            d = d.normalized;
            if (d.sqrMagnitude < 0.5f) return false;
            var cols = All(q).Where(c => (mask & (1 << c.gameObject.layer)) != 0 && (c.ClosestPoint(o) - o).magnitude > radius).ToList();
            // An infinite max is cut to 1000 units in this stub, unlike Unity, which casts without
            // that limit. The sphere is also stepped along the ray at fixed intervals, so the
            // distance it reports is rounded to those steps.
            float step = Math.Max(0.01f, radius * 0.25f), limit = float.IsInfinity(max) ? 1000f : max;
            for (float t = 0f; t <= limit; t += step)
            {
                Vector3 p = o + d * t;
                foreach (var c in cols)
                {
                    Vector3 cp = c.ClosestPoint(p);
                    if ((cp - p).magnitude <= radius)
                    {
                        hit = new RaycastHit { point = cp, normal = (p - cp).sqrMagnitude > 1e-10f ? (p - cp).normalized : -d, distance = t, collider = c };
                        return true;
                    }
                }
            }
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 p, float radius, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All(q).Where(c => (mask & (1 << c.gameObject.layer)) != 0 && (c.ClosestPoint(p) - p).magnitude <= radius).ToArray();

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
            if (cc < 0f || disc < 0f) return false; // from inside: no hit
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>Pushes a moving body out of the colliders it entered and takes the speed into them away.</summary>
        internal static void ResolveContacts(Rigidbody rb)
        {
            var own = rb.GetComponentsInChildren<Collider>().Where(c => c.Active && !c.isTrigger).ToList();
            if (own.Count == 0) return;
            var others = All(QueryTriggerInteraction.Ignore).Where(c => c.attachedRigidbody != rb).ToList();
            for (int iter = 0; iter < 2; iter++)
                foreach (var mine in own)
                {
                    Vector3 from = rb.transform.position;
                    foreach (var (listed, r) in mine.Spheres().ToList())
                    {
                        // The pushes of the spheres before it moved the body, and this sphere with it.
                        Vector3 centre = listed + (rb.transform.position - from);
                        foreach (var other in others)
                        {
                            if (_ignored.Contains((mine, other))) continue;
                            Vector3 cp = other.ClosestPoint(centre), d = centre - cp;
                            float dist = d.magnitude;
                            Vector3 n;
                            if (dist >= r) continue;
                            if (dist > 1e-5f) n = d / dist;
                            else
                            {
                                // The centre is inside: leave along the nearest face (by a ray back out).
                                n = Vector3.up; float best = float.MaxValue;
                                foreach (var dir in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
                                    if (other.Ray(centre + dir * 100f, -dir, 100f, out float t, out _) && 100f - t < best) { best = 100f - t; n = dir; }
                                dist = -best;
                            }
                            rb.transform.position += n * (r - dist);
                            centre += n * (r - dist);
                            float into = Vector3.Dot(rb.velocity, n);
                            if (into < 0f)
                            {
                                Vector3 v = rb.velocity - n * into;
                                rb.velocity = v * 0.9f; // contact friction
                            }
                            var otherBody = other.attachedRigidbody;
                            if (otherBody != null && !otherBody.isKinematic) otherBody.velocity += -n * Math.Max(0f, -into) * Math.Min(1f, rb.mass / (rb.mass + otherBody.mass));
                        }
                    }
                }
        }

        /// <summary>Runs one physics step: every awake body moves and meets what it touches.</summary>
        public static void Simulate(float dt)
        {
            foreach (var rb in Object.Live.OfType<Rigidbody>().ToList())
                if (!rb.Destroyed) rb.Step(dt);
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
    }
}
