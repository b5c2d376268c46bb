/*
 * Runs the hull's per-frame work and builds its geometry. Update throttles rebuilds to one a frame
 * across all hulls, under a shared millisecond budget, and puts first rebuilds that had to wait
 * ahead of the others. Each rebuild moves the flagged cells with ReshapeCell and writes both
 * surfaces into the static vertex buffers. It then sorts triangles into plain, sooted and
 * cut-material sub-meshes, and Measure refreshes the standing box. Once the part's own colliders
 * are swapped out, Fit sizes the replacement collider (a convex mesh from Shape, or a box if that
 * fails), and Guard turns its distance from the part origin into a squared keep-off distance on
 * the collision enhancer. PieceOf builds a standalone mesh for a detached group of cells, with the
 * same outer, inner and rim layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Fragmentation
{
    // The per-frame work of the hull: the measured bounds, the rebuild and its mesh, the collider kept in sync.
    public sealed partial class Hull
    {
        private void Update()
        {
            // Nothing here runs until Begin has set the plan and the part.
            if (plan == null || part == null) return;
            // While this hull publishes a guard, it is written back every frame whenever the
            // enhancer holds a different value, so any other writer of instanceMinDistSqr is
            // overridden.
            if (GuardSq > 0f && part.collisionEnhancer != null && part.collisionEnhancer.instanceMinDistSqr != GuardSq) part.collisionEnhancer.instanceMinDistSqr = GuardSq;
            // While the replacement collider stands in, the guard is refreshed every 0.2 s of
            // unscaled time, about five times a second.
            if (boxed && Time.unscaledTime >= guardDue) { guardDue = Time.unscaledTime + 0.2f; Guard(); }
            if (wantBox && !boxed)
            {
                // boxFrame and boxesNow are static, so the limit on new colliders is shared by
                // every hull. The counter resets on the first request seen in a new frame.
                if (Time.frameCount != boxFrame) { boxFrame = Time.frameCount; boxesNow = 0; }
                if (boxesNow < 2) { boxesNow++; wantBox = false; UseBox(); }   // at most two new colliders a frame
            }
            // A rebuild needs a pending change and a drawn piece that is wanted. At least 0.2 s
            // must also have passed since this hull's last rebuild.
            if (dirty && shown && Time.unscaledTime >= shapeDue)
            {
                // The first hull to reach this point in a new frame resets the shared count and
                // promotes the first rebuilds refused last frame to waiting. It also adds BudgetMs
                // to the budget, capped at 9 ms, so an overspent frame is paid back over later
                // frames. Example: with 6 ms available, a 5 ms rebuild leaves 1 ms, and the next
                // frame starts with 4 ms.
                if (Time.frameCount != rebuildFrame)
                {
                    rebuildFrame = Time.frameCount; rebuildsNow = 0;
                    firstsWaiting = firstsWanted; firstsWanted = 0;
                    budgetMs = Mathf.Min(budgetMs + BudgetMs, 9f);
                }
                // one rebuild a frame; first rebuilds that waited go before the others. Only a first
                // rebuild refused here is counted as waiting for the next frame.
                if (rebuildsNow >= 1 || (built && (firstsWaiting > 0 || budgetMs <= 0f))) { if (!built) firstsWanted++; return; }
                // Counted before the work is done, so no other hull can rebuild later in this same
                // frame.
                rebuildsNow++;
                // A first rebuild that goes ahead uses up one of the waiting places it was
                // promised.
                if (!built && firstsWaiting > 0) firstsWaiting--;
                // Captured now because built turns true below. It decides whether the time is
                // added to Prof.FirstSkin or Prof.Skin.
                bool first = !built;
                // The next rebuild of this hull is due 0.2 s from now, however long this one
                // takes.
                shapeDue = Time.unscaledTime + 0.2f;
                long start = Stopwatch.GetTimestamp();
                // Rebuild moves and uploads the geometry first, then Measure recomputes the
                // standing box from the new positions, so Fit below sizes the collider from the
                // current shape.
                Rebuild();
                Measure();
                // On the first finished rebuild the cut hull is switched on and the part's own
                // renderers are switched off in the same step, so the part is never drawn twice or
                // left invisible in between.
                if (!built)
                {
                    built = true;
                    drawn.enabled = true;
                    foreach (Renderer r in hiddenRenderers) if (r != null) r.enabled = false;
                }
                if (boxed) Fit();
                // The part's undamaged prefab mass is recorded once (-1 means unset), so each
                // later scaling starts from the original value.
                if (prefabMass < 0f) prefabMass = part.prefabMass;
                // Mass follows the standing share of the area, never below 8% of the original and
                // never below 0.0005. Example: 30% left of a 2.0 mass gives 0.6, while 5% left
                // gives 2.0 × 0.08 = 0.16.
                part.prefabMass = Mathf.Max(0.0005f, prefabMass * Mathf.Max(0.08f, Left));
                // An exception from UpdateMass is swallowed, so the timing below is still
                // recorded.
                try { part.UpdateMass(); } catch (Exception) { }
                long spent = Stopwatch.GetTimestamp() - start;
                // Ticks are turned into milliseconds through Stopwatch.Frequency. The budget can
                // go negative, which blocks rebuilds of already-built hulls until later frames
                // refill it.
                budgetMs -= (float)(spent * 1000d / Stopwatch.Frequency);
                Prof.Ticks[first ? Prof.FirstSkin : Prof.Skin] += spent;
                Crashes.FixedTicks += spent;
                RebuildTicks += spent; Rebuilds++;
            }
        }

        // The box around what still stands, inside the part's original one.
        private void Measure()
        {
            // Starting from the opposite extremes lets the first sampled point set both corners.
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            bool any = false;
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && !peels.ContainsKey(i))   // a flapped-back piece is not measured
            {
                // Triangle index t owns the three consecutive vertices t*3 to t*3+2 in pos, the
                // layout used throughout.
                foreach (int t in plan.cells[i].tris) for (int k = 0; k < 3; k++)
                { Vector3 p = pos[t * 3 + k]; lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                any = true;
            }
            // The box is clamped into the plan's bounds and then given at least 5 cm on each axis,
            // so a flat remainder still has volume. Example: a sheet with lo.y = hi.y = 1 ends
            // with hi.y = 1.05.
            if (any)
            {
                lo = Vector3.Max(lo, plan.lo); hi = Vector3.Min(hi, plan.hi);
                hi = Vector3.Max(hi, lo + Vector3.one * 0.05f);
            }
            // With nothing standing, the box keeps the inverted extremes and anyLeft is false,
            // which tells Fit and Guard to ignore it. measured lets Fit skip a second pass until
            // Remove clears the flag.
            boxLo = lo; boxHi = hi; anyLeft = any; measured = true;
        }

        /// <summary>
        /// Only the depth changes here; the direction set by Bite stays. Changes under 2 cm are
        /// ignored, so small contact jitter does not refit the collider.
        /// </summary>
        public void SetBite(float depth)
        {
            if (Mathf.Abs(depth - bite) < 0.02f) return;
            bite = depth;
            if (boxed) Fit();
        }

        private void Fit()
        {
            // There is nothing to fit until UseBox has made a collider.
            if (box == null) return;
            if (!measured) Measure();
            // With every cell gone or flapped back, the collider is just switched off. The next
            // timed Guard then sees no enabled collider and publishes zero.
            if (!anyLeft) { box.enabled = false; return; }
            // The convex mesh is regenerated when it is missing or stale, at most every 0.25 s. If
            // Shape gives nothing usable, the mesh collider is destroyed and replaced for good by
            // a box collider on the same object. That box gets the same physics material, the same
            // Crashes.Own call and the same vessel ignore call as UseBox, with exceptions from the
            // ignore call swallowed.
            if (hullShape != null && (shapeMesh == null || shapeStale))
                if (Time.unscaledTime - shapeAt > 0.25f)
                { shapeAt = Time.unscaledTime; shapeStale = false; if (!Shape()) { Destroy(hullShape); hullShape = null; BoxCollider b = boxObject.AddComponent<BoxCollider>(); b.sharedMaterial = box.sharedMaterial; box = b; Crashes.Own(b, part.GetComponent<Hits>()); try { if (part.vessel != null) CollisionManager.IgnoreCollidersOnVessel(part.vessel, new Collider[] { b }); } catch (Exception) { } } }
            // Only a box collider is sized here: centred on the measured box and at least 10 cm
            // per side. A mesh collider takes its size from Shape.
            if (box is BoxCollider bc) { Vector3 lo = boxLo, hi = boxHi; bc.center = (lo + hi) * 0.5f; bc.size = Vector3.Max(hi - lo, Vector3.one * 0.1f); }
            // The box follows the bite in the direction it came from, nowhere else.
            boxObject.transform.localPosition = bite > 0.01f ? -biteWay * bite : Vector3.zero;
            Guard();   // publish the new standing distance now
        }

        // Keeps colliding objects off by the distance from the part's origin to
        // the collider, while that is more than a sliver.
        private void Guard()
        {
            // standing is the distance from the part's origin to the nearest point of the
            // collider. It is zero when the collider is missing or off, when nothing stands, or
            // when ClosestPoint throws. A point inside the collider is returned unchanged by
            // ClosestPoint, which also gives zero.
            float standing = 0f;
            if (box != null && box.enabled && anyLeft && part != null)
            {
                Vector3 here = part.transform.position;
                try { standing = (box.ClosestPoint(here) - here).magnitude; } catch (Exception) { standing = 0f; }
            }
            // Distances up to 2 cm give no guard. Beyond that, the reach is 10 cm more than the
            // distance, capped at 60 cm, then squared for instanceMinDistSqr. Example: standing
            // 0.3 gives reach 0.4 and 0.16 squared, while standing 0.7 is capped at 0.6 and gives
            // 0.36.
            float reach = standing > 0.02f ? Mathf.Min(0.6f, 0.1f + standing) : 0f;
            reach *= reach;
            CollisionEnhancer mine = part != null ? part.collisionEnhancer : null;
            // When the guard drops to zero, the enhancer is reset only if it still holds this
            // hull's last value, so a value written elsewhere is left alone.
            if (mine != null) { if (reach > 0f) mine.instanceMinDistSqr = reach; else if (GuardSq > 0f && mine.instanceMinDistSqr == GuardSq) mine.instanceMinDistSqr = 0f; }
            GuardSq = reach;
        }

        // A convex collider mesh sampled from the standing cells' points and
        // their inner counterparts.  False when no usable shape results.
        private bool Shape()
        {
            // The point and triangle lists are static scratch shared by all hulls.
            shapePoints.Clear();
            int cells = 0;
            // Standing, unflapped cells are counted first so that a point budget of about 120 can
            // be split among them.
            for (int i = 0; i < gone.Length; i++) if (!gone[i] && !peels.ContainsKey(i)) cells++;
            if (cells == 0) return false;
            // Each cell gets 2 to 8 samples. Example: 10 cells gives 12 each, clamped to 8, and
            // 100 cells gives 1 each, raised to 2.
            int budget = Mathf.Clamp(120 / cells, 2, 8);
            // Inner points sit at least 4 cm behind the outer ones, so the collider has depth even
            // for a very thin plate.
            float thick = Mathf.Max(plan.thick, 0.04f);
            for (int i = 0; i < gone.Length; i++)
            {
                if (gone[i] || peels.ContainsKey(i)) continue;
                int[] t = plan.cells[i].tris;
                // Vertex slots of the cell are walked with a stride. Example: 6 triangles (18
                // slots) with a budget of 8 give a step of 2, so nine slots are visited.
                int step = Mathf.Max(1, (t.Length * 3) / budget);
                for (int j = 0; j < t.Length * 3; j += step)
                {
                    // j counts vertex slots within the cell: j/3 picks the cell's triangle and j%3
                    // the corner.
                    int vi = t[j / 3] * 3 + j % 3;
                    Vector3 outer = Vector3.Max(plan.lo, Vector3.Min(plan.hi, pos[vi]));   // kept within the part's original extent
                    shapePoints.Add(new Vector3(outer.x, outer.y, outer.z));
                    // Each sample also adds a point pushed inward along its normal by the
                    // thickness, so the convex collider spans the plate's depth.
                    shapePoints.Add(new Vector3(outer.x - nrm[vi].x * thick, outer.y - nrm[vi].y * thick, outer.z - nrm[vi].z * thick));
                }
            }
            // Fewer than four points cannot enclose a volume.
            if (shapePoints.Count < 4) return false;
            shapeTris.Clear();
            // Triangles just group consecutive points, and any leftover one or two points stay as
            // bare vertices. The convex collider is built around all the vertices, so these faces
            // only make the mesh valid.
            for (int a = 0; a + 2 < shapePoints.Count; a += 3) { shapeTris.Add(a); shapeTris.Add(a + 1); shapeTris.Add(a + 2); }
            if (shapeTris.Count == 0) return false;
            try
            {
                if (shapeMesh == null) shapeMesh = new Mesh { name = "Fragmentation hull shape" };
                shapeMesh.Clear();
                shapeMesh.SetVertices(shapePoints);
                shapeMesh.SetTriangles(shapeTris, 0);
                // The reference is cleared before it is set again, so the collider takes up the
                // new contents of the same reused mesh. Success also needs non-degenerate bounds,
                // and any exception counts as failure.
                hullShape.sharedMesh = null; hullShape.sharedMesh = shapeMesh;
                return hullShape.sharedMesh != null && hullShape.bounds.size.sqrMagnitude > 1e-6f;
            }
            catch (Exception) { return false; }
        }

// ---- the cut hull's mesh

        // Moves a cell's points by the crushes, dents and fold that reach it,
        // and turns a peeled cell on its hinge.
        private void ReshapeCell(int ci, int V, float th)
        {
            HullPlan.Cell c = plan.cells[ci];
            // The crushes and dents that reach this cell, found once here.
            int nC = 0, nD = 0;
            // At most eight crushes and eight dents reach one cell; the rest are skipped. A crush
            // reaches the cell when the cell's lowest point along the crush direction lies under
            // its zone, or, for ground wear (zone up to 0.05), under the worn depth.
            for (int k = 0; k < crushes.Count && nC < crushOn.Length; k++)
            {
                Crush cr = crushes[k];
                if (Lowest(ci, cr.at, cr.way) < (cr.zone <= 0.05f ? cr.depth : cr.zone)) { crushOn[nC++] = k; continue; }
            }
            for (int k = 0; k < dents.Count && nD < dentOn.Length; k++)
            {
                Dent d = dents[k];
                // A dent reaches the cell when the cell's box comes within the dent radius. The
                // dent point is clamped into the box and the gap is measured.
                if ((Vector3.Max(c.lo, Vector3.Min(c.hi, d.at)) - d.at).sqrMagnitude < d.radius * d.radius) dentOn[nD++] = k;
            }
            bool flap = peels.TryGetValue(ci, out Peel p);
            // An undamaged cell: back to its original mesh and facing.
            int[] tr = c.tris;
            if (nC == 0 && nD == 0 && !flap)
            {
                // Writing the plan's originals back also undoes any displacement this cell was
                // given by an earlier reshape.
                for (int ii = 0; ii < tr.Length; ii++)
                {
                    int vi = tr[ii] * 3;
                    for (int v0 = 0; v0 < 3; v0++)
                    {
                        int v = vi + v0;
                        pos[v] = plan.p[v]; nrm[v] = plan.n[v];
                    }
                }
                return;
            }
            // A flapped-back cell turns on its hinge.
            Quaternion rot = flap ? Quaternion.AngleAxis(p.angle, p.axis) : Quaternion.identity;
            // Crumple: a noise seed per point, kept so re-shaping never layers
            // the fold on top of itself.
            float freq = 2.2f / Mathf.Max(0.15f, plan.edge * 0.5f);
            // Noise frequency varies inversely with half the plan's edge length (at least 0.15),
            // and engine plans use at least 12. Example: edge 1.0 gives 2.2 / 0.5 = 4.4.
            bool engine = plan.engine;
            if (engine) freq = Mathf.Max(freq, 12f);
            // fold is created lazily with one entry per vertex, and NaN marks one not yet sampled.
            // Each value is computed once and reused on every later reshape.
            if (fold == null) { fold = new float[plan.p.Length]; for (int i = 0; i < fold.Length; i++) fold[i] = float.NaN; }
            for (int ii = 0; ii < tr.Length; ii++)
            {
                int t = tr[ii] * 3;
                float shift0 = 0f, shift1 = 0f, shift2 = 0f;
                for (int k0 = 0; k0 < 3; k0++)
                {
                    int v = t + k0;
                    Vector3 orig = plan.p[v];
                    Vector3 on = plan.n[v];
                    // ox, oy and oz collect the displacement from the original point. moved
                    // collects how strongly the point was disturbed, which sets how much it
                    // crumples.
                    float ox = 0f, oy = 0f, oz = 0f, moved = 0f;
                    for (int k = 0; k < nC; k++)
                    {
                        Crush cr = crushes[crushOn[k]];
                        // Signed height of the original point above the crush point, measured
                        // along the crush direction.
                        float heightAbove = (orig.x - cr.at.x) * cr.way.x + (orig.y - cr.at.y) * cr.way.y + (orig.z - cr.at.z) * cr.way.z;
                        if (cr.zone <= 0.05f)   // ground worn away: everything below the worn depth is pushed up to it
                        {
                            if (heightAbove >= cr.depth) continue;
                            // Points below the worn depth rise by the shortfall. moved gains a
                            // quarter of that plus 2 cm, so even slight wear crumples a little.
                            // Example: depth 0.3 and height 0.1 lift the point by 0.2 and add 0.07
                            // to moved.
                            float under = cr.depth - heightAbove;
                            ox += cr.way.x * under; oy += cr.way.y * under; oz += cr.way.z * under;
                            moved += 0.25f * under + 0.02f;
                            continue;
                        }
                        if (heightAbove >= cr.zone) continue;
                        // In a buckle zone the push falls linearly, from the full depth at or
                        // below the crush point to nothing at the top of the zone. Example: depth
                        // 0.4, zone 0.8 and height 0.2 give 0.4 × 0.75 = 0.3.
                        float take = cr.depth * (1f - (heightAbove > 0f ? heightAbove : 0f) / cr.zone);
                        ox += cr.way.x * take; oy += cr.way.y * take; oz += cr.way.z * take;
                        moved += take;
                    }
                    for (int k = 0; k < nD; k++)
                    {
                        Dent d = dents[dentOn[k]];
                        float dx = orig.x - d.at.x, dy = orig.y - d.at.y, dz = orig.z - d.at.z, dist2 = dx * dx + dy * dy + dz * dz, r2 = d.radius * d.radius;
                        if (dist2 >= r2) continue;
                        // The dent falls off as (1 − d²/r²) squared: full depth at the centre,
                        // zero at the rim. Example: halfway out, 1 − 0.25 = 0.75, squared to
                        // 0.5625 of the depth. Dents count half toward moved.
                        float fall = 1f - dist2 / r2; fall *= fall;
                        float take = d.depth * fall;
                        ox += d.way.x * take; oy += d.way.y * take; oz += d.way.z * take;
                        moved += 0.5f * take;
                    }
                    if (moved > 0f)
                    {
                        if (float.IsNaN(fold[v])) fold[v] = HullPlan.Noise(orig * freq, 3);
                        // Disturbed points are also pushed along their original normal by an
                        // amount shaped by the fold noise. moved is capped at 0.6, and engines get
                        // 1.35 times as much.
                        float move = Mathf.Min(moved, 0.6f) * (0.45f * fold[v] + 0.15f) * (engine ? 1.35f : 1f);
                        ox += on.x * move; oy += on.y * move; oz += on.z * move;
                    }
                    // shift is the displacement length before any peel. A peeled point adds 5 cm,
                    // which makes Blend use the face normal outright.
                    float shift = Mathf.Sqrt(ox * ox + oy * oy + oz * oz);
                    Vector3 shifted = new Vector3(orig.x + ox, orig.y + oy, orig.z + oz);
                    // The peel turns the already-crumpled point about the hinge line.
                    if (flap) { shifted = p.hinge + rot * (shifted - p.hinge); shift += 0.05f; }
                    pos[v] = shifted;
                    if (k0 == 0) shift0 = shift; else if (k0 == 1) shift1 = shift; else shift2 = shift;
                }
                // Each corner's normal moves from its smooth normal (turned with the peel) toward
                // the new face normal, in proportion to how far that corner moved. A degenerate
                // triangle falls back to the plan normal of its first corner.
                Vector3 a = pos[t], b = pos[t + 1], cV = pos[t + 2];
                Vector3 face = Vector3.Cross(b - a, cV - a);
                face = face.sqrMagnitude > 1e-14f ? face.normalized : plan.n[t];
                nrm[t] = Blend(flap ? rot * plan.n[t] : plan.n[t], face, shift0);
                nrm[t + 1] = Blend(flap ? rot * plan.n[t + 1] : plan.n[t + 1], face, shift1);
                nrm[t + 2] = Blend(flap ? rot * plan.n[t + 2] : plan.n[t + 2], face, shift2);
            }
        }

        // Mesh layout: the original points first (0..V-1), then the outer
        // surface pushed in by 'th' (V..2V-1), then the rim strips along cut
        // edges.  Sub-meshes: one per slot, then the sooted copies of the
        // slots, then the cut material for the inner faces and rims.
        private void Rebuild()
        {
            // dirty is cleared first, so any change made after this call queues another rebuild.
            // Without a mesh the call returns here and the reshape flags wait for a later rebuild.
            dirty = false;
            if (mesh == null) return;
            int V = plan.p.Length;            // vertices per surface
            int slots = slotMats.Length;
            float th = plan.thick;
            // The shared buffers are grown to hold both surfaces plus 4096 spare slots for rim
            // quads; they never shrink.
            if (vb == null || vb.Length < V * 2 + 4096) Grow(V * 2 + 4096);
            long began = Stopwatch.GetTimestamp();
            for (int i = 0; i < gone.Length; i++)
            {
                // Only flagged cells are moved, and their flags are cleared here, so a damage
                // event costs one reshape per cell it reaches.
                if (gone[i] || !reshape[i]) continue;
                reshape[i] = false;
                ReshapeCell(i, V, th);
            }
            // Every vertex is written twice: the outer copy, and an inner copy pushed back by the
            // thickness with its normal reversed.
            for (int i = 0; i < V; i++)
            {
                Vector3 p = pos[i], n = nrm[i];
                vb[i] = p; nb[i] = n;
                vb[V + i] = new Vector3(p.x - n.x * th, p.y - n.y * th, p.z - n.z * th);
                nb[V + i] = new Vector3(-n.x, -n.y, -n.z);
            }
            long shaped = Stopwatch.GetTimestamp();
            if (inside == null) inside = Inside();
            // The hull counts as opened once any area is gone (within a tiny tolerance) or any
            // cell is flapped back. Only an opened hull draws inner faces and rims.
            bool opened = leftArea < plan.area * 0.9999f || peels.Count > 0;
            // There are slots plain lists, then slots sooted lists, and one last list for the cut
            // material.
            int listCount = slots * 2 + 1;
            // A changed slot count recreates the lists and forces a full relisting.
            if (lists == null || lists.Length != listCount)
            {
                lists = new List<int>[listCount];
                for (int u = 0; u < listCount; u++) lists[u] = new List<int>();
                topology = true;
            }
            List<int> sideStrips = lists[listCount - 1];
            int lastCount = vertexCount;
            // A topology pass lists each standing cell's triangles under its slot, or under the
            // sooted copy of the slot. When opened, it also lists the matching inner triangles
            // with reversed winding (0, 2, 1). innerOwn records where those end, so later passes
            // can drop the old rims without relisting.
            if (topology)
            {
                // Tris of cells no longer in the part are not listed.
                foreach (var l in lists) l.Clear();
                for (int i = 0; i < gone.Length; i++)
                {
                    if (gone[i]) continue;
                    bool sooted = burnt[i];
                    foreach (int t in plan.cells[i].tris)
                    {
                        int mi = t * 3;
                        List<int> list = lists[plan.slot[t] + (sooted ? slots : 0)];
                        list.Add(mi); list.Add(mi + 1); list.Add(mi + 2);
                        if (opened) { sideStrips.Add(V + mi); sideStrips.Add(V + mi + 2); sideStrips.Add(V + mi + 1); }
                    }
                }
                innerOwn = (sideStrips != null ? sideStrips.Count : 0);
            }
            else if (opened && sideStrips.Count > innerOwn)
                sideStrips.RemoveRange(innerOwn, sideStrips.Count - innerOwn);
            // Rims are rebuilt on every opened pass because positions move. An edge gets a quad
            // from the outer edge down to the inner edge when its neighbour is gone, or when one
            // side is flapped back and the other is not. Edges with no neighbour (o < 0) get none,
            // and the quads start after both surfaces.
            if (opened)
            {
                int at = V * 2;
                for (int i = 0; i < gone.Length; i++)
                {
                    if (gone[i]) continue;
                    HullPlan.Cell c = plan.cells[i];
                    bool half = peels.ContainsKey(i);
                    for (int e = 0; e < c.edgeA.Length; e++)
                    {
                        int o = c.edgeOther[e];
                        if (o < 0 || (!gone[o] && peels.ContainsKey(o) == half)) continue;
                        // The buffers grow on demand, to 4096 slots past the current need.
                        if (at + 4 > vb.Length) Grow(at + 4096);
                        int mA = c.edgeA[e], mB = c.edgeB[e], iA = at;
                        vb[iA] = pos[mA]; vb[iA + 1] = pos[mB];
                        vb[iA + 2] = pos[mB] - nrm[mB] * th; vb[iA + 3] = pos[mA] - nrm[mA] * th;
                        // The rim normal is perpendicular to both the edge and the averaged
                        // surface normal, with up as the fallback for a degenerate edge.
                        Vector3 rimN = Vector3.Cross(pos[mB] - pos[mA], nrm[mA] + nrm[mB]);
                        rimN = rimN.sqrMagnitude > 1e-12f ? rimN.normalized : Vector3.up;
                        for (int ii = 0; ii < 4; ii++)
                        {
                            nb[iA + ii] = rimN;
                            tb[iA + ii] = new Vector4(1, 0, 0, 1);
                        }
                        // Rim vertices sample a fixed band of the inside texture, which lies in
                        // the lighter rows that Inside paints above 0.82 of its height.
                        ub[iA] = new Vector2(0.1f, 0.85f); ub[iA + 1] = new Vector2(0.9f, 0.85f); ub[iA + 2] = new Vector2(0.9f, 0.95f); ub[iA + 3] = new Vector2(0.1f, 0.95f);
                        sideStrips.Add(iA); sideStrips.Add(iA + 1); sideStrips.Add(iA + 2);
                        sideStrips.Add(iA); sideStrips.Add(iA + 2); sideStrips.Add(iA + 3);   // both faces of the strip
                        sideStrips.Add(iA); sideStrips.Add(iA + 2); sideStrips.Add(iA + 1);
                        sideStrips.Add(iA); sideStrips.Add(iA + 3); sideStrips.Add(iA + 2);
                        at += 4;
                    }
                }
                // Without an opening the count is simply both surfaces, and it is only reset on a
                // topology pass or the very first build.
                vertexCount = at;
            }
            else if (topology || vertexCount == 0)
                vertexCount = V * 2;
            long listed = Stopwatch.GetTimestamp();
            // UVs, tangents, triangles and materials are re-sent when the topology changed, when
            // the hull is opened, or when the vertex count moved. Otherwise only positions and
            // normals go up.
            bool topo = topology || opened || vertexCount != lastCount;
            // Past 65000 vertices the mesh switches to 32-bit indices, which also forces a full
            // upload.
            if (vertexCount > 65000 && mesh.indexFormat != UnityEngine.Rendering.IndexFormat.UInt32) { mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; topo = true; }
            if (topo) mesh.Clear();
            mesh.SetVertices(vb, 0, vertexCount); mesh.SetNormals(nb, 0, vertexCount);
            if (topo)
            {
                // PlanUV fills the two surfaces' UVs and tangents; the rim entries were written
                // above.
                PlanUV(V);
                mesh.SetUVs(0, ub, 0, vertexCount);
                mesh.SetTangents(tb, 0, vertexCount);
                // Empty lists get no sub-mesh, so the materials stay matched to the sub-meshes
                // actually set.
                int active = 0;
                foreach (var l in lists) if (l.Count > 0) active++;
                mesh.subMeshCount = Mathf.Max(1, active);
                Material[] mats = new Material[Mathf.Max(1, active)];
                Color[] tints = new Color[mats.Length];
                int s = 0;
                for (int u = 0; u < listCount; u++)
                {
                    if (lists[u].Count == 0) continue;
                    mesh.SetTriangles(lists[u], s, false);
                    // The cut-material list always gets the same fixed light-grey tint.
                    if (u == listCount - 1) { mats[s] = inside; tints[s] = new Color(0.86f, 0.85f, 0.82f, 1f); }
                    else
                    {
                        // u % slots maps both the plain and the sooted list back to their slot. A
                        // sooted tint keeps about 30% of the colour plus a small grey offset.
                        // Example: a white slot becomes (0.335, 0.313, 0.29).
                        int slot = u % slots;
                        mats[s] = slotMats[slot];
                        Color sc = slotColours[slot];
                        tints[s] = u >= slots ? new Color(sc.r * 0.30f + 0.035f, sc.g * 0.28f + 0.033f, sc.b * 0.26f + 0.030f, sc.a) : sc;
                    }
                    s++;
                }
                drawn.sharedMaterials = mats;
                if (block == null) block = new MaterialPropertyBlock();
                // Tints go through a property block per material index on _Color, so the shared
                // materials themselves are not changed.
                for (int mi = 0; mi < mats.Length; mi++) { drawn.GetPropertyBlock(block, mi); block.SetColor(ColorId, tints[mi]); drawn.SetPropertyBlock(block, mi); }
            }
            mesh.RecalculateBounds();
            topology = false;
            long uploaded = Stopwatch.GetTimestamp();
            // Reshaping, listing and uploading times accumulate in static counters summed over all
            // hulls.
            ShapeTicks += shaped - began; ListTicks += listed - shaped; UploadTicks += uploaded - listed;
        }

        /// <summary>
        /// Resizes all four static vertex-attribute buffers together, keeping their contents, so an
        /// index valid in one is valid in all.
        /// </summary>
        private static void Grow(int room)
        {
            Array.Resize(ref vb, room); Array.Resize(ref nb, room); Array.Resize(ref ub, room); Array.Resize(ref tb, room);
        }

        // The original texture coordinates for the outer surface, and a
        // projected set for the inner one (made once per plan).
        private void PlanUV(int V)
        {
            // Cached on the plan and rebuilt only when its size no longer matches two surfaces.
            if (plan.uv2 == null || plan.uv2.Length != V * 2)
            {
                Vector2[] u2 = new Vector2[V * 2];
                Vector4[] t2 = new Vector4[V * 2];
                for (int i = 0; i < V; i++)
                {
                    u2[i] = plan.uv[i];
                    t2[i] = plan.t[i];
                    Vector3 p = plan.p[i];
                    // Inner UVs come from a simple projection of the original position: u from x
                    // plus z, and v wrapped into 0 to 0.7 so inner faces stay below the rim band.
                    u2[V + i] = new Vector2((p.x + p.z) * 0.9f, Mathf.Repeat(p.y * 0.63f, 0.7f));
                    t2[V + i] = new Vector4(1, 0, 0, -1);
                }
                plan.uv2 = u2; plan.t2 = t2;
            }
            // Copied on every topology pass because the static buffers are shared with other
            // hulls' rebuilds.
            Array.Copy(plan.uv2, ub, V * 2); Array.Copy(plan.t2, tb, V * 2);
        }

        // Normals lean toward the face only as much as the point moved.
        private static Vector3 Blend(Vector3 smooth, Vector3 face, float moved)
        {
            // The normal leans all the way at 5 cm of movement. Example: 2 cm gives k = 0.4. The
            // face normal is flipped when it points away from the smooth one, so a crumpled
            // triangle never turns its shading inside out.
            float k = Mathf.Clamp01(moved / 0.05f);
            if (k <= 0f) return smooth;
            Vector3 b = Vector3.Lerp(smooth, Vector3.Dot(face, smooth) < 0f ? -face : face, k);
            return b.sqrMagnitude > 1e-12f ? b.normalized : smooth;
        }

        // The material for inner faces and cut rims: a generated plate texture.
        public static Material Inside()
        {
            // Built once and kept in a static field for every hull and every piece.
            if (inside != null) return inside;
            // Falls back through three shader names in turn when one is not found.
            Shader shader = Shader.Find("KSP/Specular") ?? Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
            Texture2D tex = new Texture2D(64, 128, TextureFormat.RGB24, true) { name = "Fragmentation inside", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            Color[] px = new Color[64 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Grain mixes two noise layers. Rows above 0.82 of the height form the light
                    // band that rim UVs sample. Lower rows are a darker plate with a bright seam,
                    // a mid strip and a fading shadow just above 0.3, plus two thin ridges with
                    // shadows at 0.07 and 0.53.
                    float grain = 0.5f + 0.5f * HullPlan.Noise(new Vector3(x * 0.2f, y * 0.1f, 0f), 7) * 0.6f + 0.15f * HullPlan.Noise(new Vector3(x * 0.9f, y * 0.45f, 0f), 9);
                    float row = y / 128f;
                    float shade;
                    if (row >= 0.82f) shade = 0.8f + 0.12f * grain;
                    else
                    {
                        shade = 0.5f + 0.16f * grain;
                        float k = row - 0.3f;
                        if (k >= 0f && k < 0.008f) shade = 0.78f + 0.08f * grain;
                        else if (k >= 0.008f && k < 0.03f) shade = 0.6f + 0.1f * grain;
                        else if (k >= 0.03f && k < 0.05f) shade *= Mathf.Lerp(0.55f, 1f, (k - 0.03f) / 0.02f);
                        foreach (float line in new[] { 0.07f, 0.53f })
                        {
                            float d = row - line;
                            if (d >= 0f && d < 0.005f) shade = Mathf.Max(shade, 0.66f + 0.06f * grain);
                            else if (d >= 0.005f && d < 0.016f) shade *= 0.82f;
                        }
                    }
                    px[y * 64 + x] = new Color(shade, shade * 0.99f, shade * 0.96f);
                }
            tex.SetPixels(px);
            // Mipmaps are built and the texture stops being readable from script.
            tex.Apply(true, true);
            Material m = new Material(shader) { name = "Fragmentation inside" };
            m.mainTexture = tex;
            // Specular settings are applied only when the chosen shader has those properties.
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.35f, 0.35f, 0.35f));
            if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.25f);
            return inside = m;
        }

        // One detached piece as its own mesh: the cells' outer and inner faces
        // and a rim along every edge the piece doesn't share, centred on its own
        // box; crumple folds and wrinkles it, soot darkens it.
        public Mesh PieceOf(List<int> cells, float crumple, float soot, out Vector3 worldMiddle, out Quaternion turn, out Vector3 extent, out float area, out Material[] mats, out Color[] tints)
        {
            // The lists, set and stamp arrays are static scratch, so two pieces must not be built
            // at the same time.
            PieceFold f = default(PieceFold);
            f.crumple = crumple;
            int slots = slotMats.Length;
            List<int> tris = pieceTris; tris.Clear();
            area = 0f;
            Vector3 mid = Vector3.zero, facing = Vector3.zero;
            HashSet<int> inPiece = pieceCells; inPiece.Clear();
            // Area-weighted sums of the cells' middles and normals give the piece's centre and its
            // average facing.
            foreach (int ci in cells) inPiece.Add(ci);
            foreach (int ci in cells)
            {
                HullPlan.Cell c = plan.cells[ci];
                tris.AddRange(c.tris);
                area += c.area; mid += c.mid * c.area; facing += c.normal * c.area;
            }
            mid /= Mathf.Max(1e-6f, area);
            Vector3 up = facing.sqrMagnitude > 1e-8f ? facing.normalized : Vector3.up;
            // far is the vertex farthest from the middle once flattened onto the facing plane. It
            // fixes the piece's local frame, whose up is the facing.
            Vector3 far = Vector3.zero; float farSq = -1f;
            foreach (int t in tris) for (int k = 0; k < 3; k++)
            {
                Vector3 d = pos[t * 3 + k] - mid;
                d -= up * Vector3.Dot(d, up);
                if (d.sqrMagnitude > farSq) { farSq = d.sqrMagnitude; far = d; }
            }
            // Forward is perpendicular to far within the facing plane; with no usable far, any
            // direction perpendicular to up serves. back turns part-space offsets into this frame.
            Quaternion frame = Quaternion.LookRotation(Vector3.Cross(far.sqrMagnitude > 1e-8f ? far.normalized : Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right).normalized, up), up);
            Quaternion back = Quaternion.Inverse(frame);
            // A random fold line runs through local up, placed within ±30% of the piece radius.
            // Points past it turn 15 to 70 degrees times crumple, in either direction.
            Vector3 foldAxis = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 180f), Vector3.up) * Vector3.right;
            f.foldAcross = Vector3.Cross(Vector3.up, foldAxis);
            f.foldAt = UnityEngine.Random.Range(-0.3f, 0.3f) * Mathf.Sqrt(farSq);
            float foldAngle = f.crumple * UnityEngine.Random.Range(15f, 70f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            f.fold = Quaternion.AngleAxis(foldAngle, foldAxis);
            // The wrinkle height is 8% of the piece radius, clamped to 1 to 12 cm, then scaled by
            // crumple. Example: a radius of 0.5 gives 0.04 at full crumple.
            f.wrinkle = f.crumple * Mathf.Clamp(Mathf.Sqrt(Mathf.Max(farSq, 1e-6f)) * 0.08f, 0.01f, 0.12f);
            f.seed = UnityEngine.Random.Range(0, 10000);
            float th = plan.thick;
            List<Vector3> vs = pieceV, ns = pieceN;
            List<Vector2> us = pieceU;
            List<Vector4> ts = pieceT;
            vs.Clear(); ns.Clear(); us.Clear(); ts.Clear();
            if (pieceSubs.Length < slots + 1) Array.Resize(ref pieceSubs, slots + 1);
            // There is one sub-mesh list per slot plus a last one for the cut material; they are
            // grown as needed and cleared for reuse.
            for (int s = 0; s <= slots; s++) { if (pieceSubs[s] == null) pieceSubs[s] = new List<int>(); else pieceSubs[s].Clear(); }
            List<int>[] subs = pieceSubs;
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            // pieceAt maps a hull vertex to its outer copy in this piece, and a fresh stamp per
            // call marks which entries are current. The arrays need no clearing between pieces,
            // except when the stamp would overflow.
            if (pieceAt.Length < pos.Length) { pieceAt = new int[pos.Length]; pieceAtStamp = new int[pos.Length]; pieceStamp = 0; }
            if (pieceStamp == int.MaxValue) { Array.Clear(pieceAtStamp, 0, pieceAtStamp.Length); pieceStamp = 0; }
            int stamp = ++pieceStamp;
            foreach (int t in tris)
            {
                // Each triangle gets fresh vertices. Its points are moved into the piece frame and
                // bent, and each takes the blended normal, its original UV and its tangent; three
                // inner copies follow, pushed back along the new normals.
                int m = t * 3, first = vs.Count;
                Vector3 a = Bend(back * (pos[m] - mid), ref f);
                Vector3 b = Bend(back * (pos[m + 1] - mid), ref f);
                Vector3 c = Bend(back * (pos[m + 2] - mid), ref f);
                Vector3 face = Vector3.Cross(b - a, c - a);
                face = face.sqrMagnitude > 1e-14f ? face.normalized : back * nrm[m];
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = k == 0 ? a : k == 1 ? b : c;
                    Vector3 n0 = back * nrm[m + k];
                    // Crumpled pieces lean their normals toward the bent face as if moved 1 cm
                    // plus 6 cm per unit of crumple. Example: crumple 0.5 gives 0.04, so Blend
                    // leans 80% of the way.
                    Vector3 n = f.crumple > 0f ? Blend(n0, face, f.crumple * 0.06f + 0.01f) : n0;
                    vs.Add(p); ns.Add(n); us.Add(plan.uv[m + k]); ts.Add(plan.t[m + k]);
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = k == 0 ? a : k == 1 ? b : c;
                    vs.Add(p - ns[first + k] * th);
                    ns.Add(-ns[first + k]);
                    Vector3 o = plan.p[m + k];
                    // Inner UVs use the same projection as PlanUV, from the undamaged position.
                    us.Add(new Vector2((o.x + o.z) * 0.9f, Mathf.Repeat(o.y * 0.63f, 0.7f)));
                    ts.Add(new Vector4(1, 0, 0, -1));
                }
                List<int> own = subs[plan.slot[t]];
                own.Add(first); own.Add(first + 1); own.Add(first + 2);
                // Inner triangles go to the cut-material list with reversed winding; first+3 to
                // first+5 are the inner copies.
                subs[slots].Add(first + 3); subs[slots].Add(first + 5); subs[slots].Add(first + 4);
                pieceAt[m] = first; pieceAt[m + 1] = first + 1; pieceAt[m + 2] = first + 2;
                pieceAtStamp[m] = stamp; pieceAtStamp[m + 1] = stamp; pieceAtStamp[m + 2] = stamp;
            }
            // Rims go on edges whose neighbour is absent or outside the piece. The stamp check
            // skips edges whose corners were not copied in this call, and vs[ia + 3] is the inner
            // copy of an outer vertex by the layout above.
            foreach (int ci in cells)
            {
                HullPlan.Cell c = plan.cells[ci];
                for (int e = 0; e < c.edgeA.Length; e++)
                {
                    int o = c.edgeOther[e];
                    if (o >= 0 && inPiece.Contains(o)) continue;
                    int ea = c.edgeA[e], eb = c.edgeB[e];
                    if (pieceAtStamp[ea] != stamp || pieceAtStamp[eb] != stamp) continue;
                    int ia = pieceAt[ea], ib = pieceAt[eb], at = vs.Count;
                    vs.Add(vs[ia]); vs.Add(vs[ib]); vs.Add(vs[ib + 3]); vs.Add(vs[ia + 3]);
                    Vector3 rimN = Vector3.Cross(vs[ib] - vs[ia], ns[ia] + ns[ib]);
                    rimN = rimN.sqrMagnitude > 1e-12f ? rimN.normalized : Vector3.up;
                    for (int k = 0; k < 4; k++) { ns.Add(rimN); ts.Add(new Vector4(1, 0, 0, 1)); }
                    us.Add(new Vector2(0.1f, 0.85f)); us.Add(new Vector2(0.9f, 0.85f)); us.Add(new Vector2(0.9f, 0.95f)); us.Add(new Vector2(0.1f, 0.95f));
                    List<int> rim = subs[slots];
                    rim.Add(at); rim.Add(at + 1); rim.Add(at + 2);
                    rim.Add(at); rim.Add(at + 2); rim.Add(at + 3);
                    rim.Add(at); rim.Add(at + 2); rim.Add(at + 1);
                    rim.Add(at); rim.Add(at + 3); rim.Add(at + 2);
                }
            }
            // Vertices are recentred on the box they span. worldMiddle is that centre carried back
            // through the frame into world space, and turn is the frame in world space.
            extent = hi - lo;
            Vector3 centre = (lo + hi) * 0.5f;
            for (int i = 0; i < vs.Count; i++) vs[i] -= centre;
            Mesh piece = new Mesh { name = "Fragmentation piece" };
            // Past 65000 vertices the piece uses 32-bit indices.
            if (vs.Count > 65000) piece.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            piece.SetVertices(vs); piece.SetNormals(ns); piece.SetUVs(0, us); piece.SetTangents(ts);
            int active = 0;
            // As in Rebuild, empty lists get no sub-mesh.
            for (int s = 0; s <= slots; s++) if (subs[s].Count > 0) active++;
            piece.subMeshCount = Mathf.Max(1, active);
            mats = new Material[Mathf.Max(1, active)];
            tints = new Color[mats.Length];
            if (inside == null) inside = Inside();
            int sub = 0;
            for (int s = 0; s <= slots; s++)
            {
                if (subs[s].Count == 0) continue;
                piece.SetTriangles(subs[s], sub);
                // Soot darkens the cut tint toward about 30% of its colour.
                if (s == slots) { mats[sub] = inside; tints[sub] = new Color(0.86f * Mathf.Lerp(1f, 0.3f, soot), 0.85f * Mathf.Lerp(1f, 0.29f, soot), 0.82f * Mathf.Lerp(1f, 0.28f, soot), 1f); }
                else
                {
                    mats[sub] = slotMats[s];
                    Color sc = slotColours[s];
                    // Slot colours darken toward 20%, with a small added offset. Example: full
                    // soot turns white into (0.22, 0.216, 0.21).
                    float dark = Mathf.Lerp(1f, 0.2f, soot);
                    tints[sub] = new Color(sc.r * dark + 0.02f * soot, sc.g * dark * 0.98f + 0.02f * soot, sc.b * dark * 0.95f + 0.02f * soot, sc.a);
                }
                sub++;
            }
            piece.RecalculateBounds();
            turn = part.transform.rotation * frame;
            worldMiddle = part.transform.TransformPoint(mid + frame * centre);
            return piece;
        }

        // A point of a detached piece moved through the piece's fold and wrinkle.
        private static Vector3 Bend(Vector3 x, ref PieceFold a)
        {
            if (a.crumple <= 0f) return x;
            Vector3 q = x;
            // Points past the fold line turn about it, pivoting on foldAcross times foldAt. Every
            // point then rises along local up by the wrinkle times the noise.
            if (Vector3.Dot(x, a.foldAcross) > a.foldAt) q = a.foldAcross * a.foldAt + a.fold * (x - a.foldAcross * a.foldAt);
            q += Vector3.up * (a.wrinkle * HullPlan.Noise(x * 4.5f, a.seed));
            return q;
        }
        /// <summary>
        /// The fold and wrinkle state for one piece, filled in by PieceOf and read by Bend.
        /// </summary>
        private struct PieceFold { public float crumple; public Vector3 foldAcross; public float foldAt; public Quaternion fold; public float wrinkle; public int seed; }

        // A crush or a grinding contact: where, which way, how deep, and the
        // width of the buckled zone beyond it (no zone for ground worn away).
        private struct Crush { public Vector3 at, way; public float depth, zone; }

        // A shallow dent pushed into the surface.
        private struct Dent { public Vector3 at, way; public float depth, radius; }

        // A piece still attached, folded back on a hinge along one of its edges.
        private struct Peel { public Vector3 hinge, axis; public float angle; }
    }
}
