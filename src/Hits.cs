using UnityEngine;

namespace Fragmentation
{
    /// <summary>
    /// A watched part's record of its blows: the contacts it met this step, how it moved at the end of the last one,
    /// and what its blows have come to so far. Crashes adds one to every part of a craft that may crash.
    /// </summary>
    public sealed class Hits : MonoBehaviour
    {
        public Part part;
        public HullPlan plan;
        public bool planAsked;
        public Hull hull;
        public bool hullMissed;
        public bool armed;
        public float original;        // the part's crash tolerance from before arming

        // This step's contacts: point and normal are sums over touches, the normals facing into the part.
        public int touches;
        public Vector3 point;
        public Vector3 normal;
        public bool ground;
        public bool paved;
        public Part other;
        public Vector3 otherVelocity;
        public float pushed;          // the push along the normal from another craft
        public float slide;           // the speed along the contact with another craft
        public bool fresh;            // a contact began this step
        public bool punched;          // the game's collision enhancer told of a ground hit this step
        public bool struck;

        // How the part moved at the end of the last step.
        public bool lastKnown;
        public Vector3 lastVelocity;
        public Vector3 lastSpin;
        public Vector3 lastCentre;

        // What its blows have come to.
        public float damage;
        public float crushed;
        public float hardest;
        public string why = "";
        public bool sever;
        public bool crushedOnGround;
        public bool inWater;
        public bool leaking;
        public bool burst;
        public bool doomed;
        public bool gone;
        public float bite;
        public float onSoil;
        public float slidOn;
        public float groundWork;
        public float firstTouch;
        public float lastTouch = -1f;
        public float fullMass;
        public int fullMassFrame = -1;
        public float stiffness = 1f;
        public float owed;

        // The pieces made from this part, with the ids they had, so that mass owed later can settle onto them.
        public Piece[] pieces;
        public int[] pieceIds;
        public int piecesKept;

        // Past any blow, so that the game leaves the part to the mod.
        private const float OutOfReach = float.MaxValue;

        /// <summary>
        /// The impact speed the part takes unharmed.
        /// </summary>
        public float Tolerance
        {
            get { return Mathf.Max(0.5f, Crashes.Structure(part, original)); }
        }

        public void Arm(Part p)
        {
            part = p;
            if (!armed)
            {
                original = p.crashTolerance;
                p.crashTolerance = OutOfReach;
                armed = true;
            }
            Forget();
        }

        public void Disarm()
        {
            if (armed && part != null) part.crashTolerance = original;
            armed = false;
            Forget();
        }

        private void Forget()
        {
            lastKnown = false;
            Clear();
        }

        /// <summary>
        /// The end of a step: its contacts are not carried into the next.
        /// </summary>
        public void Clear()
        {
            touches = 0;
            point = Vector3.zero;
            normal = Vector3.zero;
            ground = false;
            paved = false;
            other = null;
            otherVelocity = Vector3.zero;
            pushed = 0f;
            slide = 0f;
            fresh = false;
            punched = false;
            struck = false;
        }

        public void Keep(Piece piece)
        {
            if (pieces == null) { pieces = new Piece[8]; pieceIds = new int[8]; }
            if (piecesKept == pieces.Length)
            {
                System.Array.Resize(ref pieces, piecesKept * 2);
                System.Array.Resize(ref pieceIds, piecesKept * 2);
            }
            pieces[piecesKept] = piece;
            pieceIds[piecesKept] = piece.id;
            piecesKept++;
        }

        /// <summary>
        /// Whether the i-th piece kept is still that piece in play: a piece put away goes back to the pool and comes
        /// out again under a new id.
        /// </summary>
        public bool Still(int i)
        {
            Piece piece = pieces[i];
            return piece != null && piece.id == pieceIds[i] && piece.gameObject.activeSelf;
        }

        private void OnCollisionEnter(Collision c)
        {
            Take(c);
            if (armed) fresh = true;
        }

        private void OnCollisionStay(Collision c)
        {
            Take(c);
        }

        // A contact: against another craft's part, or the ground; wreckage and the craft's own parts are neither.
        private void Take(Collision c)
        {
            if (!armed || part == null || c.contacts.Length == 0) return;
            Collider with = c.collider;
            if (Piece.Is(with)) return;
            Hits owner = Crashes.OwnerOf(with);
            if (owner != null && owner.part != null && owner.part.vessel == part.vessel) return;
            Vector3 at = Vector3.zero, up = Vector3.zero;
            foreach (ContactPoint contact in c.contacts)
            {
                at += contact.point;
                up += contact.normal.normalized;
            }
            // The enhancer's ground hit of this step is the same blow, already counted; only what ground it is, is new.
            if (owner != null || !punched)
            {
                touches += c.contacts.Length;
                point += at;
                normal += up;
            }
            at /= c.contacts.Length;
            up = up.normalized;
            if (owner != null)
            {
                other = owner.part;
                otherVelocity = c.rigidbody != null ? c.rigidbody.velocity : Vector3.zero;
                pushed += Mathf.Abs(Vector3.Dot(c.impulse, up));
                slide = Mathf.Max(slide, Vector3.ProjectOnPlane(c.relativeVelocity, up).magnitude);
                return;
            }
            ground = true;
            paved |= Crashes.Paved(with) && !(Crashes.TellLawn && Ground.Lawn(at, up));
        }
    }
}
