// Stand-in for Unity's physics: colliders with world bounds, Rigidbody bodies that integrate
// forces, torques and velocities each fixed step (no collisions), CharacterController.Move, and
// trigger messages sent when a trigger's bounds start or stop overlapping another collider's.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>The body this collider moves with; a CharacterController moves on its own.</summary>
        public Rigidbody attachedRigidbody => this is CharacterController ? null : GetComponentInParent<Rigidbody>();
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                Bounds b = Local;
                var world = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1))));
                return world;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        /// <summary>
        /// The hit is found against the collider's world bounds box, so spheres and capsules are
        /// struck as boxes, and the normal is always the reverse of the ray's direction; Unity
        /// tests the real shape and gives the surface normal there.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!bounds.IntersectRay(ray, out float d) || d > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(d), distance = d, normal = -ray.direction, collider = this };
            return true;
        }
    }
    public sealed class PhysicsMaterial : Object { }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }
    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override Bounds Local
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2;
                size[direction] = Mathf.Max(height, radius * 2);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        internal override Bounds Local => new Bounds(center, new Vector3(radius * 2, Mathf.Max(height, radius * 2), radius * 2));
        /// <summary>Moves the transform; with no colliders to stand on, the ground is the plane of the parent (y 0 in world when unparented).</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) return CollisionFlags.None;
            Vector3 start = transform.position, end = start + motion;
            float floor = transform.parent == null ? 0 : transform.parent.TransformPoint(Vector3.zero).y;
            isGrounded = end.y <= floor + 1e-3f && motion.y <= 0;
            if (isGrounded) end.y = Mathf.Max(end.y, floor);
            transform.position = end;
            velocity = Time.deltaTime > 0 ? (end - start) / Time.deltaTime : Vector3.zero;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public sealed class Rigidbody : Component
    {
        Vector3 force, torque;
        public float mass { get; set; } = 1;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float maxAngularVelocity { get; set; } = 7;
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: force += f * mass; break;
                case ForceMode.Impulse: linearVelocity += f / mass; break;
                case ForceMode.VelocityChange: linearVelocity += f; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        /// <summary>
        /// The transform moves at once here, where Unity applies MovePosition and MoveRotation
        /// during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void Sleep() { linearVelocity = angularVelocity = Vector3.zero; }

        /// <summary>Diagonal inertia of a solid box as big as the body's colliders (a unit box when it has none).</summary>
        Vector3 Inertia
        {
            get
            {
                var colliders = GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToList();
                Vector3 s = Vector3.one;
                if (colliders.Count > 0)
                {
                    Bounds b = colliders[0].bounds;
                    foreach (var c in colliders) b.Encapsulate(c.bounds);
                    s = b.size;
                }
                return mass / 12f * new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y);
            }
        }
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) { force = torque = Vector3.zero; return; }
            Vector3 v = linearVelocity + (force / mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= 1f / (1f + linearDamping * dt);
            Quaternion rot = rotation;
            Vector3 localTorque = Quaternion.Inverse(rot) * torque;
            Vector3 w = angularVelocity + rot * Div(localTorque, Inertia) * dt;
            w *= 1f / (1f + angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            linearVelocity = v;
            angularVelocity = w;
            transform.position += v * dt;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0) transform.rotation = Quaternion.AngleAxis(angle, w.normalized) * rot;
            force = torque = Vector3.zero;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static IEnumerable<Collider> Live() => Player.Live<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy);

        /// <summary>
        /// The layer mask is ignored in this stub, so any live collider can be hit; Unity skips
        /// colliders whose layer is not in the mask.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            float best = maxDistance;
            bool any = false;
            foreach (var c in Live())
                if ((!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers) && c.Raycast(ray, out var h, best))
                { hit = h; best = h.distance; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int mask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, mask);

        /// <summary>One fixed step: bodies integrate, then trigger overlaps are compared with the last step's.</summary>
        internal static void Step(float dt)
        {
            foreach (var body in Player.Live<Rigidbody>().ToList()) body.Step(dt);
            var colliders = Live().ToList();
            var now = new HashSet<(Collider, Collider)>();
            // Only enter and exit messages come from this pass; no OnTriggerStay is sent, which
            // Unity sends every step while a pair keeps overlapping, and no collision messages are
            // sent.
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if (!(a.isTrigger || b.isTrigger) || a.transform.root == b.transform.root && a.attachedRigidbody == b.attachedRigidbody) continue;
                    if (!(Moves(a) || Moves(b)) || !a.bounds.Intersects(b.bounds)) continue;
                    now.Add((a, b));
                    if (!touching.Contains((a, b))) { Tell(a, "OnTriggerEnter", b); Tell(b, "OnTriggerEnter", a); }
                }
            // As in Unity, a collider turned off or deactivated inside a trigger gets no exit.
            foreach (var (a, b) in touching.Where(p => !now.Contains(p)).ToList())
                if (colliders.Contains(a) && colliders.Contains(b)) { Tell(a, "OnTriggerExit", b); Tell(b, "OnTriggerExit", a); }
            touching.Clear();
            touching.UnionWith(now);
        }
        static bool Moves(Collider c) => c.attachedRigidbody != null || c is CharacterController;
        static void Tell(Collider c, string message, Collider other)
        {
            var targets = new HashSet<GameObject> { c.gameObject };
            if (c.attachedRigidbody != null) targets.Add(c.attachedRigidbody.gameObject);
            // Disabled behaviours are skipped here, whereas Unity also sends trigger messages to
            // disabled MonoBehaviours.
            foreach (var g in targets)
                foreach (var b in g.GetComponents<MonoBehaviour>())
                    if (b.isActiveAndEnabled) b.Invoke(message, other);
        }
    }
}
