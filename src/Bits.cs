/*
 * Simulates up to Most loose fragments on the CPU (metal, paint, foil, bolts, earth and six
 * recolourable paint kinds) and draws them through one mesh-mode ParticleSystem per kind. Emit
 * fills a fixed array of Bit structs and drops the oldest bits when it is full. Step, called each
 * frame, moves flying bits under gravity and air drag, resolves contact against a ground plane
 * stored in each bit, and rewrites particle buffers only for kinds that changed. Ground planes
 * come from downward raycasts that share one per-Step budget; Slide, Rest, Seek, Ray and Ahead all
 * spend from it and record the first starved bit, so the next Step starts there. All state is
 * static: Ready builds the systems and hooks the floating-origin event, Shifted keeps positions in
 * step with origin moves, and Clear tears everything down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    public static class Bits
    {
        /// <summary>
        /// Kind values double as indices into systems, buffers, changed and gone. Values from
        /// SkinFirst up to Kinds-1 are unnamed paint-skin slots, which Skin hands out as casts of
        /// those numbers.
        /// </summary>
        public enum Kind
        {
            Metal,
            Paint,
            Burnt,
            Foil,
            Bolt,
            Clod,
            Turf,
        }

        /// <summary>
        /// Skin slots follow the last named kind, so with seven named kinds the slots are 7 to 12
        /// and Kinds is 13.
        /// </summary>
        private const int SkinFirst = (int)Kind.Turf + 1;
        private const int Skins = 6;
        internal const int Kinds = SkinFirst + Skins;
        /// <summary>
        /// Per skin slot: its colour, whether it is handed out, a scratch flag Skin uses when
        /// recycling, and the material whose colour Skin sets.
        /// </summary>
        private static readonly Color[] skinColour = new Color[Skins];
        private static readonly bool[] skinUsed = new bool[Skins];
        private static readonly bool[] skinHeld = new bool[Skins];
        private static readonly Material[] skinMats = new Material[Skins];

        public static float TestPaint;

        /// <summary>
        /// One fragment. at, v and w are world position, velocity and spin in rad/s. ground and up
        /// describe the plane last found below it, and sampledAt is where a ray last measured that
        /// plane, so the horizontal distance from it tells how stale the plane is. down means
        /// resting, felt that a real ray set the plane, sure that a resting bit's ground was
        /// confirmed, ahead that a landing prediction was tried, and aheadFound that the plane came
        /// from one.
        /// </summary>
        private struct Bit
        {
            public Vector3 at;
            public Vector3 v;
            public Vector3 w;
            public Vector3 ground;
            public Vector3 up;
            public Vector3 sampledAt;
            public Vector3 euler;
            public Quaternion turn;
            public float size;
            public float age;
            public float life;
            public float smoke;
            public float fire;
            public float drag;
            public float mu;
            public byte kind;
            public bool down;
            public bool felt;
            public bool sure;
            public bool ahead;
            public bool aheadFound;
            public int id;
        }

        /// <summary>
        /// count is the number of live bits at the front of all. ids gives each emitted bit a
        /// rising id, used as particle seed and as the key passed to Smoking's callback.
        /// </summary>
        private static int count;
        private static int ids;
        private static int flightRays;
        internal const int Most = 900;
        private static readonly Bit[] all = new Bit[Most];
        /// <summary>
        /// rays counts raycasts spent this Step against rayBudget. current is the index Step is
        /// processing, so Slide and Rest can record it in denied.
        /// </summary>
        private static int rays;
        private static int current;
        private static int rayTurn;

        /// <summary>
        /// Coulomb selects friction sliding on ray-refreshed ground; when false, Step uses a simple
        /// bounce onto the plane found at emission.
        /// </summary>
        public static bool Coulomb = true;
        public static float GripPaved = 0.4f;
        public static float GripSoil = 0.7f;
        public static float GripEarth = 0.9f;
        public static float GripMetal = 0.45f;
        public static float GripBolt = 0.4f;
        public static float GripFoil = 0.6f;
        public static float GripTimes = 1f;
        public static float BounceMetal = 0.3f;
        public static float BounceBolt = 0.45f;
        public static float BounceSoft = 0.05f;
        public static float RestSpeed = 0.3f;
        public static float Settle = 0.4f;
        public static float Touch = 0.02f;
        public static float SpinDamp = 4f;
        public static float LieRate = 6f;
        public static bool Drag = true;
        public static int RaysPerFrame = 8;
        public static float Refind = 10f;
        public static float RaySlope = 0.7f;
        public static int FlightRays = 6;
        public static float FlightFrom = 20f;
        public static bool FirstTouch = true;
        public static int FirstRays = 4;
        public static float RaysFor = 30f;
        public static float RefindSloped = 3f;
        public static float FirstAhead = 1f;
        public static float AheadNear = 1.5f;
        /// <summary>
        /// rayBudget is recomputed at each Step. denied holds the first index this Step that wanted
        /// a ray after the budget ran out. changed marks kinds whose particle buffers must be
        /// rewritten, and gone marks kinds that lost bits in Drop so Step rebuilds them.
        /// </summary>
        private static int rayBudget = RaysPerFrame;
        private static int denied = -1;
        private static readonly bool[] changed = new bool[Kinds];
        private static readonly bool[] gone = new bool[Kinds];

        /// <summary>
        /// Per kind: its particle system, a buffer of Most particles, and how many particles are
        /// currently set. shifted forces a rebuild after an origin shift.
        /// </summary>
        private static ParticleSystem[] systems;
        private static ParticleSystem.Particle[][] buffers;
        private static int[] shown;
        private static bool shifted;
        private static GameObject root;
        private static bool hooked;
        /// <summary>
        /// While set, Emit adds nothing.
        /// </summary>
        public static bool TestNone;
        /// <summary>
        /// Scratch space for Drop and Oldest: up to DropMost candidate indices and their ages.
        /// </summary>
        private const int DropMost = 32;
        private static readonly int[] dropAt = new int[DropMost];
        private static readonly float[] dropAge = new float[DropMost];
        private static Ears ears;
        private static Texture2D turfTexture;

        /// <summary>
        /// Friction coefficient for a spot of ground, meant for Emit's grip argument. Paved ground
        /// gives GripPaved, soft ground GripSoil times f.Friction, and hard ground GripPaved times
        /// f.Grip; for example a Grip of 1.5 gives 0.6. A null feel gives -1, which Slide reads as
        /// "use the kind's own grip".
        /// </summary>
        public static float Grip(Ground.Feel f, bool paved)
        {
            if (paved) return GripPaved;
            if (f == null) return -1f;
            if (!f.Hard) return GripSoil * f.Friction;
            return GripPaved * f.Grip;
        }

        /// <summary>
        /// Default friction coefficient per kind, used when a bit's mu is negative. Earth clumps
        /// grip most.
        /// </summary>
        private static float GripOf(byte kind)
        {
            switch ((Kind)kind)
            {
                case Kind.Bolt: return GripBolt;
                case Kind.Foil: return GripFoil;
                case Kind.Clod:
                case Kind.Turf: return GripEarth;
                default: return GripMetal;
            }
        }

        /// <summary>
        /// Restitution: the fraction of normal speed kept after an impact in Slide. Soft kinds
        /// barely bounce.
        /// </summary>
        private static float BounceOf(byte kind)
        {
            switch ((Kind)kind)
            {
                case Kind.Bolt: return BounceBolt;
                case Kind.Foil:
                case Kind.Clod:
                case Kind.Turf: return BounceSoft;
                default: return BounceMetal;
            }
        }

        /// <summary>
        /// Flat kinds are laid to match the ground when they rest: Metal, Paint, Burnt, Foil and
        /// every skin slot. Bolt, Clod and Turf keep their tumbled orientation and are only lifted
        /// to height.
        /// </summary>
        private static bool Flat(byte kind)
        {
            return kind <= (int)Kind.Foil || kind >= SkinFirst;
        }

        /// <summary>
        /// One-line summary: for each skin slot in use, how many live bits carry it and its RGB,
        /// then the count of plain Paint bits. Live bits are scanned once per slot.
        /// </summary>
        internal static string SaySkins()
        {
            var s = new System.Text.StringBuilder("shreds of paint:");
            for (int i = 0; i < Skins; i++)
            {
                if (!skinUsed[i]) continue;
                int n = 0;
                for (int j = 0; j < count; j++)
                    if (all[j].kind == SkinFirst + i) ++n;
                s.Append(' ').Append(n).Append(" in ").Append(skinColour[i].r.ToString("F2"))
                    .Append(',').Append(skinColour[i].g.ToString("F2")).Append(',')
                    .Append(skinColour[i].b.ToString("F2")).Append(';');
            }
            int grey = 0;
            for (int j = 0; j < count; j++)
                if (all[j].kind == (int)Kind.Paint) ++grey;
            return s.Append(' ').Append(grey).Append(" in the old grey").ToString();
        }

        /// <summary>
        /// Maps a colour to a skin kind and reuses a slot whose colour is close enough. Otherwise
        /// it claims a free slot, recycling any slot that no live bit carries.
        /// </summary>
        public static Kind Skin(Color c)
        {
            Ready();
            int near = -1;
            float gap = float.MaxValue;
            for (int i = 0; i < Skins; i++)
            {
                if (!skinUsed[i]) continue;
                float dr = c.r - skinColour[i].r, dg = c.g - skinColour[i].g, db = c.b - skinColour[i].b;
                float d = dr * dr + dg * dg + db * db;
                if (d < gap) { gap = d; near = i; }
            }
            // Reuse when the squared RGB distance is under 0.01. For example, (0.5,0.5,0.5)
            // against (0.55,0.55,0.55) gives 0.0075 and matches.
            if (near >= 0 && gap < 0.01f) return (Kind)(SkinFirst + near);
            // When no slot is free, every slot held by no live bit is released, and the first of
            // those becomes the spare.
            int spare = Array.IndexOf(skinUsed, false);
            if (spare < 0)
            {
                for (int i = 0; i < Skins; i++) skinHeld[i] = false;
                for (int i = 0; i < count; i++)
                {
                    int k = all[i].kind - SkinFirst;
                    if (k >= 0) skinHeld[k] = true;
                }
                for (int i = 0; i < Skins; i++)
                {
                    if (skinHeld[i]) continue;
                    skinUsed[i] = false;
                    if (spare < 0) spare = i;
                }
            }
            // All six slots are held by live bits, so the colour takes the nearest slot, and its
            // existing bits keep their colour.
            if (spare < 0) return (Kind)(SkinFirst + near);
            skinUsed[spare] = true;
            skinColour[spare] = c;
            // The colour is divided by 0.9, the mean of the speckle texture (levels 0.8 to 1.0),
            // so a textured shard averages out to c. Ready has run above, so the material exists.
            if (skinMats[spare] != null)
                skinMats[spare].color = new Color(c.r / 0.9f, c.g / 0.9f, c.b / 0.9f, 1f);
            return (Kind)(SkinFirst + spare);
        }

        public static int Count { get { return count; } }

        private static Color soil = new Color(0.30f, 0.24f, 0.16f);
        private static Color turf = new Color(0.30f, 0.34f, 0.14f);

        /// <summary>
        /// Sets the soil and grass colours. The turf texture gets soil darkened by 0.85 in pixel 0
        /// and grass in pixel 1, and the clod material takes the soil colour. Before Ready has run,
        /// only the stored colours change, and TurfTexture and Ready pick them up later.
        /// </summary>
        public static void Earth(Color c, Color grass)
        {
            soil = c;
            turf = grass;
            if (turfTexture != null)
            {
                turfTexture.SetPixels(new[] { soil * 0.85f, turf });
                turfTexture.Apply();
            }
            if (systems == null) return;
            var ps = systems[(int)Kind.Clod];
            if (ps != null)
            {
                var clods = ps.GetComponent<ParticleSystemRenderer>();
                if (clods != null && clods.sharedMaterial != null) clods.sharedMaterial.color = c;
            }
        }

        /// <summary>
        /// Spawns about n bits around at, moving at v plus a random spread, sized between smallest
        /// and biggest. burning is the chance each bit burns, smoking the smoke strength, upward an
        /// extra push along local up, and grip a friction coefficient (negative means the kind's
        /// default).
        /// </summary>
        public static void Emit(Vector3 at, Vector3 v, float spread, int n,
            float smallest, float biggest, Kind kind, float burning, float smoking,
            float upward = 0, float grip = -1f)
        {
            if (n <= 0 || TestNone) return;
            bool earthy = kind == Kind.Clod || kind == Kind.Turf;
            // For bits of 5 mm or more, the count goes through Frag.Times with the earth or bit
            // setting, and the result may be zero.
            if (biggest >= 0.005f)
            {
                n = Frag.Times(n, Frag.Times(earthy ? Frag.EarthCount : Frag.BitCount));
                if (n <= 0) return;
            }
            if (!earthy && biggest >= 0.005f)
            {
                // Non-earth bits of that size come fewer and larger. n/2.5 is rounded at random so
                // the mean holds: n=7 gives 2.8, so 3 bits with chance 0.8 and 2 otherwise.
                // smallest doubles and biggest grows by half.
                float want = n / 2.5f;
                n = (int)want + (UnityEngine.Random.value < want - (int)want ? 1 : 0);
                if (n <= 0) return;
                smallest *= 2f;
                biggest *= 1.5f;
            }
            Ready();
            // One downward search finds ground shared by every bit of this call: first from 3 m
            // above over 400 m, then from 50 m above over 450 m. If both miss, the plane sits 200
            // m below at, level with the body's up.
            CelestialBody body = FlightGlobals.currentMainBody;
            Vector3 sky = body != null ? (Vector3)FlightGlobals.getUpAxis(body, at) : Vector3.up;
            Vector3 g = at - sky * 200f;
            RaycastHit hit;
            if (Physics.Raycast(at + sky * 3f, -sky, out hit, 400f, 32768, QueryTriggerInteraction.Ignore) ||
                Physics.Raycast(at + sky * 50f, -sky, out hit, 450f, 32768, QueryTriggerInteraction.Ignore))
            {
                // Paved ground gives non-earth bits the paved grip unless Ground.Lawn reports lawn
                // there, which TellLawn switches on. The hit normal replaces up only within 60
                // degrees of it (dot at least 0.5), so walls are not taken as floor.
                if (!earthy && Crashes.Paved(hit.collider)
                    && !(Crashes.TellLawn && Ground.Lawn(hit.point, sky))) grip = GripPaved;
                g = hit.point;
                if (Vector3.Dot(hit.normal, sky) >= 0.5f) sky = hit.normal;
            }
            // Sizes follow a power law cut to [smallest, biggest]: size = smallest·(1 − u(1 −
            // cut))^(−1/1.6) with cut = (smallest/biggest)^1.6, so u=0 gives smallest and u=1
            // gives biggest. With smallest 0.01, biggest 0.1 and u=0.5, cut≈0.025 and size≈0.015,
            // so most bits sit near the small end.
            const float squash = 1.6f;
            float lo = Mathf.Clamp01(smallest / Mathf.Max(biggest, 0.001f));
            float cut = Mathf.Pow(lo, squash);
            // Make room up front; the Drop(1) inside the loop still covers n larger than Most.
            if (count + n > Most) Drop(count + n - Most);
            for (int i = 0; i < n; i++)
            {
                if (count >= Most) Drop(1);
                ref Bit b = ref all[count++];
                b.id = ++ids;
                // Start position is jittered within a radius of min(0.6, 2·biggest), and the spin
                // is 4 to 25 rad/s about a random axis.
                b.at = at + UnityEngine.Random.insideUnitSphere * Mathf.Min(0.6f, biggest * 2f);
                b.v = v + UnityEngine.Random.insideUnitSphere * spread + sky * (upward * UnityEngine.Random.Range(0.3f, 1f));
                b.w = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(4f, 25f);
                b.turn = UnityEngine.Random.rotation;
                b.euler = b.turn.eulerAngles;
                b.ground = g;
                b.up = sky;
                b.sampledAt = g;
                b.size = smallest * Mathf.Pow(1f - UnityEngine.Random.value * (1f - cut), -1f / squash);
                b.size = Mathf.Min(b.size, biggest);
                b.kind = (byte)kind;
                // Drag grows as size shrinks, with sizes under 0.02 treated as 0.02. Foil of size
                // 0.05 gets 2.5/0.05·0.02+0.6 = 1.6, metal of size 0.05 gets 0.12/0.05·0.05 =
                // 0.12, and earth a fixed 0.02.
                b.drag = kind == Kind.Foil ? 2.5f / Mathf.Max(0.02f, b.size) * 0.02f + 0.6f
                    : earthy ? 0.02f
                    : 0.12f / Mathf.Max(0.02f, b.size) * 0.05f;
                b.age = 0;
                b.life = earthy ? UnityEngine.Random.Range(60f, 100f) : UnityEngine.Random.Range(45f, 90f);
                // With probability burning, a bit burns for 2 to 7 s. Step counts this down, and
                // Smoking reports it.
                b.fire = UnityEngine.Random.value < burning ? UnityEngine.Random.Range(2f, 7f) : 0;
                b.smoke = smoking * UnityEngine.Random.Range(0.6f, 1.2f);
                b.mu = grip;
                b.down = b.felt = b.sure = b.ahead = b.aheadFound = false;
            }
        }

        /// <summary>
        /// Removes m bits, oldest resting ones first and then oldest flying ones, in batches of up
        /// to DropMost. Each batch's indices are sorted ascending, then removed from the highest
        /// down by swapping in the last live bit. The bit moved in therefore is never one still
        /// waiting, because every higher scheduled index is already gone. Each removed kind is
        /// flagged gone, and the loop stops when no candidate remains.
        /// </summary>
        private static void Drop(int m)
        {
            while (m > 0 && count > 0)
            {
                int take = Mathf.Min(m, DropMost), from = Oldest(take, true, 0);
                if (from < take) from = Oldest(take, false, from);
                for (int i = 1; i < from; i++)
                {
                    int at = dropAt[i];
                    int j = i;
                    for (; j > 0 && dropAt[j - 1] > at; j--) dropAt[j] = dropAt[j - 1];
                    dropAt[j] = at;
                }
                for (int i = from - 1; i >= 0; i--)
                {
                    int drop = dropAt[i];
                    gone[all[drop].kind] = true;
                    all[drop] = all[--count];
                }
                m -= from;
                if (from == 0) break;
            }
        }

        /// <summary>
        /// Scans live bits whose down equals resting and keeps the oldest in slots from to take-1,
        /// ordered by age descending. Slots below from, filled by an earlier pass, are untouched,
        /// so resting picks keep priority. Returns the number of slots filled. Once full, a bit
        /// enters only if strictly older than the last entry, then sinks to its place.
        /// </summary>
        private static int Oldest(int take, bool resting, int from)
        {
            int seen = from;
            for (int i = 0; i < count; i++)
            {
                if (all[i].down != resting) continue;
                float age = all[i].age;
                if (seen == take && age <= dropAge[take - 1]) continue;
                int j = seen == take ? take - 1 : seen++;
                for (; j > from && dropAge[j - 1] < age; j--)
                {
                    dropAge[j] = dropAge[j - 1];
                    dropAt[j] = dropAt[j - 1];
                }
                dropAge[j] = age;
                dropAt[j] = i;
            }
            return seen;
        }

        /// <summary>
        /// Advances every bit by dt and pushes the results to the particle systems. Until Ready has
        /// built systems it does nothing.
        /// </summary>
        public static void Step(float dt)
        {
            if (systems == null) return;
            // With no bits left, empty every system still showing particles.
            if (count == 0)
            {
                for (int k = 0; k < Kinds; k++)
                {
                    if (shown[k] <= 0) continue;
                    systems[k].SetParticles(buffers[k], 0);
                    shown[k] = 0;
                }
                return;
            }
            CelestialBody body = FlightGlobals.currentMainBody;
            // Gravity and air density are sampled once, at the first bit, and used for every bit.
            Vector3 gravity = body != null ? (Vector3)FlightGlobals.getGeeForceAtPosition(all[0].at, body) : Vector3.down * 9.81f;
            Vector3 sky = gravity.sqrMagnitude > 1e-6f ? -gravity.normalized : Vector3.up;
            float thick = 0;
            if (Drag && body != null && body.atmosphere)
            {
                // thick is density relative to 1.225 kg/m³, sea-level air, so 1 means sea-level
                // air.
                double pressure = FlightGlobals.getStaticPressure(all[0].at, body);
                if (pressure > 0)
                    thick = (float)FlightGlobals.getAtmDensity(pressure,
                        FlightGlobals.getExternalTemperature(all[0].at, body), body) / 1.225f;
            }
            rays = flightRays = 0;
            // With FirstTouch, the budget is RaysPerFrame·dt·RaysFor rounded and clamped to
            // [RaysPerFrame, 4·RaysPerFrame]. With defaults 8 and 30, dt 0.02 gives 4.8, which
            // rounds to 5 and is raised to 8, and dt 0.1 gives 24.
            rayBudget = FirstTouch
                ? Mathf.Clamp(Mathf.RoundToInt(RaysPerFrame * dt * Mathf.Max(1f, RaysFor)), RaysPerFrame, RaysPerFrame * 4)
                : RaysPerFrame;
            // Kinds touched by an origin shift or by Drop since the last Step are redrawn, and
            // their flags are cleared for the next one.
            for (int k = 0; k < Kinds; k++)
            {
                changed[k] = shifted || gone[k];
                gone[k] = false;
            }
            shifted = false;
            // Resting bits not yet sure get a confirming ray while the budget lasts, before the
            // main walk spends it. Bits about to expire are skipped.
            if (Coulomb)
            {
                for (int i = 0; i < count && rays < rayBudget; i++)
                {
                    ref Bit b = ref all[i];
                    if (!b.down || b.sure || b.age + dt > b.life) continue;
                    Seek(ref b, sky);
                    changed[b.kind] = true;
                }
            }
            // The walk runs backward from start and wraps: start, start−1, …, 0, mine−1, …,
            // start+1. The first bit denied a ray becomes the next Step's start and so gets first
            // claim.
            int mine = count;
            int start = rayTurn < mine ? rayTurn : mine - 1;
            denied = -1;
            bool expired = false;
            for (int step = 0; step < mine; step++)
            {
                int i = start - step;
                if (i < 0) i += mine;
                ref Bit b = ref all[i];
                current = i;
                b.age += dt;
                // Expired bits are only flagged here; removing them after the loop keeps indices
                // stable during the walk.
                if (b.age > b.life)
                {
                    changed[b.kind] = true;
                    expired = true;
                    continue;
                }
                if (b.fire > 0) b.fire -= dt;
                // Resting bits don't move, and their kind is redrawn only while they fade in their
                // last 1.5 s.
                if (b.down)
                {
                    if (b.life - b.age < 1.5f) changed[b.kind] = true;
                    continue;
                }
                changed[b.kind] = true;
                b.v += gravity * dt;
                // Velocity is divided by 1 + drag·thick·|v|·dt·0.1, a speed-squared drag that can
                // slow the bit but not reverse it. For example, drag 0.12, thick 1, |v| 50 and dt
                // 0.02 give a factor of 1/1.012.
                if (thick > 0) b.v *= 1f / (1f + b.drag * thick * b.v.magnitude * dt * 0.1f);
                Vector3 before = b.at;
                b.at += b.v * dt;
                if (b.w.sqrMagnitude > 1e-4f)
                    b.turn = Quaternion.AngleAxis(b.w.magnitude * dt * Mathf.Rad2Deg, b.w.normalized) * b.turn;
                // h is the bit's height above its plane less 0.3·size, the height its centre rests
                // at. In Coulomb mode, anything below Touch counts as contact.
                float h = Vector3.Dot(b.at - b.ground, b.up) - b.size * 0.3f;
                // Once a flying bit has moved more than FlightFrom horizontally from where its
                // plane was measured, a linecast along this step's path refreshes the plane. This
                // happens at most FlightRays times per Step and does not count against rayBudget.
                if (Coulomb && h >= Touch && flightRays < FlightRays
                    && Vector3.ProjectOnPlane(b.at - b.sampledAt, b.up).sqrMagnitude > FlightFrom * FlightFrom)
                {
                    ++flightRays;
                    RaycastHit hit;
                    if (Physics.Linecast(before, b.at, out hit, 32768, QueryTriggerInteraction.Ignore)
                        && Vector3.Dot(hit.normal, sky) >= 0.5f)
                    {
                        b.ground = hit.point;
                        b.up = hit.normal;
                        b.sampledAt = hit.point;
                        b.felt = true;
                        h = Vector3.Dot(b.at - b.ground, b.up) - b.size * 0.3f;
                    }
                }
                // A bit falling toward a plane no ray has set tries once to raycast where it will
                // land, allowed FirstRays beyond the budget.
                if (Coulomb && FirstTouch && !b.felt && !b.ahead && h >= Touch
                    && Vector3.Dot(b.v, b.up) < 0f && rays < rayBudget + FirstRays)
                    h = Ahead(ref b, h, gravity, sky);
                // Coulomb contact starts at Touch above the plane; the plain model reacts only on
                // penetration.
                if (Coulomb ? h < Touch : h < 0f)
                {
                    if (Coulomb) Slide(ref b, h, gravity, sky, dt);
                    else
                    {
                        b.at -= b.up * h;
                        float down = Vector3.Dot(b.v, b.up);
                        if (down < 0)
                        {
                            bool soft = b.kind == (int)Kind.Clod || b.kind == (int)Kind.Turf;
                            b.v -= b.up * down * (soft ? 1.05f : 1.25f);
                            b.v *= soft ? 0.25f : 0.5f;
                            b.w *= 0.5f;
                        }
                        if (b.v.sqrMagnitude < 1.5f)
                        {
                            b.down = true;
                            b.v = Vector3.zero;
                            b.w = Vector3.zero;
                        }
                    }
                }
                b.euler = b.turn.eulerAngles;
            }
            // Swap-remove from the end backward, so the bit moved into a slot has already been
            // tested.
            if (expired)
            {
                for (int i = count - 1; i >= 0; i--)
                    if (all[i].age > all[i].life) all[i] = all[--count];
            }
            // Next start is the first denied bit, or else the same start again.
            rayTurn = denied >= 0 ? denied : start;
            // Only changed kinds are rebuilt: their counts reset and every live bit of those kinds
            // is written anew. Unchanged kinds keep the particles set last time.
            for (int k = 0; k < Kinds; k++) if (changed[k]) shown[k] = 0;
            for (int i = 0; i < count; i++)
            {
                ref Bit b = ref all[i];
                int kind = b.kind;
                if (!changed[kind]) continue;
                var p = buffers[kind];
                int slot = shown[kind]++;
                // Size shrinks linearly over the last 1.5 s of life, so with 0.75 s left the
                // particle is drawn at half size.
                float fade = b.life - b.age < 1.5f ? (b.life - b.age) / 1.5f : 1f;
                p[slot].position = b.at;
                p[slot].rotation3D = b.euler;
                p[slot].startSize = b.size * 2f * fade;
                p[slot].startColor = Color.white;
                // A long lifetime and zero velocity keep the particle system from expiring or
                // moving particles, so only Step places them. Using the id as seed keeps each
                // particle's randomness stable across rebuilds.
                p[slot].startLifetime = 1000f;
                p[slot].remainingLifetime = 999f;
                p[slot].randomSeed = (uint)b.id;
                p[slot].velocity = Vector3.zero;
                p[slot].angularVelocity3D = Vector3.zero;
            }
            for (int k = 0; k < Kinds; k++)
                if (changed[k]) systems[k].SetParticles(buffers[k], shown[k]);
        }

        /// <summary>
        /// Coulomb contact response, called when h is below Touch. It may first refresh the plane,
        /// then splits velocity into normal and tangential parts and applies an impact, sustained
        /// friction or nothing, and rests the bit once it is slow.
        /// </summary>
        private static void Slide(ref Bit b, float h, Vector3 gravity, Vector3 sky, float dt)
        {
            // fetch is how far a bit may slide over its stored plane before another ray. It is
            // Refind normally, RefindSloped on planes tilted more than about 14 degrees (up·sky <
            // 0.97) when FirstTouch is on, and AheadNear once a bit has sunk below a predicted
            // plane.
            float fetch = FirstTouch && Vector3.Dot(b.up, sky) < 0.97f ? Mathf.Min(Refind, RefindSloped) : Refind;
            // A bit on its first contact or on a predicted plane may spend the FirstRays allowance
            // beyond the budget.
            bool found = !b.felt || b.aheadFound;
            if (h < 0 && b.aheadFound) fetch = Mathf.Min(fetch, AheadNear);
            if (h < 0 && (!b.felt || Vector3.ProjectOnPlane(b.at - b.ground, b.up).sqrMagnitude > fetch * fetch))
            {
                if (rays < rayBudget || (FirstTouch && found && rays < rayBudget + FirstRays))
                {
                    b.felt = true;
                    b.aheadFound = false;
                    if (Ray(ref b, sky))
                    {
                        h = Vector3.Dot(b.at - b.ground, b.up) - b.size * 0.3f;
                        // If the new plane leaves the bit above Touch, it is still flying and has
                        // no contact this step.
                        if (h >= Touch) return;
                    }
                }
                else if (denied < 0) denied = current;
            }
            else if (h < 0) b.aheadFound = false;
            if (h < 0) b.at -= b.up * h;
            float vn = Vector3.Dot(b.v, b.up);
            Vector3 vt = b.v - b.up * vn;
            // push is the part of gravity pressing into the plane, zero when the plane faces away.
            // insist is the normal speed that counts as an impact: with push 9.81 and dt 0.02,
            // 1.5·push·dt is 0.29, so Settle (0.4) holds.
            float push = Mathf.Max(0f, -Vector3.Dot(gravity, b.up));
            float mu = (b.mu >= 0 ? b.mu : GripOf(b.kind)) * GripTimes;
            float friction;
            float insist = Mathf.Max(Settle, 1.5f * push * dt);
            // Impact, applied only once the bit has penetrated. The friction impulse is
            // mu(1+bounce)|vn|, spin halves above 1 m/s, and normal speed reverses scaled by
            // bounce, so metal at vn −3 leaves at 0.9.
            if (vn < -insist)
            {
                if (h >= 0) return;
                float bounce = BounceOf(b.kind);
                friction = mu * (1f + bounce) * -vn;
                if (vn < -1f) b.w *= 0.5f;
                vn *= -bounce;
            }
            else if (vn < insist)
            {
                if (h < 0 && vn < 0f) vn = 0f;
                friction = mu * push * dt;
                b.w *= Mathf.Exp(-SpinDamp * dt);
                if (Flat(b.kind))
                {
                    bool over;
                    Quaternion tilt = Lying(b.turn, b.up, out over);
                    b.turn = Quaternion.Slerp(b.turn, tilt, 1f - Mathf.Exp(-LieRate * dt));
                }
            }
            else
            {
                // Leaving the plane faster than insist means no contact.
                return;
            }
            float t = vt.magnitude;
            // Friction shortens the tangential velocity but never reverses it.
            if (t > 1e-6f) vt *= Mathf.Max(0f, t - friction) / t;
            b.v = vt + b.up * vn;
            if (b.v.sqrMagnitude < RestSpeed * RestSpeed)
                Rest(ref b, sky);
        }

        /// <summary>
        /// Stops the bit. A sure bit is simply placed. Otherwise it gets a confirming ray if budget
        /// remains; if not, its index goes to denied, flat kinds lie on the current plane, and sure
        /// stays false so Step's pre-pass seeks later.
        /// </summary>
        private static void Rest(ref Bit b, Vector3 sky)
        {
            b.down = true;
            b.v = Vector3.zero;
            b.w = Vector3.zero;
            if (b.sure)
            {
                Place(ref b);
                return;
            }
            if (rays < rayBudget)
            {
                Seek(ref b, sky);
                return;
            }
            if (denied < 0) denied = current;
            if (Flat(b.kind)) Lay(ref b);
        }

        /// <summary>
        /// Confirms a resting bit's ground once: sure stays set for the bit's life, so later rests
        /// only call Place. old is the bit projected onto its previous plane. If a ray finds ground
        /// more than 5 cm below that point, the bit was resting on nothing and starts falling
        /// again; otherwise it is placed.
        /// </summary>
        private static void Seek(ref Bit b, Vector3 sky)
        {
            b.sure = true;
            Vector3 old = b.at - b.up * Vector3.Dot(b.at - b.ground, b.up);
            if (Ray(ref b, sky))
            {
                b.felt = true;
                if (Vector3.Dot(old - b.ground, b.up) > 0.05f)
                {
                    b.down = false;
                    return;
                }
            }
            Place(ref b);
        }

        /// <summary>
        /// Flat kinds are laid down; others move so the centre sits 0.3·size above the plane.
        /// </summary>
        private static void Place(ref Bit b)
        {
            if (Flat(b.kind)) Lay(ref b);
            else b.at += b.up * (b.size * 0.3f - Vector3.Dot(b.at - b.ground, b.up));
            b.euler = b.turn.eulerAngles;
        }

        /// <summary>
        /// Looks down along sky beneath the bit, widening the search with reach, the horizontal
        /// distance since the last sample. Rays start up to 3 + 0.7·reach above and search 20 +
        /// 0.7·reach + reach²/(2R) below; the last term is how far a sphere's surface drops over
        /// that distance. For example, reach 100 m on a 600 km body adds only 0.008 m. Only
        /// surfaces within 60 degrees of level are accepted. Each ray counts toward rays, and the
        /// taller second ray runs only when high exceeds 3.5.
        /// </summary>
        private static bool Ray(ref Bit b, Vector3 sky)
        {
            ++rays;
            float reach = Vector3.ProjectOnPlane(b.at - b.sampledAt, b.up).magnitude;
            CelestialBody body = FlightGlobals.currentMainBody;
            float swell = body != null && body.Radius > 1 ? reach * reach / (2f * (float)body.Radius) : 0f;
            float high = 3f + RaySlope * reach;
            float deep = 20f + RaySlope * reach + swell;
            RaycastHit hit;
            bool hold = Physics.Raycast(b.at + sky * 3f, -sky, out hit, 3f + deep, 32768, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(hit.normal, sky) >= 0.5f;
            if (!hold && high > 3.5f)
            {
                ++rays;
                hold = Physics.Raycast(b.at + sky * high, -sky, out hit, high + deep, 32768, QueryTriggerInteraction.Ignore)
                    && Vector3.Dot(hit.normal, sky) >= 0.5f;
            }
            if (!hold)
            {
                // On a miss the plane stays, but its anchor moves under the bit, so Slide does not
                // refetch until the bit slides another fetch distance. sampledAt stays put, so the
                // next ray reaches further.
                b.ground = b.at - b.up * Vector3.Dot(b.at - b.ground, b.up);
                return false;
            }
            b.ground = hit.point;
            b.up = hit.normal;
            b.sampledAt = hit.point;
            return true;
        }

        /// <summary>
        /// Predicts where a falling bit meets its stored plane under constant gravity and raycasts
        /// there before contact. Solving h + vn·t + ½·push·t² = 0 gives t; with vn −5, h 2 and push
        /// −9.81, t ≈ 0.31 s. If t exceeds FirstAhead it returns unmarked to retry on a later Step;
        /// otherwise ahead is set, so each bit predicts at most once. A landing point within 2 m of
        /// the last sample keeps the old plane. The ray starts above the bit's own height, and a
        /// plane that would already put the bit below it is refused. Returns the bit's height over
        /// the adopted plane.
        /// </summary>
        private static float Ahead(ref Bit b, float h, Vector3 gravity, Vector3 sky)
        {
            float vn = Vector3.Dot(b.v, b.up), push = Vector3.Dot(gravity, b.up);
            if (push > -0.05f)
            {
                b.ahead = true;
                return h;
            }
            float t = (vn + Mathf.Sqrt(Mathf.Max(0f, vn * vn - 2f * push * h))) / -push;
            if (t > FirstAhead) return h;
            b.ahead = true;
            Vector3 meet = b.at + b.v * t + gravity * (0.5f * t * t);
            meet -= b.up * Vector3.Dot(meet - b.ground, b.up);
            float reach = Vector3.ProjectOnPlane(meet - b.sampledAt, b.up).magnitude;
            if (reach < 2f) return h;
            CelestialBody body = FlightGlobals.currentMainBody;
            float swell = body != null && body.Radius > 1 ? reach * reach / (2f * (float)body.Radius) : 0f;
            float high = 3f + RaySlope * reach;
            float deep = 20f + RaySlope * reach + swell;
            float start = Mathf.Max(3f, Vector3.Dot(b.at - meet, sky) + 0.5f);
            ++rays;
            RaycastHit hit;
            bool hold = Physics.Raycast(meet + sky * start, -sky, out hit, start + deep, 32768, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(hit.normal, sky) >= 0.5f;
            if (!hold && high > start + 0.5f && rays < rayBudget + FirstRays)
            {
                ++rays;
                hold = Physics.Raycast(meet + sky * high, -sky, out hit, high + deep, 32768, QueryTriggerInteraction.Ignore)
                    && Vector3.Dot(hit.normal, sky) >= 0.5f;
            }
            if (!hold) return h;
            float near = Vector3.Dot(b.at - hit.point, hit.normal) - b.size * 0.3f;
            if (near < 0f) return h;
            b.ground = hit.point;
            b.up = hit.normal;
            b.sampledAt = hit.point;
            b.felt = b.aheadFound = true;
            return near;
        }

        /// <summary>
        /// Smallest rotation that turns the bit's local up onto the ground normal, or its local
        /// down if it is upside down (over), so a flat piece lies on whichever face was lower.
        /// </summary>
        private static Quaternion Lying(Quaternion turn, Vector3 up, out bool over)
        {
            Vector3 point = turn * Vector3.up;
            over = Vector3.Dot(point, up) < 0;
            return Quaternion.FromToRotation(over ? -point : point, up) * turn;
        }

        /// <summary>
        /// Aligns the bit to the plane and sets its height: foil 0.25·size, upside-down pieces
        /// 0.1·size, others 0.02·size.
        /// </summary>
        private static void Lay(ref Bit b)
        {
            b.turn = Lying(b.turn, b.up, out bool over);
            float flatness = (b.kind == (int)Kind.Foil ? 0.25f : over ? 0.1f : 0.02f) * b.size;
            b.at += b.up * (flatness - Vector3.Dot(b.at - b.ground, b.up));
            b.euler = b.turn.eulerAngles;
        }

        /// <summary>
        /// Reports smoking or burning bits to say, newest first from the end of the array, at most
        /// most of them. haze is smoke·e^(−age/2.5), so at age 5 it is about 0.135·smoke. Resting
        /// bits report only while burning. The arguments are id, position, velocity, size (at least
        /// 0.06), intensity (at least 0.5 while burning) and fire level fire/3 clamped to 1.
        /// </summary>
        public static void Smoking(Action<int, Vector3, Vector3, float, float, float> say, int most)
        {
            int seen = 0;
            for (int i = count - 1; i >= 0 && seen < most; i--)
            {
                ref Bit b = ref all[i];
                float haze = b.smoke * Mathf.Exp(-b.age / 2.5f);
                bool burning = b.fire > 0;
                if (!burning && (haze < 0.02f || b.down)) continue;
                say(b.id, b.at, b.v, Mathf.Max(0.06f, b.size), burning ? Mathf.Max(0.5f, haze) : haze, burning ? Mathf.Clamp01(b.fire / 3f) : 0f);
                ++seen;
            }
        }

        /// <summary>
        /// Moves every stored world position by the origin offset so bits keep their place in the
        /// world. shifted then makes the next Step redraw all kinds.
        /// </summary>
        private static void Shifted(Vector3d offset, Vector3d nonFrame)
        {
            Vector3 shift = (Vector3)offset;
            for (int i = 0; i < count; i++)
            {
                all[i].at -= shift;
                all[i].ground -= shift;
                all[i].sampledAt -= shift;
            }
            shifted = true;
        }

        /// <summary>
        /// Holds the event handler. Ready and Clear build their delegates from the same instance
        /// and method, and such delegates compare equal, so Remove finds the one Add registered.
        /// </summary>
        private sealed class Ears
        {
            public void Shifted(Vector3d offset, Vector3d nonFrame) { Bits.Shifted(offset, nonFrame); }
        }

        public static void Prepare()
        {
            Ready();
        }

        /// <summary>
        /// Setup that is safe to repeat. The event is hooked once until Clear, and systems are
        /// rebuilt when missing or when root has been destroyed. Rebuilding frees every skin slot.
        /// A failure in Ride is ignored so setup continues.
        /// </summary>
        private static void Ready()
        {
            if (!hooked)
            {
                ears = ears ?? new Ears();
                GameEvents.onFloatingOriginShift.Add(new EventData<Vector3d, Vector3d>.OnEvent(ears.Shifted));
                hooked = true;
            }
            if (systems != null && root != null) return;
            root = new GameObject("Fragmentation bits");
            try { Ride(root.transform); } catch (Exception) { }
            systems = new ParticleSystem[Kinds];
            buffers = new ParticleSystem.Particle[Kinds][];
            shown = new int[Kinds];
            Mesh shard = Shard();
            Mesh bolt = Bolt();
            Mesh clod = Clod(1f);
            Mesh foil = Foil();
            Mesh sod = Sod();
            Make(Kind.Metal, shard, new Color(0.40f, 0.40f, 0.39f), 0.10f);
            Make(Kind.Paint, shard, new Color(0.64f, 0.64f, 0.62f), 0f);
            Make(Kind.Burnt, shard, new Color(0.045f, 0.042f, 0.04f), 0f);
            Make(Kind.Foil, foil, new Color(0.6f, 0.5f, 0.3f), 0.15f);
            Make(Kind.Bolt, bolt, new Color(0.34f, 0.34f, 0.34f), 0.10f);
            Make(Kind.Clod, clod, soil, 0f);
            Make(Kind.Turf, sod, Color.white, 0f);
            for (int i = 0; i < Skins; i++)
            {
                Make((Kind)(SkinFirst + i), shard, Color.white, 0f);
                skinMats[i] = systems[SkinFirst + i].GetComponent<ParticleSystemRenderer>().sharedMaterial;
                skinUsed[i] = false;
            }
            // The turf material is white, so the turf texture's colours show unchanged.
            systems[(int)Kind.Turf].GetComponent<ParticleSystemRenderer>().sharedMaterial.mainTexture = TurfTexture();
        }

        private static void Ride(Transform t)
        {
            Keystone.Motion.RideWithFrame(t);
        }

        /// <summary>
        /// A 2×1 texture, point-filtered and clamped so each u picks exactly one pixel: darkened
        /// soil on the left, grass on the right.
        /// </summary>
        private static Texture2D TurfTexture()
        {
            if (turfTexture != null) return turfTexture;
            turfTexture = new Texture2D(2, 1, TextureFormat.RGB24, false);
            turfTexture.name = "Fragmentation turf";
            turfTexture.wrapMode = TextureWrapMode.Clamp;
            turfTexture.filterMode = FilterMode.Point;
            turfTexture.SetPixels(new[] { soil * 0.85f, turf });
            turfTexture.Apply();
            return turfTexture;
        }

        /// <summary>
        /// A flatter clod (tall 0.4) with one UV per face. Faces whose normal points up more than
        /// about 20 degrees (n.y &gt; 0.35|n|) sample the grass pixel at u 0.75, others the soil
        /// pixel at 0.25. Clod shares no vertices between triangles, so per-face UVs hold.
        /// </summary>
        private static Mesh Sod()
        {
            Mesh m = Clod(0.4f);
            var v = m.vertices;
            var uv = new Vector2[v.Length];
            for (int i = 0; i + 2 < v.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(v[i + 1] - v[i], v[i + 2] - v[i]);
                float top = n.y > 0.35f * n.magnitude ? 0.75f : 0.25f;
                uv[i] = uv[i + 1] = uv[i + 2] = new Vector2(top, 0.5f);
            }
            m.uv = uv;
            m.name = "Fragmentation sod";
            return m;
        }

        /// <summary>
        /// Builds a particle system that never emits and has no gravity or start speed, so
        /// particles appear only through SetParticles. World alignment makes rotation3D a world
        /// rotation, and maxParticles matches the buffer size. The shader is specular when sheen
        /// &gt; 0 and the shader is found, otherwise diffuse. Each kind gets its own material, so
        /// Earth and Skin can recolour one kind.
        /// </summary>
        private static void Make(Kind kind, Mesh mesh, Color colour, float sheen)
        {
            var go = new GameObject("Fragmentation bits " + kind) { layer = 0 };
            go.transform.SetParent(root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSpeed = 0;
            main.gravityModifier = 0;
            main.startRotation3D = true;
            main.maxParticles = Most;
            var emit = ps.emission;
            emit.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Mesh;
            rend.mesh = mesh;
            rend.alignment = ParticleSystemRenderSpace.World;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = true;
            Shader shader = sheen > 0 ? Shader.Find("KSP/Specular") : null;
            shader = shader ?? Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse");
            var mat = new Material(shader);
            mat.name = "Fragmentation bits " + kind;
            mat.color = colour;
            mat.mainTexture = Speckle();
            if (mat.HasProperty("_SpecColor")) mat.SetColor("_SpecColor", new Color(sheen, sheen, sheen));
            if (mat.HasProperty("_Shininess")) mat.SetFloat("_Shininess", 0.08f);
            rend.sharedMaterial = mat;
            ps.Play(false);
            systems[(int)kind] = ps;
            buffers[(int)kind] = new ParticleSystem.Particle[Most];
        }

        private static Texture2D speckle;
        private const float SpeckleMean = 0.9f;

        /// <summary>
        /// Shared 16×16 grey noise with levels 0.8 to 1.0, averaging SpeckleMean. It is created
        /// once and Clear does not destroy it.
        /// </summary>
        private static Texture2D Speckle()
        {
            if (speckle != null) return speckle;
            speckle = new Texture2D(16, 16, TextureFormat.RGB24, false);
            speckle.name = "Fragmentation speckle";
            speckle.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color[16 * 16];
            for (int i = 0; i < pixels.Length; i++)
            {
                float level = 0.8f + 0.2f * UnityEngine.Random.value;
                pixels[i] = new Color(level, level, level);
            }
            speckle.SetPixels(pixels);
            speckle.Apply();
            return speckle;
        }

        /// <summary>
        /// An irregular pentagon plate: radii come from dip, odd corners turn 0.3 rad and rise
        /// 0.04. The ring is copied so the second set, with reversed winding, forms a back face
        /// with its own normals.
        /// </summary>
        private static Mesh Shard()
        {
            var ring = new Vector3[10];
            float[] dip = { 0.50f, 0.32f, 0.45f, 0.28f, 0.40f };
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2f / 5f + (i % 2) * 0.30f;
                ring[i] = ring[i + 5] = new Vector3(Mathf.Cos(a) * dip[i], (i % 2) * 0.04f, Mathf.Sin(a) * dip[i]);
            }
            int[] tri = { 0,2,1, 0,3,2, 0,4,3, 5,6,7, 5,7,8, 5,8,9 };
            var m = new Mesh();
            m.name = "Fragmentation shard";
            m.vertices = ring;
            m.triangles = tri;
            m.uv = new Vector2[ring.Length];
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A 3×3 grid spanning ±0.5 in x and z, with heights from creases. It is built twice with
        /// opposite winding so both faces show.
        /// </summary>
        private static Mesh Foil()
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();
            float[,] creases = { { 0f, 0.12f, -0.05f }, { 0.1f, -0.12f, 0.08f }, { -0.06f, 0.09f, 0f } };
            for (int side = 0; side < 2; side++)
            {
                int first = v.Count;
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 3; x++)
                    {
                        v.Add(new Vector3(x * 0.5f - 0.5f, creases[y, x], y * 0.5f - 0.5f));
                        n.Add(side == 0 ? Vector3.up : Vector3.down);
                    }
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 2; x++)
                    {
                        int at = first + y * 3 + x;
                        if (side == 0) { t.Add(at); t.Add(at + 3); t.Add(at + 1); t.Add(at + 1); t.Add(at + 3); t.Add(at + 4); }
                        else { t.Add(at); t.Add(at + 1); t.Add(at + 3); t.Add(at + 1); t.Add(at + 4); t.Add(at + 3); }
                    }
            }
            var m = new Mesh();
            m.name = "Fragmentation foil";
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetTriangles(t.ToArray(), 0);
            m.uv = new Vector2[v.Count];
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Six quads forming the side of a hexagonal rod of radius 0.18 running along x from −0.5
        /// to 0.5.
        /// </summary>
        private static Mesh Bolt()
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f, b = (i + 1) * Mathf.PI / 3f;
                Vector3 p = new Vector3(0, Mathf.Cos(a) * 0.18f, Mathf.Sin(a) * 0.18f);
                Vector3 q = new Vector3(0, Mathf.Cos(b) * 0.18f, Mathf.Sin(b) * 0.18f);
                int at = v.Count;
                v.Add(p + Vector3.left * 0.5f); v.Add(q + Vector3.left * 0.5f);
                v.Add(q + Vector3.right * 0.5f); v.Add(p + Vector3.right * 0.5f);
                t.Add(at); t.Add(at + 1); t.Add(at + 2); t.Add(at); t.Add(at + 2); t.Add(at + 3);
            }
            var m = new Mesh();
            m.name = "Fragmentation bolt";
            m.SetVertices(v);
            m.SetTriangles(t.ToArray(), 0);
            m.uv = new Vector2[v.Count];
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// An icosahedron with 12 golden-ratio corners and 20 faces. Each corner moves to a random
        /// radius of 0.32 to 0.55 (the division removes its original length), and y is scaled by
        /// 0.75·tall. Vertices are duplicated per face, giving flat shading, and each call makes a
        /// new random shape.
        /// </summary>
        private static Mesh Clod(float tall)
        {
            float g = (1f + Mathf.Sqrt(5f)) / 2f;
            var corner = new[] {
                new Vector3(-1, g, 0), new Vector3(1, g, 0), new Vector3(-1, -g, 0), new Vector3(1, -g, 0),
                new Vector3(0, -1, g), new Vector3(0, 1, g), new Vector3(0, -1, -g), new Vector3(0, 1, -g),
                new Vector3(g, 0, -1), new Vector3(g, 0, 1), new Vector3(-g, 0, -1), new Vector3(-g, 0, 1) };
            int[] face = {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            var angular = new float[12];
            for (int k = 0; k < 12; k++) angular[k] = UnityEngine.Random.Range(0.32f, 0.55f) / corner[k].magnitude;
            var v = new Vector3[face.Length];
            var t = new int[face.Length];
            for (int k = 0; k < face.Length; k++)
            {
                v[k] = Vector3.Scale(corner[face[k]] * angular[face[k]], new Vector3(1f, 0.75f * tall, 1f));
                t[k] = k;
            }
            var m = new Mesh();
            m.name = "Fragmentation clod";
            m.vertices = v;
            m.triangles = t;
            m.uv = new Vector2[v.Length];
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Drops every bit, unhooks the origin-shift event, and destroys the root with its systems,
        /// so the next Ready builds everything afresh.
        /// </summary>
        public static void Clear()
        {
            count = 0;
            if (hooked && ears != null)
            {
                GameEvents.onFloatingOriginShift.Remove(new EventData<Vector3d, Vector3d>.OnEvent(ears.Shifted));
                hooked = false;
            }
            // Ready makes the meshes and materials anew for each set of systems, so they go with it.
            if (systems != null) foreach (var ps in systems)
            {
                var rend = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
                if (rend == null) continue;
                if (rend.sharedMaterial != null) UnityEngine.Object.Destroy(rend.sharedMaterial);
                if (rend.mesh != null) UnityEngine.Object.Destroy(rend.mesh);
            }
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            systems = null;
        }
    }
}
