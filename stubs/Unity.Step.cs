// Stand-in for Unity's physics step (UnityEngine.Physics): plain rigid bodies, box contacts and sequential impulses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        // Whether two moving bodies may touch at all; the game's part narrows it.
        public static Func<Rigidbody, Rigidbody, bool> Pairs = (a, b) => true;
        public static float Friction = 0.15f;

        // The contacts of the last step, one entry for each pair of colliders.
        public static readonly List<Touch> Touches = new List<Touch>();
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();

        public sealed class Touch
        {
            public Collider mine, other;
            public Rigidbody body, otherBody;
            public readonly List<ContactPoint> points = new List<ContactPoint>();
            public Vector3 impulse;
            public float into;             // the fastest speed into the contact, before it was resolved
            public Vector3 relative;        // this body's velocity less the other's, before it was resolved
            internal bool read;
        }

        sealed class Group
        {
            public readonly List<Rigidbody> bodies = new List<Rigidbody>();
            public float M;
            public Vector3 C, V, W;
            public float[] Iinv;

            public void Of()
            {
                M = 0; C = V = Vector3.zero;
                foreach (Rigidbody b in bodies) { M += b.mass; C += b.worldCenterOfMass * b.mass; V += b.velocity * b.mass; }
                C /= M; V /= M;
                var I = new float[9];
                Vector3 l = Vector3.zero;
                foreach (Rigidbody b in bodies)
                {
                    Vector3 r = b.worldCenterOfMass - C, own = b.inertiaTensor;
                    Quaternion q = b.rotation * b.inertiaTensorRotation;
                    float r2 = r.sqrMagnitude;
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++)
                            I[i * 3 + j] += b.mass * ((i == j ? r2 : 0f) - r[i] * r[j]);
                    Vector3[] axes = { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
                    for (int k = 0; k < 3; k++)
                        for (int i = 0; i < 3; i++)
                            for (int j = 0; j < 3; j++)
                                I[i * 3 + j] += own[k] * axes[k][i] * axes[k][j];
                    l += Vector3.Cross(r, b.velocity - V) * b.mass;
                    Vector3 w = Quaternion.Inverse(q) * b.angularVelocity;
                    l += q * Vector3.Scale(own, w);
                }
                Iinv = Invert(I);
                W = Mul(Iinv, l);
            }

            public Vector3 At(Vector3 p) => V + Vector3.Cross(W, p - C);

            public float Inverse(Vector3 p, Vector3 n)
            {
                Vector3 r = p - C;
                return 1f / M + Vector3.Dot(n, Vector3.Cross(Mul(Iinv, Vector3.Cross(r, n)), r));
            }

            public void Push(Vector3 p, Vector3 j)
            {
                V += j / M;
                W += Mul(Iinv, Vector3.Cross(p - C, j));
            }

            public void Move(float dt)
            {
                float turn = W.magnitude * dt * Mathf.Rad2Deg;
                Quaternion dq = turn > 1e-6f ? Quaternion.AngleAxis(turn, W) : Quaternion.identity;
                Vector3 to = C + V * dt;
                foreach (Rigidbody b in bodies)
                {
                    Vector3 r = dq * (b.worldCenterOfMass - C);
                    b.rotation = (dq * b.rotation).normalized;
                    b.transform.position += to + r - b.worldCenterOfMass;
                }
                C = to;
            }

            public void Shift(Vector3 by)
            {
                foreach (Rigidbody b in bodies) b.transform.position += by;
                C += by;
            }

            public void Back()
            {
                foreach (Rigidbody b in bodies)
                {
                    b.velocity = At(b.worldCenterOfMass);
                    b.angularVelocity = W;
                }
            }
        }

        static float[] Invert(float[] m)
        {
            float a = m[0], b = m[1], c = m[2], d = m[3], e = m[4], f = m[5], g = m[6], h = m[7], i = m[8];
            float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-18f) return new[] { 1f / Math.Max(a, 1e-6f), 0, 0, 0, 1f / Math.Max(e, 1e-6f), 0, 0, 0, 1f / Math.Max(i, 1e-6f) };
            float k = 1f / det;
            return new[]
            {
                (e * i - f * h) * k, (c * h - b * i) * k, (b * f - c * e) * k,
                (f * g - d * i) * k, (a * i - c * g) * k, (c * d - a * f) * k,
                (d * h - e * g) * k, (b * g - a * h) * k, (a * e - b * d) * k
            };
        }

        static Vector3 Mul(float[] m, Vector3 v) => new Vector3(
            m[0] * v.x + m[1] * v.y + m[2] * v.z, m[3] * v.x + m[4] * v.y + m[5] * v.z, m[6] * v.x + m[7] * v.y + m[8] * v.z);

        sealed class Contact
        {
            public Group a, b;          // b is null against what does not move
            public Touch touch;
            public Vector3 point, normal;
            public float depth, pushed, friction;
        }

        // A collider's own surface grips as it says; where neither has one, a little friction.
        static float Grip(Collider c, Collider o)
        {
            // The larger of the two dynamic frictions is used, and Friction where neither is above
            // zero; Unity combines materials by their combine mode, averaging by default, also
            // uses static friction, and falls back to its own default material rather than to this
            // value.
            float most = Math.Max(c.sharedMaterial != null ? c.sharedMaterial.dynamicFriction : 0f, o.sharedMaterial != null ? o.sharedMaterial.dynamicFriction : 0f);
            return most > 0f ? most : Friction;
        }

        static Rigidbody Root(Dictionary<Rigidbody, Rigidbody> up, Rigidbody r)
        {
            while (up[r] != r) r = up[r] = up[up[r]];
            return r;
        }

        // One step: the waiting forces, the motion of each body (jointed bodies as one), then the contacts.
        public static void Step(float dt)
        {
            Rigidbody[] bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
            // Forces on a kinematic body come to nothing.
            foreach (Rigidbody r in bodies) if (r.isKinematic) r.linear = r.angular = Vector3.zero;
            Rigidbody[] moving = bodies.Where(r => !r.isKinematic).ToArray();
            foreach (Rigidbody r in moving)
            {
                r.velocity += r.linear + (r.useGravity ? gravity * dt : Vector3.zero);
                r.angularVelocity += r.angular;
                r.linear = r.angular = Vector3.zero;
                r.velocity *= 1f / (1f + r.drag * dt);
                r.angularVelocity *= 1f / (1f + r.angularDrag * dt);
                if (r.angularVelocity.magnitude > r.maxAngularVelocity) r.angularVelocity = r.angularVelocity.normalized * r.maxAngularVelocity;
            }
            // Bodies joined by any Joint are merged into one rigid group here, which moves and
            // takes impulses as a single body; Unity instead solves each joint as a constraint
            // between separate bodies, so they can swing, reach limits or break apart.
            var up = moving.ToDictionary(r => r, r => r);
            foreach (Joint j in UnityEngine.Object.FindObjectsOfType<Joint>())
            {
                Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                if (a == null || b == null || !up.ContainsKey(a) || !up.ContainsKey(b)) continue;
                up[Root(up, a)] = Root(up, b);
            }
            var groups = new Dictionary<Rigidbody, Group>();
            foreach (Rigidbody r in moving)
            {
                Rigidbody root = Root(up, r);
                if (!groups.TryGetValue(root, out Group g)) groups[root] = g = new Group();
                g.bodies.Add(r);
            }
            var of = new Dictionary<Rigidbody, Group>();
            foreach (Group g in groups.Values)
            {
                g.Of();
                g.Move(dt);
                foreach (Rigidbody r in g.bodies) of[r] = g;
            }
            Touches.Clear();
            var contacts = new List<Contact>();
            var touchOf = new Dictionary<(int, int), Touch>();
            Collider[] all = Colliders(~0).ToArray();
            foreach (Collider c in all)
            {
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || !of.TryGetValue(rb, out Group g)) continue;
                foreach (Collider o in all)
                {
                    if (o == c || GetIgnoreLayerCollision(c.gameObject.layer, o.gameObject.layer)) continue;
                    Rigidbody orb = o.attachedRigidbody;
                    Group og = orb != null && of.TryGetValue(orb, out Group x) ? x : null;
                    if (og == g || orb != null && !Pairs(rb, orb)) continue;
                    // Between two moving bodies each pair is looked at once, from the first, both ways round.
                    if (og != null && c.GetInstanceID() > o.GetInstanceID()) continue;
                    foreach (Vector3 p in c.Points(og != null))
                        if (o.Inside(p, (g.At(p) - (og != null ? og.At(p) : Vector3.zero)) * dt, out float depth, out Vector3 n))
                            contacts.Add(Meet(touchOf, c, o, rb, orb, g, og, p, n, depth));
                    if (og == null) continue;
                    foreach (Vector3 p in o.Points(true))
                        if (c.Inside(p, (og.At(p) - g.At(p)) * dt, out float depth, out Vector3 n))
                            contacts.Add(Meet(touchOf, c, o, rb, orb, g, og, p, -n, depth));
                }
            }
            // Out of what each body meets, by its deepest contact.
            foreach (Group g in groups.Values)
            {
                Contact deepest = contacts.Where(k => k.a == g || k.b == g).OrderByDescending(k => k.depth).FirstOrDefault();
                if (deepest == null) continue;
                float share = deepest.b == null ? 1f : (deepest.a == g ? deepest.b.M : deepest.a.M) / (deepest.a.M + deepest.b.M);
                g.Shift(deepest.normal * (deepest.depth * share * (deepest.a == g ? 1f : -1f)));
            }
            foreach (Contact k in contacts)
            {
                float into = -Vector3.Dot(Relative(k), k.normal);
                k.touch.into = Math.Max(k.touch.into, into);
                if (!k.touch.read) { k.touch.read = true; k.touch.relative = Relative(k); }
            }
            for (int pass = 0; pass < 6; pass++)
                foreach (Contact k in contacts)
                {
                    float vn = Vector3.Dot(Relative(k), k.normal);
                    float mass = 1f / (k.a.Inverse(k.point, k.normal) + (k.b != null ? k.b.Inverse(k.point, k.normal) : 0f));
                    // Each contact only cancels the approach and adds no bounce, since bounciness
                    // is never read in this stub, unlike Unity, which applies the materials'
                    // bounciness.
                    float j = Math.Max(-vn * mass, -k.pushed);
                    k.pushed += j;
                    Give(k, k.normal * j);
                    Vector3 rel = Relative(k), slide = rel - k.normal * Vector3.Dot(rel, k.normal);
                    float speed = slide.magnitude;
                    if (speed < 1e-6f || j <= 0f) continue;
                    Vector3 way = slide / speed;
                    float tm = 1f / (k.a.Inverse(k.point, way) + (k.b != null ? k.b.Inverse(k.point, way) : 0f));
                    Give(k, -way * Math.Min(speed * tm, k.friction * j));
                }
            foreach (Group g in groups.Values) g.Back();
            foreach (Contact k in contacts) k.touch.impulse += k.normal * k.pushed;
            Touches.AddRange(touchOf.Values);
        }

        static Contact Meet(Dictionary<(int, int), Touch> touchOf, Collider c, Collider o, Rigidbody rb, Rigidbody orb, Group g, Group og, Vector3 p, Vector3 n, float depth)
        {
            if (!touchOf.TryGetValue((c.GetInstanceID(), o.GetInstanceID()), out Touch t))
                touchOf[(c.GetInstanceID(), o.GetInstanceID())] = t = new Touch { mine = c, other = o, body = rb, otherBody = orb };
            t.points.Add(new ContactPoint { point = p, normal = n, thisCollider = c, otherCollider = o, separation = -depth });
            return new Contact { a = g, b = og, touch = t, point = p, normal = n, depth = depth, friction = Grip(c, o) };
        }

        static Vector3 Relative(Contact k) => k.a.At(k.point) - (k.b != null ? k.b.At(k.point) : Vector3.zero);

        static void Give(Contact k, Vector3 j)
        {
            k.a.Push(k.point, j);
            k.b?.Push(k.point, -j);
        }

        // The contacts told to the bodies: entered if the two were not touching the step before, else staying.
        public static void Tell()
        {
            var now = new HashSet<(int, int)>();
            foreach (Touch t in Touches.ToArray())
            {
                var key = (t.mine.GetInstanceID(), t.other.GetInstanceID());
                now.Add(key);
                string message = touching.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter";
                if (t.body != null)
                    Messages.SendTo(t.body.gameObject, message, new Collision { collider = t.other, rigidbody = t.otherBody, relativeVelocity = -t.relative, impulse = t.impulse, contacts = t.points.ToArray() });
                // Only rigidbodies are told: a collider with no rigidbody gets no message in this
                // stub, while Unity also sends the collision to that collider's own object.
                if (t.otherBody != null)
                    Messages.SendTo(t.otherBody.gameObject, message, new Collision
                    {
                        collider = t.mine, rigidbody = t.body, relativeVelocity = t.relative, impulse = -t.impulse,
                        contacts = t.points.Select(p => new ContactPoint { point = p.point, normal = -p.normal, thisCollider = t.other, otherCollider = t.mine, separation = p.separation }).ToArray()
                    });
            }
            // Pairs not found in this step are simply dropped from touching, and no
            // OnCollisionExit is ever sent, unlike Unity, which sends it when two colliders part.
            touching = now;
        }
    }
}
