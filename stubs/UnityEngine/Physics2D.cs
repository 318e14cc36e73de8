// Stand-in for Unity's 2D physics (UnityEngine: Rigidbody2D, Collider2D, BoxCollider2D,
// CircleCollider2D, PhysicsMaterial2D, Collision2D, ContactPoint2D, ContactFilter2D, RaycastHit2D,
// Physics2D). Plain and self-written: colliders collide as axis-aligned boxes, a dynamic body is pushed
// out along the shallower axis, loses its speed into the surface and is slowed by friction along it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum ForceMode2D { Force, Impulse }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodyInterpolation2D { None, Interpolate }

    public sealed class Rigidbody2D : Component
    {
        RigidbodyType2D type = RigidbodyType2D.Dynamic;
        float angle;
        internal Vector2 force;

        public float mass = 1f;
        public float gravityScale = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public Vector2 linearVelocity;
        public float angularVelocity;
        public bool freezeRotation;
        /// <summary>
        /// The stepping code never reads collisionDetectionMode or interpolation, so Continuous
        /// does not keep a fast body from passing a thin collider and Interpolate does not smooth
        /// the transform, as both do in Unity.
        /// </summary>
        public CollisionDetectionMode2D collisionDetectionMode;
        public RigidbodyInterpolation2D interpolation;

        public RigidbodyType2D bodyType
        {
            get => type;
            set
            {
                type = value;
                if (value == RigidbodyType2D.Static) { linearVelocity = Vector2.zero; angularVelocity = 0f; }
            }
        }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>Degrees, not wrapped (370 stays 370) while the transform agrees with it.</summary>
        public float rotation
        {
            get
            {
                float z = transform.eulerAngles.z;
                if (Mathf.Abs(Mathf.DeltaAngle(z, angle)) > 0.01f) angle = z;
                return angle;
            }
            set { angle = value; transform.rotation = Quaternion.Euler(0f, 0f, value); }
        }

        public void AddForce(Vector2 f, ForceMode2D mode = ForceMode2D.Force)
        {
            if (type != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) linearVelocity += f / mass;
            else force += f;
        }

        /// <summary>
        /// Both moves set the transform at once, while Unity moves the body there during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
        public void MoveRotation(float a) => rotation = a;
        /// <summary>Bodies never sleep in this stand-in, so there is nothing to wake.</summary>
        public void WakeUp() { }

        public int Cast(Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance)
        {
            var hits = new List<RaycastHit2D>();
            foreach (var own in Physics2D.CollidersOf(this))
                if (Physics2D.Solid(own)) Physics2D.Sweep(own.Aabb(), direction, distance, filter.useTriggers, this, hits);
            return Physics2D.Fill(hits, results);
        }

        /// <summary>
        /// Contacts are found from the boxes at the moment of the call, counting boxes up to 0.01
        /// apart as touching, with two points on the shared edge per pair; Unity reports the
        /// contacts its last simulation step found.
        /// </summary>
        public int GetContacts(ContactPoint2D[] contacts)
        {
            var found = new List<ContactPoint2D>();
            foreach (var own in Physics2D.CollidersOf(this))
            {
                if (!Physics2D.Solid(own)) continue;
                foreach (var other in Physics2D.colliders)
                    if (other.attachedRigidbody != this && Physics2D.Solid(other))
                        Physics2D.Touch(own, other, found);
            }
            int n = Math.Min(found.Count, contacts.Length);
            for (int i = 0; i < n; i++) contacts[i] = found[i];
            return n;
        }
    }

    public class PhysicsMaterial2D : Object
    {
        public float friction = 0.4f;
        /// <summary>
        /// Step and Resolve never read bounciness, so bodies do not bounce off one another as they
        /// do in Unity.
        /// </summary>
        public float bounciness;
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public abstract class Collider2D : Behaviour
    {
        static int nextId;
        [NonSerialized] internal readonly int id = ++nextId;
        [NonSerialized] internal Bounds box;          // this step's world box
        [NonSerialized] internal Rigidbody2D body;    // this step's body
        public Vector2 offset;
        public bool isTrigger;
        public PhysicsMaterial2D sharedMaterial;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        internal abstract Vector2 HalfExtents(float angleDeg, Vector3 scale);
        internal float Friction => sharedMaterial != null ? sharedMaterial.friction : 0.4f;

        /// <summary>The world-space box this collider occupies, rotated with its transform.</summary>
        internal Bounds Aabb()
        {
            var centre = transform.TransformPoint(offset);
            var half = HalfExtents(transform.eulerAngles.z, transform.lossyScale);
            return new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(half.x * 2f, half.y * 2f, 0f));
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        internal override Vector2 HalfExtents(float angleDeg, Vector3 scale) =>
            Extents(new Vector2(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y)), angleDeg);

        /// <summary>Half the width and height of the axis-aligned box around a turned box.</summary>
        internal static Vector2 Extents(Vector2 size, float angleDeg)
        {
            float a = angleDeg * Mathf.Deg2Rad, c = Mathf.Abs(Mathf.Cos(a)), s = Mathf.Abs(Mathf.Sin(a));
            return new Vector2(c * size.x + s * size.y, s * size.x + c * size.y) * 0.5f;
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        internal override Vector2 HalfExtents(float angleDeg, Vector3 scale)
        {
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            return new Vector2(r, r);
        }
    }

    public struct ContactFilter2D { public bool useTriggers; }

    public struct ContactPoint2D
    {
        public Vector2 point;
        public Vector2 normal;
        public Collider2D collider;
        public Collider2D otherCollider;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public float distance;
        public Vector2 point;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collision2D
    {
        internal ContactPoint2D[] contacts = new ContactPoint2D[0];
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector2 relativeVelocity { get; internal set; }
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int i) => contacts[i];
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0f, -9.81f);
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();
        const float ContactGap = 0.01f;
        const int Iterations = 4;

        internal static bool Usable(Collider2D c) => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy;
        internal static bool Solid(Collider2D c) => Usable(c) && !c.isTrigger;
        internal static IEnumerable<Collider2D> CollidersOf(Rigidbody2D rb) => colliders.Where(c => !c.destroyed && c.attachedRigidbody == rb);
        /// <summary>
        /// Only Dynamic bodies count as simulated, so a Kinematic body with a velocity stays where
        /// it is, while Unity moves it by its velocity each step.
        /// </summary>
        static bool Simulated(Rigidbody2D rb) => !rb.destroyed && rb.bodyType == RigidbodyType2D.Dynamic && rb.gameObject.activeInHierarchy;

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle)
        {
            var probe = new Bounds(point, BoxCollider2D.Extents(size, angle) * 2f);
            return colliders.Where(c => Usable(c) && Overlap(probe, c.Aabb(), 0f, out _, out _)).ToArray();
        }

        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance)
        {
            var box = new Bounds(origin, BoxCollider2D.Extents(size, angle) * 2f);
            var hits = new List<RaycastHit2D>();
            Sweep(box, direction, distance, filter.useTriggers, null, hits);
            return Fill(hits, results);
        }

        internal static int Fill(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>Overlap depth on each axis; positive where the boxes overlap by more than slack.</summary>
        static bool Overlap(Bounds a, Bounds b, float slack, out float ox, out float oy)
        {
            ox = Mathf.Min(a.max.x, b.max.x) - Mathf.Max(a.min.x, b.min.x);
            oy = Mathf.Min(a.max.y, b.max.y) - Mathf.Max(a.min.y, b.min.y);
            return ox > -slack && oy > -slack;
        }

        /// <summary>Sweeps a box along a direction and collects every collider it meets within distance.</summary>
        internal static void Sweep(Bounds box, Vector2 dir, float distance, bool triggers, Rigidbody2D ignore, List<RaycastHit2D> hits)
        {
            dir = dir.normalized;
            foreach (var c in colliders)
            {
                if (!Usable(c) || (c.isTrigger && !triggers) || (ignore != null && c.attachedRigidbody == ignore)) continue;
                var b = c.Aabb();
                Vector2 lo = (Vector2)(b.min - box.extents), hi = (Vector2)(b.max + box.extents), o = box.center;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                bool miss = false;
                for (int axis = 0; axis < 2 && !miss; axis++)
                {
                    float oa = axis == 0 ? o.x : o.y, da = axis == 0 ? dir.x : dir.y;
                    float la = axis == 0 ? lo.x : lo.y, ha = axis == 0 ? hi.x : hi.y;
                    if (Mathf.Abs(da) < 1e-6f) { miss = oa <= la + 1e-4f || oa >= ha - 1e-4f; continue; }
                    float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                }
                if (miss || enter > exit || exit < 0f || enter > distance) continue;
                float t = Mathf.Max(0f, enter);
                hits.Add(new RaycastHit2D { collider = c, distance = t, point = (Vector2)box.center + dir * t });
            }
        }

        /// <summary>Adds the two ends of the edge where two boxes touch, if they do.</summary>
        internal static bool Touch(Collider2D own, Collider2D other, List<ContactPoint2D> found) =>
            Touch(own.Aabb(), other.Aabb(), own, other, found);

        static bool Touch(Bounds a, Bounds b, Collider2D own, Collider2D other, List<ContactPoint2D> found)
        {
            if (!Overlap(a, b, ContactGap, out float ox, out float oy) || (ox <= 0f && oy <= 0f)) return false;
            if (found == null) return true;
            if (oy <= ox)
            {
                float y = a.center.y > b.center.y ? b.max.y : b.min.y;
                var n = new Vector2(0f, a.center.y > b.center.y ? 1f : -1f);
                found.Add(new ContactPoint2D { point = new Vector2(Mathf.Max(a.min.x, b.min.x), y), normal = n, collider = other, otherCollider = own });
                found.Add(new ContactPoint2D { point = new Vector2(Mathf.Min(a.max.x, b.max.x), y), normal = n, collider = other, otherCollider = own });
            }
            else
            {
                float x = a.center.x > b.center.x ? b.max.x : b.min.x;
                var n = new Vector2(a.center.x > b.center.x ? 1f : -1f, 0f);
                found.Add(new ContactPoint2D { point = new Vector2(x, Mathf.Max(a.min.y, b.min.y)), normal = n, collider = other, otherCollider = own });
                found.Add(new ContactPoint2D { point = new Vector2(x, Mathf.Min(a.max.y, b.max.y)), normal = n, collider = other, otherCollider = own });
            }
            return true;
        }

        /// <summary>What one step works on: the solid colliders with their bodies and boxes, and for
        /// each moving body its own colliders and the ones near enough to touch them.</summary>
        sealed class World
        {
            public readonly List<Collider2D> solid = colliders.Where(Solid).ToList();
            public readonly Dictionary<Rigidbody2D, List<Collider2D>> parts = new Dictionary<Rigidbody2D, List<Collider2D>>();
            public readonly Dictionary<Rigidbody2D, List<Collider2D>> near = new Dictionary<Rigidbody2D, List<Collider2D>>();
            public World(HashSet<Rigidbody2D> moving)
            {
                foreach (var c in solid)
                {
                    c.body = c.attachedRigidbody;
                    c.box = c.Aabb();
                    if (c.body == null || !moving.Contains(c.body)) continue;
                    if (!parts.TryGetValue(c.body, out var list)) parts[c.body] = list = new List<Collider2D>();
                    list.Add(c);
                }
                foreach (var pair in parts)
                {
                    var all = pair.Value[0].box;
                    foreach (var c in pair.Value) all.Encapsulate(c.box);
                    near[pair.Key] = solid.Where(c => c.body != pair.Key && Overlap(all, c.box, 0.25f, out _, out _)).ToList();
                }
            }
            public void Shift(Rigidbody2D rb, Vector2 d)
            {
                rb.position += d;
                if (!parts.TryGetValue(rb, out var list)) return;
                foreach (var c in list) c.box.center += (Vector3)d;
            }
        }

        /// <summary>One physics step: integrate dynamic bodies, push them out of what they overlap, apply
        /// friction from what holds them up, then report first touches.</summary>
        internal static void Step(float dt)
        {
            var moving = bodies.Where(Simulated).ToList();
            var before = new Dictionary<Rigidbody2D, Vector2>();
            foreach (var rb in moving)
            {
                rb.linearVelocity += (gravity * rb.gravityScale + rb.force / rb.mass) * dt;
                rb.force = Vector2.zero;
                rb.linearVelocity *= 1f / (1f + dt * rb.linearDamping);
                rb.angularVelocity = rb.freezeRotation ? 0f : rb.angularVelocity / (1f + dt * rb.angularDamping);
                rb.position += rb.linearVelocity * dt;
                if (!rb.freezeRotation && rb.angularVelocity != 0f) rb.rotation += rb.angularVelocity * dt;
                before[rb] = rb.linearVelocity;
            }

            var w = new World(new HashSet<Rigidbody2D>(moving));
            var support = new Dictionary<Rigidbody2D, (float mu, float vx)>();
            var order = moving.Where(w.parts.ContainsKey).OrderBy(r => r.position.y).ToList();
            for (int it = 0; it < Iterations; it++)
                foreach (var rb in order)
                    foreach (var ca in w.parts[rb])
                        foreach (var cb in w.near[rb])
                            Resolve(w, rb, ca, cb.body, cb, support);
            foreach (var pair in support)
            {
                var rb = pair.Key;
                float slow = pair.Value.mu * Mathf.Abs(gravity.y * rb.gravityScale) * dt;
                var v = rb.linearVelocity;
                v.x = Mathf.MoveTowards(v.x, pair.Value.vx, slow);
                rb.linearVelocity = v;
                rb.angularVelocity = Mathf.MoveTowards(rb.angularVelocity, 0f, slow * Mathf.Rad2Deg);
            }

            // Only first touches produce a message; OnCollisionStay2D, OnCollisionExit2D and
            // trigger messages are never sent, unlike in Unity.
            var now = new HashSet<(int, int)>();
            var events = new List<(Collider2D a, Collider2D b)>();
            foreach (var rb in order)
                foreach (var ca in w.parts[rb])
                    foreach (var cb in w.near[rb])
                    {
                        if (!Touch(ca.box, cb.box, ca, cb, null)) continue;
                        var key = ca.id < cb.id ? (ca.id, cb.id) : (cb.id, ca.id);
                        if (now.Add(key) && !touching.Contains(key)) events.Add((ca, cb));
                    }
            touching = now;
            foreach (var (ca, cb) in events)
            {
                Rigidbody2D ra = ca.body, rb = cb.body;
                Vector2 va = before.TryGetValue(ra, out var x) ? x : ra.linearVelocity;
                Vector2 vb = rb == null ? Vector2.zero : before.TryGetValue(rb, out var y) ? y : rb.linearVelocity;
                Send(ra.gameObject, ca, cb, va - vb);
                Send(rb != null ? rb.gameObject : cb.gameObject, cb, ca, vb - va);
            }
        }

        static void Send(GameObject target, Collider2D own, Collider2D other, Vector2 relative)
        {
            if (target.destroyed) return;
            var points = new List<ContactPoint2D>();
            Touch(own, other, points);
            var c = new Collision2D { collider = other, otherCollider = own, relativeVelocity = relative, contacts = points.ToArray() };
            foreach (var mb in target.GetComponents<MonoBehaviour>())
                if (mb.live) Host.Call(mb, "OnCollisionEnter2D", c);
        }

        static void Resolve(World w, Rigidbody2D ra, Collider2D ca, Rigidbody2D rb, Collider2D cb, Dictionary<Rigidbody2D, (float, float)> support)
        {
            Bounds a = ca.box, b = cb.box;
            if (!Overlap(a, b, 0f, out float ox, out float oy) || ox <= 0f || oy <= 0f) return;
            bool otherMoves = rb != null && Simulated(rb);
            float mu = Mathf.Sqrt(ca.Friction * cb.Friction);
            if (oy <= ox)
            {
                bool aAbove = a.center.y >= b.center.y;
                // Between two moving bodies only the upper one is lifted, so a stack rests on its base.
                Rigidbody2D upper = aAbove || !otherMoves ? ra : rb, lower = upper == ra ? rb : ra;
                float dir = upper == ra ? (aAbove ? 1f : -1f) : 1f;
                w.Shift(upper, new Vector2(0f, dir * oy));
                bool lowerMoves = lower != null && Simulated(lower);
                float floorVy = lowerMoves ? lower.linearVelocity.y : 0f;
                var v = upper.linearVelocity;
                if (dir > 0f && v.y < floorVy) v.y = floorVy;
                if (dir < 0f && v.y > floorVy) v.y = floorVy;
                upper.linearVelocity = v;
                // Only a contact that holds a body up records friction, so walls and ceilings slow
                // nothing, while in Unity friction acts along every contact.
                if (dir > 0f)
                    support[upper] = (support.TryGetValue(upper, out var s) ? Mathf.Max(s.Item1, mu) : mu, lowerMoves ? lower.linearVelocity.x : 0f);
            }
            else
            {
                float dir = a.center.x >= b.center.x ? 1f : -1f;
                if (!otherMoves)
                {
                    w.Shift(ra, new Vector2(dir * ox, 0f));
                    var v = ra.linearVelocity;
                    if (v.x * dir < 0f) v.x = 0f;
                    ra.linearVelocity = v;
                    return;
                }
                float total = ra.mass + rb.mass;
                w.Shift(ra, new Vector2(dir * ox * rb.mass / total, 0f));
                w.Shift(rb, new Vector2(-dir * ox * ra.mass / total, 0f));
                if ((ra.linearVelocity.x - rb.linearVelocity.x) * dir < 0f)
                {
                    float common = (ra.mass * ra.linearVelocity.x + rb.mass * rb.linearVelocity.x) / total;
                    ra.linearVelocity = new Vector2(common, ra.linearVelocity.y);
                    rb.linearVelocity = new Vector2(common, rb.linearVelocity.y);
                }
            }
        }
    }
}
