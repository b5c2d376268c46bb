/*
 * Turns a part's visible solid meshes into a cached fracture plan. For keys the part by its meshes
 * and where they sit, and returns any plan already made for that key. Otherwise it copies the mesh
 * data on the calling thread in Gather and hands the rest to a background task running Build.
 * Build flattens the meshes into one triangle list in the part's space, splits long edges,
 * scatters weighted sites over each breakable mesh and assigns every triangle to a cell. It then
 * records each cell's walls, neighbours and connected island. The plan enters the cache before it
 * is built, so callers may get an unfinished object and must wait for ready or failed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    /// <summary>
    /// A part's shape worked out once, as a set of fragments ready to break apart.
    /// </summary>
    ///
    /// <remarks>
    /// Worked out off the main thread from the meshes the part is drawn with, and shared
    /// by every part drawn with the same meshes in the same places.
    /// </remarks>
    public sealed class HullPlan
    {
        /// <summary>
        /// The key from KeyOf; its hash also seeds the random sites in Build, so rebuilding the
        /// same key in one process gives the same cells.
        /// </summary>
        public string key = "";
        /// <summary>
        /// Why the plan failed; stays empty when it did not, and when Gather merely found too few
        /// triangles.
        /// </summary>
        public string problem = "";
        /// <summary>
        /// Three entries per triangle: triangle t's corners sit at t*3, t*3+1 and t*3+2, in the
        /// part's space, after Refine has split long edges.
        /// </summary>
        public Vector3[] p, n;
        public Vector2[] uv;
        public Vector2[] uv2;
        public Vector4[] t, t2;
        /// <summary>
        /// One entry per triangle, not per vertex; the value indexes slotFilter and slotSub.
        /// </summary>
        public int[] slot;       // which section each triangle came from
        public int[] cellOf;     // which cell each triangle belongs to

        /// <summary>
        /// Numbered in the order their first triangle appears in the triangle list.
        /// </summary>
        public Cell[] cells;
        public int[] slotFilter;   // which mesh each section came from (0 = the one first drawn)
        public int[] slotSub;      // which of that mesh's submeshes it is
        public int filters;        // how many meshes went into this plan

        /// <summary>
        /// Bounds of the triangles before Refine, which only adds midpoints and so cannot widen
        /// them.
        /// </summary>
        public Vector3 lo, hi, mid;
        /// <summary>
        /// area is the summed triangle area, size the diagonal of the bounds, and edge and thick
        /// are both derived from size in Build.
        /// </summary>
        public float area, size, thick, edge;
        /// <summary>
        /// Set by Gather; when true every mesh stays a single cell.
        /// </summary>
        public bool engine;
        /// <summary>
        /// Written last in Build; as a volatile write it makes every field written before it
        /// visible to a thread that reads ready as true, so test it before reading the results.
        /// </summary>
        public volatile bool ready;
        /// <summary>
        /// Set from either side: in For when gathering fails, or in Build and its task when
        /// building does.
        /// </summary>
        public volatile bool failed;
        /// <summary>
        /// Time Build took, from Unpack to the islands.
        /// </summary>
        public float tookMs;

        /// <summary>
        /// Counts over all plans, raised with Interlocked because Build runs on pool threads.
        /// </summary>
        public static int Built, Failed;

        /// <summary>
        /// Plans by key, filled only by For and emptied by Forget or once it holds more than 200.
        /// </summary>
        static readonly Dictionary<string, HullPlan> plans =
            new Dictionary<string, HullPlan>();

        /// <summary>Every solid mesh the part is drawn with right now.</summary>
        public static List<MeshFilter> Drawn(Part part)
        {
            var drawn = new List<MeshFilter>();
            var filters = part.FindModelComponents<MeshFilter>();
            // A part with no model filters gives an empty list, not null.
            if (filters == null)
                return drawn;
            for (int f = 0; f < filters.Count; f++)
            {
                var filter = filters[f];
                // One solid material is enough for the whole mesh to count, even if its other
                // materials are effects.
                if (filter == null || !filter.gameObject.activeInHierarchy || filter.sharedMesh == null)
                    continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled || renderer.forceRenderingOff)
                    continue;
                var mats = renderer.sharedMaterials;
                if (mats == null || mats.Length == 0)
                    continue;
                bool solid = false;
                for (int m = 0; m < mats.Length && !solid; m++)
                    solid = Solid(mats[m]);
                if (solid)
                    drawn.Add(filter);
            }
            return drawn;
        }

        /// <summary>
        /// Drawn, opaque, and not an effect: no transparent queue, no particle, additive
        /// or translucent shader, no Waterfall plume.
        /// </summary>
        public static bool Solid(Material m)
        {
            if (m == null || m.shader == null) return false;
            if (m.renderQueue >= 2500) return false;
            // Waterfall must be an exact-case prefix, while the other three words match anywhere
            // in the name in any case.
            string s = m.shader.name;
            if (s.StartsWith("Waterfall", StringComparison.Ordinal)) return false;
            if (s.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (s.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (s.IndexOf("Translucent", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// The part's config name comes first when it has one, then one segment per filter in the
        /// given order, so the same meshes found in another order make another key.
        /// </summary>
        static string KeyOf(Part part, List<MeshFilter> filters)
        {
            var key = new System.Text.StringBuilder(part.partInfo != null ? part.partInfo.name : part.name);
            // Transforms are taken relative to the part, so moving or turning the whole part
            // leaves its key unchanged.
            Matrix4x4 world = part.transform.worldToLocalMatrix;
            for (int f = 0; f < filters.Count; f++)
            {
                // Each mesh is keyed by instance id, position to the centimetre, and its turn and
                // scale in hundredths. A position of 0.123 becomes 12, so two parts that differ by
                // less than that share one plan.
                Matrix4x4 m = world * filters[f].transform.localToWorldMatrix;
                key.Append('|')
                   .Append(filters[f].sharedMesh.GetInstanceID()).Append(':')
                   .Append(Mathf.RoundToInt(m.m03 * 100f)).Append(',')
                   .Append(Mathf.RoundToInt(m.m13 * 100f)).Append(',')
                   .Append(Mathf.RoundToInt(m.m23 * 100f)).Append(',')
                   .Append(Mathf.RoundToInt(m.m00 * 100f)).Append(',')
                   .Append(Mathf.RoundToInt(m.m11 * 100f));
                // Together with m00 and m11 this covers all nine entries of the 3x3 block, so a
                // mesh turned or mirrored differently gets a different key.
                foreach (float turned in new[] { m.m01, m.m02, m.m10, m.m12, m.m20, m.m21, m.m22 })
                    key.Append(',').Append(Mathf.RoundToInt(turned * 100f));
            }
            return key.ToString();
        }

        /// <summary>The part's plan, starting it if this is the first hit on one of its kind.</summary>
        public static HullPlan For(Part part)
        {
            // Null comes back only for a null part, a part with no solid meshes, or a key that
            // throws; otherwise the result is a plan, possibly failed or still building.
            if (part == null)
                return null;
            var filters = Drawn(part);
            if (filters.Count == 0)
                return null;

            string key;
            try { key = KeyOf(part, filters); }
            catch (Exception) { return null; }

            HullPlan plan;
            // A hit returns the shared plan in whatever state it is, so a failed plan is not
            // retried until the cache is cleared.
            if (plans.TryGetValue(key, out plan))
                return plan;
            // The cache is emptied whole rather than trimmed; plans already handed out stay usable
            // by whoever holds them.
            if (plans.Count > 200)
                plans.Clear();

            // Stored before gathering, so a call with the same key while Build runs gets this same
            // object.
            plan = new HullPlan { key = key };
            plans[key] = plan;
            try
            {
                // Gather reads Unity objects and so runs here, on the calling thread; only the
                // arrays it copies reach the task.
                if (!plan.Gather(part, filters))
                {
                    // Too few triangles leaves problem empty.
                    plan.failed = true;
                    System.Threading.Interlocked.Increment(ref Failed);
                    return plan;
                }
            }
            catch (Exception f)
            {
                plan.failed = true;
                plan.problem = f.Message;
                System.Threading.Interlocked.Increment(ref Failed);
                return plan;
            }

            // Built off the main thread from what was gathered above.
            System.Threading.Tasks.Task.Run(() =>
            {
                // Build's own early exits set failed and problem without throwing, so they are not
                // counted in Failed.
                try { plan.Build(); }
                catch (Exception e)
                {
                    plan.problem = e.GetType().Name + ": " + e.Message;
                    plan.failed = true;
                    System.Threading.Interlocked.Increment(ref Failed);
                }
            });
            return plan;
        }

        /// <summary>
        /// Tasks still building finish into plans that For can no longer reach.
        /// </summary>
        public static void Forget() { plans.Clear(); }

        /// <summary>
        /// Every mesh the part is drawn with, copied out on the main thread with its
        /// transform into the part's space and its solid triangle lists.
        /// </summary>
        bool Gather(Part part, List<MeshFilter> filters)
        {
            Matrix4x4 world = part.transform.worldToLocalMatrix;
            // With a null list the filter indices follow Drawn's order.
            filters = filters ?? Drawn(part);
            // Counts every filter passed, including any skipped below as unreadable.
            this.filters = filters.Count;
            int triangles = 0;
            for (int f = 0; f < filters.Count; f++)
            {
                var filter = filters[f];
                var mesh = filter.sharedMesh;
                // An unreadable mesh adds nothing, but keeps its index f, so later meshes keep
                // their place in slotFilter and gcomp.
                if (!mesh.isReadable)
                    continue;
                var mats = filter.GetComponent<MeshRenderer>().sharedMaterials;
                // Mesh.vertices and the other getters return fresh arrays, which is what lets
                // Build read them off the main thread.
                var raw = new Raw
                {
                    p = mesh.vertices,
                    n = mesh.normals,
                    uv = mesh.uv,
                    t = mesh.tangents,
                    m = world * filter.transform.localToWorldMatrix,
                    filter = f
                };
                // An attribute whose length does not match the vertices is dropped, and Unpack
                // fills a default in its place.
                if (raw.n == null || raw.n.Length != raw.p.Length)
                    raw.n = null;
                if (raw.uv == null || raw.uv.Length != raw.p.Length)
                    raw.uv = null;
                if (raw.t == null || raw.t.Length != raw.p.Length)
                    raw.t = null;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    // Submeshes past the material count use the last material; one with a
                    // non-solid material, or drawn as lines or points, is skipped.
                    if (!Solid(mats[Mathf.Min(s, mats.Length - 1)]) || mesh.GetTopology(s) != MeshTopology.Triangles)
                        continue;
                    int[] tris = mesh.GetTriangles(s);
                    // The section index is global across meshes, and sectionFilter and sectionSub
                    // record where it came from.
                    raw.slots.Add(sectionFilter.Count);
                    sectionFilter.Add(f);
                    sectionSub.Add(s);
                    raw.tris.Add(tris);
                    triangles += tris.Length / 3;
                }
                // A mesh with no kept submesh adds no Raw.
                if (raw.tris.Count > 0)
                    raws.Add(raw);
            }

            // An engine stays whole, unless it carries a real tank of its own.
            for (int k = 0; k < part.Modules.Count; k++)
            {
                if (part.Modules[k] is ModuleEngines)
                {
                    engine = true;
                    break;
                }
            }
            // Mass counts every resource but ElectricCharge; for example 90 units at density 0.005
            // give 90 * 0.005 * 1000 = 450, over 100, so the part is no longer treated as an
            // engine.
            if (engine && part.Resources != null)
            {
                double mass = 0d;
                foreach (PartResource r in part.Resources)
                {
                    if (r != null && r.info != null && r.resourceName != "ElectricCharge")
                        mass += r.maxAmount * r.info.density * 1000d;
                }
                if (mass > 100d)
                    engine = false;
            }
            // Fewer than two kept triangles in all counts as a failure.
            return triangles >= 2;
        }

        /// <summary>Smoothed value noise in [-1, 1], offset per site.</summary>
        public static float Noise(Vector3 x, int which)
        {
            // Each site index shifts the lattice, so two sites see unrelated noise at the same
            // point.
            float ox = which * 17.31f, oy = which * 5.17f, oz = which * 11.73f;
            float X = x.x + ox, Y = x.y + oy, Z = x.z + oz;
            int ix = Mathf.FloorToInt(X), iy = Mathf.FloorToInt(Y), iz = Mathf.FloorToInt(Z);
            float fx = X - ix, fy = Y - iy, fz = Z - iz;
            // Smoothstep weights 3f² - 2f³ have zero slope at lattice points, so the noise has no
            // creases there.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            fz = fz * fz * (3f - 2f * fz);
            // The hashed values at the eight corners of the unit cube around the point, each in
            // [0, 1).
            float c000 = Hash(ix, iy, iz), c100 = Hash(ix + 1, iy, iz);
            float c010 = Hash(ix, iy + 1, iz), c110 = Hash(ix + 1, iy + 1, iz);
            float c001 = Hash(ix, iy, iz + 1), c101 = Hash(ix + 1, iy, iz + 1);
            float c011 = Hash(ix, iy + 1, iz + 1), c111 = Hash(ix + 1, iy + 1, iz + 1);
            // Blends along x, then y, then z; the last step maps [0, 1) to [-1, 1). At a lattice
            // point every weight is zero, so the result is that corner's hash times two minus one.
            float x00 = c000 + (c100 - c000) * fx, x10 = c010 + (c110 - c010) * fx;
            float x01 = c001 + (c101 - c001) * fx, x11 = c011 + (c111 - c011) * fx;
            float y0 = x00 + (x10 - x00) * fy, y1 = x01 + (x11 - x01) * fy;
            return (y0 + (y1 - y0) * fz) * 2f - 1f;
        }

        static float Hash(int x, int y, int z)
        {
            // The products are allowed to wrap, folding the three coordinates into one int.
            int h = x * 374761393 + y * 668265263 + z * 1274126177;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 2^24, so the value runs from 0 to just under 1,
            // and 24 bits fit a float's mantissa exactly.
            return (float)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// The gathered meshes as one flat list of triangles in the part's space, three
        /// vertices each, with the section and the mesh every triangle came from.
        /// </summary>
        void Unpack()
        {
            foreach (Raw r in raws)
            {
                Matrix4x4 m = r.m;
                // Normals go by the inverse transpose, so they stay square to faces a scale stretches.
                Matrix4x4 normalsBy = m.inverse.transpose;
                Vector3[] rp = r.p, rn = r.n;
                Vector2[] ruv = r.uv;
                Vector4[] rt = r.t;
                for (int s = 0; s < r.tris.Count; s++)
                {
                    int[] tris = r.tris[s];
                    int slotIndex = r.slots[s];
                    // k + 2 < tris.Length drops a trailing partial triangle.
                    for (int k = 0; k + 2 < tris.Length; k += 3)
                    {
                        // Once 30000 triangles are in, every remaining submesh stops at its first
                        // triangle, so the total never passes that cap.
                        if (gslot.Count >= 30000)
                            break;
                        for (int v = 0; v < 3; v++)
                        {
                            int i = tris[k + v];
                            gp.Add(m.MultiplyPoint3x4(rp[i]));
                            // A mesh without normals gets up for each vertex.
                            Vector3 nn = rn != null ? normalsBy.MultiplyVector(rn[i]) : Vector3.up;
                            gn.Add(nn.sqrMagnitude > 1e-12f ? nn.normalized : Vector3.up);
                            guv.Add(ruv != null ? ruv[i] : Vector2.zero);
                            if (rt != null)
                            {
                                // Tangents go by the mesh transform itself rather than the inverse
                                // transpose, and only the sign of w is kept, as plus or minus one.
                                Vector3 tt = m.MultiplyVector(new Vector3(rt[i].x, rt[i].y, rt[i].z));
                                tt = tt.sqrMagnitude > 1e-12f ? tt.normalized : Vector3.right;
                                gt.Add(new Vector4(tt.x, tt.y, tt.z, rt[i].w < 0f ? -1f : 1f));
                            }
                            else
                                gt.Add(new Vector4(1f, 0f, 0f, 1f));
                        }
                        gslot.Add(slotIndex);
                        // The mesh this came from, because each mesh has its own wall.
                        gcomp.Add(r.filter);
                    }
                }
            }
            // The copied source arrays are released once flattened.
            raws = null;
        }

        void Build()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Unpack();
            if (gslot.Count < 2)
            {
                failed = true;
                problem = "nothing solid";
                return;
            }

            // Seeded from the key, so the same key draws the same sites each time it is built in
            // one process.
            var rng = new System.Random(key.GetHashCode());

            Vector3 lo = gp[0], hi = gp[0];
            for (int i = 1; i < gp.Count; i++)
            {
                lo = Vector3.Min(lo, gp[i]);
                hi = Vector3.Max(hi, gp[i]);
            }
            Vector3 span = hi - lo;
            size = span.magnitude;

            // Example: size 5 gives 0.8; size 1 gives 0.16, raised to 0.22; size 10 gives 1.6, cut
            // to 1.1.
            edge = Mathf.Clamp(size * 0.16f, 0.22f, 1.1f);

            // Area and triangle count per mesh; small or sparse meshes stay whole.
            int filters = 0;
            // The count is the highest mesh index any triangle carries, plus one, so a skipped
            // mesh still gets a slot with zero area and zero triangles.
            for (int i = 0; i < gcomp.Count; i++)
                filters = Math.Max(filters, gcomp[i] + 1);
            var area = new float[filters];
            var prims = new int[filters];
            float totalArea = 0;
            for (int t = 0; t < gslot.Count; t++)
            {
                float A = Area(gp[t * 3], gp[t * 3 + 1], gp[t * 3 + 2]);
                area[gcomp[t]] += A;
                prims[gcomp[t]]++;
                totalArea += A;
            }
            if (totalArea <= 1e-6f)
            {
                failed = true;
                problem = "no area";
                return;
            }
            var whole = new bool[filters];
            for (int c = 0; c < filters; c++)
                whole[c] = engine || area[c] < 0.06f * totalArea || prims[c] <= 8;

            // If nothing would break apart, the biggest mesh does, except on an engine.
            bool anyApart = false;
            for (int c = 0; c < filters; c++)
                if (!whole[c])
                    anyApart = true;
            if (!anyApart && !engine)
            {
                int biggest = 0;
                for (int c = 1; c < filters; c++)
                    if (area[c] > area[biggest])
                        biggest = c;
                if (prims[biggest] > 8)
                    whole[biggest] = false;
            }

            // Example: edge 0.8 gives a limit of about 0.267, which Refine compares squared, with
            // a budget of 5000 triangles.
            float limit = Mathf.Clamp(edge / 3f, 0.08f, 0.32f);
            Refine(limit * limit, whole, 5_000);
            // n is the triangle count after Refine; p, n, uv and t hold n*3 entries and slot holds
            // n.
            int n = gslot.Count;
            p = gp.ToArray();
            this.n = gn.ToArray();
            uv = guv.ToArray();
            t = gt.ToArray();
            slot = gslot.ToArray();
            int[] comp = gcomp.ToArray();
            slotFilter = sectionFilter.ToArray();
            slotSub = sectionSub.ToArray();
            // The working lists are dropped here, so Refine, Mid and Copy cannot run after this
            // point.
            gp = gn = null;
            guv = null;
            gt = null;
            gslot = gcomp = null;

            this.lo = lo;
            this.hi = hi;
            mid = (lo + hi) * 0.5f;
            this.area = totalArea;
            // Example: size 5 gives 0.024, size 1 gives 0.008, and size 0.2 gives 0.0048, raised
            // to 0.006.
            thick = Mathf.Clamp(0.004f * size + 0.004f, 0.006f, 0.03f);

            var triArea = new float[n];
            var centroid = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                triArea[i] = Area(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
                centroid[i] = (p[i * 3] + p[i * 3 + 1] + p[i * 3 + 2]) / 3f;
            }

            var site = new List<Vector3>();
            var radius = new List<float>();
            var siteComp = new List<int>();
            // comp -> every site drawn from it.
            var compSites = new List<int>[filters];

            for (int c = 0; c < filters; c++)
            {
                compSites[c] = new List<int>();
                // A mesh with no triangles gets no site, and no triangle will look for one.
                if (prims[c] == 0)
                    continue;
                if (whole[c])
                {
                    // A whole mesh has a single site, whose position and zero radius are never
                    // compared.
                    compSites[c].Add(site.Count);
                    site.Add(Vector3.zero);
                    radius.Add(0);
                    siteComp.Add(c);
                    continue;
                }
                // Sites spread over the whole surface of the mesh, weighted by area, with
                // radii drawn from a bounded power law.
                int siteCount = Mathf.Clamp(Mathf.RoundToInt(area[c] / (edge * edge)), 2, 90);
                float rMin = edge * 0.45f;
                float rMax = edge * 1.9f;
                const float shape = 1.6f;
                float minPow = Mathf.Pow(rMin / rMax, shape);
                var cum = new List<float>();
                var of = new List<int>();
                float acc = 0;
                for (int t = 0; t < n; t++)
                {
                    if (comp[t] != c)
                        continue;
                    acc += triArea[t];
                    cum.Add(acc);
                    of.Add(t);
                }
                for (int i = 0; i < siteCount; i++)
                {
                    float pick = (float)rng.NextDouble() * acc;
                    // Binary search for the first cumulative area not below pick, so each triangle
                    // is chosen in proportion to its area.
                    int lo2 = 0, hi2 = cum.Count - 1;
                    while (lo2 < hi2)
                    {
                        int mid2 = (lo2 + hi2) >> 1;
                        if (cum[mid2] < pick) lo2 = mid2 + 1; else hi2 = mid2;
                    }
                    int t2 = of[lo2];
                    float r = (float)rng.NextDouble(), s = (float)rng.NextDouble();
                    // Folding r and s when their sum passes 1 keeps the point inside the triangle
                    // with even density.
                    if (r + s > 1f) { r = 1f - r; s = 1f - s; }
                    Vector3 point = p[t2 * 3] + (p[t2 * 3 + 1] - p[t2 * 3]) * r +
                                    (p[t2 * 3 + 2] - p[t2 * 3]) * s;
                    // Inverse of a bounded power law with exponent 1.6: a draw of 0 gives rMin,
                    // and a draw of 1 gives rMin * (rMin / rMax)^-1 = rMax; Min guards against
                    // rounding past rMax. Half of it is stored as the radius.
                    float rad = rMin * Mathf.Pow(1f - (float)rng.NextDouble() * (1f - minPow), -1f / shape);
                    compSites[c].Add(site.Count);
                    site.Add(point);
                    radius.Add(0.5f * Mathf.Min(rad, rMax));
                    siteComp.Add(c);
                }
            }

            // Each triangle goes to the nearest of its mesh's sites by power distance,
            // with the three closest jittered by noise so the walls are not straight.
            var cellOf = new int[n];
            // The noise varies over about 0.7 edge, and jAmp = 0.18 * edge² is in squared units
            // like the power distance; edge 0.8 gives about 0.115.
            float iScale = 1f / (0.7f * edge);
            float jAmp = 0.3f * edge * 0.3f * edge * 2f;
            for (int t = 0; t < n; t++)
            {
                var ss = compSites[comp[t]];
                if (whole[comp[t]] || ss.Count == 1)
                {
                    cellOf[t] = ss[0];
                    continue;
                }
                Vector3 centre = centroid[t];
                int s0 = -1, s1 = -1, s2 = -1;
                float k0 = float.MaxValue, k1 = float.MaxValue, k2 = float.MaxValue;
                for (int j = 0; j < ss.Count; j++)
                {
                    Vector3 d = centre - site[ss[j]];
                    // Power distance: squared distance minus squared radius, so a site with a
                    // larger radius claims a wider cell.
                    float key = d.x * d.x + d.y * d.y + d.z * d.z - radius[ss[j]] * radius[ss[j]];
                    // Keeps the three smallest keys in order, shifting the others down on each new
                    // minimum.
                    if (key < k0) { s2 = s1; k2 = k1; s1 = s0; k1 = k0; s0 = ss[j]; k0 = key; }
                    else if (key < k1) { s2 = s1; k2 = k1; s1 = ss[j]; k1 = key; }
                    else if (key < k2) { s2 = ss[j]; k2 = key; }
                }
                int best = s0;
                // Only these three compete once noise is added, so the jitter bends walls but
                // never gives a triangle to a site outside its three nearest.
                float bestKey = k0 + jAmp * Noise(centre * iScale, s0);
                if (s1 >= 0)
                {
                    float key = k1 + jAmp * Noise(centre * iScale, s1);
                    if (key < bestKey) { bestKey = key; best = s1; }
                }
                if (s2 >= 0 && k2 + jAmp * Noise(centre * iScale, s2) < bestKey)
                    best = s2;
                cellOf[t] = best;
            }

            // Sites no triangle chose are dropped, and the rest renumbered in order.
            {
                // New ids follow first use by a triangle, so cell 0 always holds triangle 0.
                var newIndex = new int[site.Count];
                for (int i = 0; i < newIndex.Length; i++)
                    newIndex[i] = -1;
                var present = new List<List<int>>();
                for (int t = 0; t < n; t++)
                {
                    int old = cellOf[t];
                    if (newIndex[old] < 0)
                    {
                        newIndex[old] = present.Count;
                        present.Add(new List<int>());
                    }
                    cellOf[t] = newIndex[old];
                    present[newIndex[old]].Add(t);
                }
                cells = new Cell[present.Count];

                for (int ci = 0; ci < present.Count; ci++)
                {
                    Cell cc = new Cell();
                    cc.tris = present[ci].ToArray();
                    var listLo = Vector3.one * float.MaxValue;
                    var listHi = Vector3.one * float.MinValue;
                    Vector3 sum = Vector3.zero;
                    Vector3 normSum = Vector3.zero;
                    float areaSum = 0;
                    // The centre is area-weighted, and the unnormalised cross products weight the
                    // normal by area too, so a cell bent round a corner points along its larger
                    // faces.
                    foreach (int t in cc.tris)
                    {
                        areaSum += triArea[t];
                        sum += centroid[t] * triArea[t];
                        normSum += Vector3.Cross(p[t * 3 + 1] - p[t * 3], p[t * 3 + 2] - p[t * 3]);
                        for (int k2 = 0; k2 < 3; k2++)
                        {
                            listLo = Vector3.Min(listLo, p[t * 3 + k2]);
                            listHi = Vector3.Max(listHi, p[t * 3 + k2]);
                        }
                    }
                    // The floor keeps the division for mid finite when every triangle in the cell
                    // is degenerate.
                    cc.area = Mathf.Max(areaSum, 1e-6f);
                    cc.mid = sum / cc.area;
                    cc.normal = normSum.sqrMagnitude > 1e-12f ? normSum.normalized : Vector3.up;
                    cc.lo = listLo;
                    cc.hi = listHi;
                    // Every triangle in a cell comes from one mesh, since each chooses only among
                    // its own mesh's sites, so the first one names it.
                    cc.comp = comp[cc.tris[0]];
                    cc.whole = whole[cc.comp];
                    cells[ci] = cc;
                }
            }

            // The wall between two cells, one edge at a time.  An edge met only once is
            // an outline of the mesh and belongs to its own cell with no neighbour.
            var edges = new Dictionary<long, int>(n * 2);
            var cellA = new List<int>[cells.Length];
            var cellB = new List<int>[cells.Length];
            var cellOther = new List<int>[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                cellA[i] = new List<int>();
                cellB[i] = new List<int>();
                cellOther[i] = new List<int>();
            }
            for (int t = 0; t < n; t++)
                for (int k2 = 0; k2 < 3; k2++)
                {
                    int a = t * 3 + k2, b = t * 3 + (k2 + 1) % 3;
                    long key = EdgeKey(p[a], p[b]);
                    int prev;
                    // A second hit pairs two triangles, and each side stores the edge as its own
                    // triangle orders it, with the other cell as neighbour. Removing the key makes
                    // a third hit start afresh, so only edges met an odd number of times are left
                    // over.
                    if (edges.TryGetValue(key, out prev))
                    {
                        edges.Remove(key);
                        int t2 = prev / 3, v2 = prev % 3;
                        int sa = cellOf[t], sb = cellOf[t2];
                        // An edge inside one cell is not a wall.
                        if (sa != sb)
                        {
                            cellA[sa].Add(a); cellB[sa].Add(b); cellOther[sa].Add(sb);
                            int a2 = t2 * 3 + v2, b2 = t2 * 3 + (v2 + 1) % 3;
                            cellA[sb].Add(a2); cellB[sb].Add(b2); cellOther[sb].Add(sa);
                        }
                    }
                    else
                        edges[key] = t * 3 + k2;
                }
            // Leftover edges are outlines, stored with -1 for the neighbour.
            foreach (var left in edges)
            {
                int t = left.Value / 3, k2 = left.Value % 3;
                int s = cellOf[t];
                cellA[s].Add(t * 3 + k2);
                cellB[s].Add(t * 3 + (k2 + 1) % 3);
                cellOther[s].Add(-1);
            }
            for (int ci = 0; ci < cells.Length; ci++)
            {
                cells[ci].edgeA = cellA[ci].ToArray();
                cells[ci].edgeB = cellB[ci].ToArray();
                cells[ci].edgeOther = cellOther[ci].ToArray();
                var seen = new List<int>();
                // near lists each neighbour once, in the order first met.
                foreach (int o in cellOther[ci])
                    if (o >= 0 && !seen.Contains(o)) seen.Add(o);
                cells[ci].near = seen.ToArray();
            }

            // Islands: groups of cells connected through shared walls.
            int islands = 0;
            // Depth-first over near with an explicit stack; cells are marked when pushed, so each
            // is pushed once, and islands are numbered from 0 in order of their lowest cell.
            var seenAt = new bool[cells.Length];
            var stack = new Stack<int>();
            for (int s2 = 0; s2 < cells.Length; s2++)
            {
                if (seenAt[s2])
                    continue;
                stack.Push(s2);
                seenAt[s2] = true;
                while (stack.Count > 0)
                {
                    int x = stack.Pop();
                    cells[x].island = islands;
                    foreach (int y in cells[x].near)
                        if (!seenAt[y])
                        {
                            seenAt[y] = true;
                            stack.Push(y);
                        }
                }
                islands++;
            }

            tookMs = (float)clock.Elapsed.TotalMilliseconds;
            System.Threading.Interlocked.Increment(ref Built);
            ready = true;
        }

        static float Area(Vector3 a, Vector3 b, Vector3 c)
        {
            // Half the length of the cross product; zero for a degenerate triangle.
            return Vector3.Cross(b - a, c - a).magnitude * 0.5f;
        }

        /// <summary>The same key for an edge whichever way round it is met.</summary>
        static long EdgeKey(Vector3 a, Vector3 b)
        {
            // Ordering the two point keys makes a-b and b-a give the same value before mixing.
            long ka = PointKey(a), kb = PointKey(b);
            long lo = ka < kb ? ka : kb, hi = ka < kb ? kb : ka;
            return (lo * unchecked((long)0x9E3779B97F4A7C15)) ^ (hi + (hi << 21) + 7146057691288625177L);
        }

        static long PointKey(Vector3 a)
        {
            // Rounds each coordinate to a grid of 1/8000 unit, so corners copied from the same
            // source value get the same key.
            long x = (long)Math.Round(a.x * 8000.0), y = (long)Math.Round(a.y * 8000.0),
                 z = (long)Math.Round(a.z * 8000.0);
            return (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L) ^ (x << 40) ^ (y << 20);
        }

        // ------------------------------------------------------------------
        // Subdividing until nothing is long
        // ------------------------------------------------------------------

        /// <summary>
        /// Splits every edge longer than the limit at its midpoint, up to ten passes, and
        /// stops before the triangle count would pass <paramref name="most"/>.  Meshes
        /// that stay whole are copied unchanged.
        /// </summary>
        void Refine(float limit2, bool[] whole, int most)
        {
            for (int pass = 0; pass < 10; pass++)
            {
                int n = gslot.Count;
                int need = 0;
                bool any = false;
                for (int t = 0; t < n; t++)
                {
                    // A triangle of a whole mesh counts once and is copied unchanged.
                    if (whole[gcomp[t]])
                    {
                        need++;
                        continue;
                    }
                    int mask = Mask(t, limit2);
                    // A triangle with k long edges becomes 1 + k triangles.
                    need += 1 + Bits(mask);
                    if (mask != 0)
                        any = true;
                }
                // The budget is checked before each pass, so a pass that would go over is not run
                // at all; input already over most is never split.
                if (!any || need > most)
                    return;

                var np = new List<Vector3>(need * 3);
                var nn = new List<Vector3>(need * 3);
                var nuv = new List<Vector2>(need * 3);
                var nt = new List<Vector4>(need * 3);
                var slots = new List<int>(need);
                var comps = new List<int>(need);

                for (int t = 0; t < n; t++)
                {
                    int mask = whole[gcomp[t]] ? 0 : Mask(t, limit2);
                    int b = t * 3;
                    if (mask == 0)
                    {
                        Copy(b, b + 1, b + 2, np, nn, nuv, nt);
                        slots.Add(gslot[t]);
                        comps.Add(gcomp[t]);
                        continue;
                    }

                    // All three midpoints are appended to the current lists so that m, m + 1 and m
                    // + 2 can be indexed like corners; those lists are thrown away after the pass.
                    int m = gp.Count;
                    Mid(b, b + 1);          // m
                    Mid(b + 1, b + 2);      // m + 1
                    Mid(b + 2, b);          // m + 2
                    int a0 = b, a1 = b + 1, a2 = b + 2, m01 = m, m12 = m + 1, m20 = m + 2;
                    // Bit 1 is edge 0-1, bit 2 edge 1-2 and bit 4 edge 2-0; every case keeps the
                    // corners' turning order, so the faces keep facing the same way, and mask 7
                    // falls to default, which gives four triangles.
                    switch (mask)
                    {
                        case 1: Copy(a0, m01, a2, np, nn, nuv, nt); Copy(m01, a1, a2, np, nn, nuv, nt); break;
                        case 2: Copy(a0, a1, m12, np, nn, nuv, nt); Copy(a0, m12, a2, np, nn, nuv, nt); break;
                        case 4: Copy(a0, a1, m20, np, nn, nuv, nt); Copy(a1, a2, m20, np, nn, nuv, nt); break;
                        case 3: Copy(m01, a1, m12, np, nn, nuv, nt); Copy(a0, m01, m12, np, nn, nuv, nt); Copy(a0, m12, a2, np, nn, nuv, nt); break;
                        case 6: Copy(m12, a2, m20, np, nn, nuv, nt); Copy(a0, a1, m12, np, nn, nuv, nt); Copy(a0, m12, m20, np, nn, nuv, nt); break;
                        case 5: Copy(a0, m01, m20, np, nn, nuv, nt); Copy(m01, a1, a2, np, nn, nuv, nt); Copy(m01, a2, m20, np, nn, nuv, nt); break;
                        default: Copy(a0, m01, m20, np, nn, nuv, nt); Copy(m01, a1, m12, np, nn, nuv, nt); Copy(m20, m12, a2, np, nn, nuv, nt); Copy(m01, m12, m20, np, nn, nuv, nt); break;
                    }
                    int pieces = 1 + Bits(mask);
                    for (int k = 0; k < pieces; k++)
                    {
                        slots.Add(gslot[t]);
                        comps.Add(gcomp[t]);
                    }
                }

                // The next pass measures the new edges: an edge of 0.6 against a limit of 0.267
                // splits to 0.3, then to 0.15.
                gp = np; gn = nn; guv = nuv; gt = nt; gslot = slots; gcomp = comps;
            }
        }

        int Mask(int k, float limit2)
        {
            int b = k * 3;
            int mask = 0;
            if ((gp[b] - gp[b + 1]).sqrMagnitude > limit2) mask |= 1;
            if ((gp[b + 1] - gp[b + 2]).sqrMagnitude > limit2) mask |= 2;
            if ((gp[b + 2] - gp[b]).sqrMagnitude > limit2) mask |= 4;
            return mask;
        }

        static int Bits(int b)
        {
            // Counts the set bits among the low three: 5 gives 2, 7 gives 3.
            return (b & 1) + ((b >> 1) & 1) + ((b >> 2) & 1);
        }

        void Mid(int a, int b)
        {
            gp.Add((gp[a] + gp[b]) * 0.5f);
            Vector3 nn = gn[a] + gn[b];
            // Opposite normals sum to almost nothing, so the first corner's normal is kept
            // instead.
            gn.Add(nn.sqrMagnitude > 1e-8f ? nn.normalized : gn[a]);
            guv.Add((guv[a] + guv[b]) * 0.5f);
            // The tangent is averaged without renormalising, and its sign comes from the first
            // corner.
            Vector4 tt = (gt[a] + gt[b]) * 0.5f;
            tt.w = gt[a].w;
            gt.Add(tt);
        }

        void Copy(int a, int b, int c, List<Vector3> np, List<Vector3> nn, List<Vector2> nuv, List<Vector4> nt)
        {
            // Keeps every attribute in step with the positions, three entries per triangle.
            np.Add(gp[a]); np.Add(gp[b]); np.Add(gp[c]);
            nn.Add(gn[a]); nn.Add(gn[b]); nn.Add(gn[c]);
            nuv.Add(guv[a]); nuv.Add(guv[b]); nuv.Add(guv[c]);
            nt.Add(gt[a]); nt.Add(gt[b]); nt.Add(gt[c]);
        }

        /// <summary>
        /// One fragment: tris are triangle indices into the plan's arrays, and edgeA and edgeB are
        /// vertex indices of its wall and outline edges. edgeOther gives the cell across each of
        /// those edges, or -1, near lists each neighbour once, and island groups the cells linked
        /// by walls.
        /// </summary>
        public sealed class Cell
        {
            public int[] tris;
            public Vector3 mid;
            public Vector3 normal;
            public float area;
            public Vector3 lo;
            public Vector3 hi;
            public int comp;
            public bool whole;
            public int[] edgeA;
            public int[] edgeB;
            public int[] edgeOther;
            public int[] near;
            public int island;
        }

        /// <summary>
        /// One readable mesh as gathered: its vertex data and its transform into the part's space,
        /// with one triangle list per kept submesh and, in step with those lists, the section index
        /// for each.
        /// </summary>
        sealed class Raw
        {
            public Vector3[] p, n;
            public Vector2[] uv;
            public Vector4[] t;
            public readonly List<int[]> tris = new List<int[]>();
            public readonly List<int> slots = new List<int>();
            public Matrix4x4 m;
            // This mesh's index among the filters Gather passed, the order gcomp is keyed by.
            public int filter;
        }

        /// <summary>
        /// Working lists shared by Unpack, Refine, Mid and Copy: three entries per triangle in gp,
        /// gn, guv and gt, and one per triangle in gslot and gcomp.
        /// </summary>
        List<Vector3> gp = new List<Vector3>(), gn = new List<Vector3>();
        List<Vector2> guv = new List<Vector2>();
        List<Vector4> gt = new List<Vector4>();
        List<int> gslot = new List<int>(), gcomp = new List<int>();
        // Which mesh and which of its submeshes each section came from.
        List<int> sectionFilter = new List<int>(), sectionSub = new List<int>();
        /// <summary>
        /// Filled by Gather on the calling thread and set to null by Unpack on the task.
        /// </summary>
        List<Raw> raws = new List<Raw>();
    }
}
