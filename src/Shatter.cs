/*
 * Turns the visible, opaque surface of a part's meshes into a loose list of triangles and breaks
 * that surface into pieces. Gather fills a Skin with world-space corners, three per triangle plus
 * one material slot each. Split can then subdivide triangles with long edges in that Skin. Cut
 * groups its triangles into weighted Laguerre cells, and Build turns one cell into a standalone
 * mesh that shows from both sides. Read caches each source mesh's arrays in a static dictionary
 * that Forget empties. Cut and Build also reuse static lists, so usedMaterials describes only the
 * latest Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    /// <summary>
    /// Shatters a mesh into several mesh-cut pieces.
    /// </summary>
    public static class Shatter
    {
        /// <summary>
        /// A mesh's vertex attributes and per-sub-mesh triangle lists, read once; n, uv and t are
        /// null when the mesh lacks them or their length differs from p.
        /// </summary>
        private sealed class Reading
        {
            public Vector3[] p;
            public Vector3[] n;
            public Vector2[] uv;
            public Vector4[] t;
            public int[][] subs;   // triangle indices into p, per sub-mesh
        }

        /// <summary>
        /// Readings keyed by mesh instance ID, so a mesh shared by several filters, or shattered
        /// again, is read only once.
        /// </summary>
        private static readonly Dictionary<int, Reading> kept = new Dictionary<int, Reading>();

        /// <summary>
        /// Returns the cached Reading or builds one. Any attribute whose length does not match the
        /// vertex count is dropped to null, so Gather uses its defaults instead of indexing past
        /// the end.
        /// </summary>
        private static Reading Read(Mesh mesh)
        {
            int key = mesh.GetInstanceID();
            Reading r;
            if (kept.TryGetValue(key, out r))
                return r;

            // Checked before adding, so the cache grows to 41 entries at most and then starts over
            // empty.
            if (kept.Count > 40)
                kept.Clear();

            r = new Reading();
            r.p = mesh.vertices;
            r.n = mesh.normals;
            r.uv = mesh.uv;
            r.t = mesh.tangents;
            r.subs = new int[mesh.subMeshCount][];

            for (int i = 0; i < r.subs.Length; i++)
                r.subs[i] = mesh.GetTriangles(i);

            if (r.n == null || r.n.Length != r.p.Length) r.n = null;
            if (r.uv == null || r.uv.Length != r.p.Length) r.uv = null;
            if (r.t == null || r.t.Length != r.p.Length) r.t = null;

            kept[key] = r;
            return r;
        }

        /// <summary>
        /// Takes the whole part's visible, solid triangles, in world space.
        /// If there are more than <paramref name="most"/> triangles we
        /// take every n-th one instead.
        /// </summary>
        public static bool Gather(Part part, Skin s, int most)
        {
            // The Skin is reset even when false is returned.
            s.Clear();

            var filters = part.FindModelComponents<MeshFilter>();
            if (filters == null)
                return false;

            Bounds bounds = new Bounds();
            bool seeded = false;
            int total = 0;

            // The first pass only counts triangles, as index count divided by three, to size the
            // sampling step. It ignores renderers and materials, so it can count more triangles
            // than the second pass keeps.
            foreach (MeshFilter filter in filters)
            {
                if (filter == null || !filter.gameObject.activeInHierarchy)
                    continue;
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                    continue;

                for (int i = 0; i < filter.sharedMesh.subMeshCount; i++)
                    total += (int)filter.sharedMesh.GetIndexCount(i) / 3;
            }

            // Example: 25000 counted triangles with most 10000 gives step ceil(2.5) = 3, so every
            // third triangle is kept.
            int step = Mathf.Max(1, Mathf.CeilToInt(total / (float)Mathf.Max(1, most)));
            // Counts triangles across every mesh and sub-mesh, so the every-n-th pattern carries
            // on from one mesh into the next instead of restarting.
            int on = 0;

            foreach (MeshFilter filter in filters)
            {
                if (filter == null || !filter.gameObject.activeInHierarchy)
                    continue;

                Mesh mesh = filter.sharedMesh;
                MeshRenderer rend = filter.GetComponent<MeshRenderer>();
                if (mesh == null || !mesh.isReadable)
                    continue;
                if (rend == null || !rend.enabled || rend.forceRenderingOff)
                    continue;

                Material[] mats = rend.sharedMaterials;
                if (mats == null || mats.Length == 0)
                    continue;

                // A mesh whose arrays throw when read is skipped, and the rest of the gather goes
                // on.
                Reading src;
                try
                {
                    src = Read(mesh);
                }
                catch (Exception)
                {
                    continue;
                }

                Matrix4x4 tf = filter.transform.localToWorldMatrix;
                // Normals go by the inverse transpose, so they stay square to faces a scale stretches.
                Matrix4x4 normalsBy = tf.inverse.transpose;

                for (int sub = 0; sub < src.subs.Length; sub++)
                {
                    // Sub-meshes beyond the renderer's material list reuse its last material.
                    Material mat = mats[Mathf.Min(sub, mats.Length - 1)];
                    if (!Solid(mat))
                        continue;

                    // Materials are shared across all meshes without duplicates; materials and
                    // colours stay parallel, and a material without _Color records white.
                    int slot = s.materials.IndexOf(mat);
                    if (slot < 0)
                    {
                        slot = s.materials.Count;
                        s.materials.Add(mat);
                        s.colours.Add(mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white);
                    }

                    int[] t = src.subs[sub];

                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        // Once the cap is reached this ends only the current sub-mesh's loop, but
                        // every later sub-mesh stops at its first triangle too.
                        if (s.Count >= most)
                            break;
                        // When step is 1 the counter is not advanced and every triangle is taken
                        // until the cap.
                        if (step > 1 && on++ % step != 0)
                            continue;

                        for (int k = 0; k < 3; k++)
                        {
                            int vi = t[i + k];
                            Vector3 p = tf.MultiplyPoint3x4(src.p[vi]);

                            s.p.Add(p);
                            // Missing normals default to up and missing UVs to zero.
                            s.n.Add(src.n != null ? normalsBy.MultiplyVector(src.n[vi]).normalized : Vector3.up);
                            s.uv.Add(src.uv != null ? src.uv[vi] : Vector2.zero);

                            if (src.t != null)
                            {
                                Vector4 tg = src.t[vi];
                                // Tangents use the plain transform rather than the inverse
                                // transpose, and they keep their w handedness sign.
                                Vector3 tangent = tf.MultiplyVector(new Vector3(tg.x, tg.y, tg.z)).normalized;
                                s.t.Add(new Vector4(tangent.x, tangent.y, tangent.z, tg.w));
                            }
                            else
                            {
                                // Meshes without tangents get a fixed one.
                                s.t.Add(new Vector4(1f, 0f, 0f, 1f));
                            }

                            // Bounds start at the first gathered point, because a default Bounds
                            // would also take in the world origin.
                            if (!seeded)
                            {
                                bounds = new Bounds(p, Vector3.zero);
                                seeded = true;
                            }
                            else bounds.Encapsulate(p);
                        }

                        s.mat.Add(slot);
                    }
                }
            }

            // With fewer than two triangles there is nothing to shatter, and middle and size are
            // not updated.
            if (s.Count < 2)
                return false;

            s.middle = bounds.center;
            // The diagonal length of the bounds: for example, a 3 by 4 by 0 box gives 5.
            s.size = bounds.size.magnitude;
            return true;
        }

        /// <summary>
        /// True only for a material that has a shader, renders before queue 2500, and has a shader
        /// name free of the listed markers.
        /// </summary>
        private static bool Solid(Material m)
        {
            if (m == null || m.shader == null)
                return false;

            // Glow discs, halos, smoke and engine flames smear a mesh across
            // the volume and would turn every piece translucent.
            if (m.renderQueue >= 2500)
                return false;

            // The prefix test is case-sensitive; the three substring tests ignore case.
            string name = m.shader.name;

            return !name.StartsWith("Waterfall", StringComparison.Ordinal)
                && name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Translucent", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Splits our copy of the surface until no triangle has an edge
        /// longer than longest, or until there are most triangles.
        /// </summary>
        public static void Split(Skin s, float longest, int most)
        {
            // Edges are compared squared to avoid square roots, so a longest of 2 compares against
            // 4.
            float longest2 = longest * longest;

            // s.Count is read again on each pass and split halves are appended at the end, so the
            // outer loop reaches them too and keeps splitting until edges are short enough or the
            // cap is hit.
            for (int i = 0; i < s.Count && s.Count < most; i++)
            {
                // During one visit of the outer loop, the triangle kept in place is halved at most
                // 12 times.
                for (int r = 0; r++ < 12 && s.Count < most; )
                {
                    int i0 = i * 3, i1 = i0 + 1, i2 = i0 + 2;

                    float a = (s.p[i0] - s.p[i1]).sqrMagnitude;
                    float b = (s.p[i1] - s.p[i2]).sqrMagnitude;
                    float c = (s.p[i2] - s.p[i0]).sqrMagnitude;
                    float worst = Mathf.Max(a, Mathf.Max(b, c));

                    if (worst <= longest2)
                        break;

                    int k0, k1, k2;

                    // Corners are rotated, which keeps the winding, so that k0 to k1 is the
                    // longest edge and k2 is the opposite corner; on ties edge a wins.
                    if (worst == a) { k0 = i0; k1 = i1; k2 = i2; }
                    else if (worst == b) { k0 = i1; k1 = i2; k2 = i0; }
                    else { k0 = i2; k1 = i0; k2 = i1; }

                    Vector3 ap = s.p[k0], bp = s.p[k1], cp = s.p[k2];
                    Vector3 an = s.n[k0], bn = s.n[k1], cn = s.n[k2];
                    Vector2 auv = s.uv[k0], buv = s.uv[k1], cuv = s.uv[k2];
                    Vector4 at = s.t[k0], bt = s.t[k1], ct = s.t[k2];

                    // If the two edge normals nearly cancel, normalizing their sum gives zero, and
                    // a's normal is used instead.
                    var mn = (an + bn).normalized;

                    if (mn.sqrMagnitude < 0.5f)
                        mn = an;

                    // The triangle is cut from the midpoint of edge k0 to k1 over to k2. Slot i
                    // keeps (a, mid, c) and the appended triangle is (mid, b, c), both wound like
                    // the original.
                    s.p[i0] = ap; s.p[i1] = (ap + bp) * 0.5f; s.p[i2] = cp;
                    s.n[i0] = an; s.n[i1] = mn; s.n[i2] = cn;
                    s.uv[i0] = auv; s.uv[i1] = (auv + buv) * 0.5f; s.uv[i2] = cuv;
                    s.t[i0] = at; s.t[i1] = (at + bt) * 0.5f; s.t[i2] = ct;

                    s.p.Add((ap + bp) * 0.5f); s.p.Add(bp); s.p.Add(cp);
                    s.n.Add(mn); s.n.Add(bn); s.n.Add(cn);
                    s.uv.Add((auv + buv) * 0.5f); s.uv.Add(buv); s.uv.Add(cuv);
                    s.t.Add((at + bt) * 0.5f); s.t.Add(bt); s.t.Add(ct);
                    // The new half takes the material slot of the triangle it came from.
                    s.mat.Add(s.mat[i]);
                }
            }
        }

        /// <summary>
        /// Scratch lists reused across Cut calls; seeds and weights stay index-aligned with the
        /// cells a Cut adds.
        /// </summary>
        private static readonly List<Vector3> seeds = new List<Vector3>();
        private static readonly List<float> weights = new List<float>();
        /// <summary>
        /// Per-triangle areas, grown with 1024 spare entries so repeated cuts of similar skins do
        /// not reallocate.
        /// </summary>
        private static float[] areas = new float[0];

        /// <summary>
        /// Divides the surface's own area into roughly count weighted cells,
        /// returned largest first: each triangle is claimed by whichever seed
        /// is closest to it after being shrunk by that seed's weight, which is
        /// what Laguerre gives.  Claiming whole triangles rather than clipping
        /// them is what keeps every piece made of the skin and nothing else.
        /// </summary>
        public static List<Cell> Cut(Skin s, int count, float biggest, float smallest, Vector3 near = default, float reach = 0f)
        {
            List<Cell> cells = new List<Cell>();

            int tris = s.Count;
            // Fewer than two triangles, or no requested cells, gives an empty list.
            if (tris < 2 || count < 1)
                return cells;

            if (areas.Length < tris)
                areas = new float[tris + 1024];

            float total = 0f;
            float reach2 = reach * reach;

            for (int i = 0; i < tris; i++)
            {
                int i0 = i * 3;
                Vector3 mid = (s.p[i0] + s.p[i0 + 1] + s.p[i0 + 2]) / 3f;

                // With a reach, triangles farther than it from near count
                // for nothing.
                float a = (reach > 0f && (mid - near).sqrMagnitude > reach2)
                    ? 0f
                    : Vector3.Cross(s.p[i0 + 1] - s.p[i0], s.p[i0 + 2] - s.p[i0]).magnitude * 0.5f;

                areas[i] = a;
                total += a;
            }

            // A surface with no area, or with nothing within reach, gives no cells.
            if (total <= 1e-5f)
                return cells;

            // Only a cut over the whole surface records its area.
            s.area = reach > 0f ? s.area : total;

            seeds.Clear();
            weights.Clear();

            // The ratio of smallest to biggest, clamped to 0..1; least is that ratio raised to
            // fall.
            float sizes = Mathf.Clamp01(smallest / Mathf.Max(biggest, 0.001f));
            const float fall = 1.6f;
            float least = Mathf.Pow(sizes, fall);

            for (int i = 0; i < count; i++)
            {
                // Seeds are picked by area, so they spread evenly over the
                // surface rather than gathering where the mesh is dense.
                float pick = UnityEngine.Random.value * total, acc = 0f;
                int tri = 0;

                // The loop walks the running area sum until it passes pick, and it stops at the
                // last triangle, so rounding can never run off the end.
                for (; tri < tris - 1; tri++)
                {
                    acc += areas[tri];
                    if (acc >= pick)
                        break;
                }

                // A pick that lands on a zero-area triangle outside reach drops that seed, so
                // fewer than count cells can come back.
                if (areas[tri] <= 0f)
                    continue;

                int i0 = tri * 3;
                float u = UnityEngine.Random.value, v = UnityEngine.Random.value;

                // Folding u and v back when their sum passes 1 keeps the point inside the triangle
                // and spread evenly over it.
                if (u + v > 1f)
                {
                    u = 1f - u;
                    v = 1f - v;
                }

                seeds.Add(s.p[i0] + (s.p[i0 + 1] - s.p[i0]) * u + (s.p[i0 + 2] - s.p[i0]) * v);

                // The first seed takes the biggest size; the others are drawn
                // from a power law between smallest and biggest, so pieces
                // come out uneven.
                float w = i == 0 ? biggest
                    : smallest * Mathf.Pow(1f - UnityEngine.Random.value * (1f - least), -1f / fall);

                // The draw is smallest times (1 - r(1 - least)) to the power -1/fall. r = 0 gives
                // smallest, and r = 1 gives smallest / sizes, which is biggest. For smallest 1 and
                // biggest 4, least is about 0.109, and r = 0.5 gives about 1.45; half of the
                // result is stored.
                weights.Add(0.5f * Mathf.Min(w, biggest));

                // Added in step with seeds, so seed j and cells[j] belong together.
                cells.Add(new Cell());
            }

            if (cells.Count == 0)
                return cells;

            int n = seeds.Count;

            for (int i = 0; i < tris; i++)
            {
                // Triangles outside reach have zero area and join no cell.
                if (areas[i] <= 0f)
                    continue;

                int i0 = i * 3;
                Vector3 mid = (s.p[i0] + s.p[i0 + 1] + s.p[i0 + 2]) / 3f;

                int best = 0;
                float bestDist = float.MaxValue;

                for (int j = 0; j < n; j++)
                {
                    Vector3 d = mid - seeds[j];
                    // Power distance: squared distance minus squared weight. A midpoint 3 from a
                    // seed of weight 2 scores 9 - 4 = 5 and beats a midpoint 2.5 from a seed of
                    // weight 0, which scores 6.25.
                    float lag = d.x * d.x + d.y * d.y + d.z * d.z - weights[j] * weights[j];

                    if (lag < bestDist)
                    {
                        bestDist = lag;
                        best = j;
                    }
                }

                Cell cell = cells[best];
                cell.tris.Add(i);
                cell.area += areas[i];
                // middle collects area-weighted midpoints and is divided by the area below; facing
                // sums raw cross products, each twice the triangle's area along its normal.
                cell.middle += mid * areas[i];
                cell.facing += Vector3.Cross(s.p[i0 + 1] - s.p[i0], s.p[i0 + 2] - s.p[i0]);
            }

            // The loop runs backwards so RemoveAt skips nothing; seeds that claimed no triangles
            // are dropped here.
            for (int i = cells.Count - 1; i >= 0; i--)
            {
                if (cells[i].tris.Count == 0 || cells[i].area <= 1e-6f)
                {
                    cells.RemoveAt(i);
                    continue;
                }

                cells[i].middle /= cells[i].area;
            }

            cells.Sort((x, y) => y.area.CompareTo(x.area));
            return cells;
        }

        /// <summary>
        /// Material slots used by the last Build, in their order in the
        /// piece's sub-meshes.
        /// </summary>
        public static readonly List<int> usedMaterials = new List<int>();

        /// <summary>
        /// Builds one cell's mesh, centred on the cell and turned to face
        /// along it.  Each triangle is emitted twice, wound towards opposite
        /// sides and with the other normal, so the piece shows from both
        /// sides.
        /// </summary>
        public static Mesh Build(Skin s, Cell cell, out Quaternion turn, out Vector3 extent)
        {
            // The piece's up is the cell's area-weighted facing, or world up when the facings
            // cancel.
            Vector3 up = cell.facing.sqrMagnitude > 1e-8f ? cell.facing.normalized : Vector3.up;

            Vector3 ax = Vector3.zero;
            float best = -1f;

            // ax becomes the direction to the corner farthest from the middle, flattened into the
            // plane square to up.
            foreach (int t in cell.tris)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3 d = s.p[t * 3 + k] - cell.middle;
                    d -= up * Vector3.Dot(d, up);

                    float m = d.sqrMagnitude;

                    if (m > best) { best = m; ax = d; }
                }
            }

            // With no spread in the plane, any vector square to up will do; world right is used
            // when up is near vertical, so the cross product does not vanish.
            if (ax.sqrMagnitude <= 1e-8f)
                ax = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            else
                ax = ax.normalized;

            // LookRotation(right, up) puts local z along right and local y along up, which leaves
            // local x along ax.
            Vector3 right = Vector3.Cross(ax, up);
            turn = Quaternion.LookRotation(right, up);
            Quaternion into = Quaternion.Inverse(turn);

            int triangles = cell.tris.Count;
            // Six vertices per triangle: a front copy at v to v+2 and a back copy at v+3 to v+5.
            var vs = new Vector3[triangles * 6];
            var ns = new Vector3[triangles * 6];
            var uvs = new Vector2[triangles * 6];
            var ts = new Vector4[triangles * 6];
            int slots = s.materials.Count;
            // One index list per Skin material slot, created only for the slots this cell uses.
            var subs = new List<int>[slots];

            Vector3 lo = Vector3.one * float.MaxValue;
            Vector3 hi = Vector3.one * float.MinValue;
            int v = 0;

            for (int i = 0; i < triangles; i++)
            {
                int tri = cell.tris[i], i0 = tri * 3;

                for (int k = 0; k < 3; k++)
                {
                    // Corners are taken relative to the cell middle and rotated by the inverse of
                    // turn, so a mesh placed at middle with rotation turn lands where the surface
                    // was.
                    Vector3 p = into * (s.p[i0 + k] - cell.middle);
                    Vector3 n = into * s.n[i0 + k];

                    Vector4 tg = s.t[i0 + k];
                    Vector3 tv = into * new Vector3(tg.x, tg.y, tg.z);

                    int here = v + k, there = v + 3 + k;

                    vs[here] = vs[there] = p;
                    ns[here] = n; ns[there] = -n;
                    uvs[here] = uvs[there] = s.uv[i0 + k];
                    ts[here] = new Vector4(tv.x, tv.y, tv.z, tg.w);
                    // The back copy flips the normal and the tangent's w, so its bitangent matches
                    // the mirrored face.
                    ts[there] = new Vector4(tv.x, tv.y, tv.z, -tg.w);

                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }

                int m = s.mat[tri];

                if (subs[m] == null)
                    subs[m] = new List<int>(triangles * 6);

                subs[m].Add(v); subs[m].Add(v + 1); subs[m].Add(v + 2);
                // The order v+3, v+5, v+4 reverses the winding, so the back copy faces away from
                // the front.
                subs[m].Add(v + 3); subs[m].Add(v + 5); subs[m].Add(v + 4);

                v += 6;
            }

            // The size of the box around the vertices in the piece's rotated frame.
            extent = hi - lo;

            Mesh mesh = new Mesh();
            mesh.name = "Fragmentation piece";

            if (vs.Length > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            mesh.vertices = vs;
            mesh.normals = ns;
            mesh.uv = uvs;
            mesh.tangents = ts;

            // Unused slots are skipped so sub-meshes are packed; usedMaterials records the Skin
            // slot behind each sub-mesh and is overwritten by the next Build.
            int kept = 0;

            for (int i = 0; i < slots; i++)
                if (subs[i] != null)
                    kept++;

            mesh.subMeshCount = kept;

            int sub = 0;
            usedMaterials.Clear();

            for (int i = 0; i < slots; i++)
                if (subs[i] != null)
                {
                    mesh.SetTriangles(subs[i], sub++);
                    usedMaterials.Add(i);
                }

            mesh.RecalculateBounds();
            return mesh;
        }

        public static void Forget()
        {
            // Later gathers read meshes again from scratch.
            kept.Clear();
        }

        /// <summary>
        /// Triangle i's corners sit at entries 3i to 3i+2 of p, n, uv and t, and its material slot
        /// at mat[i]. mat indexes materials, and colours runs parallel to materials.
        /// </summary>
        public sealed class Skin
        {
            public readonly List<Vector3> p = new List<Vector3>(6000);
            public readonly List<Vector3> n = new List<Vector3>(6000);
            public readonly List<Vector2> uv = new List<Vector2>(6000);
            public readonly List<Vector4> t = new List<Vector4>(6000);
            public readonly List<int> mat = new List<int>(2000);
            public readonly List<Material> materials = new List<Material>();
            public readonly List<Color> colours = new List<Color>();

            // Centre of the gathered surface's bounds.
            public Vector3 middle;

            // The area of the surface, recorded by a Cut over all of it.
            public float area;

            // The diagonal of the gathered surface's bounds.
            public float size;

            /// <summary>
            /// The triangle count, taken from mat because it holds one entry per triangle.
            /// </summary>
            public int Count => mat.Count;

            public void Clear()
            {
                p.Clear();
                n.Clear();
                uv.Clear();
                t.Clear();
                mat.Clear();
                materials.Clear();
                colours.Clear();
                // middle is not reset here; Gather sets it only when it succeeds.
                area = size = 0f;
            }
        }

        /// <summary>
        /// One piece from a Cut; tris are triangle indices into the Skin it was cut from.
        /// </summary>
        public sealed class Cell
        {
            public Vector3 middle;    // in skin space
            public Vector3 facing;    // sum of the triangles' cross products
            public float area;
            public readonly List<int> tris = new List<int>();
        }
    }
}
