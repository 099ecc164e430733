// Plain stand-in for the game engine's physics, for building and testing the plug-in: a static ground
// plane at y = 0 (layer 0, the terrain) plus the BoxColliders the host places; real ray/box, sphere/box
// and capsule/box tests; rigidbodies integrated by the frame loop (Host.Step).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's physics with only a ground plane and BoxColliders. Queries test the
    /// live boxes that pass the layer mask and trigger rule. World.Step runs from the fixed-step
    /// loop and, for each non-kinematic rigidbody, integrates its velocity and sweeps it as a
    /// sphere against static or kinematic boxes. It then lifts the body onto floors and the ground,
    /// pushes it out of overlaps and sends collision messages. Forces gathered by AddForce wait in
    /// the body until that step, which clears them.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        internal Vector3 m_velocity, m_angularVelocity;
        internal Vector3 m_accel, m_deltaV;   // forces gathered until the next physics step
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }

        public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 angularVelocity { get => m_angularVelocity; set => m_angularVelocity = value; }
        /// <summary>
        /// Setting position or rotation here moves the transform at once, whereas Unity applies a
        /// Rigidbody's position to its transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: m_accel += force / m; break;
                case ForceMode.Acceleration: m_accel += force; break;
                case ForceMode.Impulse: m_deltaV += force / m; break;
                case ForceMode.VelocityChange: m_deltaV += force; break;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal bool Live => enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // the box in its own frame: centre and half extents in world units, and its rotation
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 HalfExtents { get { Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }

        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation; Vector3 h = HalfExtents;
                Vector3 ax = r * new Vector3(h.x, 0, 0), ay = r * new Vector3(0, h.y, 0), az = r * new Vector3(0, 0, h.z);
                var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(WorldCenter, e * 2f);
            }
        }

        /// <summary>Point of the box nearest to p (p itself when inside).</summary>
        internal Vector3 Closest(Vector3 p)
        {
            Quaternion r = transform.rotation; Vector3 c = WorldCenter, h = HalfExtents;
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }

        /// <summary>Ray entry into the box (slab test in the box's frame); false when the ray starts inside or misses.</summary>
        internal bool Ray(Vector3 origin, Vector3 dir, float maxDist, out float dist, out Vector3 normal, float grow = 0f)
        {
            dist = 0f; normal = Vector3.zero;
            Quaternion r = transform.rotation, inv = Quaternion.Inverse(r);
            Vector3 h = HalfExtents + new Vector3(grow, grow, grow);
            Vector3 o = inv * (origin - WorldCenter), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDist) return false;
            var n = Vector3.zero; n[axis] = sign;
            dist = tmin; normal = r * n;
            return true;
        }
    }

    /// <summary>
    /// Collision here carries only the other collider, unlike Unity, whose Collision also gives
    /// contact points and the relative velocity.
    /// </summary>
    public class Collision
    {
        internal Collision(Collider other) { collider = other; }
        public Collider collider { get; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>The box that was hit; null for the ground plane.</summary>
        public Collider collider => m_collider;
        public Transform transform => m_collider != null ? m_collider.transform : null;
        public Rigidbody rigidbody => m_collider != null ? m_collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);   // everything but "Ignore Raycast"
        internal static Vector3 s_gravity = new Vector3(0f, -9.81f, 0f);
        public static Vector3 gravity { get => s_gravity; set => s_gravity = value; }

        internal static void Reset() { s_gravity = new Vector3(0f, -9.81f, 0f); World.Reset(); }

        static bool Counts(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;   // UseGlobal: triggers are hit, the engine's default
            return true;
        }
        static bool GroundCounts(int mask) => (mask & 1) != 0;

        internal static List<BoxCollider> Boxes()
        {
            var l = new List<BoxCollider>();
            foreach (BoxCollider b in Engine.s_boxes) if (b.Live) l.Add(b);
            return l;
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(origin, direction, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(origin, direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>Nearest hit along the ray: the ground plane (from above, when layer 0 is in the mask) or a box entered from outside.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default(RaycastHit);
            float len = direction.magnitude;
            if (len < 1e-9f) return false;
            Vector3 d = direction / len;
            float best = maxDistance; bool any = false;
            if (GroundCounts(layerMask) && d.y < 0f && origin.y >= 0f)
            {
                float t = origin.y / -d.y;
                if (t <= best)
                {
                    best = t; any = true;
                    hitInfo = new RaycastHit { point = new Vector3(origin.x + d.x * t, 0f, origin.z + d.z * t), normal = Vector3.up, distance = t };
                }
            }
            foreach (BoxCollider b in Engine.s_boxes)
            {
                if (!Counts(b, layerMask, q)) continue;
                if (b.Ray(origin, d, best, out float t, out Vector3 n))
                {
                    best = t; any = true;
                    hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, m_collider = b };
                }
            }
            return any;
        }

        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, out _, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) => Linecast(start, end, out hitInfo, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) => Linecast(start, end, out hitInfo, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, q);
        }

        // ---- overlap tests ----

        public static bool CheckSphere(Vector3 position, float radius) => CheckSphere(position, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            if (GroundCounts(layerMask) && position.y - radius <= 0f) return true;
            foreach (BoxCollider b in Engine.s_boxes)
                if (Counts(b, layerMask, q) && (b.Closest(position) - position).sqrMagnitude <= radius * radius) return true;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius) => CheckCapsule(start, end, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => CheckCapsule(start, end, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            if (GroundCounts(layerMask) && Math.Min(start.y, end.y) - radius <= 0f) return true;
            foreach (BoxCollider b in Engine.s_boxes)
            {
                if (!Counts(b, layerMask, q)) continue;
                // the distance from a point of the segment to a convex box is convex along the segment: ternary search
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (SegDist(b, start, end, m1) <= SegDist(b, start, end, m2)) hi = m2; else lo = m1;
                }
                if (SegDist(b, start, end, (lo + hi) * 0.5f) <= radius * radius) return true;
            }
            return false;
        }
        static float SegDist(BoxCollider b, Vector3 a, Vector3 c, float t) { Vector3 p = Vector3.LerpUnclamped(a, c, t); return (b.Closest(p) - p).sqrMagnitude; }
    }

    /// <summary>The physics step: gravity, forces, drag, the ground plane and static boxes; collision messages.</summary>
    internal static class World
    {
        static HashSet<(Rigidbody, Collider)> s_touching = new HashSet<(Rigidbody, Collider)>();

        internal static void Reset() => s_touching.Clear();

        internal static void Step(float h)
        {
            var bodies = new List<Rigidbody>();
            foreach (Rigidbody rb in Engine.s_bodies) if (!rb.m_destroyed && rb.gameObject.activeInHierarchy) bodies.Add(rb);
            List<BoxCollider> boxes = Physics.Boxes();
            var now = new HashSet<(Rigidbody, Collider)>();
            foreach (Rigidbody rb in bodies)
            {
                if (rb.isKinematic) { rb.m_accel = rb.m_deltaV = Vector3.zero; continue; }
                Vector3 a = rb.m_accel + (rb.useGravity ? Physics.s_gravity : Vector3.zero);
                rb.m_velocity = (rb.m_velocity + a * h + rb.m_deltaV) * Math.Max(0f, 1f - rb.drag * h);
                rb.m_angularVelocity *= Math.Max(0f, 1f - rb.angularDrag * h);
                rb.m_accel = rb.m_deltaV = Vector3.zero;
                if (rb.freezeRotation) rb.m_angularVelocity = Vector3.zero;

                Transform t = rb.transform;
                Shape(rb, out Vector3 c0, out float radius, out float bottom0, out List<BoxCollider> own);
                Vector3 move = rb.m_velocity * h;
                float w = rb.m_angularVelocity.magnitude;
                if (w > 1e-6f) t.rotation = Quaternion.AngleAxis(w * h * Mathf.Rad2Deg, rb.m_angularVelocity / w) * t.rotation;
                Collider mine = own.Count > 0 ? own[0] : null;
                var hits = new List<BoxCollider>();

                // the move is swept against the static (or kinematic) boxes grown by the body's radius: it stops at the first face
                float len = move.magnitude;
                for (int pass = 0; pass < 3 && len > 1e-7f; pass++)
                {
                    Vector3 dir = move / len;
                    float best = len; Vector3 bn = Vector3.zero; BoxCollider hitBox = null;
                    foreach (BoxCollider b in boxes)
                    {
                        if (!Solid(b, own)) continue;
                        if (b.Ray(c0, dir, best, out float d, out Vector3 n, Math.Max(radius, SkinWidth))) { best = d; bn = n; hitBox = b; }
                    }
                    if (hitBox == null) { t.position += move; c0 += move; break; }
                    Vector3 go = dir * Math.Max(0f, best - 1e-4f);
                    t.position += go; c0 += go;
                    if (!hits.Contains(hitBox)) hits.Add(hitBox);
                    rb.m_velocity = Off(rb.m_velocity, bn);
                    // the rest of the move slides along the face
                    move = Along(move - go, bn);
                    len = move.magnitude;
                }

                // ground plane
                Shape(rb, out Vector3 c, out radius, out float bottom, out own);
                // a floor face (a box top, a ramp) under the body holds its lowest point up as the ground does: one
                // that it came down onto in this step, or one at most a stride's foot lift above it
                float floor = float.NegativeInfinity;
                if (bottom < c.y)
                    foreach (BoxCollider b in boxes)
                        if (Solid(b, own) && b.Ray(c, Vector3.down, c.y - bottom, out float fd, out Vector3 fn) && fn.y >= 0.7f)
                            floor = Math.Max(floor, c.y - fd);
                if (floor > bottom && (floor - bottom <= FootLift || bottom0 >= floor - 1e-3f))
                {
                    t.position += new Vector3(0f, floor - bottom, 0f);
                    c.y += floor - bottom; bottom = floor;
                    if (rb.m_velocity.y < 0f) rb.m_velocity.y = 0f;
                }
                if (bottom < 0f)
                {
                    t.position += new Vector3(0f, -bottom, 0f);
                    c.y -= bottom;
                    if (rb.m_velocity.y < 0f) rb.m_velocity.y = 0f;
                }
                // a body that overlaps a box (placed there, or touching it at a rounded corner) is pushed out
                foreach (BoxCollider b in boxes)
                {
                    if (!Solid(b, own)) continue;
                    Vector3 q = b.Closest(c);
                    Vector3 d = c - q; float dist = d.magnitude;
                    Vector3 n; float push;
                    if (dist > 1e-6f) { if (dist >= radius) continue; n = d / dist; push = radius - dist; }
                    else { n = FaceOut(b, c, out float depth); push = depth + radius; }
                    t.position += n * push; c += n * push;
                    rb.m_velocity = Off(rb.m_velocity, n);
                    if (!hits.Contains(b)) hits.Add(b);
                }
                foreach (BoxCollider b in hits)
                {
                    now.Add((rb, b));
                    bool stay = s_touching.Contains((rb, b));
                    Send(rb, mine, b, stay ? "OnCollisionStay" : "OnCollisionEnter");
                    Send(b.attachedRigidbody, b, mine, stay ? "OnCollisionStay" : "OnCollisionEnter");
                }
            }
            // OnCollisionExit goes here only to the rigidbody's side, with the collision naming
            // the box; Unity also sends it to the other object.
            foreach (var pair in s_touching)
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item2 != null)
                    Send(pair.Item1, null, pair.Item2, "OnCollisionExit");
            s_touching = now;
        }

        // A face turned up at most 45 degrees is a floor: like the ground, it takes the motion into it vertically and
        // leaves the motion over it alone, so that a body pressed onto a ramp stands and one walking up it climbs.
        // Steeper faces take the motion into them along their normal.
        static Vector3 Along(Vector3 v, Vector3 n)
        {
            float vn = Vector3.Dot(v, n);
            if (n.y >= 0.7f) v.y -= vn / n.y; else v -= n * vn;
            return v;
        }

        static Vector3 Off(Vector3 v, Vector3 n) => Vector3.Dot(v, n) < 0f ? Along(v, n) : v;

        // a body without colliders still keeps this far from box faces, so that it can't slip along one
        const float SkinWidth = 0.05f;
        // how high a walking foot is lifted in a stride: a floor that rises no more than this under it is stepped onto
        const float FootLift = 0.1f;

        /// <summary>
        /// Only static or kinematic boxes block a body in this stub, so two non-kinematic
        /// rigidbodies pass through each other, unlike Unity, where they collide.
        /// </summary>
        static bool Solid(BoxCollider b, List<BoxCollider> own)
        {
            if (b.isTrigger || own.Contains(b)) return false;
            Rigidbody other = b.attachedRigidbody;
            return other == null || other.isKinematic;
        }

        /// <summary>The body as a sphere around its box colliders (a point without any), and the lowest point of them.</summary>
        static void Shape(Rigidbody rb, out Vector3 center, out float radius, out float bottom, out List<BoxCollider> own)
        {
            own = new List<BoxCollider>();
            foreach (BoxCollider b in rb.GetComponentsInChildren<BoxCollider>())
                if (b.Live && !b.isTrigger && b.attachedRigidbody == rb) own.Add(b);
            if (own.Count == 0) { center = rb.transform.position; radius = 0f; bottom = center.y; return; }
            Bounds all = own[0].bounds;
            for (int i = 1; i < own.Count; i++) all.Encapsulate(own[i].bounds);
            Vector3 e = all.extents;
            // The body collides as one sphere whose radius is the smallest half extent of its
            // boxes' combined bounds, not with the boxes' real shape as in Unity.
            center = all.center; radius = Math.Min(e.x, Math.Min(e.y, e.z)); bottom = all.min.y;
        }

        // for a point inside the box: the outward normal of the nearest face and the depth to it
        static Vector3 FaceOut(BoxCollider b, Vector3 p, out float depth)
        {
            Quaternion r = b.transform.rotation; Vector3 h = b.HalfExtents;
            Vector3 l = Quaternion.Inverse(r) * (p - b.WorldCenter);
            depth = float.PositiveInfinity; var n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float dd = h[i] - Math.Abs(l[i]);
                if (dd < depth) { depth = dd; n = Vector3.zero; n[i] = l[i] >= 0f ? 1f : -1f; }
            }
            return r * n;
        }

        static void Send(Rigidbody body, Collider self, Collider other, string message)
        {
            var targets = new List<GameObject>();
            if (self != null) targets.Add(self.gameObject);
            if (body != null && !targets.Contains(body.gameObject)) targets.Add(body.gameObject);
            var col = new Collision(other);
            foreach (GameObject g in targets)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Engine.Message(mb, message, col);
        }
    }
}
