using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    /// <summary>
    /// A small loose mesh that behaves like a thing. It has a
    /// skin so it carries both the paint and the heat stain,
    /// a box collider so it can land on things that are not
    /// the ground, and a mass.
    /// </summary>
    public sealed class Piece : MonoBehaviour
    {
        /// <summary>
        /// Every piece in play. Step and Blast go through this list, and a piece leaves it only in
        /// PutAway, OnDestroy or Clear.
        /// </summary>
        private static readonly List<Piece> all = new List<Piece>();
        /// <summary>
        /// The colliders of the pieces in play, so Is can tell a piece's collider from anything
        /// else's.
        /// </summary>
        private static readonly HashSet<Collider> colliders = new HashSet<Collider>();
        private static readonly Stack<Piece> pool = new Stack<Piece>();
        /// <summary>
        /// Scratch lists shared by every piece and refilled on each Shape call.
        /// </summary>
        private static readonly List<Vector3> shapePoints = new List<Vector3>();
        private static readonly List<int> shapeTris = new List<int>();

        /// <summary>From this size on, a piece casts a shadow too.</summary>
        public static float ShadowsFrom = 0.6f;

        /// <summary>The most pieces there may be at once; below zero the setting's own number is used.</summary>
        public static int MostOverride = -1;
        /// <summary>
        /// A negative setting means "use the game setting's number", so 0 is a real cap of none.
        /// </summary>
        public static int Most => MostOverride < 0 ? Mathf.RoundToInt(Frag.Most) : MostOverride;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int HeatId = Shader.PropertyToID("_TemperatureColor");
        private static int ids;
        private static PhysicMaterial surface;

        public static int LastId => ids;
        public static IList<Piece> All => all;
        /// <summary>How many there are.</summary>
        public static int Count => all.Count;
        public static bool Is(Collider c) => c != null && colliders.Contains(c);

        public int id;
        public Rigidbody rb;
        public BoxCollider box;
        /// <summary>What the eye sees of it, where it is big enough, instead of the box's - so it can land and stop where it looks to have.</summary>
        public MeshCollider hull;
        private Mesh hullMesh;
        public MeshRenderer drawn;
        public MeshFilter filter;
        public Mesh mesh;
        public float smoke, smokeUntil;
        public float shade;
        public float warm;
        public physicalObject po;   // the game's own body for it
        public float born;          // time.time when it was made
        public float life;          // seconds it lasts before it fades away
        public float heat;          // how much of it is hot, 0..1
        public float burns;         // seconds it still burns
        public float area;          // its frontage against the air
        public float mass;          // what its own collider weighs
        public float reach;         // how far its mesh reaches from its middle
        public float density;       // its own, from the part it was; zero where not known
        public const float Aluminium = 2.7f, Steel = 7.8f;
        public bool resting, white;
        public byte tint;       // which tone it was drawn in
        public Part from;       // the part it came off, if any

        /// <summary>
        /// Whether it has begun to fade away.
        /// </summary>
        public bool Fading => fading >= 0f;
        private float fading = -1f;
        private float still;
        private int finalLayer;       // the layer it goes on once its first moment has gone
        private float layerUntil;     // when it is put on it, if it was not on it from the outset
        private float shownHeat = -1f;
        private Vector3 scale = Vector3.one;
        private MaterialPropertyBlock block;
        private int materials;

        /// <summary>
        /// The collider sits on a child object, so its layer can differ from the body's during a
        /// piece's first moment.
        /// </summary>
        private static Piece Fresh()
        {
            // Hard friction, so a piece that lands rests where it falls.
            if (surface == null) surface = new PhysicMaterial("Fragmentation wreckage")
            {
                dynamicFriction = 0.55f, staticFriction = 0.75f, bounciness = 0.06f,
                frictionCombine = PhysicMaterialCombine.Average,
                bounceCombine = PhysicMaterialCombine.Minimum,
            };
            var go = new GameObject("Fragmentation piece");
            go.AddComponent<MeshFilter>();
            var drawn = go.AddComponent<MeshRenderer>();
            drawn.receiveShadows = true;
            var colBox = new GameObject("Fragmentation piece collider");
            colBox.transform.SetParent(go.transform, false);
            var col = colBox.AddComponent<BoxCollider>();
            col.sharedMaterial = surface;
            var rb = go.AddComponent<Rigidbody>();
            // Gravity is added in Step, and only while the game is not giving it itself.
            rb.useGravity = false;
            // The air is worked out by hand in Step, so its own drag is none.
            rb.drag = 0f;
            rb.angularDrag = 0.15f;
            rb.maxAngularVelocity = 40f;

            // Kept low, so a thing knocked loose at speed cannot be
            // pushed out of what it overlaps too violently.
            rb.maxDepenetrationVelocity = 1.5f;

            var piece = go.AddComponent<Piece>();
            piece.rb = rb;
            piece.box = col;
            piece.drawn = drawn;
            piece.filter = go.GetComponent<MeshFilter>();

            // The same body the game's own physics pass is given.
            var po = go.AddComponent<physicalObject>();
            po.maxDistance = 2400f;
            po.origDrag = 0f;
            po.rb = rb;
            piece.po = po;
            return piece;
        }

        /// <summary>
        /// Makes up to aFrame pieces ahead of need, until the pool holds most.
        /// </summary>
        public static void MakeAhead(int most, int aFrame)
        {
            // At most aFrame are built per call, so a call's cost has a limit even when the pool
            // is far short.
            for (int n = 0; n < aFrame && pool.Count < most; n++)
            {
                var piece = Fresh();
                piece.gameObject.SetActive(false);
                pool.Push(piece);
            }
        }

        public static Piece Make(
            Mesh mesh, Material[] painted, Color[] tints,
            Vector3 at, Quaternion turn, Vector3 velocity, Vector3 spin,
            float mass, float area, float heat, float burns,
            byte tint, bool white, Part from, float density = 0f)
        {
            // Where no spawn layer was found (-1) or none was chosen yet (-2), the box starts on
            // the final layer and is never switched.
            int final = Layers.Final, spawn = Layers.Spawn >= 0 ? Layers.Spawn : final;

            Piece piece = null;
            while (pool.Count > 0 && piece == null) piece = pool.Pop(); // a pooled piece may have been destroyed since
            if (piece == null) piece = Fresh();

            var go = piece.gameObject;
            go.layer = final;
            piece.box.gameObject.layer = spawn;
            go.transform.SetPositionAndRotation(at, turn);
            go.transform.localScale = Vector3.one;
            // The piece owns its mesh and destroys it when done. A mesh already cleared in PutAway
            // is null here; any other old one is dropped before the new one is taken.
            if (piece.mesh != null && piece.mesh != mesh) UnityEngine.Object.Destroy(piece.mesh);
            piece.filter.sharedMesh = mesh;
            piece.drawn.sharedMaterials = painted;
            // Clears the tint and heat left over from the piece's last use, on the renderer and on
            // each of the materials it had then.
            piece.drawn.SetPropertyBlock(null);
            if (piece.block != null)
            {
                piece.block.Clear();
                for (int i = 0; i < piece.materials; i++) piece.drawn.SetPropertyBlock(piece.block, i);
            }
            piece.drawn.shadowCastingMode = mesh.bounds.extents.magnitude >= ShadowsFrom
                ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;

            var b = mesh.bounds;
            piece.box.center = b.center;
            // Each side is at least 0.06, so a flat mesh, for example a plate of zero thickness,
            // still gets a box with depth.
            piece.box.size = new Vector3(
                Mathf.Max(b.size.x, 0.06f),
                Mathf.Max(b.size.y, 0.06f),
                Mathf.Max(b.size.z, 0.06f));

            // Its real outline rather than its box, where it is big enough to be worth one.
            bool shaped = b.extents.magnitude > 0.6f && piece.Shape(mesh);
            piece.box.enabled = !shaped;
            if (piece.hull != null) piece.hull.enabled = shaped;

            go.SetActive(true);

            var rb = piece.rb;
            rb.isKinematic = false;
            // Weights below 0.002 are raised to it, so the body never has zero mass.
            rb.mass = Mathf.Max(0.002f, mass);

            // Interpolated, so a fast one does not visibly skip between
            // the frames the physics steps ran between.
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // It starts out fast, so collisions are continuous. Step lets this drop to discrete
            // once it has slowed.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.velocity = velocity;
            rb.angularVelocity = spin;

            // Ids only ever grow, so Blast can tell pieces made after a given one by id alone.
            piece.id = ++ids;
            piece.mesh = mesh;
            piece.mass = rb.mass;
            piece.area = area;
            piece.density = density;
            piece.heat = heat;
            piece.burns = burns;
            piece.tint = tint;
            piece.white = white;
            piece.from = from;
            piece.reach = b.extents.magnitude;
            piece.born = Time.time;
            // Each piece lasts 0.8 to 1.2 of the setting, so one crash's pieces do not all fade at
            // once. For example, 60 s gives 48 to 72 s.
            piece.life = (float)Frag.Lasts * UnityEngine.Random.Range(0.8f, 1.2f);

            piece.finalLayer = final;
            // 0 means there is no switch left to make. Otherwise the box moves to the final layer
            // 0.35 s from now.
            piece.layerUntil = Time.time + (spawn != final ? 0.35f : 0f);

            // Limits the tint and heat loops to the renderer's own material slots.
            piece.materials = painted.Length;

            piece.resting = false;
            piece.still = 0f;
            piece.fading = -1f;
            piece.shownHeat = -1f;
            piece.scale = Vector3.one;
            piece.smoke = 0f; piece.smokeUntil = 0f;
            piece.shade = 0.4f;
            piece.warm = 0.2f;
            piece.SetTints(tints);

            all.Add(piece);
            colliders.Add(piece.box);
            if (piece.hull != null) colliders.Add(piece.hull);
            return piece;
        }

        /// <summary>Gives the piece a convex collider made from its mesh's corners, instead of its box.</summary>
        private bool Shape(Mesh shape)
        {
            try
            {
                var verts = shape.vertices;
                if (verts == null || verts.Length < 4) return false;
                shapePoints.Clear();
                // Takes about 90 of the corners. For example, 900 corners gives a step of 10,
                // which is 90 points and, with their raised copies, 180.
                int step = Mathf.Max(1, verts.Length / 90);
                for (int i = 0; i < verts.Length; i += step)
                {
                    shapePoints.Add(verts[i]);
                    // A copy raised 0.04 gives even a perfectly flat set of points some thickness
                    // for the convex hull.
                    shapePoints.Add(verts[i] + Vector3.up * 0.04f);
                }
                shapeTris.Clear();
                // The convex collider is built from the points; these consecutive triplets only
                // give the mesh triangles.
                for (int i = 0; i + 2 < shapePoints.Count; i += 3)
                {
                    shapeTris.Add(i);
                    shapeTris.Add(i + 1);
                    shapeTris.Add(i + 2);
                }
                if (hullMesh == null) { hullMesh = new Mesh(); hullMesh.name = "Fragmentation piece shape"; }
                hullMesh.Clear();
                hullMesh.SetVertices(shapePoints);
                hullMesh.SetTriangles(shapeTris, 0);
                if (hull == null)
                {
                    // Put on the box's own child object, so it goes through the same layer switch
                    // as the box.
                    hull = box.gameObject.AddComponent<MeshCollider>();
                    hull.convex = true;
                    // The same surface as the box it replaces.
                    hull.sharedMaterial = surface;
                }
                // The same mesh object is reused, so it is unset first to make the collider take
                // up its new points.
                hull.sharedMesh = null;
                hull.sharedMesh = hullMesh;
                return hull.sharedMesh != null;
            }
            catch (Exception) { return false; }
        }

        private void SetTints(Color[] tints)
        {
            if (tints == null) return;
            block = block ?? new MaterialPropertyBlock();
            // Tints past the material count are ignored, and so are materials past the tint count.
            for (int i = 0; i < tints.Length && i < materials; i++)
            {
                drawn.GetPropertyBlock(block, i);
                block.SetColor(ColorId, tints[i]);
                drawn.SetPropertyBlock(block, i);
            }
        }

        /// <summary>
        /// Gives the piece back to the pool, or destroys it where the pool is full.
        /// </summary>
        private void PutAway()
        {
            all.Remove(this);
            if (box != null) colliders.Remove(box);
            if (hull != null) colliders.Remove(hull);
            if (mesh != null) { UnityEngine.Object.Destroy(mesh); mesh = null; filter.sharedMesh = null; }
            from = null;
            if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            gameObject.SetActive(false);
            // The pool keeps at most 160. Beyond that a piece is destroyed.
            if (pool.Count < 160) pool.Push(this);
            else UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            all.Remove(this);
            if (box != null) colliders.Remove(box);
            if (hull != null) colliders.Remove(hull);
            // The hull mesh is kept across pooled uses and is let go only here.
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (hullMesh != null) UnityEngine.Object.Destroy(hullMesh);
        }

        /// <summary>
        /// Whether the game is applying its own gravity now: a live, loaded, unpacked active vessel with its flight integrator running.
        /// </summary>
        private static bool GameWeighs()
        {
            var v = FlightGlobals.ActiveVessel;
            var vfi = FlightIntegrator.ActiveVesselFI;
            // When this holds, Step does not add gravity, so it is never given twice.
            return v != null && v.state != Vessel.State.DEAD && v.loaded && !v.packed
                && vfi != null && vfi.isRunning && vfi.Vessel == v;
        }

        /// <summary>
        /// Moves every piece once a physics step: gravity where the game does not give it, air and water drag, fading past the most allowed, rest once still.
        /// </summary>
        public static void Step(float dt)
        {
            if (all.Count == 0) return;
            float now = Time.time;
            bool addGravity = !GameWeighs();
            // The frame velocity is added to a piece's own velocity to give its speed against the
            // air and water.
            Vector3 gee = Vector3.zero, frame = (Vector3)Krakensbane.GetFrameVelocity();
            float air = 0f;   // kg/m3 where the first piece is, read once per step
            var body = FlightGlobals.currentMainBody;
            // Every piece is given the gravity and air density at the first piece's place.
            if (all[0] != null && body != null)
            {
                var at = (Vector3d)all[0].transform.position;
                gee = (Vector3)FlightGlobals.getGeeForceAtPosition(at, body);
                if (body.atmosphere)
                {
                    double p = FlightGlobals.getStaticPressure(at, body);
                    air = p > 0 ? (float)FlightGlobals.getAtmDensity(p, FlightGlobals.getExternalTemperature(at, body), body) : 0f;
                }
            }
            all.RemoveAll(p => p == null);
            bool sea = body != null && body.ocean;
            // How many are over the most allowed, not counting those already fading; resting ones fade first.
            int over = all.Count - Most;
            foreach (var p in all) if (p.fading >= 0) over--;
            for (int pass = 0; pass < 2 && over > 0; pass++)
                foreach (var p in all)
                {
                    if (over <= 0) break;
                    if (p.fading >= 0) continue;
                    if (pass == 0 && !p.resting) continue;
                    p.fading = now;
                    over--;
                }

            for (int i = all.Count - 1; i >= 0; i--)
            {
                var p = all[i];
                float age = now - p.born;
                // A piece that outlives its life begins its fade here, even if it is under the
                // cap.
                if (p.fading < 0 && age > p.life) p.fading = now;

                var r = p.rb;
                if (r == null) continue;

                if (p.layerUntil > 0 && now >= p.layerUntil)
                {
                    if (p.box != null) p.box.gameObject.layer = p.finalLayer;
                    p.layerUntil = 0f;
                }

                // A resting piece is kinematic, so no forces are added to it until Wake.
                if (p.resting) continue;

                var vel = r.velocity;

                if (addGravity) r.AddForce(gee, ForceMode.Acceleration);

                // Air drag against the relative wind, the frame's own
                // velocity included; capped so that it can at most halve
                // the piece's speed in one step.
                if (air > 0f)
                {
                    var wind = vel + frame;
                    float speed2 = wind.sqrMagnitude;
                    if (speed2 > 0.25f)
                    {
                        // This is half the air density times speed², times 1.1 × 0.5 × area,
                        // divided by 1000. For example, air 1.2, area 1 and speed 100 gives 3.3.
                        float dyn = 0.5f * air * 1.1f * 0.5f * p.area * speed2 / 1000f;
                        // This is the force that would take away half the speed in one step. For
                        // example, mass 0.01, speed 100 and dt 0.02 gives 25, so the 3.3 above is
                        // used.
                        float cap = r.mass * Mathf.Sqrt(speed2) / Mathf.Max(dt, 0.001f) * 0.5f;
                        r.AddForce(-wind.normalized * Mathf.Min(dyn, cap), ForceMode.Force);
                    }
                }

                // Under water: buoyancy by its density, drag the same way as in air,
                // its spin damped, and its heat and fire put out.
                if (sea && Water.Depth((Vector3d)r.worldCenterOfMass) > 0f)
                {
                    // With no density known, a piece light for its frontage counts as aluminium.
                    // For example, mass 0.02 over area 1 is 0.02, which is under 0.05, so
                    // aluminium.
                    float rho = p.density > 0 ? p.density : (p.mass / Mathf.Max(p.area, 0.01f) < 0.05f ? Aluminium : Steel);
                    // Lift is Water.Density / rho of gravity, so a piece no denser than water is
                    // held up at least as strongly as it is pulled down.
                    r.AddForce(-gee * (Water.Density / rho), ForceMode.Acceleration);
                    var wind = vel + frame;
                    float speed2 = wind.sqrMagnitude;
                    if (speed2 > 0.0001f)
                    {
                        // Water.Density is scaled by 1000 to match the air's density unit, so this
                        // is the same drag law as in air.
                        float dyn = 0.5f * Water.Density * 1000f * 1.1f * 0.5f * p.area * speed2 / 1000f;
                        float cap = r.mass * Mathf.Sqrt(speed2) / Mathf.Max(dt, 0.001f) * 0.5f;
                        r.AddForce(-wind.normalized * Mathf.Min(dyn, cap), ForceMode.Force);
                    }
                    // Spin is cut by a factor of e⁻³, about 0.05, per second under water.
                    r.angularVelocity *= Mathf.Exp(-3f * dt);
                    p.heat = 0f; p.burns = 0f; p.smokeUntil = 0f;
                }

                // Comes to rest once it has been slow and hardly turning
                // for a while.
                if (vel.sqrMagnitude < 0.06f
                    && r.angularVelocity.sqrMagnitude < 0.09f
                    && age > 1.5f)
                {
                    p.still += dt;
                    if (p.still > 1.5f) p.Rest();
                }
                else p.still = 0f;

                // Continuous collision only while it is fast, discrete once it is slow again.
                float v2 = vel.sqrMagnitude;
                // Switches to continuous above 25 m/s and to discrete below 15 m/s. The gap
                // between keeps a piece near one speed from switching back and forth.
                if (v2 > 25f * 25f && r.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic) r.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                else if (v2 < 15f * 15f && r.collisionDetectionMode != CollisionDetectionMode.Discrete) r.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
        }

        private void Rest()
        {
            resting = true;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Kinematic, so it stays put where it stopped until Wake.
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.None;
        }

        public void Wake()
        {
            if (!resting || rb == null) return;
            resting = false;
            still = 0f;
            rb.isKinematic = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
        }

        private void Update()
        {
            float now = Time.time;

            if (fading >= 0f)
            {
                // The fade lasts 1.5 s. For example, 0.75 s in, the piece is drawn at half size.
                float left = 1f - (now - fading) / 1.5f;
                if (left <= 0f)
                {
                    PutAway();
                    return;
                }
                transform.localScale = scale * left;
            }

            if (heat > 0f || shownHeat > 0f)
            {
                // cools slower once it has come to rest than
                // it does in flight.
                heat = Mathf.Max(0f, heat - Time.deltaTime * (rb != null && !resting ? 0.09f : 0.06f));
                // The skin is redrawn only when the heat has moved by more than 0.01, and once
                // more when it reaches 0, so that the stain is cleared.
                if (Mathf.Abs(heat - shownHeat) > 0.01f || (heat <= 0f && shownHeat > 0f))
                {
                    shownHeat = heat;
                    block = block ?? new MaterialPropertyBlock();
                    for (int i = 0; i < materials; i++)
                    {
                        drawn.GetPropertyBlock(block, i);
                        // The heat is passed in the colour's alpha, so the stain's strength
                        // follows it.
                        block.SetColor(HeatId, new Color(1.0f, 0.32f, 0.05f, heat));
                        drawn.SetPropertyBlock(block, i);
                    }
                }
            }

            if (burns > 0f) burns -= Time.deltaTime;
        }

        public static void Blast(Vector3 at, float radius, float push, int skipAfter = int.MaxValue)
        {
            if (radius <= 0f || push <= 0f) return;
            float reach = radius * radius;
            foreach (var p in all)
            {
                if (p == null || p.rb == null) continue;
                // Passing the newest id as skipAfter spares the pieces this blast made.
                if (p.id > skipAfter) continue; // made after this one - it belongs to the blast that did it
                var offset = p.transform.position - at;
                float d2 = offset.sqrMagnitude;
                if (d2 > reach) continue;
                p.Wake();
                float d = Mathf.Sqrt(d2);
                // The push falls off with near², so a piece at half the radius gets a quarter of
                // it.
                float near = 1f - d / radius;
                // Light pieces with a large frontage are pushed harder, by a factor held between
                // 0.3 and 2.5.
                float lever = Mathf.Clamp(p.area / Mathf.Max(0.002f, p.mass) / 40f, 0.3f, 2.5f);
                // Within 0.05 of the centre the direction is random. Every direction is then
                // tipped by up to 0.3 at random.
                var from = d > 0.05f ? offset / d : UnityEngine.Random.onUnitSphere;
                from = (from + UnityEngine.Random.insideUnitSphere * 0.3f).normalized;
                // The change in speed is capped at 45 m/s.
                p.rb.AddForce(from * Mathf.Min(45f, push * near * near * lever), ForceMode.VelocityChange);
                p.rb.AddTorque(UnityEngine.Random.onUnitSphere * push * 0.3f * near, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Takes them all out directly, without the fade or the pool -
        /// when a scene is being left there is nobody to see it.
        /// </summary>
        public static void Clear()
        {
            foreach (var p in all.ToArray()) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
            foreach (var p in pool) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
            pool.Clear();
            all.Clear();
            colliders.Clear();
            // Also catches top-level piece objects that neither the list nor the pool holds.
            foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                if (go != null && go.name == "Fragmentation piece" && go.transform.parent == null)
                    UnityEngine.Object.Destroy(go);
            }
        }
    }

    /// <summary>
    /// The layers a piece's body and its box go on. For its first moment the box may go on a layer that hits the game's scenery but not parts or the default layer, so a piece does not catch on what it came off.
    /// </summary>
    public static class Layers
    {
        /// <summary>The layer a piece goes on for good, and the one for its first moment (-1 for none, -2 before it is chosen).</summary>
        public static int Final = 0, Spawn = -2;

        public static void Choose()
        {
            // The choice is made once. Later calls keep the first answer.
            if (Spawn != -2) return;
            Spawn = -1;
            // A layer is wanted that hits layer 15 and none of layers 0, 16 and 17. The first pass
            // also wants one that does not hit itself, so new pieces do not hit each other; the
            // second pass drops that.
            for (int pass = 0; pass < 2 && Spawn < 0; pass++)
                for (int i = 8; i < 32; i++)
                {
                    if (i == 15 || i == 0) continue;
                    if (Physics.GetIgnoreLayerCollision(i, 15)) continue;
                    if (!Physics.GetIgnoreLayerCollision(i, 0)) continue;
                    if (pass == 0 && !Physics.GetIgnoreLayerCollision(i, i)) continue;
                    if (!Physics.GetIgnoreLayerCollision(i, 17) || !Physics.GetIgnoreLayerCollision(i, 16)) continue;
                    Spawn = i;
                    break;
                }
            Frag.Log("pieces go on layer " + Final + (Spawn >= 0 ? ", and for their first moment on layer " + Spawn + " (" + LayerMask.LayerToName(Spawn) + ")" : ", from the first moment (no layer runs into the ground alone)"));
        }
    }
}
