/*
 * Synthesises crash sound effects, turns them into Unity audio clips and plays them as 3D
 * one-shots and sliding loops at impact points. Prepare builds every raw sample array once on a
 * thread-pool thread and publishes it through `made`. On each call, Frame turns that bank into
 * clips, then asks Keystone once for recorded clips to replace them, and eases each slide loop
 * toward the targets Slide last set. Hit, Splash and Tear pick a random clip of their sort and
 * thin out bursts, using Let's per-kind windows or a splash cooldown, before Play either takes a
 * free voice from a pool of ten or steals the one with least loudness left. Air and Dull scale
 * loudness and low-pass cutoff by static pressure and camera distance, and Play delays each start
 * by distance over the speed of sound.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Keystone;

namespace Fragmentation
{
    public static class Sounds
    {
        /// <summary>
        /// A repeat inside a window must beat the window's loudest so far by this factor: with 1.6
        /// and a loudest of 0.5, a new sound needs more than 0.8.
        /// </summary>
        public static float LouderBy = 1.6f;
        /// <summary>
        /// Most sounds of one kind let through per window, the one that opened it included.
        /// </summary>
        public static int InWindow = 2;
        /// <summary>
        /// Exponent applied to the normalised impact level, floored at 0.1 where used; with 2, a
        /// level of 0.5 becomes 0.25, so weak hits drop away faster.
        /// </summary>
        public static float HitCurve = 2f;

        /// <summary>
        /// Voices for one-shots only, filled up to Voices by Play; slide loops get their own
        /// sources.
        /// </summary>
        static readonly List<AudioSource> pool = new List<AudioSource>();
        /// <summary>
        /// Starts at -1 so the first splash always passes the 0.1 s cooldown.
        /// </summary>
        static float splashAt = -1f;
        /// <summary>
        /// Used only on the main thread for clip choice, pitch jitter and loop start offsets;
        /// synthesis seeds its own Luck instances instead.
        /// </summary>
        static readonly System.Random luck = new System.Random(20261017);
        /// <summary>
        /// Crunches, Clangs and Tears index the window arrays below; Voices caps the one-shot pool.
        /// </summary>
        const int Rate = 44100, Crunches = 0, Clangs = 1, Tears = 2, Voices = 10;
        /// <summary>
        /// Window length in seconds per kind, in the order crunch, clang, tear.
        /// </summary>
        static readonly float[] windowLength = { 0.06f, 0.12f, 0.08f };
        /// <summary>
        /// -1 makes the first sound of each kind open a fresh window.
        /// </summary>
        static readonly float[] windowAt = { -1f, -1f, -1f };
        static readonly float[] windowLoudest = new float[3];
        static readonly int[] windowHeard = new int[3];

        /// <summary>
        /// Hand-off from the worker thread: null until the whole bank is built, and it stays null
        /// if synthesis threw.
        /// </summary>
        static volatile Bank made;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange so synthesis is queued at most once; nothing in this
        /// class puts it back to 0.
        /// </summary>
        static int asked;
        /// <summary>
        /// Null until Clips runs or a recording arrives; each player checks its array for null
        /// first.
        /// </summary>
        static AudioClip[] crunch, thud, tear, clang, splash;
        static AudioClip pavedLoop, steelLoop, soilLoop;
        static GameObject holder;
        /// <summary>
        /// Where the search for a free voice starts, so voices are taken in turn.
        /// </summary>
        static int next;
        /// <summary>
        /// Makes AskRecorded run once, and only after the made clips exist.
        /// </summary>
        static bool recordedAsked;

        /// <summary>
        /// Raw mono samples at Rate; Clips later wraps them in AudioClips on the main thread.
        /// </summary>
        sealed class Bank
        {
            public float[][] crunch, thud, tear, clang, splash;
            public float[] paved, steel, soil;
        }

        static bool Wanted
        {
            // True only when Frag.On and Frag.Heard are both non-null and both evaluate true.
            get { return Frag.On != null && Frag.On && Frag.Heard != null && Frag.Heard; }
        }

        public static void Prepare()
        {
            // Exchange returns the old value, so only the first caller to see 0 queues work; calls
            // while sound is not wanted leave the flag untouched.
            if (!Wanted || Interlocked.Exchange(ref asked, 1) == 1) return;
            // The worker only fills plain float arrays; no Unity object is created here.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Six crunches, four thuds, six tears, four clangs and four splashes.
                    var b = new Bank { crunch = new float[6][], thud = new float[4][], tear = new float[6][], clang = new float[4][], splash = new float[4][] };
                    // Fixed seeds, so each run synthesises the same clips; thud is Crunch's soft
                    // variant.
                    for (var i = 0; i < 6; i++) b.crunch[i] = Crunch(101 + i, false);
                    for (var i = 0; i < 4; i++) b.thud[i] = Crunch(201 + i, true);
                    for (var i = 0; i < 6; i++) b.tear[i] = Tear(301 + i);
                    for (var i = 0; i < 4; i++) b.clang[i] = Clang(401 + i);
                    for (var i = 0; i < 4; i++) b.splash[i] = Splash(601 + i);
                    // Grind kinds: 0 paving, 1 steel, 2 soil.
                    b.paved = Grind(501, 0);
                    b.steel = Grind(502, 1);
                    b.soil = Grind(503, 2);
                    // Published last, so Frame never sees a partly filled bank.
                    made = b;
                }
                catch (Exception e) { Debug.LogError("[Fragmentation] could not make the crash's sounds: " + e); }
            });
        }

        public static void Frame()
        {
            // While Hush.Paused is set nothing is converted, asked for or eased; loops hold their
            // current volumes.
            if (Hush.Paused) return;
            // Runs once: afterwards crunch holds a six-element array and stays non-null.
            if (crunch == null && made != null) Clips(made);
            // Recordings are requested only after Clips has run, so Clips can never overwrite a
            // recording that already arrived.
            if (crunch != null && !recordedAsked) AskRecorded();
            if (loops.Count == 0) return;
            var now = Time.time; var k = Time.deltaTime;
            // Keys are gathered and removed after the loop, because removing from a Dictionary
            // inside its foreach throws.
            quiet.Clear();
            foreach (var e in loops)
            {
                Loop l = e.Value;
                // A loop stays on only if Slide refreshed it within the last 0.15 s; otherwise its
                // targets fall to zero and it fades out.
                var on = now - l.last < 0.15f && Wanted;
                var target = on ? l.want : 0f;
                var targetSteel = on ? l.wantSteel : 0f;
                // Frame-rate independent smoothing with a 0.08 s time constant: at 60 fps k ≈
                // 0.0167, so ease ≈ 0.19 and each frame closes about 19% of the gap.
                var ease = 1f - Mathf.Exp(-k / 0.08f);
                Level(l.surface, target, l.pitch, l.at, ease);
                Level(l.steel, targetSteel, l.pitch, l.at, ease);
                // Removed only once off and both sources, where present, have faded below 0.002,
                // so the fade-out completes first.
                if (!on && ((l.surface == null || l.surface.volume < 0.002f) && (l.steel == null || l.steel.volume < 0.002f)))
                    quiet.Add(e.Key);
            }
            foreach (var w in quiet)
            {
                Loop l = loops[w];
                if (l.surface != null) UnityEngine.Object.Destroy(l.surface.gameObject);
                if (l.steel != null) UnityEngine.Object.Destroy(l.steel.gameObject);
                loops.Remove(w);
            }
        }

        /// <summary>
        /// Moves the source, updates its cutoff, and eases its volume by the fraction k toward the
        /// target scaled by Frag.Times(Frag.Loudness) and ship volume.
        /// </summary>
        static void Level(AudioSource s, float to, float pitch, Vector3 at, float k)
        {
            if (s == null) return;
            s.transform.position = at;
            Dull(s, at);
            s.volume += (to * Frag.Times(Frag.Loudness) * GameSettings.SHIP_VOLUME - s.volume) * k;
            s.pitch = pitch;
            // Playback starts only once audible, at a random sample, so loops sharing a clip are
            // out of step; Math.Max keeps the upper bound at least 1 for tiny clips.
            if (s.volume > 0.002f && !s.isPlaying) { s.timeSamples = luck.Next(0, Math.Max(1, s.clip.samples - 1)); s.Play(); }
        }

        /// <summary>
        /// One entry per wreck, with up to two loop sources each.
        /// </summary>
        readonly static Dictionary<Wreck, Loop> loops = new Dictionary<Wreck, Loop>();
        readonly static List<Wreck> quiet = new List<Wreck>();

        /// <summary>
        /// want and wantSteel are target volumes, last is when Slide last refreshed the loop, and
        /// paved records which surface clip is playing.
        /// </summary>
        sealed class Loop
        {
            public AudioSource surface, steel;
            public bool paved;
            public float want, wantSteel, pitch, heard;
            public Vector3 at;
            public float last;
        }

        /// <summary>
        /// Only refreshes targets and sources; volumes actually change in Frame.
        /// </summary>
        public static void Slide(Wreck w, Vector3 at, float speed, float power, bool paved, float steelPower)
        {
            // pavedLoop is null until clips exist, so slides before then are ignored.
            if (!Wanted || pavedLoop == null || w == null) return;
            Loop l;
            if (!loops.TryGetValue(w, out l))
            {
                // New loops need power of at least 3000 and are capped at three, while existing
                // loops keep updating at any power.
                if (loops.Count >= 3 || power < 3000f) return;
                l = new Loop(); loops[w] = l;
            }
            l.last = Time.time; l.at = at;
            float air = Air(at, out _);
            // log10 of power is mapped from 3.4 (power ≈ 2512) to 6.0 (1,000,000): power 100,000
            // gives (5 − 3.4) / 2.6 ≈ 0.615, then × 0.9 ≈ 0.55, times air.
            l.want = Mathf.Clamp01((Mathf.Log10(Mathf.Max(power, 1f)) - 3.4f) / 2.6f) * 0.9f * air;
            // The steel layer only sounds on paving and reaches full level at log10 5.8.
            l.wantSteel = paved ? Mathf.Clamp01((Mathf.Log10(Mathf.Max(steelPower, 1f)) - 3.4f) / 2.4f) * 0.75f * air : 0f;
            // Pitch runs from 0.72 at rest to 1.25 at speed 70 or more; speed 35 gives about
            // 0.985.
            l.pitch = Mathf.Lerp(0.72f, 1.25f, Mathf.Clamp01(speed / 70f));
            // When the surface changes, the old source is destroyed and a new one made at volume
            // 0, which Frame then fades in.
            if (l.surface == null || l.paved != paved) { if (l.surface != null) UnityEngine.Object.Destroy(l.surface.gameObject); l.surface = Source(paved ? pavedLoop : soilLoop, true, "Fragmentation grinding"); l.paved = paved; }
            // The steel source is made once its target passes 0.01 and then kept, with Frame
            // fading it as its target falls.
            if (l.steel == null && l.wantSteel > 0.01f) l.steel = Source(steelLoop, true, "Fragmentation steel dragged");
        }

        public static void Hit(Vector3 at, float into, float mass, bool paved, bool steel)
        {
            if (!Wanted || crunch == null) return;
            // Energy-like 500·mass·into² is taken as log10 and mapped from 3 to 6.3: mass 2 and
            // into 10 give 100,000, log 5, level ≈ 0.606, and after HitCurve 2 about 0.37.
            var l = Mathf.Clamp01((Mathf.Log10(Mathf.Max(500f * Mathf.Max(mass, .01f) * into * into, 1f)) - 3f) / 3.3f);
            var loud = Mathf.Pow(l, Mathf.Max(.1f, HitCurve));
            // Too-quiet hits return before Let, so they use up no window slot.
            if (loud < .05f) return;
            var now = Time.time;
            // Steel on paving clangs; everything else crunches on paving or thuds off it.
            if (steel && paved)
            {
                if (!Let(Clangs, loud, now)) return;
                Play(clang[luck.Next(clang.Length)], at, loud, .9f + .2f * (float)luck.NextDouble());
            }
            else
            {
                if (!Let(Crunches, loud, now)) return;
                var pool = paved ? crunch : thud;
                // Random pitch 0.85–1.15, lowered by up to 0.1 as mass reaches 5.
                Play(pool[luck.Next(pool.Length)], at, loud, .85f + .3f * (float)luck.NextDouble() - .1f * Mathf.Clamp01(mass / 5f));
            }
        }

        // Within a short window a sound of the same kind may be heard again only if it is
        // distinctly louder than the loudest one so far, and only so many of those get through
        // before the window runs out and lets fresh ones start.
        static bool Let(int kind, float loud, float now)
        {
            // A lapsed window is restarted by the new sound; a refused sound changes nothing, so
            // refusals never extend a window. Crunch example: window opens at 0.50 s with loudest
            // 0.2, and a 0.3 at 0.52 s is refused because it needs more than 0.32.
            if (now - windowAt[kind] >= windowLength[kind]) { windowAt[kind] = now; windowLoudest[kind] = loud; windowHeard[kind] = 1; }
            else if (windowHeard[kind] < InWindow && loud > LouderBy * windowLoudest[kind]) { windowLoudest[kind] = loud; windowHeard[kind]++; }
            else return false;
            return true;
        }

        public static void Splash(Vector3 at, float into, float mass, float face)
        {
            if (!Wanted || splash == null) return;
            // Same level as Hit, then scaled from 0.6 at face 0 up to 1 at face 6 or more.
            var l = Mathf.Pow(Mathf.Clamp01((Mathf.Log10(Mathf.Max(500f * Mathf.Max(mass, .01f) * into * into, 1f)) - 3f) / 3.3f), Mathf.Max(.1f, HitCurve)) * Mathf.Lerp(.6f, 1f, Mathf.Clamp01(face / 6f));
            if (l < .05f) return;
            var now = Time.time;
            // At most one splash per 0.1 s, separate from Let; a refused splash does not move
            // splashAt.
            if (now - splashAt < .1f) return;
            splashAt = now;
            // Random pitch, lowered by up to 0.15 as face reaches 10.
            Play(splash[luck.Next(splash.Length)], at, l, .8f + .3f * (float)luck.NextDouble() - .15f * Mathf.Clamp01(face / 10f));
        }

        public static void Tear(Vector3 at, float area)
        {
            if (!Wanted || tear == null || area <= 0f) return;
            // Level grows with the square root of area: area 1 gives 0.65, and from about 4.7 on
            // it is clamped at 1.
            var l = Mathf.Clamp01(.35f + .3f * Mathf.Sqrt(area));
            if (!Let(Tears, l, Time.time)) return;
            Play(tear[luck.Next(tear.Length)], at, l, .85f + .35f * (float)luck.NextDouble());
        }

        static void Play(AudioClip clip, Vector3 at, float loud, float pitch)
        {
            if (clip == null || Hush.Paused) return;
            float air = Air(at, out float speed);
            // Air returns 0 for airless places beyond 60 m, and those sounds are skipped.
            if (air <= 0f) return;
            // Made lazily here too, since Clear destroys it.
            if (holder == null) holder = new GameObject("Fragmentation sounds");
            while (pool.Count < Voices) pool.Add(Source(null, false, "Fragmentation sound"));
            var volume = loud * air * Frag.Times(Frag.Loudness) * GameSettings.SHIP_VOLUME;
            AudioSource voice = null;
            for (var i = 0; i < pool.Count; i++)
            {
                AudioSource q = pool[(next + i) % pool.Count];
                // Destroyed sources compare equal to null in Unity, so they are passed over.
                if (q != null && !q.isPlaying) { voice = q; next = (next + i + 1) % pool.Count; break; }
            }
            if (voice == null)
            {
                // All voices going: the quietest-left clip makes way for this one, as long as
                // this one is loud enough to matter.
                var worst = float.MaxValue; var pick = -1;
                for (var i = 0; i < pool.Count; i++)
                {
                    AudioSource q = pool[i];
                    if (q == null) continue;
                    var len = q.clip != null ? q.clip.length : 0f;
                    // What is left of a voice is its volume times the unplayed fraction of its
                    // clip: volume 0.6 half-way through counts as 0.3.
                    var left = len > 0f ? q.volume * Mathf.Clamp01(1f - q.time / len) : 0f;
                    if (left < worst) { worst = left; pick = i; }
                }
                // The new sound is dropped if no voice qualifies or the weakest one left is at
                // least as loud as it.
                if (pick < 0 || worst >= volume) return;
                voice = pool[pick]; next = (pick + 1) % pool.Count;
            }
            voice.transform.position = at;
            voice.clip = clip; voice.volume = volume; voice.pitch = pitch;
            Dull(voice, at);
            var far = Far(at);
            // Starts after distance over the speed of sound, so 340 m at 340 m/s waits 1 s; with
            // speed 0 it starts at once.
            voice.PlayDelayed(speed > 0f ? far / speed : 0f);
        }

        static float Far(Vector3 at)
        {
            // Distance is measured from the flight camera, falling back to Camera.main; with no
            // camera it is 0.
            Camera c = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            return c == null ? 0f : ((Vector3)c.transform.position - at).magnitude;
        }

        static float Air(Vector3 at, out float speed)
        {
            speed = 0f; CelestialBody b = FlightGlobals.currentMainBody;
            double p = 0, ps = 0;
            // With no body or no atmosphere, p, ps and speed all stay 0.
            if (b != null && b.atmosphere)
            {
                ps = FlightGlobals.getStaticPressure(at, b);
                Camera c = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
                // Pressure is read at both the sound and the camera, and the lower value counts.
                p = c != null ? FlightGlobals.getStaticPressure(c.transform.position, b) : ps;
                var d = ps > 0 ? FlightGlobals.getAtmDensity(ps, FlightGlobals.getExternalTemperature(at, b), b) : 0;
                // The speed of sound is only set when pressure and density are both positive,
                // clamped to 80–900 m/s.
                if (ps > 0 && d > 0) speed = Mathf.Clamp((float)b.GetSpeedOfSound(ps, d), 80f, 900f);
            }
            var f = (float)Math.Min(p, ps) / 101.325f;
            // Air factor is the pressure ratio to the power 0.7, plus 0.02: a ratio of 0.5 gives
            // about 0.616 + 0.02 = 0.636.
            if (f > .001f && speed > 0f) return Mathf.Clamp01(Mathf.Pow(f, .7f) + .02f);
            // Without usable air only sounds within 60 m of the camera are heard, at a fixed
            // quarter level.
            return Far(at) < 60f ? .25f : 0f;
        }

        static void Dull(AudioSource s, Vector3 at)
        {
            var l = s.GetComponent<AudioLowPassFilter>(); if (l == null) return;
            CelestialBody b = FlightGlobals.currentMainBody;
            var air = b != null && b.atmosphere && FlightGlobals.getStaticPressure(at, b) > 0.1;
            // In air the cutoff stays at 22 kHz out to 150 m and then falls: 1500 m gives 22000 ×
            // 0.1^0.9 ≈ 2770 Hz. Elsewhere the cutoff is a fixed 600 Hz.
            l.cutoffFrequency = air ? Mathf.Clamp(22000f * Mathf.Pow(150f / Mathf.Max(Far(at), 150f), .9f), 400f, 22000f) : 600f;
        }

        /// <summary>
        /// Every source is a child of holder, so Clear can remove all of them in one call; each
        /// starts silent, 3D, without Doppler and with the low-pass filter Dull adjusts.
        /// </summary>
        static AudioSource Source(AudioClip clip, bool loop, string name)
        {
            if (holder == null) holder = new GameObject("Fragmentation sounds");
            GameObject g = new GameObject(name);
            g.transform.SetParent(holder.transform, false);
            AudioSource s = g.AddComponent<AudioSource>();
            s.clip = clip; s.loop = loop; s.playOnAwake = false; s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = loop ? 8 : 6; s.maxDistance = 3000;
            s.dopplerLevel = 0; s.spread = 60; s.volume = 0f;
            g.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
            Hush.Add(s);
            return s;
        }

        /// <summary>
        /// Recordings received so far for each sort; arrays are rebuilt from the list, so the first
        /// recording replaces the whole made set of that sort.
        /// </summary>
        readonly static Dictionary<string, List<AudioClip>> recordedKinds = new Dictionary<string, List<AudioClip>>();

        // Recorded sounds, once any of a sort arrive, take the place of the made ones of that
        // sort; each further recording is added to its sort's pool.
        static void AskRecorded()
        {
            recordedAsked = true;
            // Failures are swallowed and recordedAsked is already set, so no retry follows.
            try { AskRecordings(); }
            catch (Exception) { }
        }
        static void AskRecordings()
        {
            foreach (var n in Keystone.Sounds.Names("Fragmentation"))
            {
                // Names map to sorts by prefix, with "debris" counted as crunch; slide loops need
                // exact names and anything else is ignored, so splashes always stay synthesised.
                var kind =
                    (n.StartsWith("crunch") || n.StartsWith("debris")) ? "crunch" :
                    n.StartsWith("thud") ? "thud" : n.StartsWith("tear") ? "tear" :
                    n.StartsWith("clang") ? "clang" :
                    (n == "slide-paved" || n == "slide-steel" || n == "slide-soil") ? n : null;
                if (kind == null) continue;
                // Each clip that arrives is appended to its sort, and a slide sort takes the
                // newest clip; loop sources already made keep the clip they were created with.
                Keystone.Sounds.Get("Fragmentation", n, clip =>
                {
                    if (clip == null) return;
                    List<AudioClip> l;
                    if (!recordedKinds.TryGetValue(kind, out l)) recordedKinds[kind] = l = new List<AudioClip>();
                    l.Add(clip);
                    switch (kind)
                    {
                        case "crunch": crunch = l.ToArray(); break;
                        case "thud": thud = l.ToArray(); break;
                        case "tear": tear = l.ToArray(); break;
                        case "clang": clang = l.ToArray(); break;
                        case "slide-paved": pavedLoop = clip; break;
                        case "slide-steel": steelLoop = clip; break;
                        case "slide-soil": soilLoop = clip; break;
                    }
                });
            }
        }
        /// <summary>
        /// Must run on the main thread, which is why Frame calls it rather than the worker.
        /// </summary>
        static void Clips(Bank b)
        {
            crunch = Make(b.crunch, "Fragmentation crunch"); thud = Make(b.thud, "Fragmentation thud");
            tear = Make(b.tear, "Fragmentation tear"); clang = Make(b.clang, "Fragmentation clang");
            splash = Make(b.splash, "Fragmentation splash");
            pavedLoop = Make(b.paved, "Fragmentation grinding on paving");
            steelLoop = Make(b.steel, "Fragmentation steel on paving");
            soilLoop = Make(b.soil, "Fragmentation ploughing soil");
        }

        static AudioClip[] Make(float[][] all, string name)
        {
            var a = new AudioClip[all.Length];
            for (var i = 0; i < all.Length; i++) a[i] = Make(all[i], name + " " + (i + 1));
            return a;
        }
        static AudioClip Make(float[] data, string name)
        {
            // Mono at Rate, not streamed, filled from sample 0.
            AudioClip c = AudioClip.Create(name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// Destroys all sources through their parent and forgets the pool; the clips and `made`
        /// stay, so sounds resume later with fresh sources.
        /// </summary>
        public static void Clear()
        {
            foreach (Loop l in loops.Values) { if (l.surface != null) UnityEngine.Object.Destroy(l.surface.gameObject); if (l.steel != null) UnityEngine.Object.Destroy(l.steel.gameObject); }
            loops.Clear();
            pool.Clear();
            if (holder != null) UnityEngine.Object.Destroy(holder); holder = null;
        }

        // ------------ synthesis -------------

        sealed class Luck
        {
            /// <summary>
            /// N is uniform in −1..1, U is uniform in a..b, and Chance is true with probability p.
            /// </summary>
            readonly System.Random r;
            public Luck(int seed) { r = new System.Random(seed); }
            public float N() { return (float)(r.NextDouble() * 2 - 1); }
            public float U(float a, float b) { return a + (float)r.NextDouble() * (b - a); }
            public bool Chance(float p) { return r.NextDouble() < p; }
        }

        // A biquad, RBJ form.
        struct Filter
        {
            /// <summary>
            /// Coefficients normalised by a0, plus the last two inputs and outputs; copying a
            /// Filter copies its history.
            /// </summary>
            float b0, b1, b2, a1, a2, x1, x2, y1, y2;
            static Filter From(float b0, float b1, float b2, float a0, float a1, float a2)
            { return new Filter { b0 = b0 / a0, b1 = b1 / a0, b2 = b2 / a0, a1 = a1 / a0, a2 = a2 / a0 }; }
            public static Filter Low(float f, float q)
            { float w = 2 * Mathf.PI * f / Rate, c = Mathf.Cos(w), s = Mathf.Sin(w) / (2 * q); return From((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + s, -2 * c, 1 - s); }
            public static Filter High(float f, float q)
            { float w = 2 * Mathf.PI * f / Rate, c = Mathf.Cos(w), s = Mathf.Sin(w) / (2 * q); return From((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + s, -2 * c, 1 - s); }
            public static Filter Band(float f, float q)
            { float w = 2 * Mathf.PI * f / Rate, c = Mathf.Cos(w), s = Mathf.Sin(w) / (2 * q); return From(s, 0, -s, 1 + s, -2 * c, 1 - s); }
            /// <summary>
            /// Direct-form I: each output mixes the current and two past inputs with the two past
            /// outputs.
            /// </summary>
            public float Run(float x)
            {
                var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }

        // A hard hit on the ground: a low thump falling in pitch, the hiss of the blow and the
        // noise of the crumpling over it, and under it either the ringing of the skin (hard
        // ground) or a patter of loose stuff (soft ground).
        static float[] Crunch(int seed, bool soft)
        {
            var r = new Luck(seed);
            // 0.9 s hard (39,690 samples) or 1.1 s soft (48,510).
            var n = (int)(Rate * (soft ? 1.1f : .9f));
            var o = new float[n];
            var hit = r.U(soft ? 42 : 55, soft ? 70 : 95);
            var tone = r.U(210, 480);
            // Four skin partials at non-integer ratios, each with its own level and decay in
            // seconds; they are used only on hard ground.
            var ratio = new[] { 1f, 2.76f, 5.4f, 8.93f };
            var amp = new[] { .2f, .15f, .1f, .06f };
            var tail = new[] { .3f, .19f, .12f, .075f };
            var ph = new float[4];
            for (var j = 0; j < 4; j++) ph[j] = r.U(0, 6.2832f);
            var wob = Filter.High(1300, .7f);
            var fa = Filter.Band(r.U(650, 1500), .9f);
            var fb = Filter.Band(r.U(1800, 3200), 1.2f);
            var lo = Filter.Low(700, .7f);
            // A crumpling is several pieces of the skin giving way in turn: a little burst for
            // each, with its own loudness and decay, scattered over the first third of a second.
            var crumples = soft ? 5 : 11;
            var at = new int[crumples]; var held = new float[crumples]; var ease = new float[crumples]; var fade = new float[crumples];
            for (var i = 0; i < crumples; i++)
            {
                // The first crumple starts at sample 0; the rest get random onsets, so two may
                // land together.
                at[i] = i == 0 ? 0 : (int)(Rate * r.U(.005f, soft ? .25f : .34f));
                held[i] = r.U(.35f, 1f) * (i == 0 ? 1.4f : 1f);
                // Per-sample multiplier for a 12–45 ms decay; exp(−1/(Rate·τ)) divides an envelope
                // by e every τ seconds.
                ease[i] = Mathf.Exp(-1f / (Rate * r.U(.012f, .045f)));
            }
            // The same rule gives the thump 85 ms (hard) or 140 ms (soft), the skitter 6 ms and
            // each soft grain 10 ms.
            float hitA = 0, skit = 0, skitAt = Mathf.Exp(-1f / (Rate * .01f)), phase = 0, thump = 1, thumpAt = Mathf.Exp(-1f / (Rate * (soft ? .14f : .085f))), skitter = 1, skitterAt = Mathf.Exp(-1f / (Rate * .006f));
            var sus = new float[4]; var decay = new float[4];
            for (var j = 0; j < 4; j++) { sus[j] = 1; decay[j] = Mathf.Exp(-1f / (Rate * tail[j])); }
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                // The thump starts 1.7× higher and sinks toward hit with a 20 ms time constant:
                // hit 60 starts near 102 Hz.
                phase += 2 * Mathf.PI * hit * (1 + .7f * Mathf.Exp(-t / .02f)) / Rate;
                float sig = .9f * Mathf.Sin(phase) * thump, noise = r.N();
                thump *= thumpAt;
                sig += (soft ? .3f : 1.1f) * wob.Run(noise) * skitter; skitter *= skitterAt;
                float burst = 0;
                for (var c = 0; c < crumples; c++)
                {
                    // A crumple's envelope restarts at full strength only on its onset sample and
                    // decays from there.
                    if (i == at[c]) fade[c] = held[c];
                    burst += fade[c]; fade[c] *= ease[c];
                }
                sig += (soft ? 1f : 2.2f) * fa.Run(noise) * burst + (soft ? .2f : 1f) * fb.Run(r.N()) * burst;
                if (!soft)
                    for (var j = 0; j < 4; j++)
                    {
                        sig += amp[j] * Mathf.Sin(ph[j] + 2 * Mathf.PI * tone * ratio[j] * t) * sus[j];
                        sus[j] *= decay[j];
                    }
                else
                {
                    // The accumulator gains on average 60 per second; each time it reaches 1 a
                    // grain fires. Grains ramp in from 0.08 to 0.18 s and die out by 1 s.
                    hitA += r.U(0, 2) * (60f / Rate) * Mathf.Clamp01(1 - t / 1f) * Mathf.Clamp01((t - .08f) * 10f);
                    if (hitA >= 1) { hitA -= 1; skit = r.U(.2f, .7f); }
                    sig += 1.6f * lo.Run(r.N()) * skit; skit *= skitAt;
                }
                o[i] = sig;
            }
            // Normalised to a 0.9 peak with a 20 ms fade at the end.
            Finish(o, .9f, .02f);
            return o;
        }

        // A rapid run of ripping ticks whose rate wanders as well as its loudness.
        static float[] Tear(int seed)
        {
            var r = new Luck(seed);
            var len = r.U(.4f, .85f);
            var n = (int)(Rate * len);
            var o = new float[n];
            var a = Filter.Band(r.U(1200, 2100), r.U(3, 6));
            var b = Filter.Band(r.U(2300, 3800), r.U(4, 8));
            var c = Filter.Band(r.U(3000, 5500), .8f);
            var rate = r.U(45, 110);
            float next = 0, ring = 0;
            var ringAt = Mathf.Exp(-1f / (Rate * .0012f));
            var speed = .7f;
            var want = .8f;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                // Every 441 samples (10 ms) a new target loudness is drawn, and speed creeps
                // toward it by 0.15% per sample.
                if (i % 441 == 0) want = r.U(.35f, 1f);
                speed += (want - speed) * .0015f;
                // Each tick restarts the ring, wanders the rate by up to ±30 within 35–230 per
                // second, and schedules the next tick 0.75–1.25 periods later.
                if (t >= next) { ring = r.U(.5f, 1f); rate = Mathf.Clamp(rate + r.N() * 30f, 35f, 230f); next = t + r.U(.75f, 1.25f) / rate; }
                var noise = ring * r.N();
                ring *= ringAt;
                // 25 ms fade-in and 0.18 s fade-out, so the clip's ends are silent.
                var edge = Mathf.Clamp01(t / .025f) * Mathf.Clamp01((len - t) / .18f);
                o[i] = (3.2f * a.Run(noise) + 2.4f * b.Run(noise) + .5f * c.Run(r.N())) * speed * edge;
            }
            Finish(o, .8f, .01f);
            return o;
        }

        // A slam into water: a low thump, a burst of spray, scattered droplets, and then the
        // water closing back over.
        static float[] Splash(int seed)
        {
            var r = new Luck(seed);
            var n = (int)(Rate * 2.2f);
            var o = new float[n];
            var body = Filter.High(900, .7f);
            var spray = Filter.Band(r.U(500, 900), .6f);
            var flick = Filter.Band(r.U(2500, 4500), .9f);
            var near = Filter.Band(r.U(1200, 2200), 6);
            var swell = Filter.Low(220, .8f);
            // The body noise falls by e every 5 ms, the 60–95 Hz boom every 70 ms.
            float bodyA = 1, bodyAt = Mathf.Exp(-200f / Rate), springs = 0, springAt = Mathf.Exp(-1f / (Rate * .006f)), rumble = 1, rumbleAt = Mathf.Exp(-1f / (Rate * .07f));
            var boom = r.U(60, 95);
            var close = r.U(.25f, .5f);
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                var sig = 1.3f * body.Run(r.N()) * bodyA + .9f * Mathf.Sin(2 * Mathf.PI * boom * t) * rumble;
                bodyA *= bodyAt; rumble *= rumbleAt;
                // Spray rises over 30 ms, then decays with a 0.35 s time constant.
                var hit = Mathf.Clamp01(t / .03f) * Mathf.Exp(-t / .35f);
                sig += 2f * spray.Run(r.N()) * hit + 1.1f * flick.Run(r.N()) * hit;
                var all = Mathf.Clamp01((t - .15f) / .2f) * Mathf.Exp(-(t - .15f) / .7f);
                // Droplets begin at 0.15 s and ramp up over 0.2 s; the chance per sample makes up
                // to about 400 a second at full, each ringing for about 6 ms.
                if (r.Chance(400 * all / Rate)) springs = r.U(.3f, 1f);
                sig += 2.4f * near.Run(springs * r.N()) * all; springs *= springAt;
                // The closing swell starts at `close` (0.25–0.5 s), rises over 20 ms and fades
                // with a 0.12 s time constant.
                var after = t > close ? Mathf.Exp(-(t - close) / .12f) * Mathf.Clamp01((t - close) / .02f) : 0;
                sig += 1.5f * swell.Run(r.N()) * after;
                o[i] = sig;
            }
            Finish(o, .9f, .1f);
            return o;
        }

        // Metal struck on something hard: ringing overtones at non-harmonic ratios, each dying
        // away, with the flick of the blow and a low knock over them.
        static float[] Clang(int seed)
        {
            var r = new Luck(seed);
            var n = (int)(Rate * 1.5f);
            var o = new float[n];
            var f = r.U(300, 700);
            var ratios = new float[] { 1, 1.98f, 2.94f, 4.12f, 5.43f };
            var amps = new float[] { .3f, .22f, .16f, .12f, .08f };
            var decays = new float[] { .95f, .65f, .45f, .3f, .2f };
            var held = new float[5]; var speed = new float[5]; var phase = new float[5];
            for (var i = 0; i < 5; i++)
            {
                held[i] = 1;
                // Each partial's decay time is its base value scaled by a random 0.8–1.2.
                speed[i] = Mathf.Exp(-1f / (Rate * decays[i] * r.U(.8f, 1.2f)));
                phase[i] = r.U(0, 6.2832f);
                ratios[i] *= 1 + .01f * r.N(); // metal is never quite harmonic
            }
            var flick = Filter.High(2000, .7f);
            float flickA = 1, flickAt = Mathf.Exp(-1f / (Rate * .003f)), ping = 1, pingAt = Mathf.Exp(-1f / (Rate * .05f));
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                // The flick dies in about 3 ms; the 90 Hz knock fades with a 50 ms time constant.
                var sig = .8f * flick.Run(r.N()) * flickA + .5f * Mathf.Sin(2 * Mathf.PI * 90 * t) * ping;
                flickA *= flickAt; ping *= pingAt;
                for (var j = 0; j < 5; j++)
                {
                    sig += amps[j] * Mathf.Sin(phase[j] + 2 * Mathf.PI * f * ratios[j] * t) * held[j];
                    held[j] *= speed[j];
                }
                o[i] = sig;
            }
            Finish(o, .85f, .03f);
            return o;
        }

        // A sliding loop on paving, steel or soil: a low rumble, a rhythmically chattering
        // scrape, scattered sharp catches, and on steel a faint wandering squeal.
        static float[] Grind(int seed, int kind)
        {
            var r = new Luck(seed);
            var n = (int)(Rate * 3);
            // A quarter second (11,025 samples) more than kept, used only for the seam blend.
            var o = new float[n + Rate / 4];
            var body = Filter.Low(kind == 2 ? 180f : 110f, .7f);
            var r1 = Filter.Band(kind == 2 ? 600f : (kind == 1 ? 5200f : 2600f), kind == 2 ? .8f : .6f);
            var r2 = Filter.Band(kind == 2 ? 1500f : 3200f, kind == 2 ? 1.2f : 5);
            float skidPhase = 0, skidRate = r.U(8, 18), pit = 0;
            var pitAt = Mathf.Exp(-1f / (Rate * (kind == 2 ? .03f : .004f)));
            var catches = kind == 2 ? 28f : (kind == 1 ? 160f : 90f);
            var mod1 = r.U(1100, 1500); var mod2 = r.U(1500, 1900);
            float m1 = 0, m2 = 0, s1 = 0, s2 = 0;
            float squeal = 0, squealWant = 0; float loud = .8f, loudWant = .8f;
            for (var i = 0; i < o.Length; i++)
            {
                // Every 2205 samples (50 ms): a new loudness target, a squeal with 40% chance, and
                // a skid rate wandering within 6–22 Hz.
                if (i % 2205 == 0) { loudWant = r.U(.55f, 1); squealWant = r.Chance(.4f) ? r.U(.3f, 1f) : 0; skidRate = Mathf.Clamp(skidRate + r.N() * 3, 6, 22); }
                loud += (loudWant - loud) * .0008f;
                squeal += (squealWant - squeal) * .0006f;
                skidPhase += 2 * Mathf.PI * skidRate / Rate;
                // On soil the scrape loses its rhythm and the low rumble is stronger.
                var rumble = (kind == 2 ? 2.2f : .9f) * body.Run(r.N());
                // Off soil the scrape swings between 0.2 and 1.0, with a slow wobble on its phase.
                var skid = kind == 2 ? 1f : .6f + .4f * Mathf.Sin(skidPhase + .6f * Mathf.Sin(skidPhase * .37f));
                var sig = rumble + (kind == 2 ? .9f : (kind == 1 ? 1.8f : 1.7f)) * r1.Run(r.N()) * skid * loud;
                // Catches per second: 28 on soil, 160 on steel, 90 on paving; each one is a
                // decaying noise burst through r2.
                if (r.Chance(catches / Rate)) pit = r.U(.3f, 1f);
                sig += (kind == 2 ? 1.4f : 2.6f) * r2.Run(pit * r.N()); pit *= pitAt;
                if (kind == 1)
                {
                    // m1 and m2 are leaky random walks that bend each squeal tone by at most ±8%.
                    m1 += r.N() * .002f - m1 * .0005f; s1 += 2 * Mathf.PI * mod1 * (1 + Mathf.Clamp(m1, -.08f, .08f)) / Rate;
                    m2 += r.N() * .002f - m2 * .0005f; s2 += 2 * Mathf.PI * mod2 * (1 + Mathf.Clamp(m2, -.08f, .08f)) / Rate;
                    sig += .22f * squeal * (Mathf.Sin(s1) + .6f * Mathf.Sin(s2));
                }
                // loud multiplies the whole sample here, so the scrape, already scaled by loud,
                // gets it twice.
                o[i] = sig * loud;
            }
            // Seamless for the loop: blend the end back into the start over a moment.
            for (var i = 0; i < Rate / 4; i++)
            {
                var f = i / (float)(Rate / 4);
                // Sample 0 takes all of the tail sample o[n] and the blend shifts toward the
                // original by the end. After the cut at n, o[n−1] therefore leads into o[0] just
                // as it led into o[n].
                o[i] = o[i] * f + o[n + i] * (1 - f);
            }
            System.Array.Resize(ref o, n);
            // No fade-out, since the clip loops.
            Finish(o, .75f, 0);
            return o;
        }

        static void Finish(float[] o, float peak, float fadeOut)
        {
            // The floor keeps a silent clip from dividing by zero.
            float m = 1e-6f;
            for (var i = 0; i < o.Length; i++) m = Mathf.Max(m, Mathf.Abs(o[i]));
            var g = peak / m; // one gain for the whole clip, so a soft and a loud one keep their balance
            var fade = (int)(fadeOut * Rate);
            for (var i = 0; i < o.Length; i++)
            {
                // Linear ramp over the last `fade` samples: fadeOut 0.02 gives 882.
                var f = fade > 0 && i > o.Length - fade ? (o.Length - i) / (float)fade : 1f;
                o[i] *= g * f;
            }
        }
    }
}
