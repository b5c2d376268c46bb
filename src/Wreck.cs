using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    //////////////////////////////////////////////////////////////////
    /// RIGID-BODY ALGEBRA OF THE AIRBORNE WRECK
    //////////////////////////////////////////////////////////////////

    /// 3×3 matrix holding the combined inertia tensor or its
    /// inverse while the wreck is treated as one body
    public struct Mat3
    {
        public float a, b, c, d, e, f, g, h, i;

        public Vector3 Mul(Vector3 v) => new Vector3(
            a * v.x + b * v.y + c * v.z,
            d * v.x + e * v.y + f * v.z,
            g * v.x + h * v.y + i * v.z
        );
        /// <summary>
        /// add mass*(|r|²·I − r⊗r): shifts an inertia tensor by lever arm r of that mass
        /// </summary>
        public void AddPoint(float m, Vector3 r)
        {
            // For example, m = 2 and r = (1,0,0) adds 0 to a and 2 to e and to i, with no
            // off-diagonal terms.
            float r2 = r.sqrMagnitude;
            a += m * (r2 - r.x * r.x); b -= m * r.x * r.y; c -= m * r.x * r.z;
            d -= m * r.y * r.x; e += m * (r2 - r.y * r.y); f -= m * r.y * r.z;
            g -= m * r.z * r.x; h -= m * r.z * r.y; i += m * (r2 - r.z * r.z);
        }
        /// <summary>
        /// add the part's own inertia (the rigidbody's diagonal inertia about its centre of mass),
        /// taken through its principal rotation q as Σ diag_k·u_k⊗u_k
        /// </summary>
        public void AddTurned(Quaternion q, Vector3 own)
        {
            Outer(q * Vector3.right, own.x);
            Outer(q * Vector3.up, own.y);
            Outer(q * Vector3.forward, own.z);
        }
        /// <summary>
        /// Adds s·u⊗u, which is one principal axis's share of the tensor.
        /// </summary>
        private void Outer(Vector3 u, float s)
        {
            a += s * u.x * u.x; b += s * u.x * u.y; c += s * u.x * u.z;
            d += s * u.y * u.x; e += s * u.y * u.y; f += s * u.y * u.z;
            g += s * u.z * u.x; h += s * u.z * u.y; i += s * u.z * u.z;
        }

        /// Below this fraction of the cube of the matrix's own scale the determinant is treated as singular and only the diagonal is inverted, with a floor
        public static float Singular = 1e-6f;

        public Mat3 Inverse()
        {
            float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            float scale = Mathf.Max(Mathf.Abs(a), Mathf.Max(Mathf.Abs(e), Mathf.Abs(i)));
            // With no positive diagonal entry, the zero matrix is returned, so pushes and angular
            // momentum give no spin.
            if (scale <= 0) return default;
            // The determinant grows with the cube of the entries, so the threshold is scaled by
            // scale³. For example, with a largest diagonal entry of 100, any |det| below 1 counts
            // as singular.
            if (Mathf.Abs(det) < Singular * scale * scale * scale)
            {
                // a zero inertia means the inertia tensor loses an axis, and the spin around that axis would be infinitely fast
                // the lost axis gets a floor instead so the rotation stays finite
                float floor = Mathf.Max(1e-9f, 0.01f * scale);
                // In this fallback the off-diagonal coupling is dropped and each axis is inverted
                // on its own.
                return new Mat3
                {
                    a = 1f / Mathf.Max(a, floor),
                    e = 1f / Mathf.Max(e, floor),
                    i = 1f / Mathf.Max(i, floor)
                };
            }
            // The adjugate is divided by the determinant. The right-hand sides read this matrix's
            // entries, not those of the new one being built.
            float inv = 1f / det;
            return new Mat3
            {
                a = (e * i - f * h) * inv, b = (c * h - b * i) * inv, c = (b * f - c * e) * inv,
                d = (f * g - d * i) * inv, e = (a * i - c * g) * inv, f = (c * d - a * f) * inv,
                g = (d * h - e * g) * inv, h = (b * g - a * h) * inv, i = (a * e - b * d) * inv
            };
        }
    }

    /// <summary>
    /// the rigid motion of the airborne wreck: the mass the parts hold together.
    /// It is COM linear velocity and angular velocity + inverse inertia tensor
    /// </summary>
    public sealed class Body
    {
        public float M;           // total mass of all wreck parts
        public Vector3 C;         // centre of mass
        public Vector3 V;         // centre of mass velocity
        public Vector3 W;         // angular velocity
        public Mat3 Iinv;         // inverse of the inertia tensor

        /// <summary>
        /// from all live parts' mass, centre of mass, inertia and velocities forms the total inertia tensor
        /// the inertia is refreshed every call since the parts can change and must not go stale
        /// returns false when the parts have no mass, so there is no motion to share out
        /// </summary>
        public bool Of(Vessel v)
        {
            M = 0;
            Vector3 com = Vector3.zero;
            Vector3 vel = Vector3.zero;
            foreach (Part part in v.parts)
            {
                Rigidbody rb = part != null ? part.rb : null;
                if (rb == null) continue;
                float m = rb.mass;
                M += m;
                com += rb.worldCenterOfMass * m;
                vel += rb.velocity * m;
            }
            // Parts with no mass leave C and V unset and Iinv stale, so callers must not use them.
            if (M <= 1e-5f) return false;
            C = com / M;
            V = vel / M;

            Mat3 inertia = default;
            Vector3 l = Vector3.zero;
            foreach (Part part in v.parts)
            {
                Rigidbody rb = part != null ? part.rb : null;
                if (rb == null) continue;
                Vector3 r = rb.worldCenterOfMass - C;
                // Parallel-axis step: the part's point mass is moved out to its lever arm, and its
                // own tensor is added on the next line.
                inertia.AddPoint(rb.mass, r);
                inertia.AddTurned(rb.rotation * rb.inertiaTensorRotation, rb.inertiaTensor);
                // This is the orbital angular momentum about the COM. It uses velocity relative to
                // V, so the wreck's drift adds nothing.
                l += Vector3.Cross(r, rb.velocity - V) * rb.mass;
                // This is the spin angular momentum. ω is taken into the principal frame, scaled
                // by the diagonal inertia and turned back to world axes.
                Quaternion toPrincipal = Quaternion.Inverse(rb.rotation * rb.inertiaTensorRotation);
                l += rb.rotation * rb.inertiaTensorRotation
                     * Vector3.Scale(rb.inertiaTensor, toPrincipal * rb.angularVelocity);
            }
            Iinv = inertia.Inverse();
            // ω = I⁻¹·L, so the shared spin keeps the summed angular momentum.
            W = Iinv.Mul(l);
            return true;
        }

        /// <summary>
        /// the wreck's own velocity at a world point: velocity at COM plus ω×lever at that point
        /// </summary>
        public Vector3 At(Vector3 point) => V + Vector3.Cross(W, point - C);

        /// <summary>
        /// the effective mass of the wreck against a push along the way at a point,
        /// falling back to the total mass when it cannot be found
        /// </summary>
        public float MassAlong(Vector3 point, Vector3 way)
        {
            Vector3 r = point - C;
            // The inverse effective mass is 1/M plus the rotational term. A push through the COM
            // (r = 0) gives exactly M. A way that is not a unit vector scales the rotational part.
            float inert = 1f / M + Vector3.Dot(way, Vector3.Cross(Iinv.Mul(Vector3.Cross(r, way)), r));
            return inert > 1e-6f ? 1f / inert : M;
        }

        /// <summary>
        /// applies an impulse at a point to the whole airborne mass, changing the COM velocity
        /// and the angular velocity through the inverse inertia
        /// </summary>
        public void Push(Vector3 point, Vector3 impulse)
        {
            // This holds only after Of returned true, since M must be above zero.
            V += impulse / M;
            W += Iinv.Mul(Vector3.Cross(point - C, impulse));
        }

        /// <summary>
        /// hands the change of V and ω back to each part as one rigid body about the COM.
        /// </summary>
        public void Commit(Vessel v, Vector3 V0, Vector3 W0)
        {
            // Only the change since V0 and W0 is handed out, so each part keeps its own motion
            // relative to the others.
            Vector3 dV = V - V0;
            Vector3 dW = W - W0;
            // Below about 1e-5 per component of change, the parts are left untouched.
            if (dV.sqrMagnitude < 1e-10f && dW.sqrMagnitude < 1e-10f) return;
            foreach (Part part in v.parts)
            {
                Rigidbody rb = part != null ? part.rb : null;
                // Kinematic parts are not moved by velocity, so they are skipped.
                if (rb == null || rb.isKinematic) continue;
                // A part at lever r from the COM gains dW×r on top of the COM change.
                rb.velocity += dV + Vector3.Cross(dW, rb.worldCenterOfMass - C);
                rb.angularVelocity += dW;
            }
        }
    }

    /// <summary>
    /// one break that has not yet gone quiet, and the state kept about it
    /// </summary>
    public sealed class Wreck
    {
        public readonly Body body = new Body();   // the wreck's own motion
        public Vessel vessel;
        public readonly List<Hits> hits = new List<Hits>();
        public int partsSeen = -1;
        public float riskUntil;
        public float since;           // when the break began
        public float calmSince;
        public float touched = -100f;
        public float lastGround = -100f;
        public Ground.Feel feel = Ground.Soft;
        public float feelAt = -10f;
        public bool inContact;
        public bool calm;
        public bool wrecked;
        public float slid;
        public float fastest;
        public float hardest;
        public Vector3 dustAt;
        public Vector3 dustNormal;
        public Vector3 dustGoing;
        public float dustSpeed;
        public float dustSize;
        public bool dustPaved;
        public Part firePart;
        public Vector3 fireLocal;
        public float fireUntil;
        public float fireBig;
        public float fireBegan;
        public bool firstKnown;
        public double firstLat;
        public double firstLon;
        public VesselRanges rangesWas;
        public string name = "";
    }

    public sealed class Leak
    {
        public Hits h;
        public Wreck wreck;
        public Vector3 local;
        public Vector3 dir;
        public float began;
        public float until;
        public bool lit;
        public float flow;
        public double had;
        public int tint;
        public float shade = 0.06f;
        public float warm  = 0.35f;
    }
}
