/*
 * Keeps three kinds of ground mark (strips along a sliding body's path, bowls where something hits
 * hard, and spreading fuel stains) as children of one root object pinned to the current body by
 * latitude, longitude and altitude. Track, Spill and Crater each cast a ray down to the ground
 * layer, call Anchor (which may wipe everything and start a new root), then store their geometry
 * in the root's local space. Stains are meshed at once. Strip stations collect until Step rebuilds
 * the dirty ones a tenth of a second later, and craters queue for Step to mesh one a frame. The
 * soil, scrape and stain materials are painted into textures on first use and cached in static
 * fields. Save writes the marks into a ConfigNode, Load holds them, and repeated calls to Restore
 * lay them again once the ground answers a ray, or drop them after a minute.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Fragmentation
{
    /// <summary>
    /// Marks on the ground: the track a wreck scrapes along, the crater where
    /// something lands hard, and the pool of fuel a tank spills.
    ///
    /// They sit on the ground where it was hit, not on the debris that made
    /// them, and are held to the body's surface under one root that turns
    /// with the planet. Nothing is drawn where a ray finds no ground.
    /// </summary>
    public static class Marks
    {
        // Layer 15, the local scenery the marks lie on.
        private const int GroundMask = 1 << 15;

        // Distance between stations of a soil furrow and of a paved scrape.
        private const float Fine = 0.4f;
        private const float Coarse = 0.8f;

        /// <summary>
        /// Cached stain material, built on the first StainPaint call and kept through Clear.
        /// </summary>
        private static Material stainPaint;
        /// <summary>
        /// Parent of every mark. It is null until Anchor or Restore makes it and again after Clear,
        /// and the public entry points return early while it is null.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// The body the root is pinned to. KindHere, Soil and GrassColour fall back to the current
        /// main body while it is null.
        /// </summary>
        private static CelestialBody body;
        /// <summary>
        /// With lon and alt, the root's place on the body. Step turns these back into a world
        /// position every frame, and Prepare may set lat and lon before any root exists so that the
        /// ground kind is read there.
        /// </summary>
        private static double lat;
        private static double lon;
        private static double alt;
        /// <summary>
        /// Inverse of the body's rotation at the moment of anchoring, so body.rotation * turned is
        /// identity then and afterwards carries exactly the turn the body has made since.
        /// </summary>
        private static Quaternion turned;
        /// <summary>
        /// Cached soil material shared by soil furrows and craters. earthOf is the soil colour it
        /// was painted for, which Recolour compares against.
        /// </summary>
        private static Material earth;
        private static Material scrape;
        /// <summary>
        /// Unscaled time at which dirty furrows are rebuilt. Zero means no rebuild is pending.
        /// </summary>
        private static float dirtyAt;
        private static Color earthOf;
        /// <summary>
        /// The MARKS node handed to Load, kept until Restore lays it or gives it up. waitingSince
        /// is when Load stored it.
        /// </summary>
        private static ConfigNode waiting;
        private static float waitingSince;

        /// <summary>
        /// Re-places the root, meshes at most one queued crater bowl, and rebuilds dirty furrows
        /// once their deadline has passed. Nothing happens while there is no root.
        /// </summary>
        public static void Step()
        {
            // Held where the ground was, turning with the planet.
            if (root == null || body == null) return;
            // If the body has turned 10 degrees since anchoring, body.rotation * turned turns the
            // root by those same 10 degrees, so every child mark stays on its patch of ground.
            root.transform.SetPositionAndRotation(
                (Vector3)body.GetWorldSurfacePosition(lat, lon, alt),
                body.transform.rotation * turned);

            // Bowls are taken first in, first out, so several craters made in one frame come out
            // over the following frames.
            if (bowls.Count > 0)
            {
                // One bowl a frame: each one is over a hundred rays.
                var b = bowls[0];
                bowls.RemoveAt(0);
                // A crater dropped by the 16-crater cap before its turn is already destroyed and
                // compares equal to null, so its queued entry is skipped.
                if (b.Key != null)
                {
                    // Bowl is given the crater's world pose and its scale x as R. It returns a
                    // mesh in units of R, which the crater's uniform scale stretches back to size.
                    b.Key.GetComponent<MeshFilter>().sharedMesh = Bowl(
                        b.Key.transform.position, b.Key.transform.rotation,
                        b.Key.transform.localScale.x, b.Value);
                }
            }
            // Time.unscaledTime keeps the rebuild delay in real time whatever the game's time
            // warp.
            if (dirtyAt > 0f && Time.unscaledTime >= dirtyAt)
            {
                // Reset before the rebuilds, so a Track call made after this frame sets a fresh
                // deadline.
                dirtyAt = 0f;
                foreach (var f in furrows)
                {
                    // Build clears the flag, so each furrow is rebuilt at most once per deadline.
                    if (f.dirty) Build(f);
                }
            }
        }

        /// <summary>
        /// The ground there, or nothing: never on the debris, never in the air.
        /// </summary>
        private static bool Under(Vector3 near, Vector3 up,
            out Vector3 point, out Vector3 normal)
        {
            // The ray starts 3 m above near along up and runs 12 m, so ground is found from 3 m
            // above near to 9 m below it. Only layer 15 is tested and triggers are ignored.
            RaycastHit hit;
            if (Physics.Raycast(near + up * 3f, -up, out hit, 12f,
                GroundMask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            // On a miss the outputs echo the inputs. LayStain ignores a miss and keeps its point
            // unsunk.
            point = near;
            normal = up;
            return false;
        }

        /// <summary>
        /// The root where there is ground: created with the first mark, and
        /// made anew when the body changes or the place is more than 5 km away.
        /// </summary>
        private static void Anchor(Vector3 world)
        {
            // Without a current main body no root is made, which is why callers test root again
            // afterwards.
            var b = FlightGlobals.currentMainBody;
            if (b == null) return;
            // Squared distances avoid a square root: 5000 * 5000 is 5 km measured from the root's
            // present world position.
            if (root == null || body != b || (root.transform.position - world)
                .sqrMagnitude > 5000f * 5000f)
            {
                // Clear destroys every existing mark, so moving to another body or more than 5 km
                // away loses the old ones.
                Clear();
                body = b;
                root = new GameObject("Fragmentation marks") { layer = 15 };
                // The body-relative coordinates are taken from the ground point itself, so Step
                // later puts the root back exactly there.
                lat = b.GetLatitude(world);
                lon = b.GetLongitude(world);
                alt = b.GetAltitude(world);
                // body is already the new one here, so Recolour compares the cached earth against
                // this ground's soil colour and drops it if it differs.
                Recolour();
                root.transform.position = (Vector3)b.GetWorldSurfacePosition(lat, lon, alt);
                root.transform.rotation = Quaternion.identity;
                // Recorded after the root is set to identity, so Step's first product
                // body.rotation * turned reproduces identity.
                turned = Quaternion.Inverse(b.transform.rotation);
            }
        }

        /// <summary>
        /// The running mark of a body, keyed to whatever is on the ground. A
        /// stretch continues one ground only; a new one starts another, and
        /// paving changes the look. The width is the body's footprint, the
        /// bite how deep it cuts into soil.
        /// </summary>
        public static void Track(object key, Vector3 at, Vector3 normal,
            Vector3 along, float speed, float bite, float width, bool paved)
        {
            // A null key or a speed under 1.5 lays nothing.
            if (key == null || speed < 1.5f) return;
            Vector3 p, n;
            // No ground within the probe means no mark at all.
            if (!Under(at, normal, out p, out n)) return;
            Anchor(p);
            // Anchor leaves root null when there is no current main body.
            if (root == null) return;

            // The track is along the ground, not down the body's slope.
            Vector3 dir = Vector3.ProjectOnPlane(along, n);
            // A motion nearly along the ground normal has no direction on the ground to follow.
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();

            // Scaled game time, unlike the rebuild deadline, so the 0.6 s gap below stretches with
            // time warp.
            float now = Time.time;
            Furrow f;
            // A new stretch starts when the key has no open furrow, when more than 0.6 s has
            // passed since its last survey, or when the ground changes between paved and not.
            bool fresh = !open.TryGetValue(key, out f) || f == null
                || now - f.lastTime > 0.6f || f.paved != paved;

            if (!fresh)
            {
                // Too far along or across from the last station: a new stretch.
                Vector3 delta = Vector3.ProjectOnPlane(p - f.lastWorld, n);
                // Example: a delta of (3, 0, 4) on flat ground with dir along x gives ahead 3 and
                // cross 4, which stays within the 8 and 6 limits.
                float ahead = Vector3.Dot(delta, dir);
                float cross = (delta - dir * ahead).magnitude;
                // Moving backwards gives a negative ahead, which does not start a new stretch but
                // returns at the spacing test below.
                if (ahead > 8f || cross > 6f) fresh = true;
                else
                {
                    // The time is refreshed even when no station is added, so a body crawling
                    // within one segment keeps its furrow open.
                    f.lastTime = now;
                    // On soil a station needs at least 0.4 m of forward progress, on paving 0.8 m.
                    if (ahead < f.spacing) return; // inside one segment
                }
            }
            if (fresh)
            {
                f = new Furrow();
                f.key = key;
                f.paved = paved;
                // The spacing is fixed for the furrow's life, since a change of paving starts
                // another furrow.
                f.spacing = paved ? Coarse : Fine;
                // Coplanar furrows are lifted apart so they do not flicker.
                f.layer = 0.004f * (furrows.Count % 8);
                // The seed selects the noise pattern that the builders use for this furrow's
                // wobble and banks.
                f.seed = Random.Range(1, 1000);
                f.lastWorld = p - dir * f.spacing;
                f.go = new GameObject(paved ? "Fragmentation scrape"
                    : "Fragmentation scar") { layer = 15 };
                // With worldPositionStays false the child sits at the root's origin with no
                // rotation, so the root-local station points need no further transform.
                f.go.transform.SetParent(root.transform, false);
                // Marked dynamic because the mesh is rewritten on every rebuild.
                f.go.AddComponent<MeshFilter>().sharedMesh =
                    f.mesh = NewMesh("Fragmentation scar", true);
                var mr = f.go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = paved ? Scrape() : Earth();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
                furrows.Add(f);
                // The open map now points this key at the new furrow. The replaced one stays in
                // the list until the cap or Clear removes it.
                open[key] = f;
                // The oldest furrow goes when there are too many.
                if (furrows.Count > 24)
                {
                    var old = furrows[0];
                    furrows.RemoveAt(0);
                    if (old.go != null) Object.Destroy(old.go);
                    if (old.mesh != null) Object.Destroy(old.mesh);
                }
            }
            f.lastTime = now;
            // At one spacing apart both caps come to about 400 m: 500 stations at 0.8 m on paving
            // and 1000 at 0.4 m on soil.
            int cap = f.paved ? 500 : 1000;
            // A full furrow has already had its time refreshed, so it stays open but grows no
            // further.
            if (f.at.Count >= cap) return; // long enough

            // A sideways jump since the last station is mostly taken back,
            // so the line does not zigzag between surveys.
            if (f.at.Count > 0)
            {
                Vector3 old = p - f.lastWorld;
                Vector3 across = Vector3.ProjectOnPlane(old, n);
                across -= dir * Vector3.Dot(across, dir);
                // Example: a station 1 m off to the side of the line is drawn 0.4 m off it.
                p -= across * 0.6f;
            }

            var t = root.transform;
            // The footprint is kept between 0.15 m (paved) or 0.25 m (soil) and 9 m.
            float w = Mathf.Clamp(width,
                f.paved ? 0.15f : 0.25f,
                9f);
            // Paving gets no depth. On soil a bite of 0.2 gives 0.2 * 0.9 + 0.04 = 0.22, inside
            // the 0.04 to 0.6 range.
            float bitten = f.paved ? 0f
                : Mathf.Clamp(bite * 0.9f + 0.04f, 0.04f, 0.6f);
            // A long gap on soil is filled with up to six stations, width and
            // depth eased from the last one; paving takes a single step.
            float lastWidth = f.width.Count > 0 ? f.width[f.width.Count - 1] : w;
            float lastDeep = f.deep.Count > 0 ? f.deep[f.deep.Count - 1] : bitten;
            // The gap is measured after the sideways pull, so it is the distance the new stations
            // actually cover.
            float gap = (p - f.lastWorld).magnitude;
            // Example on soil: a 1.7 m gap gives floor(1.7 / 0.4) = 4 stations, and a 5 m gap
            // gives 12, clamped to 6. Paving, and the first station of any furrow, take one step.
            int steps = f.paved || f.at.Count == 0 ? 1
                : Mathf.Clamp(Mathf.FloorToInt(gap / f.spacing), 1, 6);
            Vector3 from = f.lastWorld;
            // One up and side pair, in root space, is shared by every station added in this call.
            Vector3 upLocal = t.InverseTransformDirection(n);
            Vector3 sideLocal = t.InverseTransformDirection(
                Vector3.Cross(n, dir).normalized);
            // The cap is checked on each step as well, so a fill never overshoots it.
            for (int k = 1; k <= steps && f.at.Count < cap; k++)
            {
                float share = k / (float)steps;
                Vector3 q = Vector3.Lerp(from, p, share);
                // Example: with four steps the second station gets half of the way from the last
                // width to the new one.
                float stationWidth = Mathf.Lerp(lastWidth, w, share);
                float stationDeep = Mathf.Lerp(lastDeep, bitten, share);
                float advance = (q - f.lastWorld).magnitude;
                // Points are stored in root space, so they follow the planet as Step turns the
                // root.
                f.at.Add(t.InverseTransformPoint(q));
                f.up.Add(upLocal);
                f.side.Add(sideLocal);
                f.width.Add(stationWidth);
                f.deep.Add(stationDeep);
                // run is the distance from the first station along the stations. The builders feed
                // it to their noise and the scrape uses it for its texture V.
                f.run.Add(f.run.Count == 0 ? 0f
                    : f.run[f.run.Count - 1] + advance);
                // Texture turns over what was rolled, at the body's footprint.
                f.turns.Add(f.turns.Count == 0 ? Random.value
                    : f.turns[f.turns.Count - 1] + advance
                    / Mathf.Clamp(2f * stationWidth, 1.2f, 7f));
                f.lift.Add(null); // sampled in Build
                f.lastWorld = q;
            }
            // The mesh is not touched here. Step calls Build when the deadline passes.
            f.dirty = true;
            // Deferred: a furrow dirtied every survey is rebuilt at most
            // once a tenth of a second.
            if (dirtyAt <= 0f) dirtyAt = Time.unscaledTime + 0.1f;
        }

        /// <summary>
        /// What a tank loses, laid where it fell: one stain per source, or
        /// the stain already lying within two metres.
        /// </summary>
        public static void Spill(object key, Vector3 at, Vector3 up,
            float kg, bool lit, bool paved)
        {
            // No key, or nothing spilt, lays nothing.
            if (key == null || kg <= 0f) return;
            Vector3 p, n;
            if (!Under(at, up, out p, out n)) return;
            Anchor(p);
            if (root == null) return;
            var t = root.transform;
            // Stain positions are compared and kept in root space.
            Vector3 lp = t.InverseTransformPoint(p);

            Stain s = null;
            foreach (var cand in stains)
            {
                // The same source, or any stain whose centre is within 2 m (4 is 2 squared), takes
                // the fuel. The first stain in list order that matches wins.
                if (cand.key == key || (cand.at - lp).sqrMagnitude < 4f)
                {
                    s = cand;
                    break;
                }
            }
            if (s == null)
            {
                s = new Stain();
                s.key = key;
                s.at = lp;
                // The ground normal under the first spill sets the stain's up for good, and
                // LayStain builds its disc around it.
                s.up = t.InverseTransformDirection(n);
                s.paved = paved;
                // Ids count up from 900000 and are never reused, which gives Burning a stable
                // number for each stain.
                s.id = stainIds++;
                s.go = new GameObject("Fragmentation fuel stain") { layer = 15 };
                s.go.transform.SetParent(t, false);
                s.go.AddComponent<MeshFilter>().sharedMesh =
                    s.mesh = NewMesh("Fragmentation fuel stain", false);
                var mr = s.go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = StainPaint();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
                stains.Add(s);
                // Only the dozen most recent stains are kept.
                if (stains.Count > 12)
                {
                    var old = stains[0];
                    stains.RemoveAt(0);
                    if (old.go != null) Object.Destroy(old.go);
                    if (old.mesh != null) Object.Destroy(old.mesh);
                }
            }
            // Fuel adds up. Once any spill is lit the stain stays lit, because lit is only ever
            // or-ed in here.
            s.kg += kg;
            s.lit |= lit;
            float footprint = StainRadius(s);
            // The disc is relaid only when it grows by more than 10% plus 5 cm. Example: a stain
            // drawn at 2 m is relaid once the radius passes 2.25 m. It never shrinks.
            if (footprint > s.drawn * 1.1f + 0.05f) LayStain(s, footprint);
        }

        /// <summary>
        /// Area is volume over depth and the radius is sqrt(area / pi). Example: 100 kg on soil is
        /// 0.125 m3, spread over 15.6 m2 at 8 mm, giving a radius of 2.23 m. The 14 m cap is
        /// reached at about 1480 kg on paving and 3940 kg on soil.
        /// </summary>
        private static float StainRadius(Stain st)
        {
            // Fuel at 800 kg/m3, 3 mm deep on paving and 8 mm on soil,
            // at most 14 m across the radius.
            return Mathf.Min(14f,
                Mathf.Sqrt(st.kg / 800f / (st.paved ? 0.003f : 0.008f) / Mathf.PI));
        }

        private static void LayStain(Stain st, float radius)
        {
            // drawn is set first, and Spill's growth test and Burning both read it.
            st.drawn = radius;
            var t = root.transform;
            Vector3 upLocal = st.up.normalized;
            // side is perpendicular to up. The reference switches to forward when up is within
            // about 25 degrees of the local y axis, so the cross product never comes out near
            // zero.
            Vector3 side = Vector3.Cross(upLocal,
                Mathf.Abs(upLocal.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            Vector3 other = Vector3.Cross(side, upLocal);
            // 28 spokes and rings 0 to 6: one centre vertex plus 6 * 28 rings gives 169 vertices.
            const int fan = 28;
            // Each point is laid on the ground under it, so the stain follows
            // the lie of the ground.
            var verts = new List<Vector3>(fan * 6 + 1);
            var uvs = new List<Vector2>(verts.Capacity);
            var tris = new List<int>(fan * 36);
            Vector3 worldUp = t.TransformDirection(upLocal);
            for (int ring = 0; ring <= 6; ring++)
            {
                // Rings are evenly spaced, each a sixth of the radius out from the last.
                float d = radius * ring / 6f;
                int n = ring == 0 ? 1 : fan;
                for (int k = 0; k < n; k++)
                {
                    float a = k * Mathf.PI * 2f / fan;
                    Vector3 q = st.at + (side * Mathf.Cos(a) + other * Mathf.Sin(a)) * d;
                    Vector3 sunk, sunkNormal;
                    // A point with no ground under it stays on the stain's own plane.
                    if (Under(t.TransformPoint(q), worldUp, out sunk, out sunkNormal))
                        q = t.InverseTransformPoint(sunk);
                    // Lifted 1.5 cm along up, above the ground it was dropped onto.
                    verts.Add(q + upLocal * 0.015f);
                    // The centre maps to UV (0.5, 0.5) and the outer ring to a circle of radius
                    // 0.5, so the painted disc spans the whole stain.
                    uvs.Add(new Vector2(
                        0.5f + 0.5f * Mathf.Cos(a) * ring / 6f,
                        0.5f + 0.5f * Mathf.Sin(a) * ring / 6f));
                }
            }
            // The centre fan joins vertex 0 to ring 1, which starts at index 1.
            for (int k = 0; k < fan; k++)
            {
                tris.Add(0);
                tris.Add(1 + (k + 1) % fan);
                tris.Add(1 + k);
            }
            // Ring r starts at index 1 + (r - 1) * fan, so i0 and i1 lie on ring r and o0 and o1
            // on ring r + 1. Rings 1 to 6 are joined by 5 * 28 quads, for 308 triangles in all.
            for (int ring = 1; ring < 6; ring++)
            {
                for (int k = 0; k < fan; k++)
                {
                    int i0 = 1 + (ring - 1) * fan + k;
                    int i1 = 1 + (ring - 1) * fan + (k + 1) % fan;
                    int o0 = i0 + fan, o1 = i1 + fan;
                    tris.Add(i0); tris.Add(i1); tris.Add(o1);
                    tris.Add(i0); tris.Add(o1); tris.Add(o0);
                }
            }
            // The stain keeps one mesh and overwrites it on each relaying.
            st.mesh.Clear();
            st.mesh.SetVertices(verts);
            st.mesh.SetUVs(0, uvs);
            st.mesh.SetTriangles(tris, 0);
            st.mesh.RecalculateNormals();
            st.mesh.RecalculateBounds();
        }

        /// <summary>
        /// The stain's paint, generated once: a darkening with a ragged round
        /// edge and a darker rim, multiplied over the ground where the decal
        /// shader is there.
        /// </summary>
        private static Material StainPaint()
        {
            // Painted once and kept for the whole session.
            if (stainPaint != null) return stainPaint;
            var tex = new Texture2D(128, 128, TextureFormat.RGB24, true);
            tex.name = "Fragmentation fuel stain";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Pixel centres are mapped to -1..1, so r is 1 at the middle of each edge.
                    float dx = (x + 0.5f) / 128f * 2f - 1f;
                    float dy = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Atan2(dy, dx);
                    // The edge sits near radius 0.78. The noise is sampled on a circle of cos and
                    // sin of the angle, so the ragged outline closes without a seam.
                    float edge = 0.78f
                        + 0.11f * Noise(Mathf.Cos(a) * 2.1f + 3f, Mathf.Sin(a) * 2.1f + 3f, 21)
                        + 0.06f * Noise(Mathf.Cos(a) * 6f + 9f, Mathf.Sin(a) * 6f + 9f, 22);
                    // soaked is 1 inside, falls to 0 between edge - 0.05 and edge + 0.02, and is 0
                    // outside.
                    float soaked = 1f - Mathf.SmoothStep(edge - 0.05f, edge + 0.02f, r);
                    // A narrow Gaussian peaking 0.04 inside the edge, about 0.03 wide, gives the
                    // darker rim.
                    float rim = Mathf.Exp(-Mathf.Pow((r - edge + 0.04f) / 0.03f, 2f));
                    float mottle = 0.5f + 0.5f * Noise(dx * 3f + 1f, dy * 3f + 1f, 23);
                    float dark = Mathf.Clamp01(soaked * (0.5f + 0.12f * mottle)
                        + 0.12f * rim * soaked);
                    // White leaves the ground unchanged under a multiply. Example: dark 0.5 gives
                    // (0.54, 0.54, 0.56), with blue held slightly higher.
                    pixels[y * 128 + x] = new Color(1f - 0.92f * dark,
                        1f - 0.92f * dark, 1f - 0.88f * dark);
                }
            }
            tex.SetPixels(pixels);
            // Apply(true, true) builds the mipmaps and drops the CPU copy of the pixels.
            tex.Apply(true, true);
            var decal = Shader.Find("KSP/Scenery/Decal/Multiply");
            if (decal != null && decal.isSupported)
            {
                var m = new Material(decal);
                m.name = "Fragmentation fuel stain";
                m.mainTexture = tex;
                // One queue step after the scrape's 2455, so stains draw over scrapes.
                m.renderQueue = 2456;
                stainPaint = m;
            }
            else
            {
                // Without the decal shader the texture is drawn as an ordinary diffuse material
                // rather than multiplied over the ground.
                var m = new Material(Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse"));
                m.name = "Fragmentation fuel stain";
                m.mainTexture = tex;
                stainPaint = m;
            }
            return stainPaint;
        }

        /// <summary>
        /// The k-th stain on fire, burning its fuel at a rate by its area
        /// over dt: where it is, how wide, and what is left of it.
        /// </summary>
        public static bool Burning(int k, float dt, out Vector3 at, out Vector3 up,
            out float radius, out int id, out float left, out Transform lies)
        {
            // Every out value is given a default for the false returns.
            at = up = Vector3.zero;
            radius = 0f;
            id = 0;
            left = 0f;
            lies = null;
            // k counts only stains that are alight and have more than 0.5 kg left. Callers walk k
            // from zero until this returns false.
            int j = 0;
            foreach (var st in stains)
            {
                if (!st.lit || st.kg - st.burnt <= .5f) continue;
                // Without a root there is no place to report.
                if (root == null) return false;
                if (j++ != k) continue;
                radius = st.drawn;
                // The burn rate scales with the drawn radius squared, capped so burnt never
                // exceeds kg. Example: radius 2 m over dt 0.02 burns 0.1727876 * 4 * 0.02, about
                // 0.0138 kg.
                st.burnt = Mathf.Min(st.kg, st.burnt + 0.1727876f * radius * radius * dt);
                left = st.kg - st.burnt;
                // Reported in world space, taken from the root's current pose.
                at = root.transform.TransformPoint(st.at);
                up = root.transform.TransformDirection(st.up);
                id = st.id;
                // The root's transform is handed out as well.
                lies = root.transform;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A body hitting the ground hard enough makes a hole: a bowl of the
        /// earth about it, and the clods it threw over the ground.
        /// </summary>
        public static void Crater(Vector3 at, Vector3 normal, float energy,
            Vector3 velocity, Hits h)
        {
            // Impacts with energy of 1 or less, or with no Hits given, leave nothing.
            if (energy <= 1f || h == null) return;
            Vector3 p, n;
            if (!Under(at, normal, out p, out n)) return;
            Anchor(p);
            if (root == null) return;

            // The radius grows with the cube root of energy. Example: 1000 gives 0.15 * 10 = 1.5,
            // 8000 gives 3, and 1e6 gives 15, clamped to 7.
            float R = Mathf.Clamp(0.15f * Mathf.Pow(energy, 1f / 3f), .5f, 7f);

            var t = root.transform;
            Vector3 local = t.InverseTransformPoint(p);
            // Into a bowl already there: it grows by the new volume instead.
            foreach (var c in craters)
            {
                if (c == null) continue;
                // A hit within 0.8 of an existing crater's radius from its centre counts as
                // landing in it.
                if ((c.transform.localPosition - local).magnitude
                    < c.transform.localScale.x * .8f)
                {
                    // Volumes add as cubes. Example: a 2 m crater hit by a 1.5 m one becomes
                    // cbrt(8 + 3.375), about 2.25 m, capped at 7 m. The bowl mesh is only
                    // rescaled.
                    float grown = Mathf.Min(7f, Mathf.Pow(
                        Mathf.Pow(c.transform.localScale.x, 3f) + R * R * R, 1f / 3f));
                    c.transform.localScale = new Vector3(grown, grown, grown);
                    // A hit into an old crater still throws clods at the size of the new hit.
                    Clods(p, n, velocity, R);
                    return;
                }
            }
            // Turned the way it was going, or any way if it came straight down.
            Vector3 ahead = Vector3.ProjectOnPlane(velocity, n);
            // A near-vertical hit has under 0.1 of speed along the ground, so a random ground
            // direction is used.
            if (ahead.sqrMagnitude < .01f)
                ahead = Vector3.ProjectOnPlane(Random.onUnitSphere, n);
            ahead.Normalize();
            // slide is the along-ground share of speed. Example: 30 along and 40 down gives 30 /
            // 50 = 0.6.
            float slide = Mathf.Clamp01(Vector3.ProjectOnPlane(velocity, n).magnitude
                / Mathf.Max(.1f, velocity.magnitude));
            var go = new GameObject("Fragmentation crater") { layer = 15 };
            go.transform.SetParent(t, false);
            go.transform.localPosition = local;
            // LookRotation with forward cross(ahead, n) and up n makes the crater's local +x point
            // along ahead. That +x side is the one Bowl stretches and raises.
            go.transform.localRotation = Quaternion.Inverse(t.rotation)
                * Quaternion.LookRotation(Vector3.Cross(ahead, n), n);
            // Uniform scale R: Bowl reads localScale.x as the radius and builds in units of it.
            go.transform.localScale = new Vector3(R, R, R);
            // The filter stays empty until Step takes this crater from the bowls queue.
            go.AddComponent<MeshFilter>();
            bowls.Add(new KeyValuePair<GameObject, float>(go, slide));
            // The slide is remembered per crater so that Save can write it.
            craterShallow[go] = slide;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Earth();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            craters.Add(go);
            // The oldest crater goes when there are too many, with its bowl and its slide.
            if (craters.Count > 16)
            {
                // The crater's bowls entry is left behind. Step skips it once the object is
                // destroyed.
                if (craters[0] != null) DestroyCrater(craters[0]);
                craterShallow.Remove(craters[0]);
                craters.RemoveAt(0);
            }
            Clods(p, n, velocity, R);
        }

        /// <summary>
        /// What flew out of the hole, as this ground has it: clods, and turf
        /// on top where there is any.
        /// </summary>
        private static void Clods(Vector3 ground, Vector3 up,
            Vector3 velocity, float R)
        {
            // Ground.FeelOf says, for this ground kind, whether clods fly and whether turf goes
            // with them.
            var feel = Fragmentation.Ground.FeelOf(KindHere());
            if (!feel.Clods) return;
            // The count follows the radius. Example: R 1.5 gives 21 clods, kept between 5 and 60.
            int n = Mathf.Clamp(Mathf.RoundToInt(R * 14f), 5, 60);
            // Example: R 1.5 gives sqrt(9.81 * 1.5) * 1.6, about 6.1.
            float speed = Mathf.Sqrt(9.81f * R) * 1.6f;
            // Thrown from 0.3 m above the hit point with a quarter of the impact velocity plus 70%
            // of that speed along up.
            Bits.Emit(ground + up * .3f,
                velocity * .25f + up * speed * .7f, speed * .8f, n, .03f,
                Mathf.Clamp(R * .08f, .06f, .25f),
                Bits.Kind.Clod, 0f, 0f, speed * .5f, -1f);
            // Turf comes only after clods, a third as many and at least 2.
            if (!feel.Turf) return;
            Bits.Emit(ground + up * .3f,
                velocity * .2f + up * speed * .5f, speed * .7f,
                Mathf.Max(2, n / 3), .06f,
                Mathf.Clamp(R * .12f, .1f, .3f),
                Bits.Kind.Turf, 0f, 0f, speed * .4f, -1f);
        }

        /// <summary>
        /// The bowl of a crater in its own space: rings from the centre out
        /// past the rim, each point set on the ground under it, the forward
        /// side stretched and raised by how much the body slid.
        /// </summary>
        private static Mesh Bowl(Vector3 centre, Quaternion toWorld, float R,
            float shallow)
        {
            // Ring radii, heights and texture columns, in units of R.
            var rs = new[] { 0f, .55f, .85f, 1f, 1.25f, 1.9f };
            // The rim is ring 3 at one radius, raised the most at 0.13. Ring 5 lies at 1.9 radii
            // with no rise and U 0, where the bowl meets the ground.
            var ds = new[] { .03f, .03f, .08f, .13f, .06f, 0f };
            var us = new[] { .5f, .4f, .27f, .19f, .13f, 0f };
            // 18 spokes. Each ring gets 19 vertices, the last repeating the first angle, because V
            // runs 0 to 3 around the ring and needs a seam.
            const int rays = 18;
            // The crater's up in world space, used to cast down onto the ground.
            var axis = toWorld * Vector3.up;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int ring = 0; ring < rs.Length; ring++)
            {
                for (int k = 0; k <= rays; k++)
                {
                    float a = k * Mathf.PI * 2f / rays;
                    // Ring 0 has grow 0, so its 19 vertices all sit at the centre. Other rings
                    // wobble in radius by up to 20%.
                    float grow = ring == 0 ? 0f : 1f
                        + .12f * Mathf.Sin(a * 3f + ring)
                        + .08f * Mathf.Sin(a * 7f + 1.3f * ring);
                    // forward is 1 straight along local +x and 0 across the whole back half.
                    float forward = Mathf.Max(0f, Mathf.Cos(a));
                    // The forward side stretches up to 1 + 0.5 * shallow. Example: a slide of 1
                    // reaches 1.5 radii ahead.
                    Vector3 lp = new Vector3(Mathf.Cos(a)
                            * (1f + .5f * shallow * forward), 0f, Mathf.Sin(a))
                        * rs[ring] * grow;
                    // Each point sits on the terrain under it.
                    Vector3 cast = centre + toWorld * (lp * R);
                    // sag is the ground's height above the crater centre along its up, in units of
                    // R. It stays 0 where no ground is found.
                    float sag = 0f;
                    RaycastHit hit;
                    if (Physics.Raycast(cast + axis * 4f, -axis, out hit, 10f,
                        GroundMask, QueryTriggerInteraction.Ignore))
                        sag = Vector3.Dot(hit.point - centre, axis) / R;
                    // Example: the rim straight ahead rises 0.13 * 1.8 = 0.234 R. The 0.03 / R
                    // term becomes a flat 3 cm once the crater is scaled by R.
                    verts.Add(new Vector3(lp.x,
                        sag + ds[ring] * (1f + .8f * forward) + .03f / R,
                        lp.z));
                    // Texture V goes round the ring three times.
                    uvs.Add(new Vector2(us[ring], k / (float)rays * 3f));
                }
            }
            for (int ring = 0; ring + 1 < rs.Length; ring++)
            {
                for (int k = 0; k < rays; k++)
                {
                    // Ring r starts at r * 19, so i and j lie on one ring and o and q on the next.
                    // There are 5 * 18 quads, 180 triangles.
                    int i = ring * (rays + 1) + k, j = i + 1;
                    int o = i + (rays + 1), q = o + 1;
                    tris.Add(i); tris.Add(j); tris.Add(o);
                    tris.Add(j); tris.Add(q); tris.Add(o);
                }
            }
            // A new mesh each call. DestroyCrater frees it with its crater.
            var mesh = new Mesh();
            mesh.name = "Fragmentation crater";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Build(Furrow f)
        {
            // Cleared first, so a furrow too short to build is not retried until Track dirties it
            // again.
            f.dirty = false;
            int n = f.at.Count;
            // Fewer than two stations make no strip, and the mesh is left as it was.
            if (n < 2 || root == null) return;
            if (!f.paved)
            {
                BuildFine(f);
                return;
            }
            // Eleven points across in half widths, out to 1.75, so the scrape spans 1.75 times the
            // footprint.
            var axle = AcrossScrape;
            int aw = axle.Length;
            // The lists are reused across calls; the mesh copies them.
            var verts = buildV;
            var uvs = buildUV;
            var tris = buildTris;
            verts.Clear(); uvs.Clear(); tris.Clear();
            var t = root.transform;

            // Graded returns a shared buffer, read here before anything else calls it.
            var grading = Graded(f);

            for (int i = 0; i < n; i++)
            {
                Vector3 o = f.at[i];
                Vector3 side = f.side[i];
                Vector3 up = f.up[i];
                float run = f.run[i];
                // The half width wanders a little along the run, scaled by noise at this station's
                // run.
                float halfW = grading[i] * 0.5f * (1f
                    + 0.05f * Noise(run * 0.31f, 0.5f, f.seed));
                float[] lift = f.lift[i];
                bool read = lift == null;
                // A station's ground heights are cast once on its first build and cached. Later
                // rebuilds raycast only for new stations.
                if (read) f.lift[i] = lift = new float[aw];
                for (int k = 0; k < aw; k++)
                {
                    // The ground under each point, read once.
                    Vector3 d = o + side * (axle[k] * halfW);
                    if (read)
                    {
                        Vector3 wd = t.TransformPoint(d);
                        Vector3 wu = t.TransformDirection(up);
                        RaycastHit hit;
                        // lift is the ground's height above or below the stored point along up,
                        // probed from 3 m above to 5 m below. It is 0 on a miss.
                        lift[k] = Physics.Raycast(wd + wu * 3f, -wu,
                            out hit, 8f, GroundMask,
                            QueryTriggerInteraction.Ignore)
                            ? Vector3.Dot(hit.point - wd, wu) : 0f;
                    }
                    // 1.5 cm clear of the ground, plus the furrow's layer lift.
                    verts.Add(d + up * (lift[k] + 0.015f + f.layer));
                    // U across, V along: the run in metres over 2.5.
                    uvs.Add(new Vector2((float)k / (aw - 1), run / 2.5f));
                }
            }
            // The strip is n rows of aw vertices.
            AddStrip(tris, n, aw);

            f.mesh.Clear();
            f.mesh.SetVertices(verts);
            f.mesh.SetUVs(0, uvs);
            f.mesh.SetTriangles(tris, 0);
            f.mesh.RecalculateNormals();
            f.mesh.RecalculateTangents();
            f.mesh.RecalculateBounds();
        }

        /// <summary>
        /// Example: 10 stations by 11 across make 9 * 10 quads, 180 triangles, wound i0, o0, i1 and
        /// i1, o0, o1.
        /// </summary>
        private static void AddStrip(List<int> tris, int n, int aw)
        {
            for (int i = 0; i + 1 < n; i++)
            {
                for (int k = 0; k + 1 < aw; k++)
                {
                    int i0 = i * aw + k, i1 = i0 + 1;
                    int o0 = i0 + aw, o1 = o0 + 1;
                    tris.Add(i0); tris.Add(o0); tris.Add(i1);
                    tris.Add(i1); tris.Add(o0); tris.Add(o1);
                }
            }
        }

        /// <summary>
        /// The widths eased along the run: no station may be more than 1.4 m
        /// per metre wider than its neighbours.
        /// </summary>
        private static float[] Graded(Furrow f)
        {
            int n = f.width.Count;
            // The shared buffer only grows, to the next power of two: 100 stations give 128. It
            // may be longer than n.
            if (graded.Length < n)
                graded = new float[Mathf.NextPowerOfTwo(n)];
            // The forward pass lets each width exceed the one before by at most 1.4 per metre of
            // run.
            for (int i = 0; i < n; i++)
                graded[i] = i == 0 ? f.width[0]
                    : Mathf.Min(f.width[i],
                        graded[i - 1] + 1.4f * Mathf.Abs(f.run[i] - f.run[i - 1]));
            // The backward pass applies the same limit from the other side. Example: widths 1, 5,
            // 1 at 0.4 m spacing come out as 1, 1.56, 1.
            for (int i = n - 2; i >= 0; i--)
                graded[i] = Mathf.Min(graded[i],
                    graded[i + 1] + 1.4f * Mathf.Abs(f.run[i + 1] - f.run[i]));
            return graded;
        }

        /// <summary>
        /// The soil furrow: a strip across its width with the banks raised on
        /// either side, wavering along its run and tapering at the ends.
        /// </summary>
        private static void BuildFine(Furrow f)
        {
            int n = f.at.Count;
            // Thirteen points across, matched by Rise and TexU index for index.
            int aw = Across.Length;
            var verts = buildV;
            var uvs = buildUV;
            var tris = buildTris;
            verts.Clear(); uvs.Clear(); tris.Clear();
            var t = root.transform;
            var grading = Graded(f);

            for (int i = 0; i < n; i++)
            {
                Vector3 o = f.at[i];
                Vector3 side = f.side[i];
                Vector3 up = f.up[i];
                float run = f.run[i];
                // The ends narrow over four stations.
                float taper = Mathf.Clamp01(Mathf.Min(i, n - 1 - i) / 4f);
                // At the very ends the width is a quarter of full.
                float halfW = grading[i] * 0.5f * (1f
                    + 0.16f * Noise(run * 0.33f, 0.5f, f.seed)
                    + 0.07f * Noise(run * 1.1f, 8.5f, f.seed))
                    * (0.25f + 0.75f * taper);
                // The centreline wanders sideways by a noise-scaled fraction of the half width.
                o += side * (0.07f * halfW * Noise(run * 0.19f, 1.5f, f.seed));
                // Banks grow with depth. Example: depth 0.22 gives 0.22 * 0.22 + 0.015, about
                // 0.063 m, kept between 1.5 and 9 cm.
                float ridge = Mathf.Clamp(0.22f * f.deep[i] + 0.015f, 0.015f, 0.09f);
                // Each bank takes its own noise, so left and right rise unevenly.
                float leftBank = ridge * Mathf.Clamp01(0.55f + 0.9f * Noise(run * 1.9f, 2.5f, f.seed));
                float rightBank = ridge * Mathf.Clamp01(0.55f + 0.9f * Noise(run * 1.9f, 5.5f, f.seed));
                float[] lift = f.lift[i];
                bool read = lift == null;
                if (read)
                {
                    // The last few stations are read again next time.
                    if (i < n - 4) f.lift[i] = lift = new float[aw];
                    else lift = endLifts;
                }
                for (int k = 0; k < aw; k++)
                {
                    float x = Across[k];
                    // The inner bank points wobble along the run, left and right on different
                    // noise.
                    if (k == 1 || k == aw - 2)
                        x *= 1f + 0.1f * Noise(run * 1.5f, k == 1 ? 6.5f : 7.5f, f.seed);
                    else if (k == 2 || k == aw - 3)
                        x *= 1f + 0.06f * Noise(run * 2.3f, k == 2 ? 3.5f : 4.5f, f.seed);
                    Vector3 d = o + side * (x * halfW);
                    if (read)
                    {
                        Vector3 wd = t.TransformPoint(d);
                        Vector3 wu = t.TransformDirection(up);
                        RaycastHit hit;
                        lift[k] = Physics.Raycast(wd + wu * 3f, -wu,
                            out hit, 8f, GroundMask,
                            QueryTriggerInteraction.Ignore)
                            ? Vector3.Dot(hit.point - wd, wu) : 0f;
                    }
                    // First dropped onto the ground read for that point.
                    d += up * lift[k];
                    // 2.5 cm clear, plus the layer, plus the bank rise. With aw 13, points 0 to 5
                    // take the left bank and 6 to 12 the right, and the middle points have no
                    // rise.
                    verts.Add(d + up * (0.025f + f.layer
                        + (k < aw / 2 ? leftBank : rightBank) * Rise[k] * taper));
                    // U across the earth texture from TexU, V from turns, so the texture follows
                    // the distance rolled.
                    uvs.Add(new Vector2(TexU[k], f.turns[i]));
                }
            }
            AddStrip(tris, n, aw);

            f.mesh.Clear();
            f.mesh.SetVertices(verts);
            f.mesh.SetUVs(0, uvs);
            f.mesh.SetTriangles(tris, 0);
            f.mesh.RecalculateNormals();
            f.mesh.RecalculateTangents();
            f.mesh.RecalculateBounds();
        }

        /// <summary>
        /// Makes the materials ahead of time for the ground near this point.
        /// </summary>
        public static void Prepare(Vector3 near)
        {
            // Before any root exists, the coordinates near the point are stored so that KindHere
            // and Soil describe that ground.
            var b = FlightGlobals.currentMainBody;
            if (b != null && body == null)
            {
                lat = b.GetLatitude(near);
                lon = b.GetLongitude(near);
            }
            // Recolour drops a cached earth of the wrong colour, and the two calls after it paint
            // what is missing now rather than at the first mark.
            Recolour();
            Earth();
            Scrape();
        }

        public static Material[] Materials()
        {
            // Builds either material if it is not cached yet.
            return new[] { Earth(), Scrape() };
        }

        /// <summary>
        /// Drops the earth material when the soil here has another colour.
        /// </summary>
        private static void Recolour()
        {
            // Nothing is done if there is no earth yet or the soil colour is unchanged. Otherwise
            // the next Earth call paints afresh.
            if (earth == null || Soil() == earthOf) return;
            Texture albedo = earth.mainTexture;
            Texture bumps = earth.HasProperty("_BumpMap") ? earth.GetTexture("_BumpMap") : null;
            Object.Destroy(earth);
            // The textures are destroyed with the material, since Earth created them for it alone.
            if (albedo != null) Object.Destroy(albedo);
            if (bumps != null) Object.Destroy(bumps);
            earth = null;
        }

        /// <summary>
        /// The soil material: a dark rut down the middle, lighter banks, tufts
        /// of grass on them and a ragged cut-out edge, with a bump map.
        /// </summary>
        private static Material Earth()
        {
            if (earth != null) return earth;
            Color soil = Soil();
            Color grass = GrassColour();
            // Recorded here so Recolour can tell when the ground's colour has changed.
            earthOf = soil;
            // Bits.Earth is given a darkened soil colour and a grass-soil mix.
            Bits.Earth(new Color(soil.r * 0.8f, soil.g * 0.76f, soil.b * 0.7f),
                Color.Lerp(grass, soil, 0.25f));
            Shader shader = Shader.Find("KSP/Alpha/Cutoff Bumped") ?? Shader.Find("KSP/Alpha/Cutoff");
            var albedo = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            albedo.name = "Fragmentation earth";
            albedo.wrapMode = TextureWrapMode.Repeat;
            albedo.filterMode = FilterMode.Trilinear;
            albedo.anisoLevel = 4;
            // The final true makes the bump texture linear rather than sRGB.
            var bumps = new Texture2D(256, 256, TextureFormat.RGBA32, true, true);
            bumps.name = "Fragmentation earth bumps";
            bumps.wrapMode = TextureWrapMode.Repeat;
            bumps.filterMode = FilterMode.Trilinear;
            var height = new float[256 * 256];
            var pixels = new Color[256 * 256];
            Color rut = new Color(soil.r * 0.62f, soil.g * 0.58f, soil.b * 0.55f);
            Color bank = new Color(soil.r * 0.76f, soil.g * 0.72f, soil.b * 0.68f);
            // Sand, snow, regolith and ice get their own rut and bank shades. Every other kind
            // keeps the defaults above.
            switch (KindHere())
            {
                case Ground.Kind.Sand:
                    rut = soil * 0.84f;
                    bank = soil * 0.95f;
                    break;
                case Ground.Kind.Snow:
                    rut = new Color(soil.r * 0.7f, soil.g * 0.76f, soil.b * 0.86f);
                    bank = soil * 0.93f;
                    break;
                case Ground.Kind.Regolith:
                    rut = soil * 0.72f;
                    bank = soil * 0.86f;
                    break;
                case Ground.Kind.Ice:
                    rut = soil * 0.92f;
                    bank = soil * 1.05f;
                    break;
            }
            Color turf = Color.Lerp(grass, soil, 0.45f) * 0.8f;
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 256f;
                    // The left and right halves read noise at different x offsets, so the two
                    // edges are ragged differently.
                    float half = u < 0.5f ? 0f : 9f;
                    // Each noise's y scale times 256 equals its period (0.035 * 256 = 8.96, 0.11 *
                    // 256 = 28.16), so every noise repeats exactly over the texture's height and
                    // it tiles along the furrow.
                    float ragged = 0.035f * Tiled(half + 1.5f, y * 0.035f, 8.96f, 11)
                        + 0.02f * Tiled(half + 4.5f, y * 0.11f, 28.16f, 12)
                        + 0.012f * Tiled(x * 0.2f, y * 0.2f, 51.2f, 13);
                    // edge is 0 down the middle and 1 at either border, shifted by the ragged
                    // noise.
                    float edge = Mathf.Abs(u - 0.5f) * 2f + ragged;
                    float clumps = 0.6f * Tiled(x * 0.06f, y * 0.06f, 15.36f, 1)
                        + 0.4f * Tiled(x * 0.16f, y * 0.16f, 40.96f, 2);
                    float grit = Tiled(x * 0.3f, y * 0.3f, 76.8f, 3);
                    float fine = Tiled(x * 0.55f, y * 0.55f, 140.8f, 6);
                    float streaks = 0.6f * Tiled(x * 0.5f, y * 0.022f, 5.632f, 4)
                        + 0.4f * Tiled(x * 1.1f, y * 0.05f, 12.8f, 7);
                    float lip = edge + 0.045f * clumps + 0.015f * grit;
                    // inside is 1 where lip is below 0.5 and falls to 0 by about 0.57.
                    float inside = 1f - Mathf.Clamp01((lip - 0.5f) * 14f);
                    // crease peaks where lip crosses 0.5, darkening the line between rut and bank.
                    float crease = Mathf.Clamp01(1f - Mathf.Abs(lip - 0.5f) * 13f);
                    // onBank lies between the rut and about 0.72 of the way out, where the tufts
                    // are allowed.
                    float onBank = Mathf.Clamp01((lip - 0.5f) * 14f)
                        * (1f - Mathf.Clamp01((edge - 0.72f) * 12f));
                    // fringe rises from 0 at edge 0.7 to 1 at the border.
                    float fringe = Mathf.Clamp01((edge - 0.7f) / 0.3f);
                    Color c = Color.Lerp(
                        bank * (0.8f + 0.22f * clumps + 0.1f * grit + 0.06f * fine),
                        rut * (0.86f + 0.16f * streaks + 0.05f * grit + 0.04f * fine + 0.14f * clumps),
                        inside);
                    c *= 1f - 0.4f * crease;
                    float tufts = Mathf.Clamp01((Tiled(x * 0.09f, y * 0.09f, 23.04f, 5) - 0.45f) * 5f)
                        * onBank;
                    c = Color.Lerp(c, turf * (0.85f + 0.25f * grit), 0.7f * tufts);
                    float alpha = 1f;
                    if (fringe > 0f)
                    {
                        // Noise is compared with a threshold that climbs through the fringe, and
                        // more is cut away further out.
                        float cut = (0.45f * clumps + 0.35f * grit + 0.2f * fine
                            - Mathf.Lerp(-0.35f, 0.6f, Mathf.Pow(fringe, 0.6f))) * 6f;
                        // Past 0.93 of the fringe everything is cut.
                        if (fringe > 0.93f) cut = -1f;
                        // With the cutoff at 0.5, a pixel is kept where cut is above zero.
                        alpha = Mathf.Clamp01(0.5f + cut);
                        c = Color.Lerp(turf, c, Mathf.Clamp01(0.5f + cut * 2f));
                    }
                    c.a = alpha;
                    pixels[y * 256 + x] = c;
                    // The height field drives the bump map: rut streaks inside, clumps on the
                    // banks, tufts raised and the crease sunk.
                    height[y * 256 + x] = inside * (0.3f * streaks + 0.06f * grit + 0.25f * clumps)
                        + (1f - inside) * (1f * clumps + 0.15f * grit + 0.05f * fine)
                        + 0.5f * tufts - 0.5f * crease;
                }
            }
            var normals = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Central differences wrap around the texture, and (x + 255) % 256 is x - 1
                    // kept in range, so the bump map tiles too.
                    float dx = height[y * 256 + (x + 1) % 256]
                        - height[y * 256 + (x + 255) % 256];
                    float dy = height[(y + 1) % 256 * 256 + x]
                        - height[(y + 255) % 256 * 256 + x];
                    Vector3 nrm = new Vector3(-dx * 2.4f, -dy * 2.4f, 1f).normalized;
                    // x goes into alpha and y into the colour channels, the packing the
                    // alpha-and-green normal map reading expects.
                    normals[y * 256 + x] = new Color(nrm.y * 0.5f + 0.5f,
                        nrm.y * 0.5f + 0.5f, nrm.y * 0.5f + 0.5f, nrm.x * 0.5f + 0.5f);
                }
            }
            albedo.SetPixels(pixels);
            albedo.Apply(true, true);
            bumps.SetPixels(normals);
            bumps.Apply(true, true);
            // Falls back through bumped and plain diffuse shaders when the cutout ones are not
            // found.
            var m = new Material(shader ?? Shader.Find("KSP/Bumped")
                ?? Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse"));
            m.name = "Fragmentation earth";
            m.mainTexture = albedo;
            earth = m;
            // Set only where the chosen shader has the property.
            if (earth.HasProperty("_BumpMap")) earth.SetTexture("_BumpMap", bumps);
            if (earth.HasProperty("_Cutoff")) earth.SetFloat("_Cutoff", 0.5f);
            return earth;
        }

        /// <summary>
        /// The paved scrape: a streaked darkening multiplied over the ground,
        /// or a plain grey strip where the decal shader is missing.
        /// </summary>
        private static Material Scrape()
        {
            // Cached like the other materials.
            if (scrape != null) return scrape;
            Shader decal = Shader.Find("KSP/Scenery/Decal/Multiply");
            // The fallback is a grey streaked strip that is lighter at its edges, drawn as an
            // ordinary texture.
            if (decal == null || !decal.isSupported)
            {
                var plainTex = new Texture2D(64, 64, TextureFormat.RGB24, true);
                plainTex.name = "Fragmentation scrape";
                plainTex.wrapMode = TextureWrapMode.Repeat;
                plainTex.filterMode = FilterMode.Trilinear;
                var plainPixels = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // 64 * 0.04 = 2.56, so the grain repeats once over the texture's height.
                        float grain = 0.5f + 0.5f * Tiled(x * 0.7f, y * 0.04f, 2.56f, 5);
                        float edge = Mathf.Abs(x / 64f - 0.5f) * 2f;
                        float shade = Mathf.Lerp(0.16f, 0.36f,
                            Mathf.Clamp01(grain * 0.7f + edge * 0.6f));
                        plainPixels[y * 64 + x] = new Color(shade, shade * 0.98f, shade * 0.95f);
                    }
                }
                plainTex.SetPixels(plainPixels);
                plainTex.Apply(true, true);
                var plain = new Material(Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse"));
                plain.name = "Fragmentation scrape";
                plain.mainTexture = plainTex;
                scrape = plain;
                return scrape;
            }
            // U clamps across the scrape, V repeats along it, at run / 2.5 from Build.
            var tex = new Texture2D(128, 256, TextureFormat.RGB24, true);
            tex.name = "Fragmentation scrape";
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.wrapModeU = TextureWrapMode.Clamp;
            tex.wrapModeV = TextureWrapMode.Repeat;
            var pixels = new Color[128 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f;
                    float v = (y + 0.5f) / 256f;
                    // across is 0 at the middle and 1.75 at the edges. With the ragged noise, the
                    // darkening fades out between 0.7 and 1.3.
                    float across = Mathf.Abs(u - 0.5f) * 3.5f;
                    // Here v runs 0 to 1 and its scale equals the period, so each noise tiles once
                    // over the height.
                    float ragged = 0.22f * Tiled(u * 9f, v * 24f, 24f, 11)
                        + 0.1f * Tiled(u * 23f, v * 70f, 70f, 12);
                    float inside = 1f - Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.7f, 1.3f, across + ragged));
                    float lines = 0.5f + 0.5f * Tiled(u * 70f, v * 3f, 3f, 13);
                    float scratches = 0.5f + 0.5f * Tiled(u * 160f, v * 8f, 8f, 14);
                    float patches = 0.5f + 0.5f * Tiled(u * 5f, v * 5f, 5f, 15);
                    // Darkness is capped at 0.85, so even the deepest streak keeps some ground
                    // showing through the multiply.
                    float dark = Mathf.Clamp(inside * (0.12f
                        + 0.42f * Mathf.SmoothStep(0.35f, 0.8f, lines)
                        + 0.16f * scratches + 0.28f * patches), 0f, 0.85f);
                    pixels[y * 128 + x] = new Color(1f - 0.8f * dark,
                        1f - 0.82f * dark, 1f - 0.86f * dark);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            var m = new Material(decal);
            m.name = "Fragmentation scrape";
            m.mainTexture = tex;
            // One queue step before the stains' 2456.
            m.renderQueue = 2455;
            scrape = m;
            return scrape;
        }

        private static Ground.Kind KindHere()
        {
            var b = body ?? FlightGlobals.currentMainBody;
            // When Crashes.TestGround is zero or more it is used as the kind, whatever the body.
            if (Crashes.TestGround >= 0) return (Ground.Kind)Crashes.TestGround;
            if (b == null) return Ground.Kind.Soil;
            // Ground.KindAt reads the body at the stored lat and lon, as set by Anchor, Restore or
            // Prepare.
            return Ground.KindAt(b, lat, lon);
        }

        private static Color Soil()
        {
            var b = body ?? FlightGlobals.currentMainBody;
            // Without any body a fixed brown is used.
            if (b == null) return new Color(0.36f, 0.29f, 0.2f);
            // Known bodies get their own shade for their ground kind, and any other body gets a
            // shared one.
            switch (KindHere())
            {
                case Ground.Kind.Snow:
                    return new Color(0.8f, 0.83f, 0.88f);
                case Ground.Kind.Ice:
                    if (b.bodyName == "Minmus") return new Color(0.62f, 0.78f, 0.74f);
                    return new Color(0.7f, 0.78f, 0.84f);
                case Ground.Kind.Rock:
                    if (b.bodyName == "Moho") return new Color(0.36f, 0.3f, 0.27f);
                    return new Color(0.38f, 0.35f, 0.32f);
                case Ground.Kind.Sand:
                    if (b.bodyName == "Duna") return new Color(0.58f, 0.3f, 0.17f);
                    if (b.bodyName == "Laythe") return new Color(0.6f, 0.55f, 0.42f);
                    return new Color(0.55f, 0.46f, 0.32f);
                case Ground.Kind.Regolith:
                    if (b.bodyName == "Minmus") return new Color(0.56f, 0.7f, 0.64f);
                    if (b.bodyName == "Ike" || b.bodyName == "Dres")
                        return new Color(0.42f, 0.4f, 0.38f);
                    return new Color(0.4f, 0.4f, 0.41f);
                default:
                    switch (b.bodyName)
                    {
                        case "Kerbin": return new Color(0.4f, 0.31f, 0.21f);
                        case "Eve": return new Color(0.38f, 0.26f, 0.48f);
                        case "Laythe": return new Color(0.44f, 0.4f, 0.32f);
                        default: return new Color(0.42f, 0.38f, 0.32f);
                    }
            }
        }

        private static Color GrassColour()
        {
            var b = body ?? FlightGlobals.currentMainBody;
            var kind = KindHere();
            // Snow gets white tufts, Kerbin's soil green, and every other ground soil 8% lighter.
            if (kind == Ground.Kind.Snow) return new Color(0.9f, 0.92f, 0.95f);
            if (kind == Ground.Kind.Soil && b != null && b.bodyName == "Kerbin")
                return new Color(0.36f, 0.43f, 0.17f);
            return Soil() * 1.08f;
        }

        private static float Noise(float x, float y, int which)
        {
            // Each which takes its own z slice of HullPlan.Noise, so different channels do not
            // match.
            return HullPlan.Noise(new Vector3(x, y, 0.37f * which), which);
        }

        /// <summary>
        /// Value noise in -1..1 that repeats in y over a whole number of
        /// cells near `period`, so the texture tiles along its length.
        /// </summary>
        private static float Tiled(float x, float y, float period, int which)
        {
            // Example: period 8.96 gives 9 cells, and y is scaled by 9 / 8.96 so that 8.96 input
            // units span exactly 9 cells.
            int cells = Mathf.Max(1, Mathf.RoundToInt(period));
            y *= cells / Mathf.Max(0.001f, period);
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;
            // A smoothstep fade hides the cell edges.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // The row wraps into 0..cells-1, negative y included, which makes the noise repeat in
            // y. x is not wrapped.
            int ya = (y0 % cells + cells) % cells;
            int yb = (ya + 1) % cells;
            float h00 = Hash(x0, ya, which);
            float h10 = Hash(x0 + 1, ya, which);
            float h01 = Hash(x0, yb, which);
            float h11 = Hash(x0 + 1, yb, which);
            // Hash gives values in [0, 1), and so do the lerps between them, so the result lies in
            // [-1, 1).
            return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy) * 2f - 1f;
        }

        private static float Hash(int x, int y, int z)
        {
            // An integer mix with wrapping multiplication. The low 24 bits of the result, divided
            // by 2^24, give a value in [0, 1).
            int h = x * 374761393 + y * 668265263 + z * 1274126177;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
        }

        public static void Clear()
        {
            // Destroys every mark with its mesh and forgets the root and body, so the next mark
            // anchors afresh. Materials, waiting saved marks and stain ids are kept.
            foreach (var f in furrows)
            {
                if (f.go != null) Object.Destroy(f.go);
                if (f.mesh != null) Object.Destroy(f.mesh);
            }
            furrows.Clear();
            open.Clear();
            foreach (var c in craters)
            {
                if (c != null) DestroyCrater(c);
            }
            craters.Clear();
            craterShallow.Clear();
            foreach (var s in stains)
            {
                if (s.go != null) Object.Destroy(s.go);
                if (s.mesh != null) Object.Destroy(s.mesh);
            }
            stains.Clear();
            // Queued bowls go too, and Step does nothing until there is a root again.
            bowls.Clear();
            if (root != null) Object.Destroy(root);
            root = null;
            body = null;
        }

        /// <summary>
        /// Destroys a crater and the bowl mesh Bowl made for it, where it was made yet.
        /// </summary>
        private static void DestroyCrater(GameObject crater)
        {
            // sharedMesh is still null if Step has not built the bowl yet.
            var bowl = crater.GetComponent<MeshFilter>().sharedMesh;
            if (bowl != null) Object.Destroy(bowl);
            Object.Destroy(crater);
        }

        public static int Count
        {
            // Counts furrow, crater and stain entries in their lists.
            get { return furrows.Count + craters.Count + stains.Count; }
        }

        private static string V(Vector3 v)
        {
            return F(v.x) + " " + F(v.y) + " " + F(v.z);
        }

        private static string F(float f)
        {
            // The "R" format round-trips, so a saved float reads back as the same value.
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        private static float[] Floats(string s)
        {
            // null or empty gives an empty array rather than failing.
            if (string.IsNullOrEmpty(s)) return new float[0];
            var parts = s.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            var v = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                float.TryParse(parts[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v[i]);
            return v;
        }

        private static Vector3 V3(string s)
        {
            var f = Floats(s);
            // Fewer than three numbers give the zero vector.
            if (f.Length < 3) return Vector3.zero;
            return new Vector3(f[0], f[1], f[2]);
        }

        /// <summary>
        /// Writes the marks into the save: the anchor, then every scar,
        /// crater and stain in the root's own space.
        /// </summary>
        public static void Save(ConfigNode node)
        {
            // Nothing is written without a root, a body and at least one mark.
            if (root == null || body == null || Count == 0) return;
            var marks = node.AddNode("MARKS");
            marks.AddValue("body", body.bodyName);
            marks.AddValue("lat", lat.ToString("R", CultureInfo.InvariantCulture));
            marks.AddValue("lon", lon.ToString("R", CultureInfo.InvariantCulture));
            marks.AddValue("alt", alt.ToString("R", CultureInfo.InvariantCulture));
            // turned is saved so that Restore turns the root exactly as it was against the body.
            marks.AddValue("turned", F(turned.x) + " " + F(turned.y) + " "
                + F(turned.z) + " " + F(turned.w));
            foreach (var f in furrows)
            {
                // Furrows with fewer than two stations have no strip and are skipped.
                if (f.at.Count < 2) continue;
                var scar = marks.AddNode("SCAR");
                // A bool is written as "True" or "False", which Restore compares against "True".
                scar.AddValue("paved", f.paved);
                scar.AddValue("spacing", F(f.spacing));
                scar.AddValue("layer", F(f.layer));
                scar.AddValue("seed", f.seed);
                var points = new StringBuilder();
                for (int i = 0; i < f.at.Count; i++)
                {
                    // Thirteen numbers per station: at, side and up (3 each), width, deep, run and
                    // turns. Ground heights are not saved and are cast again on rebuild.
                    points.Append(V(f.at[i])).Append(' ')
                        .Append(V(f.side[i])).Append(' ')
                        .Append(V(f.up[i])).Append(' ')
                        .Append(F(f.width[i])).Append(' ')
                        .Append(F(f.deep[i])).Append(' ')
                        .Append(F(f.run[i])).Append(' ')
                        .Append(F(f.turns[i]))
                        .Append(i + 1 < f.at.Count ? " " : "");
                }
                scar.AddValue("points", points.ToString());
            }
            foreach (var c in craters)
            {
                if (c == null) continue;
                var crater = marks.AddNode("CRATER");
                Quaternion q = c.transform.localRotation;
                crater.AddValue("at", V(c.transform.localPosition));
                crater.AddValue("turn", F(q.x) + " " + F(q.y) + " " + F(q.z) + " " + F(q.w));
                crater.AddValue("size", F(c.transform.localScale.x));
                float shallow;
                // A crater with no recorded slide is written with 0.5.
                crater.AddValue("shallow", F(craterShallow.TryGetValue(c, out shallow) ? shallow : 0.5f));
            }
            foreach (var s in stains)
            {
                // The drawn radius, key and id are not saved. Restore derives the radius from kg
                // and gives new ids.
                var stain = marks.AddNode("STAIN");
                stain.AddValue("at", V(s.at));
                stain.AddValue("up", V(s.up));
                stain.AddValue("kg", F(s.kg));
                stain.AddValue("burnt", F(s.burnt));
                stain.AddValue("lit", s.lit);
                stain.AddValue("paved", s.paved);
            }
        }

        /// <summary>
        /// Keeps the saved marks until the ground under them is there.
        /// </summary>
        public static void Load(ConfigNode node)
        {
            // A null node, or one without MARKS, leaves nothing waiting.
            waiting = node != null ? node.GetNode("MARKS") : null;
            // Restore's one-minute limit counts from here in real time.
            waitingSince = Time.unscaledTime;
        }

        /// <summary>
        /// Lays the saved marks again once their body is the current one and
        /// its ground has loaded; after a minute they are given up.
        /// </summary>
        public static void Restore()
        {
            if (waiting == null) return;
            // After 60 s of real time the saved marks are dropped.
            if (Time.unscaledTime - waitingSince > 60f)
            {
                waiting = null;
                return;
            }
            var b = FlightGlobals.GetBodyByName(waiting.GetValue("body"));
            if (b == null || b != FlightGlobals.currentMainBody)
            {
                // With another body current the marks are dropped. While no body is current yet
                // they keep waiting.
                if (FlightGlobals.currentMainBody != null) waiting = null;
                return;
            }
            double la, lo, al;
            // Values that do not parse become 0.
            double.TryParse(waiting.GetValue("lat"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out la);
            double.TryParse(waiting.GetValue("lon"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out lo);
            double.TryParse(waiting.GetValue("alt"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out al);
            Vector3 place = (Vector3)b.GetWorldSurfacePosition(la, lo, al);
            // Up is taken from the body's centre to the saved place.
            Vector3 up = (Vector3)((Vector3d)place - b.position).normalized;
            // The probe runs from 50 m above to 70 m below, so it succeeds only once the ground
            // there is loaded.
            if (!Physics.Raycast(place + up * 50f, -up, 120f, GroundMask,
                QueryTriggerInteraction.Ignore))
                return; // the ground is not there yet

            var saved = waiting;
            waiting = null;
            // Anything laid meanwhile is wiped before the saved marks go down.
            Clear();
            body = b;
            lat = la;
            lon = lo;
            alt = al;
            var q = Floats(saved.GetValue("turned"));
            // Without a saved rotation the root starts aligned as if anchored now.
            turned = q.Length >= 4 ? new Quaternion(q[0], q[1], q[2], q[3])
                : Quaternion.Inverse(b.transform.rotation);
            root = new GameObject("Fragmentation marks") { layer = 15 };
            Recolour();
            // The same pose Step computes, so nothing jumps on the first frame.
            root.transform.SetPositionAndRotation(place, b.transform.rotation * turned);
            var t = root.transform;

            foreach (var scar in saved.GetNodes("SCAR"))
            {
                bool paved = scar.GetValue("paved") == "True";
                var points = Floats(scar.GetValue("points"));
                // Fewer than 26 numbers is less than two stations of 13.
                if (points.Length < 26) continue;
                var f = new Furrow();
                // A fresh key that no caller holds, and open is not filled, so Track never extends
                // a restored furrow.
                f.key = new object();
                f.paved = paved;
                var spacing = Floats(scar.GetValue("spacing"));
                f.spacing = spacing.Length != 0 ? spacing[0] : paved ? Coarse : Fine;
                var layer = Floats(scar.GetValue("layer"));
                f.layer = layer.Length != 0 ? layer[0] : 0f;
                int.TryParse(scar.GetValue("seed"), out f.seed);
                // Numbers come in groups of 13, and an incomplete trailing group is ignored.
                for (int i = 0; i + 12 < points.Length; i += 13)
                {
                    f.at.Add(new Vector3(points[i], points[i + 1], points[i + 2]));
                    f.side.Add(new Vector3(points[i + 3], points[i + 4], points[i + 5]));
                    f.up.Add(new Vector3(points[i + 6], points[i + 7], points[i + 8]));
                    f.width.Add(points[i + 9]);
                    f.deep.Add(points[i + 10]);
                    f.run.Add(points[i + 11]);
                    f.turns.Add(points[i + 12]);
                    f.lift.Add(null);
                }
                f.lastWorld = t.TransformPoint(f.at[f.at.Count - 1]);
                // Far in the past, so any later survey would count as a new stretch.
                f.lastTime = -100f;
                f.go = new GameObject(paved ? "Fragmentation scrape"
                    : "Fragmentation scar") { layer = 15 };
                f.go.transform.SetParent(t, false);
                f.go.AddComponent<MeshFilter>().sharedMesh =
                    f.mesh = NewMesh("Fragmentation scar", true);
                var mr = f.go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = paved ? Scrape() : Earth();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
                furrows.Add(f);
                f.dirty = true;
            }
            // Step rebuilds every restored furrow a tenth of a second later, casting their ground
            // heights afresh.
            if (furrows.Count > 0) dirtyAt = Time.unscaledTime + 0.1f;

            foreach (var crater in saved.GetNodes("CRATER"))
            {
                var turn = Floats(crater.GetValue("turn"));
                var size = Floats(crater.GetValue("size"));
                var shallow = Floats(crater.GetValue("shallow"));
                var go = new GameObject("Fragmentation crater") { layer = 15 };
                go.transform.SetParent(t, false);
                go.transform.localPosition = V3(crater.GetValue("at"));
                go.transform.localRotation = turn.Length >= 4
                    ? new Quaternion(turn[0], turn[1], turn[2], turn[3])
                    : Quaternion.identity;
                float R = size.Length != 0 ? size[0] : 1f;
                go.transform.localScale = new Vector3(R, R, R);
                go.AddComponent<MeshFilter>();
                // Craters saved without a slide get 0.5.
                float slide = shallow.Length != 0 ? shallow[0] : 0.5f;
                // Queued for Step to mesh one a frame, like a new crater.
                bowls.Add(new KeyValuePair<GameObject, float>(go, slide));
                craterShallow[go] = slide;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Earth();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
                craters.Add(go);
            }

            foreach (var stain in saved.GetNodes("STAIN"))
            {
                var kg = Floats(stain.GetValue("kg"));
                var burnt = Floats(stain.GetValue("burnt"));
                var s = new Stain();
                // A fresh key, so new spills join a restored stain only by falling within 2 m of
                // it.
                s.key = new object();
                s.at = V3(stain.GetValue("at"));
                s.up = V3(stain.GetValue("up"));
                s.kg = kg.Length != 0 ? kg[0] : 0f;
                s.burnt = burnt.Length != 0 ? burnt[0] : 0f;
                s.lit = stain.GetValue("lit") == "True";
                s.paved = stain.GetValue("paved") == "True";
                s.id = stainIds++;
                s.go = new GameObject("Fragmentation fuel stain") { layer = 15 };
                s.go.transform.SetParent(t, false);
                s.go.AddComponent<MeshFilter>().sharedMesh =
                    s.mesh = NewMesh("Fragmentation fuel stain", false);
                var mr = s.go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = StainPaint();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = true;
                stains.Add(s);
                // Laid at once at the radius its saved kg gives.
                LayStain(s, StainRadius(s));
            }

            Keystone.Kit.Log("Fragmentation",
                "the marks on the ground laid again from the save: "
                + furrows.Count + " scars and scrapes, "
                + craters.Count + " craters, "
                + stains.Count + " stains");
        }

        public static string StainsSaid()
        {
            // Example: one stain of 120 kg on soil drawn at 2.44 m, partly burnt, reads "1 stains;
            // 120 kg spilt, 4.9 m across on soil, alight, 30 kg burnt".
            var said = new StringBuilder(stains.Count + " stains");
            foreach (var s in stains)
            {
                said.Append("; ").Append(s.kg.ToString("F0")).Append(" kg spilt, ")
                    .Append((2f * s.drawn).ToString("F1")).Append(" m across")
                    .Append(s.paved ? " on paving" : " on soil")
                    .Append(s.lit ? ", alight, " + s.burnt.ToString("F0") + " kg burnt" : "");
            }
            return said.ToString();
        }

        /// <summary>
        /// Oldest first, at most 24 after each Track.
        /// </summary>
        private static readonly List<Furrow> furrows = new List<Furrow>();
        /// <summary>
        /// Oldest first, at most 12.
        /// </summary>
        private static readonly List<Stain> stains = new List<Stain>();
        /// <summary>
        /// Counts up for every stain made, and Clear never resets it.
        /// </summary>
        private static int stainIds = 900000;
        /// <summary>
        /// Oldest first, at most 16 after each Crater.
        /// </summary>
        private static readonly List<GameObject> craters = new List<GameObject>();
        /// <summary>
        /// Each crater's slide, kept for Save and removed with the crater.
        /// </summary>
        private static readonly Dictionary<GameObject, float> craterShallow
            = new Dictionary<GameObject, float>();
        /// <summary>
        /// Each key's latest furrow. Entries are only replaced by Track or emptied by Clear.
        /// </summary>
        private static readonly Dictionary<object, Furrow> open
            = new Dictionary<object, Furrow>();

        /// <summary>
        /// Stations across the soil furrow, in half widths.
        /// </summary>
        private static readonly float[] Across = { -2.0f, -1.44f, -1.27f, -1.12f,
            -1.00f, -0.50f, 0f, 0.50f, 1.00f, 1.12f, 1.27f, 1.44f, 2.0f };

        /// <summary>
        /// How far each station is raised by the bank height.
        /// </summary>
        private static readonly float[] Rise = { 0f, 0.3f, 1f, 0.55f, 0f, 0f, 0f, 0f, 0f,
            0.55f, 1f, 0.3f, 0f };

        /// <summary>
        /// Where each station lies across the earth texture.
        /// </summary>
        private static readonly float[] TexU = { 0f, 0.14f, 0.1825f, 0.22f,
            0.25f, 0.375f, 0.5f, 0.625f, 0.75f, 0.78f, 0.8175f, 0.86f, 1f };

        /// <summary>
        /// Points across the paved scrape in half widths, wider than the soil strip and without
        /// banks.
        /// </summary>
        private static readonly float[] AcrossScrape = { -1.75f, -1.3f, -1.08f,
            -0.9f, -0.55f, 0f, 0.55f, 0.9f, 1.08f, 1.3f, 1.75f };

        /// <summary>
        /// Craters waiting for Step to build their bowl, with the slide to build it with.
        /// </summary>
        private static readonly List<KeyValuePair<GameObject, float>> bowls
            = new List<KeyValuePair<GameObject, float>>();
        // Build runs for every furrow, so its lists are reused across calls.
        private static readonly List<Vector3> buildV = new List<Vector3>();
        private static readonly List<Vector2> buildUV = new List<Vector2>();
        private static readonly List<int> buildTris = new List<int>();
        // The ground under the last stations of a soil furrow, read each build.
        private static readonly float[] endLifts = new float[Across.Length];
        /// <summary>
        /// Scratch widths for Graded, grown when a furrow is longer than the buffer.
        /// </summary>
        private static float[] graded = new float[64];

        /// <summary>
        /// Furrow meshes are marked dynamic because they are rewritten on each rebuild, while stain
        /// meshes are not.
        /// </summary>
        private static Mesh NewMesh(string name, bool dynamic)
        {
            var m = new Mesh();
            m.name = name;
            if (dynamic) m.MarkDynamic();
            return m;
        }

        /// <summary>
        /// One running mark. The station lists run in parallel, one entry per station in root
        /// space, and Track and Restore always add to all eight together.
        /// </summary>
        private sealed class Furrow
        {
            public object key;
            public GameObject go;
            public Mesh mesh;
            /// <summary>
            /// World position of the newest station, which Track measures the next survey from.
            /// </summary>
            public Vector3 lastWorld;
            public float lastTime;
            public bool paved;
            public bool dirty;
            public float layer;
            public int seed;
            public readonly List<Vector3> at = new List<Vector3>();
            public readonly List<Vector3> side = new List<Vector3>();
            public readonly List<Vector3> up = new List<Vector3>();
            public readonly List<float> width = new List<float>();
            public readonly List<float> deep = new List<float>();
            public readonly List<float> run = new List<float>();
            public readonly List<float> turns = new List<float>();
            /// <summary>
            /// Cached ground heights per station. null means not yet cast, and so does a station
            /// still kept near the end of a soil furrow.
            /// </summary>
            public readonly List<float[]> lift = new List<float[]>();
            /// <summary>
            /// Replaced by 0.4 or 0.8 when Track or Restore creates the furrow.
            /// </summary>
            public float spacing = Coarse;
        }

        /// <summary>
        /// One fuel stain: kg is all fuel spilt into it, burnt what Burning has taken, drawn the
        /// radius last laid.
        /// </summary>
        private sealed class Stain
        {
            public object key;
            public GameObject go;
            public Mesh mesh;
            public Vector3 at;
            public Vector3 up;
            public float kg;
            public float burnt;
            public float drawn;
            public bool lit;
            public bool paved;
            public int id;
        }
    }
}
