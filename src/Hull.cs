/*
 * Holds one part's damage state and the operations that change, save and read it. Of attaches a
 * Hull to a part on demand once the part's plan is ready, and Begin copies the plan's geometry
 * into this hull's own positions and normals. The damage calls record crushes, dents and peels and
 * flag cells for reshaping. Cells come off through Remove, which also asks for the drawn piece and
 * a replacement collider that the per-frame update then builds. Saved and Restore write and read
 * that state as a config node, and OnDestroy releases the created objects and the published guard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Fragmentation
{
    // The part's remembered record: one per hull, made on demand and gone with
    // the part.  The damage, the drawn cut hull, its collider and the saved
    // state are all held here.
    public sealed partial class Hull : MonoBehaviour
    {
        public Part part;
        public HullPlan plan;
        public bool shown;            // the drawn piece is wanted on screen
        public bool boxed;            // the part's real colliders are off
        /// <summary>
        /// The standing area. It starts at the plan's area and drops by each removed cell's area.
        /// </summary>
        public float leftArea;
        private bool[] gone;          // the blast took the cell
        /// <summary>
        /// Cells drawn with the darkened slot tints.
        /// </summary>
        private bool[] burnt;
        private Material[] slotMats;
        private Color[] slotColours;
        private GameObject drawnObject;
        private GameObject boxObject;
        private MeshRenderer drawn;
        private Mesh mesh;
        private Collider box;
        private MeshCollider hullShape;
        private Mesh shapeMesh;
        private float[] fold;         // per-vertex fold noise, or NaN until first needed
        private bool dirty;
        private bool[] reshape;       // the cell's mesh must be moved at the next rebuild
        /// <summary>
        /// Earliest unscaled time for this hull's next rebuild.
        /// </summary>
        private float shapeDue;
        /// <summary>
        /// The bite direction in part space; Fit offsets the collider object against it by the bite
        /// depth.
        /// </summary>
        private Vector3 biteWay;
        private float bite;
        private float guardDue;
        /// <summary>
        /// Vertex buffers shared by every hull's rebuild; they only ever grow.
        /// </summary>
        private static Vector3[] vb, nb;
        private static Vector2[] ub;
        private static Vector4[] tb;
        /// <summary>
        /// Vertices uploaded by the last rebuild: both surfaces plus any rims.
        /// </summary>
        private int vertexCount;
        private List<int>[] lists;
        private static Material inside;
        private MaterialPropertyBlock block;
        private bool built;
        private bool wantBox;
        private Vector3 boxLo, boxHi;
        private bool measured;
        public static long ShapeTicks, ListTicks, UploadTicks;
        /// <summary>
        /// How many entries of the cut-material list are inner faces, so rims can be replaced
        /// without relisting.
        /// </summary>
        private int innerOwn;
        private static int pieceStamp;
        /// <summary>
        /// The squared keep-off distance this hull last published, or zero when none.
        /// </summary>
        public float GuardSq { get; private set; }

        private readonly List<Crush> crushes = new List<Crush>();
        private readonly List<Dent> dents = new List<Dent>();
        private readonly Dictionary<int, Peel> peels = new Dictionary<int, Peel>();
        /// <summary>
        /// Every removed cell with its cause, appended in order by Remove.
        /// </summary>
        public readonly List<KeyValuePair<int, Torn>> removed = new List<KeyValuePair<int, Torn>>();
        /// <summary>
        /// Starts far in the past so the first convex shape is made without waiting.
        /// </summary>
        private float shapeAt = -10f;
        private readonly List<Collider> hidden = new List<Collider>();
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Negative until the first rebuild records the part's undamaged prefab mass.
        /// </summary>
        private float prefabMass = -1f;
        /// <summary>
        /// Starts true so the first rebuild lists every cell.
        /// </summary>
        private bool topology = true;
        private bool anyLeft = true;
        private bool shapeStale = true;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The rebuild budget in milliseconds, shared by all hulls and refilled each frame in
        /// Update.
        /// </summary>
        private static float budgetMs = BudgetMs;
        private static readonly List<Vector3> shapePoints = new List<Vector3>();
        private static readonly List<int> shapeTris = new List<int>();
        /// <summary>
        /// Scratch for ReshapeCell: at most eight crushes and eight dents count per cell.
        /// </summary>
        private static readonly int[] crushOn = new int[8];
        private static readonly int[] dentOn = new int[8];
        private static readonly List<int> pieceTris = new List<int>();
        private static readonly HashSet<int> pieceCells = new HashSet<int>();
        private static readonly List<Vector3> pieceV = new List<Vector3>();
        private static readonly List<Vector3> pieceN = new List<Vector3>();
        private static readonly List<Vector2> pieceU = new List<Vector2>();
        private static readonly List<Vector4> pieceT = new List<Vector4>();
        private static List<int>[] pieceSubs = new List<int>[0];
        private static int[] pieceAt = new int[0];
        private static int[] pieceAtStamp = new int[0];

        /// <summary>
        /// Example: 3 of 12 area standing gives 0.25. Without a plan or an area it reads 1.
        /// </summary>
        public float Left { get { return plan != null && plan.area > 0f ? leftArea / plan.area : 1f; } }

        /// <summary>
        /// Before the first rebuild records it, this reads the part's current prefab mass.
        /// </summary>
        public float FullMass { get { return prefabMass >= 0f ? prefabMass : (part != null ? part.prefabMass : 0f); } }

        /// <summary>
        /// The deepest ground wear and the deepest crush are told apart by a zone of at most 0.05;
        /// each figure is given to two decimals.
        /// </summary>
        public string Damage()
        {
            float ground = 0f, crushed = 0f;
            foreach (Crush c in crushes) { if (c.zone <= 0.05f) ground = Mathf.Max(ground, c.depth); else crushed = Mathf.Max(crushed, c.depth); }
            return "ground away " + ground.ToString("F2") + " m, crushed " + crushed.ToString("F2") + " m, dents " + dents.Count + ", bite " + bite.ToString("F2");
        }
        private Vector3[] pos, nrm;     // the geometry as it stands
        public bool Gone(int cell) { return gone[cell]; }
        public int Cells { get { return plan.cells.Length; } }

        /// <summary>
        /// Milliseconds added to the shared rebuild budget each frame.
        /// </summary>
        private const float BudgetMs = 3f;
        private static int rebuildFrame;
        private static int rebuildsNow;
        /// <summary>
        /// firstsWanted counts first rebuilds refused this frame; at the next frame it becomes
        /// firstsWaiting, so those go first.
        /// </summary>
        private static int firstsWanted;
        private static int firstsWaiting;
        public static long RebuildTicks; public static int Rebuilds;

// ---- finding and making

        public static Hull Of(Part p, bool make = true)
        {
            // Returns the existing Hull. Only with make set does it add one, and only when the
            // part has a ready plan whose drawn filter count matches. A failed Begin destroys the
            // half-made component.
            if (p == null) return null;
            Hull h = p.GetComponent<Hull>();
            if (h != null || !make) return h;
            HullPlan plan = HullPlan.For(p);
            if (plan == null || !plan.ready) return null;
            List<MeshFilter> filters = HullPlan.Drawn(p);
            if (filters.Count != plan.filters) return null;
            h = p.gameObject.AddComponent<Hull>();
            if (!h.Begin(p, plan, filters)) { Destroy(h); return null; }
            return h;
        }

        // Built empty - damage arrives one blast at a time; the drawn piece and
        // the collider come later.
        private bool Begin(Part p, HullPlan pl, List<MeshFilter> filters)
        {
            part = p; plan = pl;
            gone = new bool[plan.cells.Length];
            burnt = new bool[plan.cells.Length];
            leftArea = plan.area;
            slotMats = new Material[plan.slotFilter.Length];
            slotColours = new Color[slotMats.Length];
            for (int s = 0; s < slotMats.Length; s++)
            {
                // Each slot takes its material from the filter it names, clamped to the renderer's
                // last sub-material, and its colour from _Color (white when absent). A slot naming
                // a missing filter fails the whole setup.
                int fi = plan.slotFilter[s];
                if (fi >= filters.Count) return false;
                Material[] mats = filters[fi].GetComponent<MeshRenderer>().sharedMaterials;
                Material m = mats[Mathf.Min(plan.slotSub[s], mats.Length - 1)];
                slotMats[s] = m;
                slotColours[s] = m != null && m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
                Paints.Ask(m);
            }
            // The part's own renderers are only recorded here; the first finished rebuild hides
            // them.
            foreach (MeshFilter f in filters)
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (r != null) hiddenRenderers.Add(r);
            }
            // pos and nrm start as copies, so the plan stays the undamaged reference.
            pos = new Vector3[plan.p.Length]; nrm = new Vector3[plan.p.Length];
            System.Array.Copy(plan.p, pos, pos.Length); System.Array.Copy(plan.n, nrm, nrm.Length);
            reshape = new bool[plan.cells.Length];
            for (int i = 0; i < reshape.Length; i++) reshape[i] = true;   // the first rebuild reshapes everything
            return true;
        }

// ---- making it look cut

        public void Show()
        {
            // A second call does nothing. A prepared hull just queues a rebuild due at once;
            // otherwise the drawn piece is created now.
            if (shown) return;
            shown = true;
            if (prepared) { dirty = true; shapeDue = 0f; }
            else MakeNow();
        }

        public bool prepared;
        // Builds the invisible drawn piece and rebuilds it once, WITHOUT showing
        // it.
        public void Prepare()
        {
            // Rebuild runs directly, outside Update's budget. The renderer stays off until
            // Update's first rebuild turns it on.
            if (shown || prepared || part == null) return;
            MakeNow();
            Rebuild();
            prepared = true;
        }

        private static int boxFrame;
        private static int boxesNow;

        /// <summary>
        /// Creates a child object on the part's layer with a dynamic mesh and a hidden,
        /// shadow-casting renderer, then queues the first rebuild. 32-bit indices are chosen up
        /// front when the two surfaces together pass 60000 vertices.
        /// </summary>
        private void MakeNow()
        {
            drawnObject = new GameObject("Fragmentation hull");
            drawnObject.layer = part.gameObject.layer;
            drawnObject.transform.SetParent(part.transform, false);
            MeshFilter mf = drawnObject.AddComponent<MeshFilter>();
            mesh = new Mesh { name = "Fragmentation hull" };
            mf.sharedMesh = mesh; mesh.MarkDynamic();
            if (plan.p.Length * 2 > 60000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            drawn = drawnObject.AddComponent<MeshRenderer>();
            drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; drawn.receiveShadows = true;
            drawn.enabled = false;
            dirty = true; shapeDue = 0f;
        }

        // Turns the part's own colliders off and puts a collider shaped on the
        // cut hull in their place.
        public void UseBox()
        {
            if (boxed || part == null) return;
            boxed = true;
            PhysicMaterial own = null;
            // Only enabled, non-trigger colliders are switched off and kept in hidden. The first
            // one's physics material goes onto the replacement.
            Collider[] colliders = part.GetComponentsInChildren<Collider>(false);
            foreach (Collider c in colliders)
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (own == null) own = c.sharedMaterial;
                c.enabled = false; hidden.Add(c);
            }
            boxObject = new GameObject("Fragmentation hull collider");
            boxObject.layer = part.gameObject.layer;
            boxObject.transform.SetParent(part.transform, false);
            // The replacement starts as a convex mesh collider, and Fit shapes it at once.
            hullShape = boxObject.AddComponent<MeshCollider>();
            hullShape.convex = true;
            hullShape.sharedMaterial = own;
            box = hullShape;
            Fit();
            Crashes.Own(box, part.GetComponent<Hits>());
            // Exceptions from ignoring collisions with the rest of the vessel are swallowed.
            try
            {
                if (part.vessel != null)
                    CollisionManager.IgnoreCollidersOnVessel(part.vessel, new Collider[] { box });
            }
            catch (Exception) { }
        }

// ---- what contact and blasts do to the hull

        public void Bite(Vector3 worldDown, float depth)
        {
            // The direction is stored in part space. A depth change under 2 cm in nearly the same
            // direction (cosine above 0.95) is ignored.
            Vector3 d = part.transform.InverseTransformDirection(worldDown);
            if (Mathf.Abs(depth - this.bite) < 0.02f && Vector3.Dot(d, biteWay) > 0.95f) return;
            biteWay = d.normalized; bite = depth;
            if (boxed) Fit();
        }

        // A part driven into the ground or a wall: the cells within the crushed
        // depth are torn away and pieces around them flap back.  Returns how
        // many cells came off.
        public int CrushAt(Vector3 worldAt, Vector3 worldInto, float depth)
        {
            if (depth <= 0.005f) return 0;
            Vector3 at = part.transform.InverseTransformPoint(worldAt);
            Vector3 way = part.transform.InverseTransformDirection(worldInto).normalized;
            // Extent is the part's box width along the direction, and no crush goes deeper than
            // it.
            float extent = Extent(way);
            depth = Mathf.Min(depth, extent);
            int found = -1;
            // A new crush merges into an earlier buckle crush that faces within about 26 degrees
            // and lies within 35% of the extent plus 30 cm sideways. Their depths then add up.
            for (int i = 0; i < crushes.Count; i++) if (crushes[i].zone > 0.05f && Vector3.Dot(crushes[i].way, way) > 0.9f && Lateral(at - crushes[i].at, way) < 0.35f * extent + 0.3f) { found = i; break; }
            Crush c = found >= 0 ? crushes[found] : new Crush { at = at, way = way };
            c.depth = Mathf.Min(extent, c.depth + depth);
            // The zone is 1.6 times the depth plus 15 cm, kept between 20 cm and the extent (20 cm
            // if the extent is smaller). Example: depth 0.5 with extent 2 gives 0.95.
            c.zone = Mathf.Clamp(c.depth * 1.6f + 0.15f, 0.2f, Mathf.Max(0.2f, extent));
            // At most six crushes are kept, and the oldest is dropped first.
            if (found >= 0) crushes[found] = c; else { if (crushes.Count >= 6) crushes.RemoveAt(0); crushes.Add(c); }
            int taken = 0;
            // Cells lying entirely below 55% of the crush depth come off. Example: depth 1 takes
            // every cell whose highest point is under 0.55.
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && Highest(i, c.at, c.way) < c.depth * 0.55f) { Remove(i, Torn.Crushed); taken++; }
            // One in five cells bordering the hole peels back 20 to 70 degrees.
            if (taken > 0) Flaps(0.20f, 20f, 70f);
            // Cells whose lowest point lies within the zone plus 10 cm are reshaped.
            Touch(c.at, c.way, c.zone + 0.1f);
            return taken;
        }

        // Ground rubbing under the part: its bottom is ground away pass by pass,
        // and a cell goes once the worn depth passes its middle.
        public int Grind(Vector3 worldAt, Vector3 worldUp, float work, float toughness)
        {
            if (work <= 0f) return 0;
            Vector3 at = part.transform.InverseTransformPoint(worldAt);
            Vector3 way = part.transform.InverseTransformDirection(worldUp).normalized;
            int found = -1;
            // Ground wear keeps a single record per direction, matched within about 32 degrees
            // (cosine above 0.85).
            for (int i = 0; i < crushes.Count; i++) if (crushes[i].zone <= 0.05f && Vector3.Dot(crushes[i].way, way) > 0.85f) { found = i; break; }
            Crush c;
            if (found >= 0) c = crushes[found];
            else
            {
                // the contact starts at the part's lowest standing point
                float lowest = float.MaxValue;
                for (int i = 0; i < gone.Length; i++) if (!gone[i]) lowest = Mathf.Min(lowest, Lowest(i, at, way));
                c = new Crush { at = at + way * (lowest < float.MaxValue ? lowest : 0f), way = way };
            }
            // span is half the part's cross-section facing the direction, at least 0.15. Work over
            // toughness times span is the depth worn this call, capped at a quarter of the plan's
            // edge plus 2 cm. Example: work 3, toughness 10 and span 1.5 give 0.2.
            float span = Mathf.Max(0.15f, Footprint(way) * 0.5f);
            float passes = work / Mathf.Max(0.001f, toughness * span);
            c.depth = Mathf.Min(Extent(way), c.depth + Mathf.Min(passes, 0.25f * plan.edge + 0.02f));
            if (found >= 0) crushes[found] = c; else { if (crushes.Count >= 6) crushes.RemoveAt(0); crushes.Add(c); }
            int taken = 0;
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && 0.5f * (Lowest(i, c.at, c.way) + Highest(i, c.at, c.way)) < c.depth) { Remove(i, Torn.Ground); taken++; }
            // 3% of the cells bordering the hole flap back 15 to 50 degrees.
            if (taken > 0) Flaps(0.03f, 15f, 50f);
            // Cells reaching within 3 cm above the worn depth are reshaped.
            Touch(c.at, c.way, c.depth + 0.03f);
            return taken;
        }

        /// <summary>
        /// Whole cells are removed lowest first along up, at most six a call. It stops when the
        /// gone share plus half the next cell's share would pass worn. Example: worn 0.3, 20% gone
        /// and a next cell of 10% of the area give 0.2 + 0.05 = 0.25, so that cell goes.
        /// </summary>
        public int Wear(Vector3 worldAt, Vector3 worldUp, float worn)
        {
            if (plan.area <= 0f || worn <= 0f) return 0;
            Vector3 at = part.transform.InverseTransformPoint(worldAt);
            Vector3 way = part.transform.InverseTransformDirection(worldUp).normalized;
            int taken = 0;
            for (int guard = 0; guard < 6; guard++)
            {
                int pick = -1, whole = 0; float lowest = float.MaxValue;
                for (int i = 0; i < gone.Length; i++) if (!gone[i] && plan.cells[i].whole)
                { whole++; float lo = 0.5f * (Lowest(i, at, way) + Highest(i, at, way)); if (lo < lowest) { lowest = lo; pick = i; } }
                if (whole <= 1 || pick < 0 || 1f - Left + 0.5f * plan.cells[pick].area / plan.area > worn) break;   // never the last whole cell
                Remove(pick, Torn.Ground); taken++;
            }
            return taken;
        }

        /// <summary>
        /// Dents under 1 cm are ignored; at most eight are kept, the oldest dropped first, and
        /// depth is capped at 30% of the plan size. Cells whose box lies within the radius are
        /// reshaped. A dent alone does not ask for the drawn piece.
        /// </summary>
        public void DentAt(Vector3 worldAt, Vector3 worldInto, float depth, float radius)
        {
            if (depth < 0.01f) return;
            if (dents.Count >= 8) dents.RemoveAt(0);
            Dent d = new Dent { at = part.transform.InverseTransformPoint(worldAt), way = part.transform.InverseTransformDirection(worldInto).normalized, depth = Mathf.Min(depth, 0.3f * plan.size), radius = radius };
            dents.Add(d);
            for (int i = 0; i < gone.Length; i++)
            {
                HullPlan.Cell c = plan.cells[i];
                if ((Vector3.Max(c.lo, Vector3.Min(c.hi, d.at)) - d.at).sqrMagnitude < radius * radius) reshape[i] = true;
            }
            dirty = true;
        }

// ---- a blast against this part

        // Cells the blast takes off this part, nearest the epicentre first.
        // leaveShare: the least share of the area left standing.
        public List<int> BlowOff(Vector3 worldAt, float leaveShare, Vector3 worldUp)
        {
            List<int> off = new List<int>();
            Vector3 at = part.transform.InverseTransformPoint(worldAt);
            Vector3 up = part.transform.InverseTransformDirection(worldUp).normalized;
            float keep = Mathf.Clamp01(leaveShare) * plan.area;
            List<KeyValuePair<float, int>> near = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < gone.Length; i++) if (!gone[i])
            {
                HullPlan.Cell c = plan.cells[i];
                // Sort key: distance to the epicentre jittered ±30%, minus a bonus for cells high
                // along up relative to the part's middle and for cells facing up, so those go
                // first.
                float want = (c.mid - at).magnitude * UnityEngine.Random.Range(0.7f, 1.3f) - 0.35f * plan.size * (Vector3.Dot(c.mid - plan.mid, up) / Mathf.Max(0.1f, plan.size) + 0.3f * Vector3.Dot(c.normal, up));
                near.Add(new KeyValuePair<float, int>(want, i));
            }
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in near)
            {
                // Removal stops once the standing area is down to the kept share. Cells go whole,
                // so the result can end a little below it.
                if (leftArea <= keep) break;
                Remove(kv.Value, Torn.Blown);
                off.Add(kv.Value);
            }
            // Standing cells within half the plan size, jittered 0.8 to 1.6 times, are sooted.
            // Each cell bordering a gone cell peels back 35 to 110 degrees with chance 0.35.
            float burn = 0.5f * plan.size;
            for (int i = 0; i < gone.Length; i++)
            {
                if (gone[i]) continue;
                if ((plan.cells[i].mid - at).magnitude < burn * UnityEngine.Random.Range(0.8f, 1.6f)) burnt[i] = true;
                // pieces around the hole flap outward
                if (UnityEngine.Random.value < 0.35f && Borders(i)) PeelBack(i, UnityEngine.Random.Range(35f, 110f));
            }
            dirty = true; topology = true;
            return off;
        }

        // The surviving armour near an epicentre: sooted darker there.
        public void Scorch(Vector3 worldAt, float reach)
        {
            Vector3 at = part.transform.InverseTransformPoint(worldAt);
            bool any = false;
            // The reach is jittered 0.7 to 1.3 per cell, and only newly sooted cells force
            // relisting.
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && !burnt[i] && (plan.cells[i].mid - at).magnitude < reach * UnityEngine.Random.Range(0.7f, 1.3f)) { burnt[i] = true; any = true; }
            if (any) { dirty = true; topology = true; }
        }

        // Everything off, as single pieces.
        public List<int> TearAll(Torn why)
        {
            // Cells that are already gone are not repeated in the result.
            List<int> all = new List<int>();
            for (int i = 0; i < gone.Length; i++) if (!gone[i]) { Remove(i, why); all.Add(i); }
            return all;
        }

        // Cut loose what no longer joins the part: in each island only the
        // largest connected piece stays; every other piece comes off whole.
        public List<List<int>> CutLoose()
        {
            List<List<int>> loose = new List<List<int>>();
            int N = gone.Length;
            bool[] seen = new bool[N];
            Dictionary<int, List<int>> main = new Dictionary<int, List<int>>();
            Dictionary<int, float> mainArea = new Dictionary<int, float>();
            List<List<int>> pieces = new List<List<int>>();
            // A depth-first flood over standing neighbours gives each connected piece and its
            // area. Per island the largest piece is remembered, and on equal areas the first one
            // found keeps it.
            for (int s = 0; s < N; s++)
            {
                if (gone[s] || seen[s]) continue;
                List<int> list = new List<int>();
                Stack<int> stack = new Stack<int>();
                stack.Push(s); seen[s] = true;
                float area = 0f;
                while (stack.Count > 0)
                {
                    int cur = stack.Pop(); list.Add(cur);
                    area += plan.cells[cur].area;
                    foreach (int o in plan.cells[cur].near) if (!gone[o] && !seen[o]) { seen[o] = true; stack.Push(o); }
                }
                pieces.Add(list);
                int il = plan.cells[s].island; float a;
                if (!mainArea.TryGetValue(il, out a) || area > a) { mainArea[il] = area; main[il] = list; }
            }
            foreach (List<int> p in pieces)
            {
                if (main[plan.cells[p[0]].island] == p) continue;   // still part of this one
                loose.Add(p);
            }
            // Removal waits until every piece is found, so the flood sees the hull unchanged.
            foreach (List<int> p in loose) foreach (int c in p) Remove(c, Torn.Cut);
            return loose;
        }

        // Cells straddling the plane through a point, across a direction, come off.
        public int CutRing(Vector3 worldAt, Vector3 worldWay)
        {
            Vector3 at = part.transform.InverseTransformPoint(worldAt);
            Vector3 way = part.transform.InverseTransformDirection(worldWay).normalized;
            int n = 0;
            // A cell goes when its box reaches both below and above the plane.
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && Lowest(i, at, way) < 0f && Highest(i, at, way) > 0f) { Remove(i, Torn.Blown); n++; }
            return n;
        }

        // True when a standing cell lies within reach of the point.
        public bool Holds(Vector3 local, float reach)
        {
            // Distance is measured to each cell's box, by clamping the point into it.
            for (int i = 0; i < gone.Length; i++) if (!gone[i])
            { HullPlan.Cell c = plan.cells[i]; if ((Vector3.Max(c.lo, Vector3.Min(c.hi, local)) - local).sqrMagnitude < reach * reach) return true; }
            return false;
        }

        // The share of the area within reach of a point that still stands.
        public float HeldAt(Vector3 local, float reach)
        {
            float total = 0f, kept = 0f;
            for (int i = 0; i < gone.Length; i++)
            {
                HullPlan.Cell c = plan.cells[i];
                if ((Vector3.Max(c.lo, Vector3.Min(c.hi, local)) - local).sqrMagnitude >= reach * reach) continue;
                total += c.area;
                if (!gone[i]) kept += c.area;
            }
            // With no cell in reach it reports 1.
            return total > 0f ? kept / total : 1f;
        }

        /// <summary>
        /// The one path for taking a cell off, and repeating it does nothing. It drops any peel and
        /// logs the cause, and it invalidates the measured box and the convex shape. It also asks
        /// for the replacement collider and the drawn piece, and forces relisting.
        /// </summary>
        private void Remove(int ci, Torn why)
        {
            if (gone[ci]) return;
            gone[ci] = true;
            leftArea -= plan.cells[ci].area;
            peels.Remove(ci);
            removed.Add(new KeyValuePair<int, Torn>(ci, why));
            measured = false; shapeStale = true;
            if (!boxed) wantBox = true;
            if (!shown) Show();
            dirty = true; topology = true;
        }

// ---- saving

        private static string F(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Floats are written with round-trip invariant formatting and separated by spaces, so
        /// Floats reads them back exactly.
        /// </summary>
        private static string V(Vector3 v) { return F(v.x) + " " + F(v.y) + " " + F(v.z); }

        /// <summary>
        /// An empty or null string gives an empty array, and a word that fails to parse becomes 0
        /// instead of raising an error.
        /// </summary>
        private static float[] Floats(string s)
        {
            if (string.IsNullOrEmpty(s)) return new float[0];
            string[] words = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float[] r = new float[words.Length];
            for (int i = 0; i < words.Length; i++) float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out r[i]);
            return r;
        }

        /// <summary>
        /// Nothing is saved for a hull never shown and with no crushes or dents. Gone and burnt
        /// cells are space-separated indices, and each crush, dent and peel is its own value of
        /// eight numbers. boxed also counts a replacement collider that is still pending.
        /// </summary>
        public ConfigNode Saved()
        {
            if (part == null || (!shown && crushes.Count == 0 && dents.Count == 0)) return null;
            ConfigNode node = new ConfigNode("HULL");
            node.AddValue("part", part.persistentId);
            node.AddValue("name", part.partInfo != null ? part.partInfo.name : part.name);
            node.AddValue("cells", gone.Length);
            StringBuilder g = new StringBuilder(), b = new StringBuilder();
            for (int i = 0; i < gone.Length; i++)
            {
                if (gone[i]) g.Append(i).Append(' ');
                if (burnt[i]) b.Append(i).Append(' ');
            }
            node.AddValue("gone", g.ToString().Trim());
            node.AddValue("burnt", b.ToString().Trim());
            foreach (Crush c in crushes) node.AddValue("crush", V(c.at) + " " + V(c.way) + " " + F(c.depth) + " " + F(c.zone));
            foreach (Dent d in dents) node.AddValue("dent", V(d.at) + " " + V(d.way) + " " + F(d.depth) + " " + F(d.radius));
            foreach (KeyValuePair<int, Peel> kv in peels) node.AddValue("peel", kv.Key.ToString() + " " + V(kv.Value.hinge) + " " + V(kv.Value.axis) + " " + F(kv.Value.angle));
            node.AddValue("bite", F(bite) + " " + V(biteWay));
            node.AddValue("boxed", boxed || wantBox);
            return node;
        }

        /// <summary>
        /// A node whose cell count differs from this plan is rejected. Saved gone cells are set
        /// without Remove, so they add no log entry or collider request of their own; cells already
        /// gone stay as they are. Crushes, dents and peels replace the current ones, every cell is
        /// reshaped, and the drawn piece is shown.
        /// </summary>
        public bool Restore(ConfigNode n)
        {
            if (n == null || plan == null) return false;
            int cells;
            int.TryParse(n.GetValue("cells"), out cells);
            if (cells != gone.Length) return false;
            foreach (float f in Floats(n.GetValue("gone")))
            {
                int i = (int)f;
                if (i >= 0 && i < gone.Length && !gone[i]) { gone[i] = true; leftArea -= plan.cells[i].area; }
            }
            foreach (float f in Floats(n.GetValue("burnt")))
            {
                int i = (int)f;
                if (i >= 0 && i < burnt.Length) burnt[i] = true;
            }
            crushes.Clear(); dents.Clear(); peels.Clear();
            foreach (string s in n.GetValues("crush"))
            {
                float[] v = Floats(s);
                if (v.Length >= 8) crushes.Add(new Crush { at = new Vector3(v[0], v[1], v[2]), way = new Vector3(v[3], v[4], v[5]), depth = v[6], zone = v[7] });
            }
            foreach (string s in n.GetValues("dent"))
            {
                float[] v = Floats(s);
                if (v.Length >= 8) dents.Add(new Dent { at = new Vector3(v[0], v[1], v[2]), way = new Vector3(v[3], v[4], v[5]), depth = v[6], radius = v[7] });
            }
            foreach (string s in n.GetValues("peel"))
            {
                float[] v = Floats(s);
                if (v.Length >= 8 && (int)v[0] < gone.Length) peels[(int)v[0]] = new Peel { hinge = new Vector3(v[1], v[2], v[3]), axis = new Vector3(v[4], v[5], v[6]), angle = v[7] };
            }
            float[] b = Floats(n.GetValue("bite"));
            if (b.Length >= 4) { bite = b[0]; biteWay = new Vector3(b[1], b[2], b[3]); }
            for (int i = 0; i < reshape.Length; i++) reshape[i] = true;
            measured = false; shapeStale = true; topology = true; dirty = true;
            Show();
            // A replacement collider is requested only if none is in place; Update creates it
            // later.
            if (n.GetValue("boxed") == "True" && !boxed) wantBox = true;
            return true;
        }

// ---- helpers

        // Marks the standing cells within reach of a plane for reshaping.
        private void Touch(Vector3 at, Vector3 way, float reach)
        {
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && Lowest(i, at, way) < reach) reshape[i] = true;
            dirty = true;
        }

        // Some cells at the rim of the hole flap back.
        private void Flaps(float share, float least, float most)
        {
            // Each standing, unpeeled cell that borders a gone cell peels with chance share, by an
            // angle between least and most degrees.
            for (int i = 0; i < gone.Length; i++)
                if (!gone[i] && !peels.ContainsKey(i) && UnityEngine.Random.value < share && Borders(i)) PeelBack(i, UnityEngine.Random.Range(least, most));
        }

        private bool Borders(int ci)
        {
            // True when any neighbour is gone.
            foreach (int o in plan.cells[ci].near) if (gone[o]) return true;
            return false;
        }

        // Folds a cell back on its longest edge still joined to the hull.
        private void PeelBack(int ci, float angle)
        {
            HullPlan.Cell c = plan.cells[ci];
            int best = -1; float longest = 0f;
            // Only an edge shared with a standing, unpeeled neighbour can be the hinge; a cell
            // with none stays as it is.
            for (int e = 0; e < c.edgeA.Length; e++)
            {
                int o = c.edgeOther[e];
                if (o < 0 || gone[o] || peels.ContainsKey(o)) continue;
                float len = (plan.p[c.edgeA[e]] - plan.p[c.edgeB[e]]).sqrMagnitude;
                if (len > longest) { longest = len; best = e; }
            }
            if (best < 0) return;
            Vector3 hinge = plan.p[c.edgeA[best]];
            Vector3 axis = (plan.p[c.edgeB[best]] - hinge).normalized;
            Vector3 toMid = c.mid - hinge;
            toMid -= axis * Vector3.Dot(toMid, axis);
            // The axis sign comes from the cell's normal and the side its middle lies on, so a
            // given angle turns the cell the same way whichever end of the edge is edgeA.
            float sign = Vector3.Dot(Vector3.Cross(axis, toMid), c.normal) >= 0f ? 1f : -1f;
            peels[ci] = new Peel { hinge = hinge, axis = axis * sign, angle = angle };
            // A peeled cell is sooted with chance 0.6 and is never unsooted.
            burnt[ci] = burnt[ci] || UnityEngine.Random.value < 0.6f;
            reshape[ci] = true;
            dirty = true; topology = true;
        }

        /// <summary>
        /// Width of the plan's box along a unit direction. Example: size (2, 1, 4) along (0.6, 0.8,
        /// 0) gives 1.2 + 0.8 = 2.0.
        /// </summary>
        private float Extent(Vector3 way)
        {
            Vector3 s = plan.hi - plan.lo;
            return Mathf.Abs(way.x) * s.x + Mathf.Abs(way.y) * s.y + Mathf.Abs(way.z) * s.z;
        }

        /// <summary>
        /// Projected area of the plan's box across a direction: each face's area weighted by the
        /// matching component of the direction.
        /// </summary>
        private float Footprint(Vector3 way)
        {
            Vector3 s = plan.hi - plan.lo;
            return Mathf.Abs(way.x) * s.y * s.z + Mathf.Abs(way.y) * s.x * s.z + Mathf.Abs(way.z) * s.x * s.y;
        }

        /// <summary>
        /// Length of d once its part along way is removed.
        /// </summary>
        private static float Lateral(Vector3 d, Vector3 way) { return (d - way * Vector3.Dot(d, way)).magnitude; }

        /// <summary>
        /// Greatest height of the cell's box above at along way, taking the larger end on each
        /// axis.
        /// </summary>
        private float Highest(int ci, Vector3 at, Vector3 way)
        {
            HullPlan.Cell c = plan.cells[ci];
            Vector3 lo = c.lo - at, hi = c.hi - at;
            return Mathf.Max(lo.x * way.x, hi.x * way.x) + Mathf.Max(lo.y * way.y, hi.y * way.y) + Mathf.Max(lo.z * way.z, hi.z * way.z);
        }

        /// <summary>
        /// Least height of the cell's box along way; it is negative when the box reaches below at.
        /// </summary>
        private float Lowest(int ci, Vector3 at, Vector3 way)
        {
            HullPlan.Cell c = plan.cells[ci];
            Vector3 lo = c.lo - at, hi = c.hi - at;
            return Mathf.Min(lo.x * way.x, hi.x * way.x) + Mathf.Min(lo.y * way.y, hi.y * way.y) + Mathf.Min(lo.z * way.z, hi.z * way.z);
        }

// ---- what others read

        public bool Burnt(int cell) { return burnt[cell]; }

        // The painted colour under a random point of a cell, if it can be read.
        public bool SkinAt(int cell, out Color c)
        {
            c = Color.white;
            if (plan == null || cell < 0 || cell >= plan.cells.Length) return false;
            int[] tris = plan.cells[cell].tris;
            if (tris == null || tris.Length == 0) return false;
            // A random triangle of the cell is read at the mean of its three UVs. A bad slot or
            // index returns false with white.
            int t = tris[UnityEngine.Random.Range(0, tris.Length)];
            int slot = t < plan.slot.Length ? plan.slot[t] : -1;
            if (slot < 0 || slot >= slotMats.Length || 3 * t + 2 >= plan.uv.Length) return false;
            Vector2 uv = (plan.uv[3 * t] + plan.uv[3 * t + 1] + plan.uv[3 * t + 2]) / 3f;
            Color paint;
            if (!Paints.At(slotMats[slot], uv, out paint)) return false;
            Color tint = slotColours[slot];
            // The paint is multiplied by the slot tint and made opaque.
            c = new Color(paint.r * tint.r, paint.g * tint.g, paint.b * tint.b, 1f);
            return true;
        }

        /// <summary>
        /// The deepest ground-wear record, or 0 when there is none.
        /// </summary>
        public float GroundDepth
        {
            get
            {
                float ground = 0f;
                foreach (Crush c in crushes) if (c.zone <= 0.05f) ground = Mathf.Max(ground, c.depth);
                return ground;
            }
        }

        public bool Whole(int cell) { return plan.cells[cell].whole; }
        public Vector3 WorldMiddle(int cell) { return part.transform.TransformPoint(plan.cells[cell].mid); }
        public Vector3 WorldFacing(int cell) { return part.transform.TransformDirection(plan.cells[cell].normal); }

        /// <summary>
        /// Switches off the renderer and deactivates the drawn object, keeping both.
        /// </summary>
        public void Hide()
        {
            if (drawn != null) drawn.enabled = false;
            if (drawnObject != null) drawnObject.SetActive(false);
        }

        /// <summary>
        /// The enhancer's distance is reset only if it still holds this hull's value. Then the
        /// drawn object, the collider object and the drawn mesh are destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (GuardSq > 0f && part != null && part.collisionEnhancer != null && part.collisionEnhancer.instanceMinDistSqr == GuardSq) part.collisionEnhancer.instanceMinDistSqr = 0f;
            if (drawnObject != null) Destroy(drawnObject);
            if (boxObject != null) Destroy(boxObject);
            if (mesh != null) Destroy(mesh);
        }
    }
}
