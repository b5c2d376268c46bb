// Stand-in for the game's types (Kerbal Space Program, global namespace): only the members the mod uses, and what
// the game's part (Game.cs) needs to drive them. Parts, craft and bodies hold their figures; the game's part keeps
// them up to date.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public double sqrMagnitude => x * x + y * y + z * z;
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : zero; } }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public override string ToString() => $"[{x:F2}, {y:F2}, {z:F2}]";
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }
public enum ScenarioCreationOptions { None, AddToAllGames }
public enum PartStates { IDLE, ACTIVE, DEACTIVATED, DEAD }
public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart }
public enum FlightEvents { CRASH, COLLISION, STAGESEPARATION, PART_DIED }
public enum ModifierStagingSituation { CURRENT, STAGED, UNSTAGED }

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions;
    public readonly GameScenes[] scenes;
    public KSPScenario(ScenarioCreationOptions options, params GameScenes[] scenes) { createOptions = options; this.scenes = scenes; }
}

public abstract class ScenarioModule : MonoBehaviour
{
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnLoad(ConfigNode node) { }
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public string name;
    public RosterStatus rosterStatus = RosterStatus.Assigned;
    public ProtoCrewMember(string name) { this.name = name; }
}

public class AvailablePart
{
    public string name, title;
}

public class PartResourceDefinition
{
    public string name;
    public float density;   // tonnes a unit
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public PartResourceDefinition info;
    public PartResource(string name, double amount, float density)
    {
        resourceName = name;
        this.amount = maxAmount = amount;
        info = new PartResourceDefinition { name = name, density = density };
    }
}

public class PartModule : MonoBehaviour { }

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
}

public class ModuleEngines : PartModule { }
public class ModuleCommand : PartModule { }
public class ModuleScienceExperiment : PartModule { }
public class ModuleDeployableSolarPanel : PartModule { }
public class ModuleInventoryPart : PartModule { }

public class AttachNode
{
    public Vector3 position;
    public Part attachedPart;
}

public class PartJoint : MonoBehaviour
{
    public List<ConfigurableJoint> joints = new List<ConfigurableJoint>();
    public float stiffness = 50000f;
}

// The game's guard against fast parts passing through what they hit.
public class CollisionEnhancer : MonoBehaviour
{
    public float instanceMinDistSqr;
}

// The game's body for a loose object, which it gives its gravity.
public class physicalObject : MonoBehaviour
{
    public float maxDistance, origDrag;
    public Rigidbody rb;
}

public class Part : MonoBehaviour
{
    static uint lastFlightId;
    public uint flightID = ++lastFlightId;
    public uint persistentId;
    public AvailablePart partInfo;
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public Rigidbody rb;
    public Collider collider;
    public float mass, prefabMass, resourceMass;
    public Vector3 prefabSize = Vector3.one;
    public float crashTolerance = 9f;
    public float explosionPotential = 0.5f;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<PartResource> Resources = new List<PartResource>();
    public List<PartModule> Modules = new List<PartModule>();
    public PartStates State = PartStates.IDLE;
    public PartJoint attachJoint;
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;
    public CollisionEnhancer collisionEnhancer;

    public bool packed => vessel != null && vessel.packed;

    public List<T> FindModelComponents<T>() where T : class
    {
        Transform model = transform.Find("model");
        return (model != null ? model.gameObject : gameObject).GetComponentsInChildren<T>(true).ToList();
    }

    public float GetResourceMass() => (float)Resources.Sum(r => r.amount * r.info.density);

    /// <summary>
    /// Only prefabMass is taken: in this stub modules that implement IPartMassModifier add nothing,
    /// while the game adds their module mass to the part's mass.
    /// </summary>
    public void UpdateMass()
    {
        resourceMass = GetResourceMass();
        mass = prefabMass;
        if (rb != null) rb.mass = Math.Max(1e-4f, mass + resourceMass);
    }

    public Part FindNonPhysicslessParent()
    {
        Part p = parent;
        while (p != null && p.rb == null) p = p.parent;
        return p;
    }

    public AttachNode FindAttachNodeByPart(Part other) => attachNodes.FirstOrDefault(n => n.attachedPart == other);

    // A craft of its own, made of this part and what hangs from it.
    public void decouple(float force = 0f)
    {
        if (parent == null || vessel == null) return;
        Part from = parent;
        from.children.Remove(this);
        parent = null;
        if (attachJoint != null) { Destroy(attachJoint); foreach (var j in attachJoint.joints) Destroy(j); attachJoint = null; }
        foreach (AttachNode n in attachNodes.Concat(from.attachNodes).Where(n => n.attachedPart == this || n.attachedPart == from)) n.attachedPart = null;
        Vessel old = vessel;
        Vessel made = Vessel.Make(old.vesselName + " Debris", this);
        old.Lost(made.parts);
    }

    public void Die()
    {
        if (State == PartStates.DEAD) return;
        foreach (Part c in children.ToArray()) c.decouple();
        if (parent != null) { parent.children.Remove(this); parent = null; }
        foreach (ProtoCrewMember c in protoModuleCrew) c.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
        State = PartStates.DEAD;
        vessel?.Lost(new List<Part> { this });
        Destroy(gameObject);
    }

    public void explode()
    {
        if (State == PartStates.DEAD) return;
        FXMonger.Explode(this, transform.position, explosionPotential);
        Die();
    }
}

public class VesselRanges
{
    public class Situation
    {
        public float load, unload, pack, unpack;
        public Situation(float load, float unload, float pack, float unpack) { this.load = load; this.unload = unload; this.pack = pack; this.unpack = unpack; }
    }

    public Situation flying = new Situation(2250, 22500, 25000, 2000);
    public Situation landed = new Situation(350, 2500, 350, 200);
    public Situation splashed = new Situation(350, 2500, 350, 200);

    public VesselRanges() { }

    public VesselRanges(VesselRanges r)
    {
        flying = new Situation(r.flying.load, r.flying.unload, r.flying.pack, r.flying.unpack);
        landed = new Situation(r.landed.load, r.landed.unload, r.landed.pack, r.landed.unpack);
        splashed = new Situation(r.splashed.load, r.splashed.unload, r.splashed.pack, r.splashed.unpack);
    }
}

public class Vessel : MonoBehaviour
{
    public enum State { INACTIVE, ACTIVE, DEAD }
    static uint lastId = 1000;
    public uint persistentId = ++lastId;
    public string vesselName = "";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true, packed, isEVA;
    public State state = State.ACTIVE;
    public VesselType vesselType = VesselType.Ship;
    public VesselRanges vesselRanges = new VesselRanges();
    public CelestialBody mainBody;
    public Vector3 CoM;
    public Vector3d CoMD, srf_velocity, obt_velocity;
    public double altitude, terrainAltitude, radarAltitude, srfSpeed, staticPressurekPa, totalMass;

    public string GetDisplayName() => vesselName;
    // The game stops reading g-forces for some frames; nothing reads them here.
    public void IgnoreGForces(int frames) { }

    // A new craft of a part and every part below it.
    public static Vessel Make(string name, Part root)
    {
        var v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name;
        v.rootPart = root;
        v.mainBody = FlightGlobals.currentMainBody;
        var stack = new Stack<Part>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Part p = stack.Pop();
            v.parts.Add(p);
            p.vessel = v;
            foreach (Part c in p.children) stack.Push(c);
        }
        FlightGlobals.VesselsLoaded.Add(v);
        v.Figures();
        return v;
    }

    // Parts gone from this craft; with none left it is dead.
    internal void Lost(List<Part> gone)
    {
        parts.RemoveAll(gone.Contains);
        if (gone.Contains(rootPart)) rootPart = parts.FirstOrDefault(p => p.parent == null);
        if (parts.Count > 0 && rootPart != null) return;
        state = State.DEAD;
        FlightGlobals.VesselsLoaded.Remove(this);
        Destroy(gameObject);
    }

    // The craft's figures, from its parts as they are now.
    public void Figures()
    {
        float m = 0;
        Vector3 c = Vector3.zero, vel = Vector3.zero;
        foreach (Part p in parts)
        {
            if (p == null || p.rb == null) continue;
            m += p.rb.mass;
            c += p.rb.worldCenterOfMass * p.rb.mass;
            vel += p.rb.velocity * p.rb.mass;
        }
        if (m <= 0) return;
        CoM = c / m;
        CoMD = CoM;
        srf_velocity = obt_velocity = vel / m;
        srfSpeed = srf_velocity.magnitude;
        totalMass = m;
        if (rootPart != null) transform.SetPositionAndRotation(rootPart.transform.position, rootPart.transform.rotation);
        if (mainBody == null) return;
        altitude = mainBody.GetAltitude(CoMD);
        terrainAltitude = mainBody.TerrainAltitude(CoMD);
        radarAltitude = altitude - (mainBody.ocean ? Math.Max(terrainAltitude, 0) : terrainAltitude);
        staticPressurekPa = mainBody.GetPressure(altitude);
    }
}

public class CBAttributeMapSO
{
    public class MapAttribute { public string name; }
    public Func<double, double, string> names;
    public MapAttribute GetAtt(double latRad, double lonRad) => new MapAttribute { name = names(latRad * Mathf.Rad2Deg, lonRad * Mathf.Rad2Deg) };
}

// A planet: its centre lies below the scene, straight down from the world's origin, and it does not turn.
public class CelestialBody : MonoBehaviour
{
    public string bodyName = "Kerbin";
    public double Radius = 600000, gravParameter = 3.5316e12;
    public bool atmosphere = true, atmosphereContainsOxygen = true, ocean = true;
    public double oceanDensity = 1.0, atmospherePressureSeaLevel = 101.325, atmosphereScaleHeight = 5600, atmosphereDepth = 70000, seaLevelTemperature = 288;
    public bool inverseRotation;
    public CBAttributeMapSO BiomeMap;
    // The height of the ground above the sea at a latitude and longitude; flat where none is given.
    public Func<double, double, double> Terrain = (lat, lon) => 0;

    public Vector3d position => transform.position;

    public double GetLatitude(Vector3d p, bool underwater = false)
    {
        Vector3d d = (p - position).normalized;
        return Math.Asin(Math.Max(-1, Math.Min(1, d.z))) * Mathf.Rad2Deg;
    }

    public double GetLongitude(Vector3d p, bool underwater = false)
    {
        Vector3d d = p - position;
        return Math.Atan2(d.x, d.y) * Mathf.Rad2Deg;
    }

    public double GetAltitude(Vector3d p) => (p - position).magnitude - Radius;

    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double a = lat * Mathf.Deg2Rad, o = lon * Mathf.Deg2Rad;
        return new Vector3d(Math.Cos(a) * Math.Sin(o), Math.Cos(a) * Math.Cos(o), Math.Sin(a));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => position + GetSurfaceNVector(lat, lon) * (Radius + alt);

    public double TerrainAltitude(Vector3d p) => Terrain(GetLatitude(p), GetLongitude(p));

    /// <summary>
    /// Always zero in this stub; the game gives the velocity of the body's turning frame at that
    /// point.
    /// </summary>
    public Vector3d getRFrmVel(Vector3d p) => Vector3d.zero;

    // An atmosphere that thins exponentially with height, at one temperature.
    public double GetPressure(double altitude) => atmosphere && altitude < atmosphereDepth ? atmospherePressureSeaLevel * Math.Exp(-Math.Max(altitude, 0) / atmosphereScaleHeight) : 0;
    public double GetTemperature(double altitude) => seaLevelTemperature;
    public double GetDensity(double pressure, double temperature) => pressure * 1000 * 0.0289644 / (8.31446 * temperature);
    public double GetSpeedOfSound(double pressure, double density) => density > 0 ? Math.Sqrt(1.4 * pressure * 1000 / density) : 0;
}

public static class FlightGlobals
{
    public static CelestialBody currentMainBody;
    public static Vessel ActiveVessel;
    public static bool ready;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();

    public static CelestialBody GetBodyByName(string name) => Bodies.FirstOrDefault(b => b != null && b.bodyName == name);

    public static Vector3d getUpAxis(CelestialBody body, Vector3d p) => body != null ? (p - body.position).normalized : new Vector3d(0, 1, 0);
    public static Vector3d getUpAxis(Vector3d p) => getUpAxis(currentMainBody, p);

    public static Vector3d getGeeForceAtPosition(Vector3d p, CelestialBody body)
    {
        if (body == null) return Vector3d.zero;
        Vector3d d = p - body.position;
        double r2 = d.sqrMagnitude;
        return -d.normalized * (body.gravParameter / r2);
    }

    public static Vector3d getGeeForceAtPosition(Vector3d p) => getGeeForceAtPosition(p, currentMainBody);

    public static double getStaticPressure(Vector3d p, CelestialBody body) => body != null ? body.GetPressure(body.GetAltitude(p)) : 0;
    public static double getExternalTemperature(Vector3d p, CelestialBody body) => body != null ? body.GetTemperature(body.GetAltitude(p)) : 0;
    public static double getAtmDensity(double pressure, double temperature, CelestialBody body) => body != null ? body.GetDensity(pressure, temperature) : 0;
}

// The game's report of a crash or a collision, as its events carry it.
public class EventReport
{
    public FlightEvents eventType;
    public Part origin;
    public string sender, other, msg;
    public int stage;
    public float param;

    public EventReport(FlightEvents type, Part origin, string sender, string other, int stage, string msg, float param)
    {
        eventType = type; this.origin = origin; this.sender = sender; this.other = other; this.stage = stage; this.msg = msg; this.param = param;
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public int Count => handlers.Count;
    public void Add(OnEvent e) => handlers.Add(e);
    public void Remove(OnEvent e) => handlers.Remove(e);
    public void Fire() { foreach (OnEvent e in handlers.ToArray()) e(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    /// <summary>
    /// Keeps every value fired, which the game's EventData does not; the example counts crashes and
    /// collisions from it.
    /// </summary>
    public readonly List<T> Fired = new List<T>();
    public int Count => handlers.Count;
    public void Add(OnEvent e) => handlers.Add(e);
    public void Remove(OnEvent e) => handlers.Remove(e);
    public void Fire(T data) { Fired.Add(data); foreach (OnEvent e in handlers.ToArray()) e(data); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T a, U b);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public int Count => handlers.Count;
    public void Add(OnEvent e) => handlers.Add(e);
    public void Remove(OnEvent e) => handlers.Remove(e);
    public void Fire(T a, U b) { foreach (OnEvent e in handlers.ToArray()) e(a, b); }
}

public static class GameEvents
{
    public static readonly EventData<Part, RaycastHit> OnCollisionEnhancerHit = new EventData<Part, RaycastHit>();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static readonly EventData<EventReport> onCrash = new EventData<EventReport>();
    public static readonly EventData<EventReport> onCollision = new EventData<EventReport>();
    public static readonly EventVoid onGamePause = new EventVoid();
    public static readonly EventVoid onGameUnpause = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>();
}

public static class Krakensbane
{
    // The frame does not move here.
    public static Vector3d GetFrameVelocity() => Vector3d.zero;
}

public static class FXMonger
{
    public static readonly List<(Vector3d at, double power)> Explosions = new List<(Vector3d, double)>();
    /// <summary>
    /// This stub only records the place and power; the game's FXMonger shows an explosion there.
    /// </summary>
    public static void Explode(Part p, Vector3d at, double power) => Explosions.Add((at, power));
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

public static class FloatingOrigin
{
    static readonly List<ParticleSystem> registered = new List<ParticleSystem>();
    /// <summary>
    /// This stub only keeps a list; the game moves registered particle systems when the floating
    /// origin shifts.
    /// </summary>
    public static void RegisterParticleSystem(ParticleSystem p) => registered.Add(p);
    public static void UnregisterParticleSystem(ParticleSystem p) => registered.Remove(p);
}

public static class CollisionManager
{
    /// <summary>
    /// Does nothing in this stub, so the colliders passed in still collide with the craft's own;
    /// the game makes them ignore the craft's colliders.
    /// </summary>
    public static void IgnoreCollidersOnVessel(Vessel v, params Collider[] colliders) { }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public System.Reflection.Assembly assembly;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class FlightIntegrator : MonoBehaviour
{
    public static FlightIntegrator ActiveVesselFI;
    public bool isRunning = true;
    public Vessel Vessel;
}

namespace KSP.Localization
{
    public static class Localizer
    {
        // The game's strings are not ours to write: the tag comes back as it is.
        public static string Format(string tag, params object[] args) => tag;
    }
}
