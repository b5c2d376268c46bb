/*
 * Builds the example's parts from a few fixed kinds. Each kind's mesh and textured material is
 * made once and then shared by every part of that kind. Craft stacks the parts into a craft held
 * together by configurable joints. Save writes each loaded craft's parts as PART nodes: kind, id,
 * parent index, position, rotation and resource amounts. Load reads these back in the same order,
 * makes the parts anew, and then joins them by the parent indices. Ids carry across a save through
 * lastId, so parts made after a load never reuse a loaded id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The rest of the host's part: parts of a few kinds, each with a simple readable mesh, put together into a craft,
    /// and the craft written into the save and read back as the game does.
    /// </summary>
    public static class Scene
    {
        /// <summary>
        /// Highest persistent id handed out so far; new parts get ids from 101 upwards, and Make
        /// raises it to any id passed in, so loading a part with id 105 makes the next new part
        /// 106.
        /// </summary>
        static uint lastId = 100;

        /// <summary>
        /// What every part of one kind shares; mesh and material start null and are filled by the
        /// first Make of that kind.
        /// </summary>
        public sealed class Kind
        {
            public string name, title;
            public float radius, length, mass, tolerance;
            public bool box, crewed, engine;
            public Color paint;
            /// <summary>
            /// Each entry is a resource name, its full amount in units and tonnes per unit. The
            /// tank's 180 LiquidFuel and 220 Oxidizer at 0.005 weigh 0.9 t and 1.1 t, so with its
            /// own 0.25 t its Rigidbody mass comes to 2.25 t.
            /// </summary>
            public (string name, double amount, float density)[] holds = new (string, double, float)[0];
            public Mesh mesh;
            public Material material;
        }

        /// <summary>
        /// Radius and length are in metres and set both the mesh and how far apart Craft places the
        /// parts; tolerance becomes the part's crashTolerance.
        /// </summary>
        public static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
        {
            ["pod"] = new Kind { name = "pod", title = "Mk1 Command Pod", radius = 0.62f, length = 1.2f, mass = 0.8f, tolerance = 14f, crewed = true, paint = new Color(0.55f, 0.56f, 0.58f) },
            ["tank"] = new Kind { name = "tank", title = "FL-T400 Fuel Tank", radius = 0.62f, length = 1.9f, mass = 0.25f, tolerance = 6f, paint = new Color(0.9f, 0.45f, 0.1f), holds = new[] { ("LiquidFuel", 180.0, 0.005f), ("Oxidizer", 220.0, 0.005f) } },
            ["engine"] = new Kind { name = "engine", title = "LV-T45 Engine", radius = 0.55f, length = 1.1f, mass = 1.5f, tolerance = 7f, engine = true, paint = new Color(0.2f, 0.2f, 0.22f) },
            ["strut"] = new Kind { name = "strut", title = "Structural Girder", radius = 0.2f, length = 1.5f, mass = 0.2f, tolerance = 80f, box = true, paint = new Color(0.7f, 0.7f, 0.7f) },
        };

        /// <summary>A part of a kind, its axis along its own up, with the game's components on it.</summary>
        public static Part Make(string kind, Vector3 at, Quaternion turn, uint id = 0)
        {
            // A kind not in Kinds throws KeyNotFoundException here.
            Kind k = Kinds[kind];
            var g = new GameObject(k.name);
            g.transform.SetPositionAndRotation(at, turn);
            var model = new GameObject("model");
            model.transform.SetParent(g.transform, false);
            // Every part of a kind is drawn with its kind's one mesh and paint, as the game's parts share their prefab's.
            if (k.mesh == null)
            {
                // The third argument narrows the top ring: an engine's top is 0.35 of its radius,
                // a pod's 0.55, and a tank stays straight at 1. For a girder the radius is used as
                // half its width.
                k.mesh = k.box ? Box(k.radius, k.length) : Tube(k.radius, k.length, k.engine ? 0.35f : k.crewed ? 0.55f : 1f);
                k.material = Paint(k);
            }
            Mesh mesh = k.mesh;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = k.material;
            var collider = model.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            // Unity needs a MeshCollider to be convex when it sits on a non-kinematic Rigidbody.
            collider.convex = true;
            Part p = g.AddComponent<Part>();
            p.partInfo = new AvailablePart { name = k.name, title = k.title };
            // An id of 0 means take the next free one; a loaded part keeps its saved id.
            p.persistentId = id != 0 ? id : ++lastId;
            lastId = Math.Max(lastId, p.persistentId);
            p.collider = collider;
            // UpdateMass resets mass to prefabMass, so both start as the kind's dry mass.
            p.prefabMass = p.mass = k.mass;
            // Taken from the mesh bounds, so a tank measures 1.24 by 1.9 by 1.24.
            p.prefabSize = mesh.bounds.size;
            p.crashTolerance = k.tolerance;
            p.collisionEnhancer = g.AddComponent<CollisionEnhancer>();
            // Every part gets its own PartResources, starting full.
            foreach (var (name, amount, density) in k.holds) p.Resources.Add(new PartResource(name, amount, density));
            if (k.crewed)
            {
                p.CrewCapacity = 1;
                p.protoModuleCrew.Add(new ProtoCrewMember("Jebediah Kerman"));
                p.Modules.Add(g.AddComponent<ModuleCommand>());
            }
            if (k.engine) p.Modules.Add(g.AddComponent<ModuleEngines>());
            p.rb = g.AddComponent<Rigidbody>();
            // Unity's own gravity is turned off, so any pull on the part has to be applied by
            // other code.
            p.rb.useGravity = false;
            // Called only after rb exists, because UpdateMass sets the Rigidbody's mass only when
            // there is one.
            p.UpdateMass();
            // Node 0 is the top and node 1 the bottom; Attach relies on these two indices.
            p.attachNodes.Add(new AttachNode { position = Vector3.up * (k.length * 0.5f) });
            p.attachNodes.Add(new AttachNode { position = Vector3.down * (k.length * 0.5f) });
            return p;
        }

        /// <summary>Hangs a part under another by its top node, with the joint the game would make.</summary>
        public static void Attach(Part child, Part parent)
        {
            // Joins the child's top node to the parent's bottom node, so only straight stacks can
            // be built.
            child.parent = parent;
            parent.children.Add(child);
            child.attachNodes[0].attachedPart = parent;
            parent.attachNodes[1].attachedPart = child;
            var joint = child.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = parent.rb;
            child.attachJoint = child.gameObject.AddComponent<PartJoint>();
            // Both angular drives use the PartJoint's stiffness as spring, with no limit on force.
            joint.angularXDrive = joint.angularYZDrive = new JointDrive { positionSpring = child.attachJoint.stiffness, positionDamper = 2000f, maximumForce = float.MaxValue };
            child.attachJoint.joints.Add(joint);
        }

        /// <summary>
        /// A craft of parts stacked nose first along a way, the first part at the front, all moving at one velocity.
        /// </summary>
        public static Vessel Craft(string name, IList<string> kinds, Vector3 nose, Vector3 way, Vector3 velocity)
        {
            // Turns each part's own up onto the given way, so the parts lie along the way.
            Quaternion turn = Quaternion.FromToRotation(Vector3.up, way);
            Vector3 at = nose;
            Part last = null;
            foreach (string kind in kinds)
            {
                float half = Kinds[kind].length * 0.5f;
                // Each part's centre sits half its length behind where the previous part ended.
                // For pod, tank and engine along a unit way from the nose N, the centres fall at
                // N−0.6, N−2.15 and N−3.65.
                at -= way.normalized * half;
                Part p = Make(kind, at, turn);
                at -= way.normalized * half;
                p.rb.velocity = velocity;
                // Each part hangs under the one before it, so the nose part ends up as the root;
                // the loop below walks up to it from the last part.
                if (last != null) Attach(p, last);
                last = p;
            }
            Part root = last;
            while (root.parent != null) root = root.parent;
            return Vessel.Make(name, root);
        }

        /// <summary>The loaded craft, part by part, into the save as the game keeps them.</summary>
        public static void Save(ConfigNode game)
        {
            // Only loaded craft are written.
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                ConfigNode node = game.AddNode("VESSEL");
                node.AddValue("name", v.vesselName);
                foreach (Part p in v.parts)
                {
                    ConfigNode part = node.AddNode("PART");
                    part.AddValue("kind", p.partInfo.name);
                    part.AddValue("id", p.persistentId);
                    // The parent is written as an index into v.parts, with −1 for the root. Load
                    // depends on the PART nodes keeping that same order, which they do because
                    // both loops run in list order.
                    part.AddValue("parent", p.parent != null ? v.parts.IndexOf(p.parent) : -1);
                    part.AddValue("at", Floats(p.transform.position.x, p.transform.position.y, p.transform.position.z));
                    Quaternion q = p.transform.rotation;
                    part.AddValue("turn", Floats(q.x, q.y, q.z, q.w));
                    // Amounts are written with "R" in the invariant culture so they read back
                    // exactly whatever the machine's locale.
                    foreach (PartResource r in p.Resources) part.AddValue("holds", r.resourceName + " " + r.amount.ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>The craft of a save, made again where they were left, at rest.</summary>
        public static List<Vessel> Load(ConfigNode game)
        {
            var made = new List<Vessel>();
            foreach (ConfigNode node in game.GetNodes("VESSEL"))
            {
                var parts = new List<Part>();
                foreach (ConfigNode part in node.GetNodes("PART"))
                {
                    float[] at = Read(part.GetValue("at")), q = Read(part.GetValue("turn"));
                    // The saved id is passed on, so persistent ids survive the round trip.
                    Part p = Make(part.GetValue("kind"), new Vector3(at[0], at[1], at[2]), new Quaternion(q[0], q[1], q[2], q[3]), uint.Parse(part.GetValue("id")));
                    // Only resources the kind already has are set. Unknown names are skipped, and
                    // any resource missing from the save stays full.
                    foreach (string held in part.GetValues("holds"))
                    {
                        string[] words = held.Split(' ');
                        PartResource r = p.Resources.FirstOrDefault(x => x.resourceName == words[0]);
                        if (r != null) r.amount = double.Parse(words[1], CultureInfo.InvariantCulture);
                    }
                    // Called again because the amounts may have changed since Make weighed the
                    // part full.
                    p.UpdateMass();
                    parts.Add(p);
                }
                // Joining waits until every part exists, because a parent index may point to a
                // part read later. parts and saved share their indices.
                ConfigNode[] saved = node.GetNodes("PART");
                for (int i = 0; i < parts.Count; i++)
                {
                    int parent = int.Parse(saved[i].GetValue("parent"));
                    if (parent >= 0) Attach(parts[i], parts[parent]);
                }
                // The root is the first part with no parent. The new Rigidbodies carry no
                // velocity, so the craft starts at rest.
                made.Add(Vessel.Make(node.GetValue("name"), parts.First(p => p.parent == null)));
            }
            return made;
        }

        /// <summary>
        /// Numbers are written round-trip and culture-invariant, separated by spaces, which is the
        /// form Read expects.
        /// </summary>
        static string Floats(params float[] f) => string.Join(" ", f.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        static float[] Read(string s) => s.Split(' ').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();

        // The part's paint: a texture of its colour with a darker band, so that its shreds can be told by it.
        static Material Paint(Kind k)
        {
            var tex = new Texture2D(16, 16) { name = k.name + " paint" };
            var px = new Color[16 * 16];
            // i / 16 is the pixel's row, so the first four rows, 64 pixels, are at half the colour
            // and form the band.
            for (int i = 0; i < px.Length; i++) px[i] = i / 16 < 4 ? k.paint * 0.5f : k.paint;
            tex.SetPixels(px);
            tex.Apply();
            return new Material(Shader.Find("KSP/Specular")) { name = k.name, mainTexture = tex };
        }

        // A round part along its up: a tube closed at both ends, the top narrowed by a share.
        static Mesh Tube(float radius, float length, float top)
        {
            const int sides = 16;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            float h = length * 0.5f;
            // The loop runs to sides inclusive, giving 17 pairs of vertices; the last pair repeats
            // the first in position but has u = 1, so the texture wraps without a seam.
            for (int i = 0; i <= sides; i++)
            {
                float a = i * 2f * Mathf.PI / sides;
                Vector3 round = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // In each pair the even index is on the bottom ring and the odd index is on the
                // narrowed top ring.
                v.Add(round * radius + Vector3.down * h);
                v.Add(round * (radius * top) + Vector3.up * h);
                uv.Add(new Vector2(i / (float)sides, 0f));
                uv.Add(new Vector2(i / (float)sides, 1f));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = i * 2, b = a + 2;
                // Two triangles per side close the quad between pair a and the next pair b.
                tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
            }
            foreach (float end in new[] { -1f, 1f })
            {
                // Each cap adds a centre vertex and fans to the ring at its own end. The bottom
                // uses the even indices and the top the odd ones, with the winding reversed
                // between them so the two caps face opposite ways. With 16 sides this gives 36
                // vertices in all.
                int centre = v.Count;
                v.Add(Vector3.up * (h * end));
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i < sides; i++)
                {
                    int a = i * 2 + (end > 0 ? 1 : 0), b = a + 2;
                    if (end > 0) tris.AddRange(new[] { centre, b, a });
                    else tris.AddRange(new[] { centre, a, b });
                }
            }
            return Finish(v, uv, tris);
        }

        // A square girder along its up.
        static Mesh Box(float half, float length)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            for (int face = 0; face < 6; face++)
            {
                // Faces 0 and 1 face ±x, faces 2 and 3 face ±y, and faces 4 and 5 face ±z; odd
                // faces are flipped.
                Vector3 n = face < 2 ? Vector3.right : face < 4 ? Vector3.up : Vector3.forward;
                if (face % 2 == 1) n = -n;
                // a is a direction lying in the face, chosen as right for the ±y faces and as up
                // for the rest; b is at right angles to both.
                Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
                // Scales the unit box to half-extents; a girder with half 0.2 and length 1.5
                // becomes 0.4 by 1.5 by 0.4.
                Vector3 size = new Vector3(half, length * 0.5f, half);
                int first = v.Count;
                foreach (var (s, t) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    // The corners are n ± a ± b, each axis at ±1 before scaling.
                    v.Add(Vector3.Scale(n + a * s + b * t, size));
                    uv.Add(new Vector2((s + 1) * 0.5f, (t + 1) * 0.5f));
                }
                tris.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            return Finish(v, uv, tris);
        }

        /// <summary>
        /// Normals are recalculated per vertex. The tube's rings share their vertices between sides
        /// and so come out smooth, while each box face has its own four vertices and stays flat.
        /// The bounds found here give the part's prefabSize.
        /// </summary>
        static Mesh Finish(List<Vector3> v, List<Vector2> uv, List<int> tris)
        {
            var m = new Mesh { name = "part" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }
    }
}
