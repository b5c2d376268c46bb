// Stand-in for Unity's physics (UnityEngine): rigid bodies, box and mesh colliders, ray casts by layer mask, joints,
// and a plain step. Bodies joined by a joint move as one; each collider is taken as its box; a contact pushes a body
// out of what it meets and takes away its speed into it, with a little friction, and is told to the bodies as
// OnCollisionEnter or OnCollisionStay. Nothing here is the engine's own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public sealed class PhysicMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicMaterialCombine frictionCombine, bounceCombine;
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Rigidbody : Component
    {
        float m = 1f;
        internal Vector3 linear, angular;   // velocity changes waiting for the next step
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public float drag, angularDrag = 0.05f, maxAngularVelocity = 7f, maxDepenetrationVelocity = 10f;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 centerOfMass = Vector3.zero;
        public Quaternion inertiaTensorRotation = Quaternion.identity;

        public float mass { get => m; set => m = Math.Max(1e-7f, value); }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        // The inertia of a solid box the size of the body's colliders, about its own axes.
        public Vector3 inertiaTensor
        {
            get
            {
                Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                foreach (Collider c in Physics.CollidersOf(this))
                    foreach (Vector3 p in c.Corners())
                    {
                        Vector3 q = transform.InverseTransformPoint(p);
                        lo = Vector3.Min(lo, q); hi = Vector3.Max(hi, q);
                    }
                Vector3 s = lo.x <= hi.x ? hi - lo : Vector3.one;
                float k = mass / 12f;
                return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y)) + Vector3.one * 1e-6f;
            }
        }

        Vector3 Turned(Vector3 torque)
        {
            Quaternion q = rotation * inertiaTensorRotation;
            Vector3 i = inertiaTensor, l = Quaternion.Inverse(q) * torque;
            return q * new Vector3(l.x / i.x, l.y / i.y, l.z / i.z);
        }

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => linear += Change(f, mode) ;

        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = Change(t, mode);
            angular += mode == ForceMode.Force || mode == ForceMode.Impulse ? Turned(d * mass) : d;
        }

        public void AddForceAtPosition(Vector3 f, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(at - worldCenterOfMass, f), mode);
        }

        // A force over the next step, or an impulse, as the change of velocity it makes.
        Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }

        public Vector3 GetPointVelocity(Vector3 at) => velocity + Vector3.Cross(angularVelocity, at - worldCenterOfMass);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // The collider's own box, in its object's space.
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.zero);

        internal IEnumerable<Vector3> Corners() => Points(false);

        // The box's corners; with edges, the middles of its edges and faces too, so that two boxes meeting square on
        // are found touching.
        internal IEnumerable<Vector3> Points(bool edges)
        {
            Bounds b = Local;
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if ((x != 0 && y != 0 && z != 0) || edges && (x != 0 || y != 0 || z != 0))
                            yield return transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z)));
        }

        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(Local.center), Vector3.zero);
                foreach (Vector3 p in Corners()) b.Encapsulate(p);
                return b;
            }
        }

        // How deep a point lies inside, and the outward face it came in by (over the way it came this step), or else
        // the face it is nearest to; false when it is outside.
        internal virtual bool Inside(Vector3 p, Vector3 came, out float depth, out Vector3 normal)
        {
            Bounds b = Local;
            Vector3 scale = transform.lossyScale, s = Vector3.Scale(b.extents, scale);
            Vector3 q = Vector3.Scale(transform.InverseTransformPoint(p) - b.center, scale);
            Vector3 from = Vector3.Scale(transform.InverseTransformPoint(p - came) - b.center, scale);
            depth = float.MaxValue;
            normal = Vector3.up;
            int entered = -1;
            float latest = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (s[i] - Math.Abs(q[i]) < 0) return false;
                // The face crossed last on the way in is the one it came through.
                if (Math.Abs(from[i]) > s[i] && Math.Abs(from[i] - q[i]) > 1e-9f)
                {
                    float t = (Math.Abs(from[i]) - s[i]) / Math.Abs(from[i] - q[i]);
                    if (t > latest) { latest = t; entered = i; }
                }
            }
            for (int i = 0; i < 3; i++)
            {
                float side = entered >= 0 ? Math.Sign(from[entered]) : Math.Sign(q[i]);
                float d = s[i] - q[i] * (side == 0 ? 1 : side);
                if (entered >= 0 ? i != entered : d >= depth) continue;
                depth = d;
                Vector3 axis = Vector3.zero;
                axis[i] = side >= 0 ? 1 : -1;
                normal = transform.TransformDirection(axis);
            }
            return true;
        }

        public virtual Vector3 ClosestPoint(Vector3 p)
        {
            Bounds b = Local;
            Vector3 q = transform.InverseTransformPoint(p);
            return transform.TransformPoint(b.ClosestPoint(q));
        }

        // A ray against the box, by slabs in the box's own space.
        internal virtual bool Cast(Vector3 from, Vector3 way, float most, out RaycastHit hit)
        {
            hit = default;
            Bounds b = Local;
            Vector3 o = transform.InverseTransformPoint(from), d = transform.InverseTransformPoint(from + way) - o;
            float lo = 0f, hi = 1f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float a = (b.min[i] - o[i]) / d[i], c = (b.max[i] - o[i]) / d[i];
                if (a > c) (a, c) = (c, a);
                if (a > lo) { lo = a; axis = i; }
                hi = Math.Min(hi, c);
                if (lo > hi) return false;
            }
            float distance = lo * way.magnitude;
            if (distance > most || axis < 0) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1 : 1;
            hit = new RaycastHit { point = from + way * lo, normal = transform.TransformDirection(n).normalized, distance = distance, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public struct ContactPoint
    {
        public Vector3 point;
        // Faces out of the other collider, into the one told of it.
        public Vector3 normal;
        public Collider thisCollider, otherCollider;
        public float separation;
    }

    public sealed class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 relativeVelocity;
        public Vector3 impulse;
        public ContactPoint[] contacts;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
    }

    public class ConfigurableJoint : Joint
    {
        public JointDrive angularXDrive, angularYZDrive;
    }

    public static partial class Physics
    {
        public static Vector3 gravity = Vector3.zero;
        // Every layer meets every other here.
        public static bool GetIgnoreLayerCollision(int a, int b) => false;

        internal static IEnumerable<Collider> Colliders(int mask) =>
            UnityEngine.Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !c.isTrigger && (mask & (1 << c.gameObject.layer)) != 0);

        internal static IEnumerable<Collider> CollidersOf(Rigidbody rb) =>
            rb.gameObject.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == rb);

        public static bool Raycast(Vector3 from, Vector3 way, out RaycastHit hit, float most, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            bool any = false;
            Vector3 d = way.normalized * most;
            foreach (Collider c in Colliders(mask))
                if (c.Cast(from, d, most, out RaycastHit h) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 from, Vector3 way, float most, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(from, way, out _, most, mask, q);

        public static bool Linecast(Vector3 from, Vector3 to, out RaycastHit hit, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(from, to - from, out hit, (to - from).magnitude, mask, q);
    }
}
