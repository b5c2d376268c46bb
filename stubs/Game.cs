// Stand-in for the game itself, the part of it that runs a mod: loading the mod's classes by their attributes, the
// flight scene with its planet and ground, the frame loop, the plain physics around Unity's, and the save.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Stand
{
    // What the flight scene is set on.
    public sealed class World
    {
        public string body = "Kerbin";
        public double radius = 600000, gravity = 3.5316e12;
        public bool atmosphere = true, oxygen = true, ocean = true;
        // The ground's height above the sea: below 0 it lies under water.
        public double floor = 5;
        // A paved patch tagged as a runway, this wide, around the world's origin; 0 for none.
        public float runway;
        public string biome = "";
    }

    // The ground: the body's surface at a height, on layer 15. A patch limits it to a square around a point
    // (or, with hole, leaves that square out).
    public sealed class Surface : Collider
    {
        public CelestialBody body;
        public double height;
        public Vector3 patchAt;
        public float patch;
        public bool hole;

        bool Covers(Vector3 p)
        {
            if (patch <= 0f) return true;
            Vector3 up = (Vector3)FlightGlobals.getUpAxis(body, patchAt);
            Vector3 d = Vector3.ProjectOnPlane(p - patchAt, up);
            bool inside = Math.Abs(d.x) <= patch * 0.5f && Math.Abs(d.z) <= patch * 0.5f;
            return inside != hole;
        }

        internal override bool Inside(Vector3 p, Vector3 came, out float depth, out Vector3 normal)
        {
            depth = (float)(body.Radius + height - ((Vector3d)p - body.position).magnitude);
            normal = (Vector3)FlightGlobals.getUpAxis(body, p);
            return depth > 0f && Covers(p);
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3d c = body.position;
            return (Vector3)(c + ((Vector3d)p - c).normalized * (body.Radius + height));
        }

        internal override bool Cast(Vector3 from, Vector3 way, float most, out RaycastHit hit)
        {
            hit = default;
            // Where the ray first comes onto the sphere from outside.
            Vector3d o = (Vector3d)from - body.position, d = ((Vector3d)way).normalized;
            double r = body.Radius + height, b = Vector3d.Dot(o, d), c = o.sqrMagnitude - r * r, disc = b * b - c;
            if (c < 0 || disc < 0) return false;
            double t = -b - Math.Sqrt(disc);
            if (t < 0 || t > most) return false;
            Vector3 at = (Vector3)(body.position + o + d * t);
            if (!Covers(at)) return false;
            hit = new RaycastHit { point = at, normal = (Vector3)FlightGlobals.getUpAxis(body, at), distance = (float)t, collider = this };
            return true;
        }
    }

    public static class Game
    {
        // The speed into the ground at which the game's collision enhancer tells of a part's hit.
        public const float EnhancerFrom = 5f;
        static readonly List<Assembly> mods = new List<Assembly>();
        static readonly HashSet<Type> madeOnce = new HashSet<Type>();
        public static bool Paused { get; private set; }
        // Work the mod hands to other threads gets real time to run in, up to a frame's worth each frame, as it
        // would in the game: the fewest threads ever seen at work, from the start on, are not counted.
        public static float Pace = 0.02f;
        static int idle = int.MaxValue;
        static readonly PropertyInfo pending = typeof(ThreadPool).GetProperty("PendingWorkItemCount", BindingFlags.Public | BindingFlags.Static);

        // The game starts: the mods are loaded, and each class marked to start at once is made.
        public static void Start(params Assembly[] loaded)
        {
            foreach (Assembly a in loaded)
            {
                if (mods.Contains(a)) continue;
                mods.Add(a);
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { assembly = a });
            }
            idle = Math.Min(idle, Busy());
            Make(KSPAddon.Startup.Instantly);
            Lifetime.Sweep();
        }

        // Whether the work the mods handed to other threads is done.
        public static bool Idle
        {
            get
            {
                int busy = Busy();
                idle = Math.Min(idle, busy);
                return busy <= idle;
            }
        }

        static int Busy()
        {
            ThreadPool.GetMaxThreads(out int most, out _);
            ThreadPool.GetAvailableThreads(out int free, out _);
            return most - free + (pending != null ? Convert.ToInt32(pending.GetValue(null)) : 0);
        }

        static void Wait()
        {
            var clock = Stopwatch.StartNew();
            while (!Idle && clock.Elapsed.TotalSeconds < Pace) Thread.Sleep(1);
        }

        static void Make(KSPAddon.Startup when)
        {
            foreach (Type t in mods.SelectMany(a => a.GetTypes()))
            {
                var addon = t.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != when || addon.once && madeOnce.Contains(t)) continue;
                madeOnce.Add(t);
                var g = new GameObject(t.Name);
                if (addon.once) UnityEngine.Object.DontDestroyOnLoad(g);
                g.AddComponent(t);
            }
        }

        // Into flight: the planet and its ground, the flight's own classes, and the scenario modules with their
        // part of the save.
        public static CelestialBody EnterFlight(World world, ConfigNode save = null)
        {
            var body = new GameObject(world.body).AddComponent<CelestialBody>();
            body.bodyName = world.body;
            body.Radius = world.radius;
            body.gravParameter = world.gravity;
            body.atmosphere = world.atmosphere;
            body.atmosphereContainsOxygen = world.oxygen;
            body.ocean = world.ocean;
            body.transform.position = new Vector3(0, (float)-world.radius, 0);
            double floor = world.floor;
            body.Terrain = (lat, lon) => floor;
            if (world.biome.Length > 0) body.BiomeMap = new CBAttributeMapSO { names = (lat, lon) => world.biome };
            FlightGlobals.Bodies.Clear();
            FlightGlobals.Bodies.Add(body);
            FlightGlobals.currentMainBody = body;
            // The runway's patch is left out of the rest of the ground.
            Ground(body, world.floor, world.runway, true, "Untagged");
            if (world.runway > 0f) Ground(body, world.floor, world.runway, false, "Runway");
            var eye = new GameObject("flight camera");
            FlightCamera.fetch = eye.AddComponent<FlightCamera>();
            Camera.main = FlightCamera.fetch.mainCamera = eye.AddComponent<Camera>();
            Make(KSPAddon.Startup.Flight);
            foreach (Type t in mods.SelectMany(a => a.GetTypes()).Where(t => typeof(ScenarioModule).IsAssignableFrom(t)))
            {
                var marked = t.GetCustomAttribute<KSPScenario>();
                if (marked == null || !marked.scenes.Contains(GameScenes.FLIGHT)) continue;
                var module = (ScenarioModule)new GameObject(t.Name).AddComponent(t);
                ConfigNode mine = save?.GetNodes("SCENARIO").FirstOrDefault(n => n.GetValue("name") == t.Name);
                module.OnLoad(mine ?? new ConfigNode("SCENARIO"));
            }
            // Parts of two craft touch; the parts of one craft, and loose wreckage, do not.
            Physics.Pairs = (a, b) => a.GetComponent<Part>() is Part x && b.GetComponent<Part>() is Part y && x.vessel != y.vessel;
            FlightGlobals.ready = true;
            return body;
        }

        static void Ground(CelestialBody body, double height, float patch, bool hole, string tag)
        {
            var g = new GameObject(tag == "Runway" ? "runway" : "ground") { layer = 15, tag = tag };
            Surface s = g.AddComponent<Surface>();
            s.body = body;
            s.height = height;
            s.patch = patch;
            s.hole = hole;
            s.patchAt = (Vector3)body.GetWorldSurfacePosition(0, 0, height);
        }

        // The craft flown, and the one the game gives its gravity to loose objects with.
        public static void Fly(Vessel v)
        {
            FlightGlobals.ActiveVessel = v;
            FlightIntegrator fi = FlightIntegrator.ActiveVesselFI != null ? FlightIntegrator.ActiveVesselFI : new GameObject("flight integrator").AddComponent<FlightIntegrator>();
            fi.Vessel = v;
            FlightIntegrator.ActiveVesselFI = fi;
        }

        // The game's save of this flight: each scenario module writes its node.
        public static ConfigNode Save()
        {
            var game = new ConfigNode("GAME");
            foreach (ScenarioModule m in UnityEngine.Object.FindObjectsOfType<ScenarioModule>())
            {
                ConfigNode node = game.AddNode("SCENARIO");
                node.AddValue("name", m.GetType().Name);
                m.OnSave(node);
            }
            return game;
        }

        // Out of flight: the save is written, then everything the scene holds is destroyed.
        public static ConfigNode LeaveFlight()
        {
            ConfigNode save = Save();
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
            Lifetime.Unload();
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.currentMainBody = null;
            FlightGlobals.ready = false;
            return save;
        }

        public static void Pause()
        {
            Paused = true;
            GameEvents.onGamePause.Fire();
        }

        public static void Unpause()
        {
            Paused = false;
            GameEvents.onGameUnpause.Fire();
        }

        // A craft put on rails: it stops moving, and the game says so.
        public static void Pack(Vessel v)
        {
            v.packed = true;
            foreach (Part p in v.parts) if (p.rb != null) p.rb.isKinematic = true;
            GameEvents.onVesselGoOnRails.Fire(v);
        }

        public static void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); i > 0; i--) Frame();
        }

        // One frame of 0.02 s: the physics step with its messages, then the frame's own.
        public static void Frame()
        {
            float dt = Time.fixedDeltaTime;
            VolumetricExplosions.Sources.Frame();
            if (!Paused)
            {
                Time.fixedTime += dt;
                Time.time += dt;
                Messages.Broadcast("FixedUpdate");
                Weigh();
                Physics.Step(dt);
                Collide();
                Physics.Tell();
                foreach (Vessel v in FlightGlobals.VesselsLoaded.ToArray()) if (v != null) v.Figures();
            }
            Time.deltaTime = Paused ? 0f : dt;
            Time.unscaledTime += dt;
            Time.unscaledDeltaTime = dt;
            Messages.Broadcast("Update");
            Messages.Coroutines();
            UnityEngine.Rendering.AsyncGPUReadback.Frame();
            Lifetime.Sweep();
            Wait();
            Time.frameCount++;
        }

        // The body's gravity: on every craft, and on loose objects while the flown craft's integrator runs.
        static void Weigh()
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
                if (v != null && !v.packed)
                    foreach (Part p in v.parts)
                        if (p != null && p.rb != null)
                        {
                            p.rb.AddForce((Vector3)FlightGlobals.getGeeForceAtPosition(p.rb.worldCenterOfMass, body), ForceMode.Acceleration);
                            Float(p, body);
                        }
            FlightIntegrator fi = FlightIntegrator.ActiveVesselFI;
            Vessel flown = FlightGlobals.ActiveVessel;
            if (fi == null || !fi.isRunning || flown == null || fi.Vessel != flown || flown.packed || flown.state == Vessel.State.DEAD) return;
            foreach (physicalObject o in UnityEngine.Object.FindObjectsOfType<physicalObject>())
                if (o.rb != null && !o.rb.isKinematic) o.rb.AddForce((Vector3)FlightGlobals.getGeeForceAtPosition(o.rb.worldCenterOfMass, body), ForceMode.Acceleration);
        }

        // The sea holds up what is in it, by the water it puts aside, and slows it, as a box of the part's size.
        static void Float(Part p, CelestialBody body)
        {
            if (!body.ocean || p.collider == null) return;
            Vector3 box = p.collider.bounds.size, at = p.rb.worldCenterOfMass;
            float size = Mathf.Pow(Mathf.Max(1e-3f, box.x * box.y * box.z), 1f / 3f);
            float under = Mathf.Clamp01(0.5f - (float)body.GetAltitude(at) / size);
            if (under <= 0f) return;
            float water = (float)body.oceanDensity, g = (float)FlightGlobals.getGeeForceAtPosition(at, body).magnitude;
            Vector3 v = p.rb.velocity;
            float slowing = Mathf.Min(0.5f, 0.5f * water * size * size * under * v.magnitude * Time.fixedDeltaTime / p.rb.mass);
            p.rb.AddForce((Vector3)FlightGlobals.getUpAxis(body, at) * (water * size * size * size * under * g / p.rb.mass) - v * (slowing / Time.fixedDeltaTime), ForceMode.Acceleration);
            p.rb.angularVelocity *= 1f - 0.05f * under;
        }

        // The game's own rules on a contact: the collision enhancer's word of a fast hit on the ground, and a part
        // hit harder than its crash tolerance is gone.
        static void Collide()
        {
            foreach (Physics.Touch t in Physics.Touches)
            {
                Part mine = t.body != null ? t.body.GetComponent<Part>() : null;
                Part theirs = t.otherBody != null ? t.otherBody.GetComponent<Part>() : null;
                if (mine == null || mine.State == PartStates.DEAD) continue;
                if (theirs == null)
                {
                    ContactPoint first = t.points[0];
                    if (t.other is Surface && t.into > EnhancerFrom)
                        GameEvents.OnCollisionEnhancerHit.Fire(mine, new RaycastHit { point = first.point, normal = first.normal, collider = t.other });
                    if (t.into > mine.crashTolerance) Crash(mine, FlightEvents.CRASH, "the surface", t.into);
                    continue;
                }
                if (t.into > mine.crashTolerance) Crash(mine, FlightEvents.COLLISION, theirs.partInfo?.title ?? "", t.into);
                if (t.into > theirs.crashTolerance) Crash(theirs, FlightEvents.COLLISION, mine.partInfo?.title ?? "", t.into);
            }
        }

        static void Crash(Part p, FlightEvents kind, string with, float speed)
        {
            if (p.State == PartStates.DEAD) return;
            var report = new EventReport(kind, p, p.partInfo?.title ?? p.name, with, 0, "", speed);
            (kind == FlightEvents.CRASH ? GameEvents.onCrash : GameEvents.onCollision).Fire(report);
            p.explode();
        }
    }
}
