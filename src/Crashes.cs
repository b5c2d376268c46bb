/*
 * Decides how loaded craft in flight come apart when they strike the ground, the sea or each
 * other. Each physics step, Watch arms the craft that are fast and close enough to crash. Step and
 * Water then turn the contacts each part's Hits gathered into blows on its Hull and pushes on the
 * wreck's Body, and Decide turns the damage into queued break-ups, severs, torn pieces and leaks.
 * BreakSome, SeverSome, SpawnSome, RunLater and Leaks work those queues against a budget of 8 ms a
 * frame, so a big crash spreads over several frames. Leaking tanks drain, pool and may go up, and
 * fires, trails, dust and moving pieces go to the explosion mod through Feed while it is hooked.
 * Notes, counters and the scratch arrays used to cut a hull into pieces are static and shared by
 * every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using KSP.Localization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fragmentation
{
	// Watches the craft that are like to crash, rules on each blow their parts take against the ground, the water or
	// another craft, and breaks up, tears off and sets alight what cannot take it.
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class Crashes: MonoBehaviour
	{
		/// <summary>
		/// When set, FixedUpdate disarms every watched craft and only steps the loose pieces, as it
		/// does when the Frag.On option is off.
		/// </summary>
		public static bool TestOff;
		/// <summary>
		/// Running counts since the scene began, shown in the panel's Report: parts broken up,
		/// parts torn off, tanks split into leaks, pieces made, tanks gone up, and crew lost with
		/// their parts.
		/// </summary>
		public static int Broken;
		public static int TornAway;
		public static int Split;
		public static int Made;
		public static int Burst;
		public static int CrewKilled;
		/// <summary>
		/// Stopwatch ticks summed over the scene: the physics and frame work, Asked, and BreakSome.
		/// </summary>
		public static long FixedTicks;
		public static long AskedTicks;
		public static long BreakTicks;

		/// <summary>
		/// Spent compares this against all the physics-step time already spent in the current frame
		/// plus the step now running.
		/// </summary>
		const float FrameBudgetMs = 8f;
		/// <summary>
		/// Step compares a change in the wreck's Body over one step against this times the step
		/// length; above it, or after any strike, the vessel's g-forces are ignored for a few
		/// frames.
		/// </summary>
		const float Jolt = 19.62f;
		/// <summary>
		/// How many physics steps HoldParted keeps clamping a part that has just been torn away.
		/// </summary>
		const int PartedSteps = 4;
		/// <summary>
		/// Codes returned by Contents; they choose the burst energy in BurstEnergyOf and index
		/// ContentsSaid, so their order must match that array's.
		/// </summary>
		const int FuelOnly = 0;
		const int Biprop = 1;
		const int Monoprop = 2;
		const int SolidProp = 3;
		/// <summary>
		/// Floor on the mass of any piece made, in part-mass units (BurstSpeedOf treats those as
		/// tonnes). With KeepFrom it also sets how much unplaced mass forces a piece in SpawnNow.
		/// </summary>
		const float LeastPiece = 0.003f;
		/// <summary>
		/// Most clusters Cluster plans for one torn kind, and the length of the per-cluster scratch
		/// arrays; Blasted also uses it to bound the list of recent bursts.
		/// </summary>
		const int MostClusters = 16;
		/// <summary>
		/// At most this many lit leaks go up in one physics step; the others stay in the list for a
		/// later step.
		/// </summary>
		const int MostFires = 1;
		/// <summary>
		/// At most this many moving pieces are passed to the explosion mod per ask, the widest
		/// first.
		/// </summary>
		const int MostMovers = 40;

		/// <summary>
		/// Time at which Watch next empties the cached sizes and tolerances, two seconds after the
		/// last time it did.
		/// </summary>
		float sizesAt;
		/// <summary>
		/// Set once Feed.Hook succeeded; cleared when feeding a pool's fire throws, after which
		/// Pools and Thud feed nothing more.
		/// </summary>
		bool hooked;
		/// <summary>
		/// Only the first exception from the physics or frame work is logged, so a repeating
		/// failure does not fill the log.
		/// </summary>
		bool complained;
		/// <summary>
		/// Each is set the first time its kind of feed call throws; that kind is then skipped for
		/// the rest of the scene.
		/// </summary>
		bool noMovers;
		bool noTrails;
		bool noBurst;
		/// <summary>
		/// Ticks spent by FixedUpdate so far in the current frame; zeroed when the frame count
		/// changes.
		/// </summary>
		long frameSpent;
		/// <summary>
		/// Whether each queued kind of work has run an item this frame. The first item of a frame
		/// runs even past the budget, so a queue always moves.
		/// </summary>
		bool didBreak;
		bool didSever;
		bool didSpawn;
		bool didLater;
		bool didGoUp;
		/// <summary>
		/// Unscaled time at which Update next rebuilds the Report text.
		/// </summary>
		float reportAt;
		/// <summary>
		/// Stopwatch timestamp at the start of the current FixedUpdate, so Spent can add the step's
		/// own time.
		/// </summary>
		long stepBegan;
		/// <summary>
		/// Number of live entries in parted, partedWas and partedLeft.
		/// </summary>
		static int partedCount;
		/// <summary>
		/// SpawnTorn, GoUp and BreakNow set these just before a Spawn call; SpawnNow and MakePiece
		/// read them for heat, burning, violence, blast centre, ring-cut kick and burst speed. Each
		/// is put back to zero after the call.
		/// </summary>
		float spawnHeat;
		float spawnBurning;
		float spawnViolence;
		Vector3 spawnFrom;
		Vector3 spawnCutKick;
		float spawnBurstSpeed;
		/// <summary>
		/// Generation counter for the break scratch arrays. A cell counts as marked only if it
		/// holds the current stamp, so the arrays need no clearing between calls.
		/// </summary>
		static int breakStamp;
		/// <summary>
		/// Cached, so Say does not allocate a new delegate for the bits' smoke on each ask.
		/// </summary>
		Action<int, Vector3, Vector3, float, float, float> sayBit;

		/// <summary>
		/// The tolerance used for a part's blows: the value given, lowered to CabinTolerance for a
		/// part with crew room while the Cabins option is on. With a tolerance of 20 and the
		/// default 14, a cabin takes 14.
		/// </summary>
		public static float Structure(Part p, float tolerance)
		{
			if (p == null || p.CrewCapacity <= 0 || Frag.Cabins == null || !(bool)Frag.Cabins) return tolerance;
			return Mathf.Min(tolerance, CabinTolerance);
		}

		/// <summary>
		/// Unlike Structure, this looks at crew actually aboard, not at crew room, so an empty
		/// cabin is never broken by the cabin rules.
		/// </summary>
		static bool Crewed(Part p)
		{
			return p != null && p.protoModuleCrew != null && p.protoModuleCrew.Count > 0 && Frag.Cabins != null && (bool)Frag.Cabins;
		}

		/// <summary>
		/// Without a hull, half damage breaks a cabin. With one, a crush of CabinCrush or more
		/// breaks it, or less than CabinLeft of its skin still on.
		/// </summary>
		static bool CabinBroken(Hits h, Hull hull)
		{
			if (hull == null) return h.damage >= 0.5f;
			return h.crushed >= CabinCrush || hull.Left < CabinLeft;
		}

		/// <summary>
		/// Names of the crew aboard, joined with commas, or empty when there are none.
		/// </summary>
		static string Crew(Part p)
		{
			if (p == null || p.protoModuleCrew == null || p.protoModuleCrew.Count == 0) return "";
			var names = new List<string>();
			foreach (ProtoCrewMember c in p.protoModuleCrew) if (c != null) names.Add(c.name);
			return string.Join(", ", names.ToArray());
		}

		/// <summary>
		/// The ground kind under a wreck, read again at most every half second and otherwise taken
		/// from the cached feel. A TestGround from 0 to 5 forces one kind for every wreck; with no
		/// body, the old feel stays.
		/// </summary>
		static Ground.Feel FeelFor(Wreck w, Vector3 at, float now)
		{
			if (now - w.feelAt < 0.5f) return w.feel;
			w.feelAt = now;
			if (TestGround >= 0 && TestGround <= 5) return w.feel = Ground.FeelOf((Ground.Kind)TestGround);
			CelestialBody body = w.vessel != null ? w.vessel.mainBody : FlightGlobals.currentMainBody;
			if (body == null) return w.feel;
			Vector3d point = at;
			w.feel = Ground.FeelOf(Ground.KindAt(body, body.GetLatitude(point, false), body.GetLongitude(point, false)));
			return w.feel;
		}

		/// <summary>
		/// Instance is set before anything else so the other code can reach this component; the
		/// option page is given this panel.
		/// </summary>
		void Awake()
		{
			Instance = this;
			Frag.Setup();
			Frag.Page.Panel = Panel;
		}

		/// <summary>
		/// The event handlers added here are removed in OnDestroy. Feed is hooked only when the
		/// explosion mod's type is found; a failed hook leaves hooked false, with the reason kept
		/// in Why for the panel.
		/// </summary>
		void Start()
		{
			Layers.Choose();
			GameEvents.OnCollisionEnhancerHit.Add(Punched);
			GameEvents.onVesselGoOnRails.Add(OnRails);
			if (!Installed())
			{
				Why = "Without the Volumetric Explosions mod there are no leaks, smoke or dust: the explosions are the game's own.";
			}
			else
			{
				try { Feed.Hook(Asked); hooked = true; }
				catch (Exception e) { Why = "Leaks, smoke and dust need a newer Volumetric Explosions than the one installed (" + e.GetType().Name + "): get the one in this mod's download."; }
			}
			if (Why.Length > 0) Frag.Log(Why);
			StartCoroutine(WarmUp());
		}

		// Get the explosion mod's first burst, and the first use of our own effects, off the frames of the first crash:
		// do them once, as soon as the active craft is settled in physics.
		IEnumerator WarmUp()
		{
			// Waits up to thirty seconds, checking each half second, for the flight to be ready
			// and the active craft no longer packed.
			float until = Time.time + 30f;
			while (Time.time < until && (!FlightGlobals.ready || FlightGlobals.ActiveVessel == null || FlightGlobals.ActiveVessel.packed)) yield return new WaitForSeconds(0.5f);
			yield return new WaitForSeconds(2f);
			// The active craft may have gone during the wait; then nothing is warmed.
			Vessel v = FlightGlobals.ActiveVessel;
			if (v == null) yield break;
			long w0 = System.Diagnostics.Stopwatch.GetTimestamp();
			// The warm-up burst is placed 300 m above the craft along its local up, well clear of
			// it.
			try { if (hooked) Feed.Warm(v.CoM + (Vector3)FlightGlobals.getUpAxis(v.mainBody, v.CoMD) * 300f); }
			catch (Exception e) { Frag.Log("could not warm the explosions mod: " + e.Message); }
			// Each group of preparations is tried on its own, so one failure does not stop the
			// others.
			try { Hull.Inside(); Marks.Prepare(v.CoM); Bits.Prepare(); Sparks.Prepare(); Sounds.Prepare(); Paints.Warm(v); }
			catch (Exception e) { Frag.Log("could not make ready: " + e.Message); }
			try { Ground.Prepare(v.CoM); }
			catch (Exception e) { Frag.Log("could not read the space centre's ground: " + e.Message); }
			// Arms the active craft and disarms it at once, quietly, so its parts get Hits
			// components and skin plans before any crash. Skipped when the craft is already
			// watched.
			try { if ((bool)Frag.On && !TestOff && Eligible(v) && !wrecks.ContainsKey(v)) Disarm(Arm(v, Time.fixedTime, true)); }
			catch (Exception e) { Frag.Log("could not arm ahead: " + e.Message); }
			Frag.Log("the explosions mod's first patch of air begun and put away in " + ((System.Diagnostics.Stopwatch.GetTimestamp() - w0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F0") + " ms, before any crash");
			// Draw a throwaway piece of the same materials once, off to one side, and put it away a few frames later.
			GameObject shown = null;
			try { shown = DrawOnce(); }
			catch (Exception e) { Frag.Log("could not draw ahead: " + e.Message); }
			// Three frames pass before the throwaway objects are destroyed, so they are drawn at
			// least once.
			yield return null;
			yield return null;
			yield return null;
			if (shown != null) UnityEngine.Object.Destroy(shown);
			// The shared mesh is destroyed separately, since destroying the objects that use it
			// leaves it behind.
			if (drawnAhead != null) UnityEngine.Object.Destroy(drawnAhead);
		}

		/// <summary>
		/// Kept so WarmUp can destroy the throwaway mesh after the objects using it are gone.
		/// </summary>
		static Mesh drawnAhead;

		/// <summary>
		/// Draws a tiny triangle per material 3 m ahead of the camera, scaled to 0.0004 so it is
		/// all but invisible; both windings are listed so either face draws. The hull's inside
		/// material goes on layer 0 and the marks' materials on layer 15. One bit of each kind and
		/// one spark are also emitted farther out. Returns the holder, or null without a camera.
		/// </summary>
		static GameObject DrawOnce()
		{
			Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
			if (cam == null) return null;
			Transform eye = cam.transform;
			GameObject holder = new GameObject("Fragmentation drawn ahead");
			Mesh mesh = drawnAhead = new Mesh { name = "Fragmentation drawn ahead" };
			mesh.vertices = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(0, 0, 1) };
			mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up };
			mesh.tangents = new[] { new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1) };
			mesh.uv = new Vector2[3];
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 1 };
			var materials = new List<Material>();
			materials.Add(Hull.Inside());
			materials.AddRange(Marks.Materials());
			for (int m = 0; m < materials.Count; m++)
			{
				if (materials[m] == null) continue;
				GameObject g = new GameObject("drawn ahead") { layer = m == 0 ? 0 : 15 };
				g.transform.SetParent(holder.transform, false);
				g.transform.position = eye.position + eye.forward * 3;
				g.transform.localScale = Vector3.one * 0.0004f;
				g.AddComponent<MeshFilter>().sharedMesh = mesh;
				g.AddComponent<MeshRenderer>().sharedMaterial = materials[m];
			}
			for (int k = 0; k < Bits.Kinds; k++) Bits.Emit(eye.position + eye.forward * 60, Vector3.zero, 0f, 1, 0.0005f, 0.0005f, (Bits.Kind)k, 0f, 0f, 0f, -1f);
			Sparks.Emit(eye.position + eye.forward * 600, Vector3.zero, Vector3.up, 1);
			return holder;
		}

		/// <summary>
		/// Looks up the explosion mod's type by name in every loaded assembly, so there is no hard
		/// reference to it.
		/// </summary>
		static bool Installed()
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetType("VolumetricExplosions.Sources", false) != null) return true;
			return false;
		}

		/// <summary>
		/// Undoes Start and frees what the scene made: parts are disarmed and their Hits destroyed,
		/// pending notes are written out, and pieces, bits, marks, sparks, sounds and shatter
		/// caches are cleared.
		/// </summary>
		void OnDestroy()
		{
			GameEvents.OnCollisionEnhancerHit.Remove(Punched);
			GameEvents.onVesselGoOnRails.Remove(OnRails);
			// Unhooked wherever the mod is there: hooked is cleared once a pool's fire could not be fed,
			// while Asked is still hooked.
			if (Installed()) try { Feed.Unhook(Asked); } catch (Exception) { }
			DisarmAll(true);
			Written();
			Piece.Clear();
			Bits.Clear();
			Marks.Clear();
			Sparks.Clear();
			Sounds.Clear();
			Shatter.Forget();
			// The panel is taken off the page only while it is still this instance's, so a newer
			// instance's panel stays in place.
			if (Frag.Page != null && Frag.Page.Panel == (Action)Panel) Frag.Page.Panel = null;
			if (Instance == this) Instance = null;
		}

		public static Crashes Instance;

		/// <summary>
		/// The option page's panel text: the reason the effects are missing, if any, then the
		/// latest Report.
		/// </summary>
		void Panel()
		{
			GUILayout.Label((Why.Length > 0 ? Why + "\n" : "") + Report, Keystone.Host.Small);
		}

		/// <summary>
		/// The Hits of the part that owns a collider, as recorded by Arm and Own, or null.
		/// </summary>
		public static Hits OwnerOf(Collider c)
		{
			return c != null && owners.TryGetValue(c, out Hits h) && h != null ? h : null;
		}

		public static void Own(Collider c, Hits h)
		{
			if (c != null && h != null) owners[c] = h;
		}

		// Whether a collider is paving, read once per collider off its tag.
		static readonly Dictionary<Collider, bool> paving = new Dictionary<Collider, bool>();

		/// <summary>
		/// A collider counts as paving when its tag is a runway or pad tag, contains either word,
		/// or starts with KSC. The cache is emptied whole past 2000 entries rather than pruned.
		/// </summary>
		public static bool Paved(Collider c)
		{
			if (c == null) return false;
			if (paving.TryGetValue(c, out bool v)) return v;
			string tag = c.gameObject.tag;
			v = tag == "Runway" || tag == "LaunchPad" || tag.IndexOf("Runway", StringComparison.OrdinalIgnoreCase) >= 0
				|| tag.IndexOf("Pad", StringComparison.OrdinalIgnoreCase) >= 0 || tag.StartsWith("KSC", StringComparison.Ordinal);
			if (paving.Count > 2000) paving.Clear();
			paving[c] = v;
			return v;
		}

		/// <summary>
		/// Only loaded, unpacked, live craft with parts are watched; kerbals on EVA, flags, space
		/// objects and deployed science are never armed.
		/// </summary>
		static bool Eligible(Vessel v)
		{
			if (v == null || !v.loaded || v.packed || v.state == Vessel.State.DEAD || v.isEVA || v.rootPart == null || v.parts == null || v.parts.Count == 0) return false;
			if (v.vesselType == VesselType.Flag || v.vesselType == VesselType.SpaceObject || v.vesselType == VesselType.DeployedScienceController
				|| v.vesselType == VesselType.DeployedSciencePart) return false;
			return true;
		}

		/// <summary>
		/// The lowest tolerance of any of the craft's parts, cached per vessel until Watch empties
		/// the cache. An armed part's tolerance is read from its Hits' original value. A craft with
		/// no readable parts gets 8.
		/// </summary>
		float LeastTolerance(Vessel v)
		{
			if (tolerances.TryGetValue(v, out float t)) return t;
			t = float.MaxValue;
			foreach (Part p in v.parts)
			{
				if (p == null) continue;
				Hits h = p.GetComponent<Hits>();
				float tol = Structure(p, h != null && h.armed ? h.original : p.crashTolerance);
				t = Mathf.Min(t, tol);
			}
			if (t == float.MaxValue) t = 8f;
			tolerances[v] = t;
			return t;
		}

		/// <summary>
		/// A rough radius: the farthest part position from the centre of mass plus 1.5 m, at least
		/// 1.5 m; cached like LeastTolerance.
		/// </summary>
		float Size(Vessel v)
		{
			if (sizes.TryGetValue(v, out float r)) return r;
			r = 1.5f;
			Vector3 c = v.CoM;
			foreach (Part p in v.parts) if (p != null) r = Mathf.Max(r, (p.transform.position - c).magnitude + 1.5f);
			sizes[v] = r;
			return r;
		}

		/// <summary>
		/// Decides each physics step which craft are watched, and drops the ones no longer worth
		/// watching.
		/// </summary>
		void Watch(float now)
		{
			// Tolerances and sizes change as parts are lost, so both caches are thrown away every
			// two seconds.
			if (now > sizesAt) { sizes.Clear(); tolerances.Clear(); sizesAt = now + 2f; }
			List<Vessel> loaded = FlightGlobals.VesselsLoaded;
			for (int i = 0; i < loaded.Count; i++)
			{
				Vessel v = loaded[i];
				bool known = v != null && wrecks.ContainsKey(v);
				if (!Eligible(v))
				{
					if (known) Disarm(wrecks[v]);
					continue;
				}
				bool risk = false;
				// A craft is at risk from the ground when it is faster than 70% of its weakest
				// tolerance and lower than twice its speed in metres plus its size plus 15. At 30
				// m/s, with a tolerance of 20 and a size of 5, it is armed below 80 m.
				float speed = (float)v.srf_velocity.magnitude;
				float tol = LeastTolerance(v);
				float size = Size(v);
				if (speed > 0.7f * tol)
				{
					float up = (float)v.radarAltitude;
					// The radar altitude clamps at the water, so over the ocean take the sea's own height off too.
					if (v.mainBody != null && v.mainBody.ocean) up = Mathf.Min(up, (float)(v.altitude - Math.Max(0.0, v.terrainAltitude)) - Fragmentation.Water.Height(v.CoMD));
					if (up < speed * 2f + size + 15f) risk = true;
				}
				// Two craft are at risk when they close faster than 70% of the lower of their
				// tolerances and their gap, less both sizes, is under twice the closing speed plus
				// 20 m.
				for (int j = 0; j < loaded.Count; j++)
				{
					Vessel o = loaded[j];
					if (o == v || !Eligible(o)) continue;
					float closing = (float)(v.obt_velocity - o.obt_velocity).magnitude;
					if (closing < 0.7f * Mathf.Min(tol, LeastTolerance(o))) continue;
					float gap = (float)(v.CoMD - o.CoMD).magnitude;
					if (gap - size - Size(o) < closing * 2f + 20f) { risk = true; break; }
				}
				// A craft already watched, at risk, or whose root part is still armed is armed
				// again, which also picks up parts gained or lost. Risk holds the watch for 1.5 s
				// past the last risky step.
				if (known || risk || ArmedAlready(v))
				{
					Wreck w = Arm(v, now);
					if (risk) w.riskUntil = now + 1.5f;
				}
			}
			// Step a copy, because disarming takes a wreck out of the list.
			stepping.Clear();
			// A wreck whose vessel has died or unloaded is dropped without a disarm, since its
			// parts are gone.
			stepping.AddRange(wrecks.Values);
			foreach (Wreck w in stepping)
			{
				Vessel v = w.vessel;
				if (v == null || v.state == Vessel.State.DEAD || !v.loaded) { wrecks.Remove(v); continue; }
				// Ranges are widened again or restored whenever the Widened setting no longer
				// matches what the wreck holds.
				if ((w.rangesWas != null) != Widened) Reach(w, Widened);
				if (now <= w.riskUntil) continue;
				// After 1.5 s with no contact, or 2 s of calm, the wreck is disarmed and its
				// outcome noted.
				if (now - w.touched > 1.5f || w.calm && now - w.calmSince > 2f) Disarm(w);
			}
		}

		// Widens a watched craft's landed and splashed ranges to its flying ones, so that it stays unpacked further off;
		// and puts them back.
		void Reach(Wreck w, bool wide)
		{
			// Widening copies the flying load and unload distances onto landed and splashed. Pack
			// and unpack are raised to sit 100 m and 300 m under them, but never lowered. The old
			// ranges are kept in rangesWas and put back on restore.
			Vessel v = w.vessel;
			if (v == null) return;
			if (!wide || !Widened)
			{
				if (w.rangesWas != null) { v.vesselRanges = w.rangesWas; w.rangesWas = null; }
				return;
			}
			if (w.rangesWas != null || v.vesselRanges == null) return;
			Vessel active = FlightGlobals.ActiveVessel;
			// Nothing is widened while the active craft is over 250 m/s. Widened turns false then
			// too, which makes Watch restore the ranges.
			if (active != null && active.srfSpeed > 250d) return;
			w.rangesWas = v.vesselRanges;
			VesselRanges ranges = new VesselRanges(v.vesselRanges);
			VesselRanges.Situation flying = ranges.flying;
			ranges.landed = new VesselRanges.Situation(flying.load, flying.unload, Mathf.Max(ranges.landed.pack, Mathf.Min(flying.load, flying.unload - 100f)), Mathf.Max(ranges.landed.unpack, Mathf.Min(flying.load - 250f, flying.unload - 300f)));
			ranges.splashed = new VesselRanges.Situation(flying.load, flying.unload, Mathf.Max(ranges.splashed.pack, Mathf.Min(flying.load, flying.unload - 100f)), Mathf.Max(ranges.splashed.unpack, Mathf.Min(flying.load - 250f, flying.unload - 300f)));
			v.vesselRanges = ranges;
		}

		/// <summary>
		/// True when the FarWrecks option is on and the active craft, if there is one, is at most
		/// 250 m/s over the ground.
		/// </summary>
		static bool Widened
		{
			get { return Frag.FarWrecks != null && (bool)Frag.FarWrecks && (FlightGlobals.ActiveVessel == null || FlightGlobals.ActiveVessel.srfSpeed <= 250d); }
		}

		/// <summary>
		/// A root part whose Hits is still armed marks a craft that was armed before; Arm counts
		/// such a craft as wrecked from the start.
		/// </summary>
		static bool ArmedAlready(Vessel v)
		{
			Hits h = v.rootPart != null ? v.rootPart.GetComponent<Hits>() : null;
			return h != null && h.armed;
		}

		/// <summary>
		/// Makes or finds the wreck for a craft. Whenever its part count changes, every part is
		/// armed again and the list of Hits and the collider owners are rebuilt. A skin plan is
		/// asked for once per Hits, and a plan that throws is left null.
		/// </summary>
		Wreck Arm(Vessel v, float now, bool quiet = false)
		{
			if (!wrecks.TryGetValue(v, out Wreck w))
			{
				w = new Wreck { vessel = v, since = now, name = v.GetDisplayName(), wrecked = ArmedAlready(v) };
				wrecks[v] = w;
				Paints.Warm(v);
				Reach(w, true);
				if (!quiet) Note("watching " + w.name + " (" + v.parts.Count + " parts, " + v.srf_velocity.magnitude.ToString("F0") + " m/s, " + v.radarAltitude.ToString("F0") + " m up)");
			}
			if (w.partsSeen != v.parts.Count)
			{
				w.partsSeen = v.parts.Count;
				w.hits.Clear();
				// The collider map is swept only once it passes 4000 entries; destroyed colliders
				// compare equal to null in Unity, which is how gone ones are found.
				if (owners.Count > 4000)
				{
					// Drop the colliders of parts long gone.
					var gone = new List<Collider>();
					foreach (KeyValuePair<Collider, Hits> o in owners) if (o.Key == null || o.Value == null) gone.Add(o.Key);
					foreach (Collider c in gone) owners.Remove(c);
				}
				foreach (Part p in v.parts)
				{
					if (p == null) continue;
					Hits h = p.GetComponent<Hits>() ?? p.gameObject.AddComponent<Hits>();
					h.Arm(p);
					w.hits.Add(h);
					foreach (Collider c in p.FindModelComponents<Collider>())
						if (c != null) owners[c] = h;
					if (!h.planAsked)
					{
						h.planAsked = true;
						try { h.plan = HullPlan.For(p); }
						catch (Exception) { h.plan = null; }
					}
				}
			}
			return w;
		}

		// Gets one part's skin ready per frame, ahead of any crash, and only on a frame that is not already slow.
		void Prepare()
		{
			// A frame already taking over 25 ms prepares nothing. Otherwise the loop returns after
			// the first part it prepares, so at most one skin is made ready per frame.
			if (Time.unscaledDeltaTime > 0.025f) return;
			foreach (Wreck w in wrecks.Values)
				foreach (Hits h in w.hits)
					if (h != null && h.part != null && !h.gone && !h.doomed && h.plan != null && h.plan.ready && !h.plan.failed)
					{
						// Parts whose hull is already prepared or shown are passed over.
						if (h.hull != null && (h.hull.prepared || h.hull.shown)) continue;
						Hull hull = HullFor(h);
						if (hull != null) hull.Prepare();
						return;
					}
		}

		/// <summary>
		/// Disarms both the vessel's parts and the wreck's own list, since parts torn off are no
		/// longer in the vessel. Hulls prepared ahead but never shown are destroyed, so those parts
		/// draw as before.
		/// </summary>
		void Disarm(Wreck w)
		{
			if (w.vessel != null)
				foreach (Part p in w.vessel.parts)
				{
					Hits h = p != null ? p.GetComponent<Hits>() : null;
					if (h != null) h.Disarm();
				}
			foreach (Hits h in w.hits) if (h != null && h.hull != null && !h.hull.shown && h.hull.prepared) { UnityEngine.Object.Destroy(h.hull); h.hull = null; }
			foreach (Hits h in w.hits) if (h != null) h.Disarm();
			Reach(w, false);
			if (w.vessel != null) wrecks.Remove(w.vessel);
			// What and Went read the vessel; a failure there only drops the details from the note.
			string what = "", went = "";
			try { what = What(w); went = Went(w); }
			catch (Exception) { }
			// The closing note says more when the wreck slid over a metre, and nothing at all when
			// it took no blow.
			if (w.slid > 1f)
				Note(w.name + what + " is left as it lies: slid " + w.slid.ToString("F0") + " m" + went + ", fastest on the ground " + w.fastest.ToString("F0") + " m/s, hardest blow " + w.hardest.ToString("F0") + " m/s");
			else if (w.hardest > 0f)
				Note(w.name + what + " is left as it is: hardest blow " + w.hardest.ToString("F0") + " m/s");
		}

		/// <summary>
		/// The heaviest part's title (resources counted), the number of other parts and the total
		/// mass, as text for the notes; empty for a craft with no parts.
		/// </summary>
		static string What(Wreck w)
		{
			Vessel v = w.vessel;
			if (v == null || v.parts == null || v.parts.Count == 0) return "";
			Part heavy = null;
			float mass = 0f;
			foreach (Part p in v.parts) if (p != null) { float m = p.mass + p.GetResourceMass(); mass += m; if (heavy == null || m > heavy.mass + heavy.GetResourceMass()) heavy = p; }
			if (heavy == null) return "";
			return " (" + (heavy.partInfo != null ? heavy.partInfo.title : heavy.name) + (v.parts.Count > 1 ? " and " + (v.parts.Count - 1) + " more" : "") + ", " + mass.ToString("F2") + " t)";
		}

		// How far from where the wreck first touched the ground it now lies.
		static string Went(Wreck w)
		{
			// Measures at the craft's present altitude, so the distance runs between two points at
			// the same height.
			Vessel v = w.vessel;
			if (v == null || !w.firstKnown || v.mainBody == null) return "";
			double alt = v.mainBody.GetAltitude(v.CoMD);
			double far = (v.mainBody.GetWorldSurfacePosition(w.firstLat, w.firstLon, alt) - v.CoMD).magnitude;
			return " and lies " + far.ToString("F0") + " m from where it first touched";
		}

		/// <summary>
		/// With remove set, as in OnDestroy, the Hits components themselves are destroyed and the
		/// collider map emptied; otherwise they are only disarmed, so they can be armed again.
		/// </summary>
		void DisarmAll(bool remove)
		{
			foreach (Hits h in UnityEngine.Object.FindObjectsOfType<Hits>()) if (h != null) { h.Disarm(); if (remove) UnityEngine.Object.Destroy(h); }
			wrecks.Clear();
			leaks.Clear();
			doomed.Clear();
			if (remove) owners.Clear();
		}

		void OnRails(Vessel v)
		{
			if (v != null && wrecks.TryGetValue(v, out Wreck w)) Disarm(w);
		}

		// The stock collision enhancer's hit of a part against the ground: added up until the part's next step.
		void Punched(Part p, RaycastHit hit)
		{
			// Only armed parts count. The hit's normal is turned to face up, so a contact reported
			// from below still pushes out of the ground. Points and normals are summed here and
			// divided by touches in Step.
			if (p == null) return;
			Hits h = p.GetComponent<Hits>();
			if (h == null || !h.armed) return;
			Vector3 up = (Vector3)FlightGlobals.getUpAxis(p.transform.position);
			Vector3 n = hit.normal;
			if (Vector3.Dot(n, up) < 0f) n = -n;
			h.touches++;
			h.point += hit.point;
			h.normal += n;
			h.fresh = true;
			h.ground = true;
			h.punched = true;
		}

		/// <summary>
		/// Makes a part's Hull the first time it is needed and keeps it on the Hits. A part without
		/// a ready plan gets none, and a note says so once, through hullMissed. A throw clears the
		/// plan, so Solid then counts the part as solid.
		/// </summary>
		static Hull HullFor(Hits h)
		{
			if (h.part == null) return null;
			if (h.hull != null) return h.hull;
			if (h.part == null || h.plan == null || !h.plan.ready)
			{
				if (h.part != null && !h.hullMissed)
				{
					h.hullMissed = true;
					Note(Name(h) + "'s skin is " + (h.plan == null ? "not to be read" : h.plan.failed ? "not to be cut (" + h.plan.problem + ")" : "not cut yet") + ": it breaks up whole");
				}
				return null;
			}
			try { h.hull = Hull.Of(h.part, true); }
			catch (Exception e)
			{
				Note("could not take " + Name(h) + "'s skin: " + e.Message);
				h.plan = null;
			}
			if (h.hull == null && !h.hullMissed)
			{
				h.hullMissed = true;
				Note(Name(h) + "'s skin has changed since it was cut: it breaks up whole");
			}
			return h.hull;
		}

		/// <summary>
		/// Each step, in order: watch and arm craft; turn each wreck's contacts and water entries
		/// into blows; drain leaks; feed pools; work the break, sever, later and spawn queues
		/// within the budget; step the pieces; and remember each part's motion for the next step.
		/// </summary>
		void FixedUpdate()
		{
			// Nothing runs until the options are loaded.
			if (Frag.On == null) return;
			if (!(bool)Frag.On || TestOff)
			{
				// With the mod off, pieces already made still move and settle.
				if (wrecks.Count > 0) DisarmAll(false);
				Piece.Step(Time.fixedDeltaTime);
				return;
			}
			float dt = Time.fixedDeltaTime;
			float now = Time.fixedTime;
			long start = System.Diagnostics.Stopwatch.GetTimestamp();
			stepBegan = start;
			// The time is counted over a whole frame, however many physics steps it has.
			if (Time.frameCount != budgetFrame) { budgetFrame = Time.frameCount; frameSpent = 0; didBreak = didSever = didSpawn = didLater = didGoUp = false; }
			// Torn-away parts are clamped first, before this step's blows can add to their motion.
			HoldParted();
			try
			{
				Watch(now);
				stepping.Clear();
				stepping.AddRange(wrecks.Values);
				// Wrecks are stepped from a copy, since Step and Water can end in disarming one.
				foreach (Wreck w in stepping) { Step(w, dt, now); Water(w, dt, now); }
				Leaks(dt, now);
				Pools(dt);
				// Breaking and severing swap order on odd and even frames, so neither queue always
				// gets the frame's first free item.
				if ((budgetFrame & 1) == 0) { BreakSome(); SeverSome(); }
				else { SeverSome(); BreakSome(); }
				RunLater();
				SpawnSome();
				Piece.Step(dt);
				// Remembered last, after this step's own pushes, so the next step sees the motion
				// before its own collision resolves.
				foreach (Wreck w in wrecks.Values) Remember(w);
			}
			catch (Exception e)
			{
				if (!complained) UnityEngine.Debug.LogError("[Fragmentation] " + e);
				complained = true;
			}
			// Notes made during the step go to the log in one write.
			Written();
			long fixedSpent = System.Diagnostics.Stopwatch.GetTimestamp() - start;
			FixedTicks += fixedSpent;
			frameSpent += fixedSpent;
		}

		// Whether this frame's time for breaking things up is spent: what remains carries on over later frames.
		bool Spent()
		{
			// With the default 8 ms budget and a stopwatch running at 10 MHz, work stops once
			// 80,000 ticks have gone on the frame's physics steps.
			return frameSpent + (System.Diagnostics.Stopwatch.GetTimestamp() - stepBegan) > (long)(System.Diagnostics.Stopwatch.Frequency * (double)FrameBudgetMs / 1000.0);
		}

		/// <summary>
		/// Per-frame work: bits, marks, kept objects and sounds. While a craft is watched, pieces
		/// are made ahead and one skin is prepared. Twice a second the panel's Report is rebuilt.
		/// </summary>
		void Update()
		{
			// A smoothed frame time, capped at 0.2 s. SpawnNow and Fragments read it as slow,
			// which is 0 at 30 frames a second and 1 at 15, and make fewer pieces as it rises.
			slowFrames = Mathf.Lerp(slowFrames, Mathf.Min(0.2f, Time.unscaledDeltaTime), 0.1f);
			long start = System.Diagnostics.Stopwatch.GetTimestamp();
			try
			{
				Bits.Step(Time.deltaTime);
				Marks.Restore();
				Kept.Restore();
				Marks.Step();
				Sounds.Frame();
			}
			catch (Exception e)
			{
				if (!complained) UnityEngine.Debug.LogError("[Fragmentation] " + e);
				complained = true;
			}
			if (wrecks.Count > 0 && Frag.On != null && (bool)Frag.On)
			{
				// Failures here are ignored, since this work only saves time later.
				try { Piece.MakeAhead(96, 3); } catch (Exception) { }
				try { Prepare(); } catch (Exception) { }
			}
			Written();
			FixedTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start;
			if (Time.unscaledTime < reportAt) return;
			reportAt = Time.unscaledTime + 0.5f;
			int moving = 0;
			// Counts pieces not yet at rest, for the report.
			foreach (Piece p in Piece.All) if (p != null && !p.resting) moving++;
			Report = (wrecks.Count > 0 ? wrecks.Count + " craft that may crash " + (wrecks.Count == 1 ? "is" : "are") + " being watched. " : "")
				+ (Piece.Count > 0 ? Piece.Count + " pieces of wreckage (" + moving + " moving), " + Bits.Count + " bits. " : "")
				+ (Broken + TornAway + Split + Burst > 0 ? "So far " + Broken + " parts broken up, " + TornAway + " torn away, " + Split + " tanks split, " + Burst + " gone up" + (CrewKilled > 0 ? ", " + CrewKilled + " of their crews killed with them." : ".") : "No crash yet.");
		}

		// Where each part was and how it moved at the end of the step, before the next collision resolves.
		static void Remember(Wreck w)
		{
			// Step reads these as the part's motion before this step's collision, to get the speed
			// into the ground at a point. A part without a body is marked unknown, and Step then
			// goes by the Body instead.
			foreach (Hits h in w.hits)
			{
				if (h == null || h.part == null) continue;
				Rigidbody rb = BodyOf(h.part);
				if (rb == null) { h.lastKnown = false; continue; }
				h.lastVelocity = rb.velocity;
				h.lastSpin = rb.angularVelocity;
				h.lastCentre = rb.worldCenterOfMass;
				h.lastKnown = true;
			}
		}

		// The body a part moves with, walking up past physicsless parts.
		public static Rigidbody BodyOf(Part p)
		{
			// Physicsless parts have no rigidbody of their own, so the nearest parent with one is
			// used; null when there is none.
			if (p == null) return null;
			if (p.rb != null) return p.rb;
			Part parent = p.FindNonPhysicslessParent();
			return parent != null ? parent.rb : null;
		}

		/// <summary>
		/// Turns a wreck's contacts in this step into blows on its parts and forces on its Body.
		/// </summary>
		void Step(Wreck w, float dt, float now)
		{
			Vessel v = w.vessel;
			// Only parts touched this step are worked; parts already gone or doomed have their
			// touches cleared and are skipped.
			touching.Clear();
			foreach (Hits h in w.hits)
			{
				if (h == null) continue;
				// What is dug in eases back out once off the soil.
				if (h.bite > 0f && now - h.onSoil > 0.3f) { h.bite = Mathf.Max(0f, h.bite - dt * 0.5f); if (h.hull != null) h.hull.SetBite(h.bite); }
				if (h.touches == 0) continue;
				if (h.gone || h.doomed) { h.Clear(); continue; }
				touching.Add(h);
			}
			// With no contact, the wreck is out of touch, not calm, and raises no dust.
			if (touching.Count == 0)
			{
				w.inContact = false;
				w.calm = false;
				w.dustSpeed = 0f;
				return;
			}
			try
			{
				// Being in touch keeps the wreck watched; see Watch.
				w.touched = now;
				w.inContact = true;
				// When Of fails for the vessel the step ends here, and the finally below still
				// clears the touches. Blows change the Body through Push, and Commit, given the
				// values taken at the start, ends the step's changes.
				if (!w.body.Of(v)) return;
				Body body = w.body;
				// The first contact's latitude and longitude are kept for Went's closing distance.
				if (!w.firstKnown && v.mainBody != null) { w.firstKnown = true; w.firstLat = v.mainBody.GetLatitude((Vector3d)body.C, false); w.firstLon = v.mainBody.GetLongitude((Vector3d)body.C, false); }
				Vector3 v0 = body.V, w0 = body.W;
				// Rigidbody velocities are against the floating frame, so the frame velocity is
				// added to get speeds over the ground.
				Vector3 frame = (Vector3)Krakensbane.GetFrameVelocity();
				Vector3 gravity = (Vector3)FlightGlobals.getGeeForceAtPosition((Vector3d)body.C);
				w.fastest = Mathf.Max(w.fastest, (body.V + frame).magnitude);
				// Calm means the two magnitudes below are under 0.8 and 0.2; Watch disarms after
				// two seconds of it.
				bool calm = (body.V + frame).sqrMagnitude < 0.64f && body.W.sqrMagnitude < 0.04f;
				if (calm && !w.calm) w.calmSince = now;
				w.calm = calm;

				strikes = 0;
				// How much of the blows' energy the body as a whole can carry: what the parts striking at once would come to
				// against what the craft's mass at their mean speed comes to.
				float massSum = 0f, momentum = 0f, energy = 0f;
				// Worked example: two strikes of mass 2 at 10 and 20 m/s give massSum 4, momentum
				// 60 and energy 1000. The mean is 15, so with body.M of 3 the scale is 3 × 225 /
				// 1000 = 0.675, and every blow this step counts 67.5% of its energy.
				foreach (Hits h in touching)
				{
					if (!h.ground) continue;
					Vector3 at = h.point / h.touches;
					Vector3 up = (h.normal / h.touches).normalized;
					// The point's velocity from the remembered motion plus one step of gravity:
					// how fast it was going before this step's collision pushed back.
					Vector3 pointV = (h.lastKnown ? h.lastVelocity + Vector3.Cross(h.lastSpin, at - h.lastCentre) + gravity * dt : body.At(at)) + frame;
					float into = -Vector3.Dot(pointV, up);
					// strikes counts the parts hitting harder than their floor; grip and lost spin
					// are shared out by it.
					if (into > Floor(h)) strikes++;
					if (into > h.Tolerance && up.sqrMagnitude > 0.5f)
					{
						float m = body.MassAlong(at, up);
						massSum += m;
						momentum += m * into;
						energy += m * into * into;
					}
				}
				energyScale = 1f;
				if (energy > 0f && massSum > 0f)
				{
					float mean = momentum / massSum;
					float scale = Mathf.Clamp(body.M * mean * mean / energy, 0.001f, 1f);
					// The scale is used only with EnergyBudget on; kept between 0.001 and 1, it
					// can only lower blows.
					if (EnergyBudget) energyScale = scale;
				}
				bool touchedAny = strikes > 0;
				foreach (Hits h in touching)
				{
					Vector3 at = h.point / h.touches;
					Vector3 up = (h.normal / h.touches).normalized;
					if (up.sqrMagnitude < 0.5f) continue;
					if (h.ground)
					{
						// into uses the remembered motion when it is known. speed comes from the
						// Body at the contact, and still from the remembered motion without spin.
						// Blow receives speed as its still and still as its middle.
						float into = -Vector3.Dot((h.lastKnown ? h.lastVelocity + Vector3.Cross(h.lastSpin, at - h.lastCentre) + gravity * dt : body.At(at)) + frame, up);
						float speed = -Vector3.Dot(body.At(at) + frame, up);
						float still = h.lastKnown ? Mathf.Max(0f, -Vector3.Dot(h.lastVelocity + gravity * dt + frame, up)) : into;
						// Below its floor a blow is not counted, but a wrecked craft's bounce is
						// still held down by Hold.
						if (into > Floor(h)) Blow(w, h, at, up, into, speed, now, still);
						else if (w.wrecked && into > 1f) Hold(body, up, into);
						continue;
					}
					// A contact that is not the ground is with another craft's part, recorded on
					// the Hits.
					if (h.other == null) continue;
					Hits hit = h.other.GetComponent<Hits>();
					Vector3 first = h.lastKnown ? h.lastVelocity : body.At(at);
					// The other part's remembered velocity is used when that part is watched;
					// otherwise the velocity stored with the contact.
					Vector3 second = hit != null && hit.lastKnown ? hit.lastVelocity : h.otherVelocity;
					float closing = -Vector3.Dot(first - second, up);
					// The closing speed along the normal must beat the part's floor to count as a
					// blow.
					if (closing > Floor(h)) { Collide(w, h, at, up, closing, now); touchedAny = true; }
					// The graze along another craft wears the part as sliding along the ground does.
					float tolerance = h.Tolerance;
					if (h.slide > 0.5f * tolerance && h.pushed > 0f)
					{
						// Wear begins once the slide passes half the tolerance and is whole at one
						// and a half times it. With tolerance 20, slide 25, pushed 2 and the
						// default GrazeFriction, it is 0.5 × 0.5 × 2 × 25 × 0.75 ≈ 9.4.
						float friction = 0.5f * GrazeFriction * h.pushed * h.slide * Mathf.Clamp01((h.slide - 0.5f * tolerance) / tolerance);
						h.damage += friction / Capacity(h);
						Hull hull = HullFor(h);
						if (hull != null) hull.Grind(at, up, friction, SkinToughness(h));
					}
				}
				// Slide adds friction and ploughing after the blows, on the same Body before it is
				// committed.
				Slide(w, dt, frame, gravity, now);
				Vector3 dvBody = body.V - v0;
				Vector3 dwBody = body.W - w0;
				body.Commit(v, v0, w0);
				// The vessel's g-forces are ignored for four frames after any blow, or after a
				// jolt beyond Jolt × dt in the Body's change or in its turn times the craft's
				// size.
				if (touchedAny || dvBody.magnitude > Jolt * dt || dwBody.magnitude * Size(v) > Jolt * dt) v.IgnoreGForces(4);
				// Decide runs only after Commit, so whatever it breaks sees the wreck already
				// moved by this step's blows.
				foreach (Hits h in touching) Decide(w, h, now);
			}
			finally { foreach (Hits h in touching) if (h != null) h.Clear(); }
		}

		// Water: a part that has just gone under the surface takes a blow from it.
		void Water(Wreck w, float dt, float now)
		{
			// Only craft below 5000 m over a body with an ocean are checked.
			Vessel v = w.vessel;
			if (v == null || v.mainBody == null || !v.mainBody.ocean || v.altitude > 5000.0) return;
			Body body = null;
			Vector3 v0 = Vector3.zero, w0 = Vector3.zero;
			Vector3 frame = (Vector3)Krakensbane.GetFrameVelocity();
			int struck = 0;
			foreach (Hits h in w.hits)
			{
				if (h == null || h.part == null || h.gone || h.doomed) continue;
				Collider col = h.part.collider;
				if (col == null) continue;
				Bounds b = col.bounds;
				// Outward from the body's centre at the part; this is the water's up.
				Vector3 outward = (h.part.transform.position - (Vector3)v.mainBody.position).normalized;
				// The deepest corner of the box, and how deep under the sea it is.
				Vector3 deep = b.center;
				// Of the eight corners of the box, the one reaching least outward is the deepest.
				float mostOut = float.MaxValue;
				for (int s = 0; s < 8; s++)
				{
					Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((s & 1) == 0 ? -1 : 1, (s & 2) == 0 ? -1 : 1, (s & 4) == 0 ? -1 : 1));
					float probe = Vector3.Dot(corner - b.center, outward);
					if (probe < mostOut) { mostOut = probe; deep = corner; }
				}
				float under = Fragmentation.Water.Depth((Vector3d)deep);
				// A part above the water is marked out of it only once it is half a metre clear,
				// so a bobbing part does not strike again each step.
				if (under <= 0f) { if (under < -0.5f) h.inWater = false; continue; }
				// A part still under from an earlier step keeps the wreck watched but takes no new
				// blow.
				if (h.inWater) { w.touched = now; continue; }
				h.inWater = true;
				w.touched = now;
				// Of is called only on the first new entry of the step, so a craft with no new
				// entry is left alone.
				if (body == null)
				{
					if (!w.body.Of(v)) return;
					body = w.body;
					v0 = body.V;
					w0 = body.W;
				}
				// The struck point sits up to half a metre above the deepest corner, toward the
				// surface.
				Vector3 c = deep + outward * Mathf.Min(under, 0.5f);
				float into = -Vector3.Dot(body.At(c) + frame, outward);
				if (into > Floor(h))
				{
					WaterBlow(w, h, c, outward, into, now);
					struck++;
				}
			}
			// Commit runs whenever the Body was taken, even if no part struck hard enough.
			if (body == null) return;
			body.Commit(v, v0, w0);
			if (struck == 0) return;
			v.IgnoreGForces(4);
			// Only parts struck this step are decided, and their flag is cleared for the next
			// step.
			foreach (Hits h in w.hits)
				if (h != null && h.struck) { Decide(w, h, now); h.struck = false; }
		}

		/// <summary>
		/// A water blow, worked like the ground blow, except that the water absorbs only the
		/// reduced mass of the part's mass and a water mass from density times face area to the
		/// power 1.5. With part and water masses of 2 each, the absorbed mass is 1: half of a blow
		/// on hard ground.
		/// </summary>
		void WaterBlow(Wreck w, Hits h, Vector3 c, Vector3 up, float into, float now)
		{
			Body body = w.body;
			float mass = body.MassAlong(c, up);
			float face = FaceOn(h, up);
			float water = 0.48f * Fragmentation.Water.Density * face * Mathf.Sqrt(face);
			float absorbed = (mass * water) / Mathf.Max(mass + water, 0.0001f);
			float tol = h.Tolerance;
			// Only speed beyond the tolerance carries energy: at 25 m/s, with tolerance 20 and
			// absorbed mass 1, it is 0.5 × (625 − 400) = 112.5.
			float energy = into > tol ? 0.5f * absorbed * (into * into - tol * tol) : 0f;
			float cap = Capacity(h, up);
			float blown = cap > 0f ? energy / cap : 0f;
			h.damage += blown;
			// crushed is capped at 1.2, so repeated blows cannot pile it up without bound.
			h.crushed = Mathf.Min(1.2f, h.crushed + blown);
			h.hardest = Mathf.Max(h.hardest, into);
			w.hardest = Mathf.Max(w.hardest, into);
			h.why = "the water at " + into.ToString("F0") + " m/s";
			Hull hull = HullFor(h);
			if (hull != null && blown > 0f)
			{
				float along = Mathf.Max(0.2f, LengthAlong(h, up));
				// Over 2% of capacity the hull is crushed in and the part marked to be severed;
				// below that it is only dented. Both scale with the part's length along the blow.
				if (blown > 0.02f)
				{
					hull.CrushAt(c, up, Mathf.Min(blown, 1f) * along);
					h.sever = true;
					h.crushedOnGround = true;
				}
				else hull.DentAt(c, up, Mathf.Clamp(blown * 6f * along, 0.02f, 0.25f * along), Mathf.Clamp(0.35f * along, 0.3f, 1.5f));
				if (!hull.shown) hull.Show();
			}
			// The water pushes back with the absorbed mass times the entry speed, with no bounce.
			body.Push(c, up * (absorbed * into));
			h.struck = true;
			// Any energy at all marks the wreck as wrecked, which turns on Hold and the other
			// wrecked-only rules.
			if (energy > 0f) w.wrecked = true;
			Sounds.Splash(c, into, mass, face);
			if (into > 6f) Note(Name(h) + " hit the water at " + into.ToString("F0") + " m/s, " + face.ToString("F1") + " m2 of it meeting it (" + (absorbed / Mathf.Max(mass, 0.0001f) * 100f).ToString("F0") + "% of its blow on hard ground): hurt " + h.damage.ToString("F2"));
		}

		// The area the part shows along a direction, from its box.
		static float FaceOn(Hits h, Vector3 worldWay)
		{
			// Each face of the box counts by how squarely it meets the direction. Along local y on
			// a 1 × 2 × 1 box the area is x × z = 1 m², while a diagonal takes part of each face.
			// Sizes below 0.1 m are raised to 0.1 m.
			Part part = h.part;
			Vector3 local = part.transform.InverseTransformDirection(worldWay);
			Vector3 size = h.plan != null && h.plan.ready ? h.plan.hi - h.plan.lo : part.prefabSize;
			size = new Vector3(Mathf.Max(0.1f, size.x), Mathf.Max(0.1f, size.y), Mathf.Max(0.1f, size.z));
			return Mathf.Abs(local.x) * size.y * size.z + Mathf.Abs(local.y) * size.x * size.z + Mathf.Abs(local.z) * size.x * size.y;
		}

		/// <summary>
		/// Parts with no skin to cut, engines, and parts whose hull was missed are solid: they
		/// slide with steel friction, wear at the WearPaved and WearSoil rates, and break up
		/// without a hull.
		/// </summary>
		static bool Solid(Hits h)
		{
			return h.plan == null || h.plan.failed || h.plan.engine || h.hullMissed;
		}

		// Keeps a wreck from bouncing off the ground faster than a little of the blow allows.
		static void Hold(Body b, Vector3 n, float into)
		{
			// Any rise along the normal faster than Vault times the blow plus 0.3 m/s is taken
			// away: after 20 m/s into the ground, the rebound is at most 2.3 m/s.
			if (!HoldWrecks) return;
			float rise = Vector3.Dot(b.V + (Vector3)Krakensbane.GetFrameVelocity(), n);
			float most = Vault * into + 0.3f;
			if (rise > most) b.V -= n * (rise - most);
		}

		/// <summary>
		/// The least closing speed that counts as a blow: 45% of the tolerance, but at least 2.5
		/// m/s. A tolerance of 20 gives 9 m/s.
		/// </summary>
		static float Floor(Hits h)
		{
			return Mathf.Max(2.5f, 0.45f * h.Tolerance);
		}

		/// <summary>
		/// The energy a part takes before it is fully broken: its full mass (at least 0.005) times
		/// half the tolerance squared times Toughness × Frag.Tough squared less one (at least 0.5).
		/// A 1 t part with tolerance 20 at the default toughness takes 1 × 0.5 × 35 × 400 = 7000.
		/// </summary>
		internal static float Capacity(Hits h)
		{
			float tough = Toughness * Mathf.Max(0.1f, (float)Frag.Tough);
			float tol = h.Tolerance;
			return Mathf.Max(0.005f, FullMass(h)) * 0.5f * Mathf.Max(0.5f, tough * tough - 1f) * tol * tol;
		}

		/// <summary>
		/// A round tank is weaker side-on. The capacity is blended from whole to SideOn's share by
		/// the squared cosine of the angle between the blow and the part's own axis: a blow along
		/// the axis keeps all of it, one square across keeps only the side share.
		/// </summary>
		internal static float Capacity(Hits h, Vector3 worldWay)
		{
			float whole = Capacity(h);
			float fill, lat;
			float side = SideOn(h, out fill, out lat);
			if (side >= 1f) return whole;
			float along = Mathf.Abs(Vector3.Dot(worldWay, h.part.transform.up));
			float end = Mathf.Min(1f, along * along);
			return whole * (end + (1f - end) * side);
		}

		// What share of its end-on strength a round tank has when struck side on, by how full it is.
		internal static float SideOn(Hits h, out float fill, out float lat)
		{
			// Parts that are not round, have no ready plan, are engines or hold no liquid keep
			// full strength, 1.
			fill = 0f;
			lat = 1f;
			if (h.part == null || h.plan == null || !h.plan.ready || h.plan.failed || h.plan.engine) return 1f;
			float radius, length;
			if (!Frames.Round(h.plan, out radius, out length) || length <= 0f) return 1f;
			bool any;
			float full = Fill(h.part, out any);
			if (!any) return 1f;
			fill = full;
			// lat grows from LatEmpty to LatFull with the fill. A half-full tank of radius 1.25
			// and length 5 keeps 0.5 × 2.5 / 5 = 0.25 of its strength side-on, never less than
			// SideLeast.
			lat = Mathf.Lerp(LatEmpty, LatFull, fill);
			return Mathf.Clamp(lat * 2f * radius / length, Mathf.Min(1f, SideLeast), 1f);
		}

		/// <summary>
		/// The filled share of a part's liquid mass capacity; gases, air and massless resources do
		/// not count. any is false when nothing counts, and the result is then 0.
		/// </summary>
		static float Fill(Part p, out bool any)
		{
			any = false;
			if (p.Resources == null) return 0f;
			double have = 0d, most = 0d;
			for (int i = 0; i < p.Resources.Count; i++)
			{
				PartResource r = p.Resources[i];
				if (r == null || r.info == null || r.info.density <= 0f || r.maxAmount <= 0d) continue;
				string name = r.resourceName;
				if (name.IndexOf("Gas", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Air", StringComparison.OrdinalIgnoreCase) >= 0) continue;
				have += r.amount * r.info.density;
				most += r.maxAmount * r.info.density;
			}
			any = most > 0d;
			return most > 0d ? Mathf.Clamp01((float)(have / most)) : 0f;
		}

		/// <summary>
		/// A part's structural mass: the hull's mass or the prefab's, plus what mass-modifying
		/// modules add, inventory excepted. It is worked out once per frame per part. A total of
		/// zero or less falls back to the part's mass less its resources.
		/// </summary>
		internal static float FullMass(Hits h)
		{
			Part p = h.part;
			if (p == null) return h.hull != null ? h.hull.FullMass : 0f;
			int frame = Time.frameCount;
			if (h.fullMassFrame == frame) return h.fullMass;
			float dry = h.hull != null ? h.hull.FullMass : p.prefabMass;
			float modules = 0f;
			for (int i = 0; i < p.Modules.Count; i++)
			{
				PartModule m = p.Modules[i];
				IPartMassModifier modifier = m as IPartMassModifier;
				if (modifier == null || m is ModuleInventoryPart) continue;
				try { modules += modifier.GetModuleMass(dry, ModifierStagingSituation.CURRENT); }
				catch (Exception) { }
			}
			float mass = dry + modules;
			if (mass <= 0f) mass = Mathf.Max(0f, p.mass - p.resourceMass);
			h.fullMass = mass;
			h.fullMassFrame = frame;
			return mass;
		}

		/// <summary>
		/// The skin's resistance to grinding, rising with mass per area of skin. At the default
		/// SkinShare it is 0.38 × Frag.Tough × kilograms per square metre.
		/// </summary>
		internal static float SkinToughness(Hits h)
		{
			float area = h.plan != null && h.plan.ready ? h.plan.area : 4f;
			float mass = Mathf.Max(0.005f, FullMass(h));
			return 0.38f * SkinShare / 0.6f * Mathf.Max(0.1f, (float)Frag.Tough) * (mass * 1000f) / Mathf.Max(0.05f, area);
		}

		// A part's blow against the ground: what it crushes, what the ground pushes back with, and the grip it gets.
		void Blow(Wreck w, Hits h, Vector3 c, Vector3 n, float into, float still, float now, float middle)
		{
			// still here holds what Step passed as speed, and middle what Step passed as still.
			Body body = w.body;
			float mass = body.MassAlong(c, n);
			float tol = h.Tolerance;
			// Worked example: mass 2 along the normal, 30 m/s into the ground, tolerance 20 and
			// scale 1 give 0.5 × 2 × (900 − 400) = 500. Against a capacity of 7000 that is a blown
			// share of 0.071, enough to crush the skin in.
			float energy = into > tol ? energyScale * 0.5f * mass * (into * into - tol * tol) : 0f;
			float cap = Capacity(h, n);
			// What is left to take shrinks as the part is crushed; at crushed 1 any energy crushes
			// through.
			float left = cap * Mathf.Max(0f, 1f - h.crushed);
			float push, lost;
			string how;
			if (energy <= left)
			{
				// When the blow fits, the ground pushes back with still plus a Restitution share
				// of the blow as bounce.
				push = Mathf.Max(0f, mass * (still + Restitution * into));
				lost = into * (1f + Restitution);
				how = energy > 0.01f * cap ? "crushed in" : "dented";
			}
			else
			{
				// When it does not fit, the part goes on through at the speed the surplus energy
				// leaves. With into 30, tolerance 20, mass 2 and left 100, √(900 − 400 − 100) = 20
				// m/s goes through, so only 10 m/s is lost.
				float through = Mathf.Sqrt(Mathf.Max(0f, into * into - tol * tol - 2f * left / (mass * energyScale)));
				push = Mathf.Max(0f, mass * (still - through));
				lost = Mathf.Max(0f, into - through);
				how = "crushed through";
			}
			float blown = cap > 0f ? energy / cap : 0f;
			h.damage += blown;
			h.crushed = Mathf.Min(1.2f, h.crushed + blown);
			h.hardest = Mathf.Max(h.hardest, into);
			w.hardest = Mathf.Max(w.hardest, into);
			h.why = "the ground at " + into.ToString("F0") + " m/s";
			Hull hull = HullFor(h);
			if (hull != null && blown > 0f)
			{
				float along = Mathf.Max(0.2f, LengthAlong(h, n));
				if (blown > 0.02f)
				{
					hull.CrushAt(c, n, blown * along);
					h.sever = true;
					h.crushedOnGround = true;
				}
				else hull.DentAt(c, n, Mathf.Clamp(blown * 6f * along, 0.02f, 0.25f * along), Mathf.Clamp(0.35f * along, 0.3f, 1.5f));
				if (!hull.shown) hull.Show();
			}
			Vector3 impulse = n * push;
			Vector3 going = body.At(c) + (Vector3)Krakensbane.GetFrameVelocity();
			// The skid is the part of going that lies across the normal.
			Vector3 across = going - n * Vector3.Dot(going, n);
			float skid = across.magnitude;
			if (skid > 0.1f)
			{
				Vector3 way = across / skid;
				bool solid = Solid(h);
				float slide = Mathf.Max(0.2f, (float)Frag.Slide);
				Ground.Feel feel = h.paved ? Ground.Soft : FeelFor(w, c, now);
				bool hard = h.paved || feel.Hard;
				// Grip is first a share of the push, set by the ground kind and scaled by the
				// ground's bite.
				float grip = (hard ? BitePaved : Bite) * feel.Bite * push;
				// With GripStrikes, hard ground and solid parts grip by friction on the impulse
				// lost in the blow, capped by what the whole craft's middle speed could give, and
				// shared among the step's strikes. On hard ground, rub rises toward the gouging
				// rate as the part wears.
				if (GripStrikes && hard)
				{
					float worn = h.hull != null ? 1f - h.hull.Left : Mathf.Clamp01(h.damage);
					if (solid) worn = Mathf.Max(worn, Mathf.Clamp01(h.damage));
					float rub = solid ? Mathf.Lerp(FrictionSteel * feel.Steel, GougeSteel * feel.Steel, Mathf.Clamp01(worn * 1.5f)) : Mathf.Lerp(FrictionPaved * feel.Grip, Gouge * feel.Gouge, Mathf.Clamp01(worn * 2.5f));
					grip = Mathf.Max(BitePaved * feel.Bite * push, rub * Mathf.Min(mass * lost, body.M * middle * (1f + Restitution)) / (slide * Mathf.Max(1, strikes)));
				}
				else if (GripStrikes && solid)
					grip = Mathf.Max(grip, Friction * feel.Friction * Mathf.Min(mass * lost, body.M * middle * (1f + Restitution)) / (slide * Mathf.Max(1, strikes)));
				// Grip never exceeds 90% of what would stop the skid at the point, so friction
				// cannot reverse it.
				grip = Mathf.Min(grip, body.MassAlong(c, way) * skid * 0.9f);
				impulse -= way * grip;
				float whole = Capacity(h);
				// Solid parts also wear from the grip, by the share of their capacity the work
				// comes to.
				if (solid && whole > 0f) h.damage += (hard ? WearPaved : WearSoil) * grip * skid / whole;
			}
			body.Push(c, impulse);
			h.struck = true;
			if (energy > 0f) w.wrecked = true;
			if (w.wrecked)
			{
				Hold(body, n, into);
				// Each hard or solid strike of a wrecked craft scales body.W down by SpinLost over
				// the step's strikes; with three strikes, 10% each.
				if (HoldWrecks && GripStrikes && (h.paved || Solid(h))) body.W *= 1f - SpinLost / Mathf.Max(1, strikes);
			}
			Ground.Feel ground = h.paved ? Ground.Soft : FeelFor(w, c, now);
			// No crater is made on paving or rock, or below 8 m/s.
			if (!h.paved && ground.Kind != Ground.Kind.Rock && into > 8f) Marks.Crater(c, n, energy, going, h);
			// A thud needs over 9 m/s and at least 5% of capacity in the blow.
			if (into > 9f && energy > 0.05f * cap) Thud(w, h, c, into, now);
			if (into > 3f && h.part != null) Sounds.Hit(c, into, energyScale * mass, h.paved || ground.Hard, Solid(h));
			if (into > 6f) Note(Name(h) + " hit " + (h.paved ? "paving" : "the ground") + " at " + into.ToString("F0") + " m/s (" + going.magnitude.ToString("F0") + " m/s in all): " + how + ", hurt " + h.damage.ToString("F2"));
		}

		// A hard blow's puff of the explosion mod, unless a burst went off near it a moment ago.
		void Thud(Wreck w, Hits h, Vector3 c, float into, float now)
		{
			// At most one thud every 0.4 s, none once the feed has failed, and none within 25 m of
			// a burst in the last three seconds, so a burst is not doubled.
			if (!hooked || noBurst || now - thudAt < 0.4f || h.part == null) return;
			foreach (Blown b in bursts)
				if (Time.time - b.at < 3f && b.body == FlightGlobals.currentMainBody && (b.body.GetWorldSurfacePosition(b.lat, b.lon, b.alt) - (Vector3d)c).sqrMagnitude < 625d) return;
			thudAt = now;
			// A failing feed turns off bursts and thuds for the rest of the scene.
			try { Feed.Thud(h.part, c, into); }
			catch (Exception) { noBurst = true; return; }
			FXMonger.Explode(h.part, (Vector3d)c, 0d);
			// A thud is recorded like a burst, so other thuds nearby are skipped after it.
			Blasted(c, 25f);
		}

		/// <summary>
		/// The part's extent along a direction, from its plan's box or its prefab size; used to
		/// scale crushes and dents.
		/// </summary>
		static float LengthAlong(Hits h, Vector3 worldWay)
		{
			Part part = h.part;
			Vector3 local = part.transform.InverseTransformDirection(worldWay);
			Vector3 size = h.plan != null && h.plan.ready ? h.plan.hi - h.plan.lo : part.prefabSize;
			return Mathf.Abs(local.x) * size.x + Mathf.Abs(local.y) * size.y + Mathf.Abs(local.z) * size.z;
		}

		/// <summary>
		/// A blow between a part and another craft. No push is applied here, only damage and dents,
		/// from the reduced mass of the two sides along the normal.
		/// </summary>
		void Collide(Wreck w, Hits h, Vector3 c, Vector3 n, float into, float now)
		{
			float mine = w.body.MassAlong(c, n);
			float theirs = mine;
			// A watched other craft gives its own mass along the normal, an unwatched one its
			// total mass; with no other part, the part's own mass is used for both sides.
			if (h.other != null && h.other.vessel != null && wrecks.TryGetValue(h.other.vessel, out Wreck other) && other.body.M > 0f) theirs = other.body.MassAlong(c, n);
			else if (h.other != null && h.other.vessel != null) theirs = (float)h.other.vessel.totalMass;
			float reduced = mine * theirs / Mathf.Max(0.0001f, mine + theirs);
			float tol = h.Tolerance;
			// Within tolerance the blow does nothing but leave a note, and that only above 2 m/s.
			if (into <= tol)
			{
				if (into > 2f) Note(Name(h) + " ran into " + (h.other != null && h.other.partInfo != null ? h.other.partInfo.title : "another craft") + " at " + into.ToString("F1") + " m/s: within what it takes (" + tol.ToString("F0") + " m/s)");
				return;
			}
			float otherTol;
			if (h.other == null) otherTol = tol;
			else
			{
				Hits oh = h.other.GetComponent<Hits>();
				otherTol = Mathf.Max(0.5f, Structure(h.other, oh != null && oh.armed ? oh.original : h.other.crashTolerance));
			}
			// The part's share of the energy grows with the other's strength: tolerance 10 against
			// 30 takes 0.75 of it. The energy also loses the restitution's bounce share.
			float share = otherTol / (tol + otherTol);
			float energy = 0.5f * reduced * (into * into - tol * tol) * (1f - Restitution * Restitution) * share;
			// A part holding over 20 kg of propellant takes 1.8 times the energy.
			if (Propellant(h.part) > 20d) energy *= 1.8f;
			float cap = Capacity(h, n);
			float blown = energy / cap;
			h.damage += blown;
			h.crushed = Mathf.Min(1.2f, h.crushed + blown);
			h.hardest = Mathf.Max(h.hardest, into);
			w.hardest = Mathf.Max(w.hardest, into);
			h.why = (h.other != null && h.other.partInfo != null ? h.other.partInfo.title : "another craft") + " at " + into.ToString("F0") + " m/s";
			Hull hull = HullFor(h);
			if (hull != null)
			{
				float along = Mathf.Max(0.2f, LengthAlong(h, n));
				if (blown > 0.02f)
				{
					hull.CrushAt(c, n, blown * along);
					h.sever = true;
					// Unlike a crush on the ground, this one is marked as not on the ground, so
					// its bits are not thrown relative to the ground's motion.
					h.crushedOnGround = false;
				}
				else hull.DentAt(c, n, Mathf.Clamp(blown * 6f * along, 0.02f, 0.25f * along), Mathf.Clamp(0.3f * along, 0.25f, 1.2f));
				if (!hull.shown) hull.Show();
			}
			if (into > 2f) Note(Name(h) + " ran into " + h.why + ": hurt " + h.damage.ToString("F2"));
		}

		// Sliding along the ground: friction, ploughing and gouging, what it wears off the parts, and the dust, clods,
		// sparks and tracks it leaves.
		void Slide(Wreck w, float dt, Vector3 frame, Vector3 gravity, float now)
		{
			Body body = w.body;
			Vector3 at = Vector3.zero, normal = Vector3.zero;
			int count = 0, paved = 0;
			foreach (Hits h in touching)
			{
				if (!h.ground) continue;
				// Point and normal are averaged over the ground contacts; the paved count decides
				// the dust and the sound.
				at += h.point / h.touches;
				normal += (h.normal / h.touches).normalized;
				count++;
				if (h.paved) paved++;
			}
			if (count == 0) { w.dustSpeed = 0f; return; }
			float gap = now - w.lastGround;
			// While wrecked, a gap of up to 0.3 s since the last ground step counts as sliding
			// time too, so a wreck hopping along loses as much as one that slides.
			float span = BridgeHops && w.wrecked && gap > dt && gap <= 0.3f ? gap : dt;
			w.lastGround = now;
			at /= count;
			normal = normal.normalized;
			Vector3 going = body.At(at) + frame;
			Vector3 across = going - normal * Vector3.Dot(going, normal);
			float speed = across.magnitude;
			Ground.Feel feel = FeelFor(w, at, now);
			w.dustAt = at;
			w.dustNormal = normal;
			w.dustGoing = going;
			w.dustSpeed = speed;
			// Dust is off when most contacts are paved, or when the ground is hard and gives
			// little dust.
			w.dustPaved = paved * 2 > count || feel.Hard && feel.Dust < 0.5f;
			// The dust's size is a quarter of the craft's size, from 0.5 to 3.
			w.dustSize = Mathf.Clamp(Size(w.vessel) * 0.25f, 0.5f, 3f);
			Vector3 whole = body.V + frame;
			Vector3 drift = whole - normal * Vector3.Dot(whole, normal);
			float driftSpeed = drift.magnitude;
			// Rolling on soft ground slows down too.
			if (driftSpeed > 0.3f && speed < 0.6f * driftSpeed && paved * 2 <= count && !feel.Hard && (!w.wrecked || !BrakeRolling))
			{
				// Worked example: Rolling 0.15 and no bite, on 9.81 m/s² at Slide 1, give a drag
				// of 1.47 m/s², so in a 0.02 s step a 10 m/s roll loses about 0.3% of its speed.
				float bite = 0f;
				foreach (Hits h in touching) if (h.ground) bite = Mathf.Max(bite, h.bite);
				float drag = (Rolling + 1.5f * bite) * Mathf.Max(0f, -Vector3.Dot(gravity, normal)) / Mathf.Max(0.2f, (float)Frag.Slide);
				float cut = Mathf.Min(0.9f, drag * dt / driftSpeed);
				Vector3 axis = Vector3.Cross(normal, drift / driftSpeed);
				body.V -= drift / driftSpeed * (driftSpeed * cut);
				body.W -= axis * (Vector3.Dot(body.W, axis) * cut);
			}
			// A wrecked craft rolling over 1 m/s is braked even when its points barely skid, while
			// BrakeRolling is on.
			bool rolling = BrakeRolling && w.wrecked && driftSpeed > 1f;
			// Below 0.5 m/s of skid, and not rolling, nothing slides.
			if (speed < 0.5f && !rolling) return;
			float slide = Mathf.Max(0.2f, (float)Frag.Slide);
			float weight = Mathf.Max(0f, -Vector3.Dot(gravity, normal));
			// Each contact carries an equal share of body.M in its friction.
			float share = body.M / count;
			w.slid += (rolling ? Mathf.Max(speed, driftSpeed) : speed) * dt;
			Vector3 way = driftSpeed > 1f ? drift / driftSpeed : across / Mathf.Max(speed, 0.001f);
			Vector3 side = Vector3.Cross(normal, way).normalized;
			float left = float.MaxValue, right = float.MinValue, deepest = 0f;
			int tracks = 0, hardTracks = 0;
			float work = 0f, steelWork = 0f;
			foreach (Hits h in touching)
			{
				if (!h.ground) continue;
				Vector3 point = h.point / h.touches;
				Vector3 up = (h.normal / h.touches).normalized;
				Vector3 pointV = body.At(point) + frame;
				Vector3 skid = pointV - up * Vector3.Dot(pointV, up);
				float skidSpeed = skid.magnitude;
				// A contact whose point slides much slower than the craft drifts is rolling, and
				// is braked with the craft's drift instead.
				bool braked = rolling && skidSpeed < 0.8f * driftSpeed;
				if (braked) { skid = drift; skidSpeed = driftSpeed; }
				// Points skidding under 0.3 m/s are skipped.
				if (skidSpeed < 0.3f) continue;
				Hull hull = h.hull;
				float worn = hull != null ? 1f - hull.Left : Mathf.Clamp01(h.damage);
				bool solid = Solid(h);
				if (solid) worn = Mathf.Max(worn, Mathf.Clamp01(h.damage));
				float taken;
				float caught = 0f;
				Ground.Feel here = h.paved ? Ground.Soft : feel;
				bool hard = h.paved || here.Hard;
				// On hard ground, rub grows with wear to the gouge rate and the weight presses
				// each share over span; a solid part also catches and ploughs at skid speed. What
				// is taken is never more than half the share's skid momentum.
				if (hard)
				{
					float rub = solid ? Mathf.Lerp(FrictionSteel * here.Steel, GougeSteel * here.Steel, Mathf.Clamp01(worn * 1.5f)) : Mathf.Lerp(FrictionPaved * here.Grip, Gouge * here.Gouge, Mathf.Clamp01(worn * 2.5f));
					float plough = (solid ? CatchPaved * here.Catch : PloughPaved * here.Grip) * skidSpeed;
					float pressed = share * weight * span;
					float rubbed = (rub * pressed + (solid ? 0f : share * plough * dt)) / slide;
					caught = solid ? share * plough * span / slide : 0f;
					taken = Mathf.Min(rubbed + caught, share * skidSpeed * 0.5f);
					// caught is scaled down with taken when the cap bites, keeping the two in the
					// same proportion.
					caught *= taken / Mathf.Max(1e-6f, rubbed + caught);
				}
				else
				{
					// On soil the part digs in: its bite eases toward a depth set by its width and
					// the ground, closing 1 − e^(−1) of the gap every 12 m of skid.
					float depth = Mathf.Clamp(0.25f * Width(h) * here.Deep, 0.08f, 0.55f * here.Deep);
					h.bite += (depth - h.bite) * (1f - Mathf.Exp(-skidSpeed * dt / 12f));
					h.onSoil = now;
					if (hull != null) hull.Bite(-up, h.bite);
					float dig = Mathf.Clamp01(worn * 2.5f);
					if (solid) dig = Mathf.Max(dig, 0.4f);
					// Digging in anchors the part and makes it plough more, the more it is worn,
					// or when it is solid.
					float rub = Friction * here.Friction * (1f + Anchor * here.Anchor * dig * Mathf.Clamp01(h.bite / 0.15f));
					float plough = Plough * here.Plough * skidSpeed * (1f + h.bite / (Dig * here.Deep)) * (0.4f + Scoop * here.Scoop * dig) * (braked ? RollPlough : 1f);
					float drag = (rub * weight + plough) / slide;
					// Friction over the bridged time beyond dt is added, and again the total is
					// capped at half the share's skid momentum.
					taken = Mathf.Min(share * (drag * dt + rub * weight * (span - dt) / slide), share * skidSpeed * 0.5f);
				}
				if (braked)
				{
					// Braking takes a share of the drift off and the same share of body.W, at most
					// 90% in a step.
					float stop = Mathf.Min(0.9f, taken / Mathf.Max(1e-6f, body.M * driftSpeed));
					body.V -= drift * stop;
					body.W *= 1f - stop;
				}
				else
				{
					// The caught impulse is taken off the drift alone, not at the point, so it
					// brakes without turning the craft.
					body.Push(point, -skid / skidSpeed * (taken - caught));
					if (caught > 0f) body.V -= skid / skidSpeed * (caught / body.M);
				}
				work += taken * skidSpeed;
				if (solid) steelWork += taken * skidSpeed;
				float tol = h.Tolerance;
				// Harm starts when the skid speed passes half the tolerance and is whole at one
				// and a half times it: tolerance 20 at 25 m/s counts 75% of the work.
				float harm = taken * skidSpeed * Mathf.Clamp01((skidSpeed - 0.5f * tol) / tol);
				float grind = harm * (hard ? GrindPaved : GrindSoil);
				float wear = solid ? harm * (hard ? WearPaved : WearSoil) : 0f;
				// Any harm marks the wreck as wrecked.
				if (harm > 0f) w.wrecked = true;
				// Solid parts take wear; others take grinding at half weight; each as a share of
				// their capacity.
				h.damage += solid ? wear / Capacity(h) : grind / Capacity(h) * 0.5f;
				h.slidOn += skidSpeed * dt;
				h.groundWork += solid ? wear : grind;
				if (harm > 0f)
				{
					hull = hull ?? HullFor(h);
					if (hull != null)
					{
						// Grinding or wearing through any of the skin marks the part to be
						// severed.
						if (hull.Grind(point, up, grind, SkinToughness(h)) > 0) h.sever = true;
						if (solid && hull.Wear(point, up, h.damage) > 0) h.sever = true;
						if (!hard) hull.Bite(-up, h.bite);
					}
				}
				// A new run of contact begins after half a second off the ground.
				if (h.lastTouch < 0f || now - h.lastTouch > 0.5f) h.firstTouch = now;
				h.lastTouch = now;
				float width = Width(h);
				// Tracks on hard ground are narrow, 35% of the width; on soil they widen with the
				// bite.
				float trackWidth = hard ? Mathf.Clamp(width * 0.35f, 0.15f, 1.2f) : Mathf.Clamp(width * (0.45f + 0.9f * Mathf.Sqrt(Mathf.Max(0f, h.bite) / Mathf.Max(0.1f, width))), 0.25f, 3f);
				// The left and right edges of all tracks across the way of travel, for a single
				// track mark that covers them all.
				float offset = Vector3.Dot(point - at, side);
				left = Mathf.Min(left, offset - 0.5f * trackWidth);
				right = Mathf.Max(right, offset + 0.5f * trackWidth);
				if (!hard) deepest = Mathf.Max(deepest, h.bite);
				tracks++;
				if (h.paved || here.Kind == Ground.Kind.Rock) hardTracks++;
				// Clods fly on cloddy ground above 6 m/s, more often the deeper the bite, with
				// turf too where the ground has it.
				if (!hard && here.Clods && skidSpeed > 6f && Random.value < Mathf.Clamp01(skidSpeed * dt * (0.6f + 3f * h.bite)))
				{
					Vector3 from = point - skid / skidSpeed * 0.3f + up * 0.2f;
					Vector3 thrown = skid * Random.Range(0.25f, 0.6f) + up * Random.Range(1f, 5f);
					Bits.Emit(from, thrown, 2f + skidSpeed * 0.06f, Random.Range(1, 4), 0.02f, 0.12f, Bits.Kind.Clod, 0f, 0f, 0f, -1f);
					if (here.Turf && Random.value < 0.6f)
						Bits.Emit(from + side * Random.Range(-0.5f, 0.5f) * trackWidth, thrown + side * Random.Range(-3f, 3f), 1.5f + skidSpeed * 0.04f, Random.Range(1, 3), 0.05f, 0.2f, Bits.Kind.Turf, 0f, 0f, 0f, -1f);
				}
				if ((h.paved || here.Sparks) && skidSpeed > 8f)
				{
					// Engines throw far more sparks than other parts; the fractional count rounds
					// up by chance, up to 8 at once.
					float rate = h.plan != null && h.plan.engine ? 3f : 0.12f;
					float sparks = skidSpeed * dt * 0.5f * rate;
					int n = (int)sparks + (Random.value < sparks - (int)sparks ? 1 : 0);
					if (n > 0) Sparks.Emit(point + up * 0.05f, skid, up, Mathf.Min(n, 8));
					if (solid && Random.value < skidSpeed * dt * 0.12f)
						Bits.Emit(point + up * 0.1f, skid * Random.Range(0.3f, 0.7f) + up * Random.Range(1f, 4f), 3f, Random.Range(1, 3), 0.015f, 0.07f, Random.value < 0.3f ? Bits.Kind.Bolt : Bits.Kind.Metal, 0f, 0.05f, 0f, Bits.Grip(here, h.paved));
				}
			}
			if (dt > 0f) Sounds.Slide(w, at, Mathf.Max(speed, driftSpeed), work / dt, paved * 2 > count || feel.Hard, steelWork / dt);
			// The track is centred between the outermost edges and spans them. It counts as hard
			// when most contacts were paved or rock.
			if (tracks > 0) Marks.Track(w, at + side * (0.5f * (left + right)), normal, way, Mathf.Max(speed, driftSpeed), deepest, right - left, hardTracks * 2 > tracks);
		}

		/// <summary>
		/// The middle of the part's three box sizes, each at least 0.1: sizes 1, 2 and 3 give 2.
		/// </summary>
		static float Width(Hits h)
		{
			Vector3 size = h.plan != null && h.plan.ready ? h.plan.hi - h.plan.lo : h.part.prefabSize;
			float x = Mathf.Max(0.1f, size.x);
			float y = Mathf.Max(0.1f, size.y);
			float z = Mathf.Max(0.1f, size.z);
			return Mathf.Max(Mathf.Min(x, y), Mathf.Min(Mathf.Max(x, y), z));
		}

		// What a part's blows this step come to: torn pieces, a break-up, a sever, a weakened joint or a leak.
		void Decide(Wreck w, Hits h, float now)
		{
			// Gone parts are past deciding.
			if (h.gone || h.part == null) return;
			Part p = h.part;
			Hull hull = h.hull;
			if (hull != null)
			{
				// Each region cut loose is noted as a tear right through the part.
				if (h.sever) foreach (List<int> cut in hull.CutLoose()) Note(Name(h) + " was torn right through");
				if (hull.removed.Count > 0)
				{
					// Torn pieces are made at once only while the budget allows and none are
					// waiting, so they keep their order.
					if (Spent() || spawnLater.Count > 0)
					{
						if (!spawnLater.Contains(h)) { spawnLater.Add(h); spawnLaterWreck.Add(w); }
					}
					else { SpawnTorn(w, h, hull); didSpawn = true; }
				}
				// A hull with under 15% left, or an engine fully damaged, breaks up; a pending
				// sever is dropped, since the break covers it.
				if (hull.Left < 0.15f || hull.plan.engine && h.damage >= 1f) { h.sever = false; Break(w, h, true); return; }
				// A crewed cabin past CabinBroken breaks with its crew; the cause is put in front
				// of the reason for the notes.
				if (Crewed(p) && CabinBroken(h, hull))
				{
					h.sever = false;
					h.why = (h.crushed >= CabinCrush ? "its cabin crushed in (" : "its cabin torn open (") + h.why + ")";
					Break(w, h, true);
					return;
				}
				// Severs are queued once per part, with the wreck at the same index in the
				// parallel list.
				if (h.sever)
				{
					h.sever = false;
					if (!severing.Contains(h)) { severing.Add(h); severingWreck.Add(w); }
				}
			}
			else if (h.damage >= 1f || Crewed(p) && CabinBroken(h, null)) { Break(w, h, true); return; }
			// From 0.3 damage, or with under 85% of the skin left, the joint to the parent is
			// eased.
			if (h.damage >= 0.3f || hull != null && hull.Left < 0.85f) Weaken(h);
			// A part leaks only once.
			if (h.leaking) return;
			// A skin that has lost even 1.5%, or is crushed over 6%, is open; without a hull, half
			// damage is.
			bool open = hull != null ? hull.Left < 0.985f || h.crushed > 0.06f : h.damage >= 0.5f;
			// With fires on, an open part holding over 20 kg of propellant starts a leak.
			if ((bool)Frag.Fires && open && Propellant(p) > 20d) StartLeak(w, h, now);
		}

		/// <summary>
		/// Torn pieces within 6 m of a fire on the same wreck come off warm and some burning. The
		/// spawn values are set for Spawn and reset after it, and the torn area sizes the tearing
		/// sound.
		/// </summary>
		void SpawnTorn(Wreck w, Hits h, Hull hull)
		{
			Part p = h.part;
			bool nearFire = w != null && w.fireUntil > Time.time && w.firePart != null && w.firePart.transform != null && (w.firePart.transform.position - p.transform.position).sqrMagnitude < 36f;
			spawnHeat = nearFire ? 0.5f : 0f;
			spawnBurning = nearFire ? 0.15f : 0f;
			spawnFrom = p.transform.position;
			float area = 0f;
			for (int i = 0; i < hull.removed.Count; i++)
			{
				int cell = hull.removed[i].Key;
				if (hull.plan != null && cell >= 0 && cell < hull.plan.cells.Length) area += hull.plan.cells[cell].area;
			}
			Sounds.Tear(p.transform.position, area);
			Spawn(w, h, hull, false);
			spawnHeat = 0f;
			spawnBurning = 0f;
		}

		void SpawnSome()
		{
			// Makes at least one part's pieces per frame, then goes on only while the budget
			// lasts. Parts gone, or emptied in the meantime, are skipped.
			while (spawnLater.Count > 0 && (!didSpawn || !Spent()))
			{
				Hits h = spawnLater[0];
				Wreck w = spawnLaterWreck[0];
				spawnLater.RemoveAt(0);
				spawnLaterWreck.RemoveAt(0);
				if (h == null || h.gone || h.part == null || h.hull == null || h.hull.removed.Count == 0) continue;
				try { SpawnTorn(w, h, h.hull); }
				catch (Exception e) { Note("could not make " + Name(h) + "'s pieces: " + e.Message); }
				didSpawn = true;
			}
		}

		void SeverSome()
		{
			// Shares didBreak and didSever with BreakSome: the frame's first break or sever runs
			// even past the budget, later ones only within it.
			while (severing.Count > 0 && ((!didBreak && !didSever) || !Spent()))
			{
				Hits h = severing[0];
				Wreck w = severingWreck[0];
				severing.RemoveAt(0);
				severingWreck.RemoveAt(0);
				// Parts gone, doomed, dead or without a hull since they were queued are skipped.
				if (h == null || h.gone || h.doomed || h.part == null || h.part.State == PartStates.DEAD || h.hull == null) continue;
				Sever(w, h, h.hull);
				didSever = true;
			}
		}

		/// <summary>
		/// Severs at once; SeverSome and GoUp's later action both reach SeverNow through this.
		/// </summary>
		void Sever(Wreck w, Hits h, Hull hull)
		{
			SeverNow(w, h, hull);
		}

		// Parts off the part, and the part off its parent, where too little of the skin holds them together.
		void SeverNow(Wreck w, Hits h, Hull hull)
		{
			Part p = h.part;
			// The skin is read around each joint within this reach: at least 0.4 m, or 45% of the
			// part's width.
			float reach = Mathf.Max(0.4f, 0.45f * Width(h));
			if (p.parent != null)
			{
				Vector3 joint = JoinedAt(p, p.parent);
				// With under a quarter of the skin still holding there, the part is torn from its
				// parent.
				if (hull.HeldAt(joint, reach) < 0.25f)
				{
					TornAway++;
					Note(Name(h) + " is torn away from " + (p.parent.partInfo != null ? p.parent.partInfo.title : "the part it hung from"));
					Sounds.Tear(p.transform.position, hull.plan != null ? Mathf.Min(3f, 0.25f * hull.plan.area) : 3f);
					// Registered before decoupling, while its speed is still the craft's.
					Parting(p);
					try { p.decouple(0f); }
					catch (Exception e) { Note("could not part " + Name(h) + ": " + e.Message); }
				}
			}
			// Children are walked from the end, since decoupling removes them from the list.
			for (int i = p.children.Count - 1; i >= 0; i--)
			{
				Part child = p.children[i];
				if (child == null) continue;
				Vector3 joint = JoinedAt(p, child);
				if (hull.HeldAt(joint, reach) >= 0.25f) continue;
				TornAway++;
				Note((child.partInfo != null ? child.partInfo.title : "a part") + " is torn away from " + Name(h));
				Parting(child);
				try { child.decouple(0f); }
				catch (Exception e) { Note("could not part them: " + e.Message); }
			}
		}

		// A part just torn away is kept from being flung off faster than it went, for a few steps.
		static void Parting(Part p)
		{
			// Up to 32 parts are held at once; any more are let go unheld.
			if (p == null || p.rb == null || partedCount >= parted.Length) return;
			parted[partedCount] = p;
			partedWas[partedCount] = p.rb.velocity + (Vector3)Krakensbane.GetFrameVelocity();
			partedLeft[partedCount] = PartedSteps;
			partedCount++;
		}

		/// <summary>
		/// Each step, a torn-away part's velocity may differ by at most PartedMost from what it had
		/// when torn, and its spin is capped at PartedSpin. An entry ends after PartedSteps steps,
		/// or when its part is gone or packed, by moving the last entry into its place.
		/// </summary>
		static void HoldParted()
		{
			if (partedCount == 0) return;
			Vector3 frame = (Vector3)Krakensbane.GetFrameVelocity();
			for (int i = partedCount - 1; i >= 0; i--)
			{
				Part p = parted[i];
				if (p != null && p.rb != null && !p.packed)
				{
					Vector3 change = p.rb.velocity + frame - partedWas[i];
					if (change.sqrMagnitude > PartedMost * PartedMost) p.rb.velocity = partedWas[i] + change.normalized * PartedMost - frame;
					if (p.rb.angularVelocity.sqrMagnitude > PartedSpin * PartedSpin) p.rb.angularVelocity = p.rb.angularVelocity.normalized * PartedSpin;
					if (--partedLeft[i] > 0) continue;
				}
				partedCount--;
				parted[i] = parted[partedCount];
				partedWas[i] = partedWas[partedCount];
				partedLeft[i] = partedLeft[partedCount];
				parted[partedCount] = null;
			}
		}

		// Where two parts meet, in the first part's own space.
		static Vector3 JoinedAt(Part p, Part other)
		{
			// The attach node toward the other part; then a surface attachment either way; failing
			// both, the other part's origin, all in this part's space.
			AttachNode node = p.FindAttachNodeByPart(other);
			if (node != null) return node.position;
			if (other.srfAttachNode != null && other.parent == p) return p.transform.InverseTransformPoint(other.transform.TransformPoint(other.srfAttachNode.position));
			if (p.srfAttachNode != null && p.parent == other) return p.srfAttachNode.position;
			return p.transform.InverseTransformPoint(other.transform.position);
		}

		// Eases off a hurt part's joint with its parent, by its damage and by how little of its skin holds it there.
		static void Weaken(Hits h)
		{
			Part p = h.part;
			PartJoint joint = p.attachJoint;
			if (joint == null || joint.joints == null) return;
			// Strain runs from 0 at 0.3 damage to 1 at 0.75, or higher when little skin holds the
			// joint, and the spring drops from full to as little as 8%. At damage 0.525, strain
			// 0.5 leaves 54%.
			float strain = Mathf.Clamp01((h.damage - 0.3f) / 0.45f);
			if (h.hull != null && p.parent != null) strain = Mathf.Max(strain, 1f - h.hull.HeldAt(JoinedAt(p, p.parent), Mathf.Max(0.3f, 0.8f * h.hull.plan.edge)));
			float easing = 1f - 0.92f * Mathf.Clamp01(strain);
			// Springs only ever weaken, and only by steps over 0.05, so the joints are not
			// rewritten every frame.
			if (easing > h.stiffness - 0.05f) return;
			h.stiffness = easing;
			float spring = joint.stiffness * easing;
			foreach (ConfigurableJoint j in joint.joints)
			{
				if (j == null) continue;
				JointDrive rot = j.angularXDrive, slerp = j.angularYZDrive;
				// Drives with no spring, or an infinite one, are left as they are.
				if (float.IsInfinity(rot.positionSpring) || rot.positionSpring <= 0f) continue;
				rot.positionSpring = spring;
				rot.positionDamper = spring * 0.04f;
				slerp.positionSpring = spring;
				slerp.positionDamper = spring * 0.04f;
				j.angularXDrive = rot;
				j.angularYZDrive = slerp;
			}
		}

		// What a tank holds: fuel alone, fuel and oxidiser, monopropellant or solid propellant.
		static int Contents(Part p, double fuel)
		{
			// Checked in this order: any oxidiser over 1 kg makes it bipropellant; then mostly
			// solid; then mostly monopropellant.
			if (Oxidiser(p) > 1d) return Biprop;
			if (Propellant(p, true) > fuel * 0.5) return SolidProp;
			if (Mono(p) > Math.Max(1d, fuel) * 0.5) return Monoprop;
			return FuelOnly;
		}

		/// <summary>
		/// Energy per kilogram of propellant for each kind of contents, as used in BurstSpeedOf.
		/// </summary>
		static float BurstEnergyOf(int contents)
		{
			switch (contents)
			{
				case SolidProp: return BurstSolid;
				case Monoprop: return BurstMono;
				case Biprop: return BurstBiprop;
				default: return BurstFuel;
			}
		}

		// How fast a tank's pieces are thrown when it goes up, from the energy of what is in it against its mass.
		static float BurstSpeedOf(Hits h, int contents, double fuelKg)
		{
			// Masses are in kilograms: 4000 kg of bipropellant in a 500 kg tank gives √(2 × 500 ×
			// 4000 / 500) ≈ 89 m/s, which is then clamped between BurstLeast and BurstMost.
			float mass = Mathf.Max(1f, FullMass(h) * 1000f);
			return Mathf.Clamp(Mathf.Sqrt(2f * BurstEnergyOf(contents) * (float)fuelKg / mass), BurstLeast, Mathf.Max(BurstLeast, BurstMost));
		}

		// NTO together with one of the hydrazines: the two burn on contact.
		static bool Hypergolic(Part p)
		{
			// Only resources with some amount in them count.
			if (p == null || p.Resources == null) return false;
			bool nto = false, hydrazine = false;
			for (int r = 0; r < p.Resources.Count; r++)
			{
				PartResource res = p.Resources[r];
				if (res == null || res.amount <= 0.0) continue;
				string name = res.resourceName;
				if (name == "NTO") nto = true;
				else if (name == "MMH" || name == "UDMH" || name == "Aerozine50" || name.IndexOf("Hydrazine", StringComparison.OrdinalIgnoreCase) >= 0) hydrazine = true;
			}
			return nto && hydrazine;
		}

		// How likely a split tank is to catch fire in air, by how hard it was struck.
		internal static float Catch(float hardest)
		{
			// A smooth step from CatchBase at CatchSlow to CatchBase plus CatchRise at CatchFast,
			// capped at CatchMost. At the defaults, 31 m/s gives 0.7 and 50 m/s gives 0.97.
			float t = Mathf.Clamp01((hardest - CatchSlow) / Mathf.Max(0.1f, CatchFast - CatchSlow));
			return Mathf.Min(CatchMost, CatchBase + CatchRise * t * t * (3f - 2f * t));
		}

		/// <summary>
		/// Kilograms of oxidiser aboard, taking density times 1000 as Propellant does.
		/// </summary>
		static double Oxidiser(Part p)
		{
			double total = 0d;
			if (p != null && p.Resources != null) foreach (PartResource r in p.Resources)
			{
				if (r == null || r.info == null || r.amount <= 0.0) continue;
				if (r.resourceName == "Oxidizer" || r.resourceName.IndexOf("Oxygen", StringComparison.OrdinalIgnoreCase) >= 0 || r.resourceName == "LOX" || r.resourceName == "NTO") total += r.amount * r.info.density * 1000.0;
			}
			return total;
		}

		/// <summary>
		/// Kilograms of monopropellant or hydrazine aboard.
		/// </summary>
		static double Mono(Part p)
		{
			double total = 0d;
			if (p != null && p.Resources != null) foreach (PartResource r in p.Resources)
			{
				if (r == null || r.info == null || r.amount <= 0.0) continue;
				if (r.resourceName == "MonoPropellant" || r.resourceName.IndexOf("Hydrazine", StringComparison.OrdinalIgnoreCase) >= 0) total += r.amount * r.info.density * 1000.0;
			}
			return total;
		}

		// Whether a leaked resource pools on the ground: not solids, nor what boils off.
		static bool Pools(PartResource r)
		{
			// Matched by name; the contained words are matched without regard to case.
			string n = r.resourceName;
			return n != "SolidFuel" && n.IndexOf("Hydrogen", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Oxygen", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Methane", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Gas", StringComparison.OrdinalIgnoreCase) < 0;
		}

		/// <summary>
		/// Resources excluded by name from burning; every other resource with a definition burns,
		/// unknown ones included.
		/// </summary>
		static bool Burns(PartResource r)
		{
			if (r == null || r.info == null) return false;
			string n = r.resourceName;
			return n != "ElectricCharge" && n != "Ablator" && n != "IntakeAir" && n != "Ore" && n != "XenonGas" && n.IndexOf("Water", StringComparison.OrdinalIgnoreCase) < 0;
		}

		// What of a part's contents burns, in kilograms.
		public static double Propellant(Part p, bool solidOnly = false)
		{
			// Every burning resource with some amount counts; solidOnly keeps only those whose
			// name contains Solid.
			double kg = 0d;
			if (p == null || p.Resources == null) return 0d;
			foreach (PartResource r in p.Resources)
			{
				if (r == null || r.info == null || r.amount <= 0.0) continue;
				string n = r.resourceName;
				bool solid = n == "SolidFuel" || n.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0;
				if (solidOnly && !solid) continue;
				if (!Burns(r)) continue;
				kg += r.amount * r.info.density * 1000.0;
			}
			return kg;
		}

		// A split tank: it leaks for a while, and what is lit goes up when the leak runs out (Leaks).
		void StartLeak(Wreck w, Hits h, float now)
		{
			// The leak point is the part's averaged contact this step if it has one, else the
			// part's middle. It is kept in the part's own space so it moves with the part.
			Part p = h.part;
			h.leaking = true;
			Split++;
			Vector3 at = h.touches > 0 ? h.point / h.touches : p.transform.position;
			Vector3 went = at - p.transform.position;
			if (went.sqrMagnitude < 0.0001f) went = Random.onUnitSphere;
			Leak leak = new Leak { h = h, wreck = w, local = p.transform.InverseTransformPoint(at), dir = p.transform.InverseTransformDirection(went.normalized), began = now, had = Propellant(p) };
			// pinch sets how fast the tank drains out: a skin that is still whole leaks for about
			// 1.6 s, a badly torn one for about 0.4 s, each ±20%.
			float pinch = h.hull != null ? Mathf.Clamp01((1f - h.hull.Left) * 3f + h.crushed) : Mathf.Clamp01((h.damage - 0.5f) * 2f);
			leak.until = now + Mathf.Lerp(1.6f, 0.4f, pinch) * Random.Range(0.8f, 1.2f);
			CelestialBody body = p.vessel != null ? p.vessel.mainBody : null;
			// Air lights the leak when the atmosphere has oxygen and is over 5 kPa, at the Catch
			// chance for the hardest blow; elsewhere only the tank's own oxidiser can.
			bool atmLights = body != null && body.atmosphere && body.atmosphereContainsOxygen && p.vessel.staticPressurekPa > 5d;
			bool ownLights = Oxidiser(p) > 1d;
			leak.lit = atmLights ? Random.value < (BurstByPropellant ? Catch(h.hardest) : 0.75f) : ownLights;
			// A part crushed right through that can light goes up within a tenth of a second,
			// nearly always alight.
			if (h.crushed >= 1f && (atmLights || ownLights))
			{
				leak.lit = atmLights ? Random.value < 0.95f : true;
				leak.until = now + Random.Range(0.03f, 0.12f);
			}
			// Hypergolic contents light at once and go up within 50 ms.
			bool hypergolic = BurstByPropellant && Hypergolic(p);
			if (hypergolic)
			{
				leak.lit = true;
				leak.until = now + Random.Range(0.01f, 0.05f);
			}
			double solid = Propellant(p, true);
			double pool = Math.Max(1d, leak.had);
			// Mostly solid propellant always burns and tints its smoke; mostly monopropellant only
			// tints it.
			if (solid > pool * 0.5) { leak.lit = true; leak.tint = 1; leak.shade = 0.8f; leak.warm = 0.05f; }
			else if (Mono(p) > pool * 0.5) { leak.tint = 2; leak.shade = 0.75f; leak.warm = 0f; }
			// An unlit leak drains for 5 to 9 s and then stops without going up.
			if (!leak.lit) leak.until = now + Random.Range(5f, 9f);
			leaks.Add(leak);
			Note(Name(h) + " split and is leaking (" + leak.had.ToString("F0") + " kg in it" + (leak.lit ? hypergolic ? ", alight at once (hypergolic)" : ", alight" : "") + ", struck at " + h.hardest.ToString("F0") + " m/s)");
		}

		// Burning pools on the ground, handed to the explosion mod as fires.
		void Pools(float dt)
		{
			// Up to six burning pools a step are fed; the first failing call unhooks the feed, so
			// later steps skip it.
			if (!hooked) return;
			for (int i = 0; i < 6; i++)
			{
				Vector3 at, up;
				float size, burnt;
				int id;
				Transform with;
				if (!Marks.Burning(i, dt, out at, out up, out size, out id, out burnt, out with)) break;
				// The flame's height grows as the 0.4 power of the heat, less a share of the
				// pool's size, and is kept between 1.5 and 40 m.
				float heat = 0.1727876f * size * size * 43000f * 0.7f;
				float height = Mathf.Clamp(0.235f * Mathf.Pow(heat, 0.4f) - 2.04f * size, 1.5f, 40f);
				try { Feed.Burn(id, at + up * 0.1f, up, Vector3d.zero, Mathf.Max(0.3f, 0.85f * size), height, 1f, Mathf.Clamp01(burnt / 50f + 0.3f), 0.04f, 0.3f, 12f + 2f * Mathf.Min(size, 14f), 0, 1f, with, Feed.Burning); }
				catch (Exception) { hooked = false; break; }
			}
		}

		// Drains each leaking tank, spills what pools, pushes the tank with the jet, and ends the leak: a lit one goes up.
		void Leaks(float dt, float now)
		{
			// Walked from the end, since ended leaks are removed in place.
			int fires = 0;
			for (int i = leaks.Count - 1; i >= 0; i--)
			{
				Leak leak = leaks[i];
				Hits h = leak.h;
				if (h == null || h.part == null || h.gone || h.part.State == PartStates.DEAD) { leaks.RemoveAt(i); continue; }
				Part p = h.part;
				double kg = 0d, poolKg = 0d;
				// Every resource loses the same share each step, so what is left halves about
				// every 1.7 s; at 0.02 s steps that is about 0.8% a step.
				float share = 1f - Mathf.Exp(-dt / 2.5f);
				if (p.Resources != null) foreach (PartResource r in p.Resources)
				{
					if (!Burns(r) || r.amount <= 0d) continue;
					double lost = r.amount * share;
					r.amount -= lost;
					kg += lost * r.info.density;
					if (Pools(r)) poolKg += lost * r.info.density;
				}
				// flow is mass per second in the part's mass units; it sets the jet's push and the
				// size of the fed effects.
				leak.flow = (float)(kg / Math.Max(dt, 0.0001f));
				if (poolKg > 0d && (Frag.Spills == null || Frag.Spills.Value))
				{
					Vector3 at = p.transform.TransformPoint(leak.local);
					Vector3 up = (Vector3)FlightGlobals.getUpAxis(p.vessel != null ? p.vessel.mainBody : FlightGlobals.currentMainBody, at);
					RaycastHit hit;
					// Spilled mass pools where a ray down from the leak meets layer 15 within 40
					// m.
					if (Physics.Raycast(at + up * 0.3f, -up, out hit, 40f, 32768, QueryTriggerInteraction.Ignore))
						Marks.Spill(leak, hit.point, up, (float)(poolKg * 1000d), leak.lit, Paved(hit.collider));
				}
				Rigidbody rb = BodyOf(p);
				if (rb != null && leak.flow > 0f)
				{
					Vector3 at = p.transform.TransformPoint(leak.local);
					Vector3 dir = p.transform.TransformDirection(leak.dir);
					// The jet pushes the part away from the way the leak points, 25 per unit of
					// flow.
					rb.AddForceAtPosition(-dir * leak.flow * 25f, at, ForceMode.Force);
				}
				// An unlit leak ends when due. A lit one goes up when due only if none has gone up
				// this step and either it is the frame's first or the budget still has room;
				// otherwise it keeps leaking.
				if (now >= leak.until && (!leak.lit || fires < MostFires && (!didGoUp || !Spent())))
				{
					leaks.RemoveAt(i);
					if (leak.lit)
					{
						GoUp(leak.wreck, h, leak);
						fires++;
						didGoUp = true;
					}
					else Note(Name(h) + " has stopped leaking: nothing caught");
				}
			}
		}

		// A lit tank goes up: its skin is blown off, its pieces and frames thrown, craft nearby shoved, and a fire left.
		void GoUp(Wreck w, Hits h, Leak leak)
		{
			Part p = h.part;
			Hull hull = HullFor(h);
			// A part with no hull breaks up whole instead.
			if (hull == null || p == null) { Break(w, h, false); return; }
			double kg = Propellant(p);
			Vector3 at = p.transform.TransformPoint(leak.local);
			// The crash speed reported is the greater of the part's hardest blow and the wreck's
			// own speed.
			float speed = Mathf.Max(h.hardest, w != null ? w.body.V.magnitude : 0f);
			int contents = Contents(p, kg);
			bool fuelOnly = BurstByPropellant && contents == FuelOnly;
			float burstSpeed = BurstByPropellant ? BurstSpeedOf(h, contents, kg) : 0f;
			Burst++;
			try
			{
				string title = p.partInfo != null ? p.partInfo.title : p.name;
				// The game's crash event is fired for the part; a failure in a listener is
				// swallowed.
				GameEvents.onCrash.Fire(new EventReport(FlightEvents.CRASH, p, title, Localizer.Format("#autoLOC_438839"), 0, "", speed));
			}
			catch (Exception) { }
			if (hooked && !noBurst)
			{
				try { Feed.Burst(p, at, speed, false); }
				catch (Exception) { noBurst = true; }
			}
			FXMonger.Explode(p, (Vector3d)at, Mathf.Max(0.3f, p.explosionPotential));
			bool solid = Propellant(p, true) > kg * 0.5;
			// All its burning contents are spent in the burst.
			if (p.Resources != null) foreach (PartResource r in p.Resources) if (Burns(r)) r.amount = 0d;
			Vector3 up = p.vessel != null ? (Vector3)FlightGlobals.getUpAxis(p.vessel.mainBody, at) : Vector3.up;
			// The share of skin blown off falls with the propellant: 0.62 for a nearly empty tank,
			// about 0.40 at 2000 kg, never under 0.2. A crushed tank loses less, a fuel-only one
			// at least FuelLeave, and never more than is left.
			float blowOff = Mathf.Clamp(0.62f - 0.11f * Mathf.Log10(1f + (float)kg / 20f), 0.2f, 0.62f);
			blowOff *= 1f - 0.8f * Mathf.Clamp01((h.crushed - 0.4f) / 0.8f);
			if (fuelOnly) blowOff = Mathf.Max(blowOff, FuelLeave);
			blowOff = Mathf.Min(blowOff, hull.Left);
			hull.BlowOff(at, blowOff, up);
			Vector3 cutWay = Vector3.zero;
			float radius, length;
			// Half the round tanks that are not fuel-only are also cut in a ring 18 to 32% of
			// their length from the middle, on the far side from the leak; the cut-off end is
			// kicked along the axis away from the leak.
			if (!fuelOnly && Random.value < 0.5f && Frames.Round(hull.plan, out radius, out length))
			{
				Vector3 axis = p.transform.up;
				float side = Vector3.Dot(at - p.transform.TransformPoint(hull.plan.mid), axis) >= 0f ? -1f : 1f;
				if (hull.CutRing(p.transform.TransformPoint(hull.plan.mid) + axis * (side * length * Random.Range(0.18f, 0.32f)), axis) > 0) cutWay = axis * side;
			}
			hull.CutLoose();
			spawnCutKick = cutWay * (BurstByPropellant ? burstSpeed * Random.Range(0.35f, 0.6f) : Random.Range(6f, 16f));
			spawnHeat = 1f;
			spawnBurning = solid ? 0.85f : 0.55f;
			spawnFrom = at;
			spawnBurstSpeed = burstSpeed;
			int before = Piece.LastId;
			Spawn(w, h, hull, false);
			spawnHeat = 0f;
			spawnBurning = 0f;
			spawnCutKick = Vector3.zero;
			spawnBurstSpeed = 0f;
			// Reach grows as the 0.29 power of the mass burnt, 90% of the propellant: 1000 kg
			// gives 900 kg, a reach of about 12.6 m, a blast of 14 and a shove of 0.82.
			float burnt = (float)kg * 0.9f;
			float reach = 1.75f * Mathf.Pow(Mathf.Max(1f, burnt), 0.29f);
			float blast = Mathf.Min(30f, 5f + 3f * Mathf.Sqrt(burnt / 100f)) * (fuelOnly ? FuelBlast : 1f);
			float shove = Mathf.Min(2f, 0.4f + 0.2f * Mathf.Sqrt(burnt / 200f)) * (fuelOnly ? FuelShove : 1f);
			Piece.Blast(at, reach * 2.2f, blast, BurstByPropellant ? before : int.MaxValue);
			ShoveCraft(at, reach * 1.5f, shove, p.vessel);
			Blasted(at, Mathf.Max(25f, reach * 2.2f));
			if (w != null)
			{
				float time = Time.time;
				// The wreck's fire moves to this part when the last one is out or this one is
				// nearly as big; the fire burns on 14 to 26 s from now.
				if (w.fireUntil < time || reach > w.fireBig * 0.8f)
				{
					w.firePart = p;
					w.fireLocal = leak.local;
					w.fireBegan = time;
				}
				w.fireUntil = Mathf.Max(w.fireUntil, time + Random.Range(14f, 26f));
				w.fireBig = Mathf.Max(w.fireBig, reach);
			}
			// The hull is scorched around the burst over 60% of the plan's size.
			hull.Scorch(at, 0.6f * hull.plan.size);
			HullPlan plan = hull.plan;
			Vector3 local = p.transform.InverseTransformPoint(at);
			float kick = BurstByPropellant ? burstSpeed * 0.65f : Mathf.Min(18f, 6f + 2f * Mathf.Sqrt((float)kg / 100f));
			// Frames are thrown in a later queued step, from the burst point carried with the
			// part, unless the part has died by then.
			Later(() =>
			{
				if (p == null || p.State == PartStates.DEAD) return;
				Rigidbody rb = BodyOf(p);
				Frames.Throw(plan, p.transform.TransformPoint(local), p.transform.rotation, rb != null ? rb.velocity : Vector3.zero, kick, Random.Range(1, 3), Random.Range(2, 4), 0.6f, p);
			});
			h.sever = true;
			Note(Name(h) + " went up (" + kg.ToString("F0") + " kg), " + (hull.Left * 100f).ToString("F0") + "% of its skin left" + (BurstByPropellant ? "; " + ContentsSaid[contents] + ", its pieces thrown at " + burstSpeed.ToString("F0") + " m/s" : ""));
			// A crewed part going up breaks up with its crew.
			if (Crewed(p))
			{
				h.why = "its own propellant going up in it";
				h.burst = true;
				Break(w, h, false);
				return;
			}
			// With under 15% of its skin left the part breaks up; otherwise what the burst tore is
			// severed in a later queued step.
			if (hull.Left < 0.15f) { Break(w, h, false); return; }
			Later(() =>
			{
				if (!h.gone && !h.doomed && h.part != null && h.part.State != PartStates.DEAD)
				{
					h.sever = false;
					Sever(w, h, hull);
				}
			});
		}

		/// <summary>
		/// Queued actions are run in FixedUpdate by RunLater, first in, first out.
		/// </summary>
		void Later(Action a)
		{
			later.Enqueue(a);
		}

		void RunLater()
		{
			// The frame's first action runs even past the budget, later ones only within it; a
			// failing action only leaves a note.
			while (later.Count > 0 && (!didLater || !Spent()))
			{
				Action a = later.Dequeue();
				try { a(); }
				catch (Exception e) { Note("could not finish: " + e.Message); }
				didLater = true;
			}
		}

		// A part to break up: queued, and worked through as the frame's time allows (BreakSome).
		void Break(Wreck w, Hits h, bool blown)
		{
			// doomed keeps a part from being queued twice; gone, set in BreakNow, marks it done.
			if (h.gone || h.doomed) return;
			h.doomed = true;
			doomed.Enqueue(new Doomed { w = w, h = h, blown = blown, other = h.other });
		}

		void BreakSome()
		{
			long from = System.Diagnostics.Stopwatch.GetTimestamp();
			// Follows the same per-frame rule as SeverSome.
			while (doomed.Count > 0 && ((!didBreak && !didSever) || !Spent()))
			{
				Doomed d = doomed.Dequeue();
				try { BreakNow(d.w, d.h, d.blown, d.other); }
				catch (Exception e) { Note("could not break a part up: " + e.Message); }
				didBreak = true;
			}
			BreakTicks += System.Diagnostics.Stopwatch.GetTimestamp() - from;
		}

		/// <summary>
		/// Breaks a part up for good: fires the game's crash or collision event, makes pieces from
		/// its hull or shatters its model, takes small leaf children with it, hides its meshes, and
		/// makes the part explode if it is a tank or die otherwise.
		/// </summary>
		void BreakNow(Wreck w, Hits h, bool blown, Part other)
		{
			if (h == null || h.gone) return;
			// Set first, so any later call for the same part returns at once.
			h.gone = true;
			Part p = h.part;
			if (p == null || p.State == PartStates.DEAD) return;
			Broken++;
			double kg = Propellant(p);
			// A part with over 20 kg of burning contents counts as a tank.
			bool tank = kg > 20d;
			// Damage above 1, up to 4 more, makes the pieces fly harder.
			float crumpled = Mathf.Clamp(h.damage - 1f, 0f, 4f);
			bool solidOnly = tank && Propellant(p, true) > kg * 0.5;
			bool fuelOnly = BurstByPropellant && tank && Contents(p, kg) == FuelOnly;
			if (solidOnly && p.Resources != null)
			{
				// A solid casing breaks up with only part of its propellant going up at once.
				foreach (PartResource r in p.Resources)
				{
					if (r == null || r.info == null) continue;
					// A mostly solid casing keeps only a quarter of its solid propellant for the
					// burst and the blast.
					if (r.resourceName == "SolidFuel" || r.resourceName.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0) r.amount *= 0.25;
				}
				kg = Propellant(p);
			}
			try
			{
				string title = p.partInfo != null ? p.partInfo.title : p.name;
				// A part that broke against another craft's part fires the collision event;
				// otherwise the crash event.
				if (other != null) GameEvents.onCollision.Fire(new EventReport(FlightEvents.COLLISION, p, title, other.partInfo != null ? other.partInfo.title : "", 0, "", h.hardest));
				else GameEvents.onCrash.Fire(new EventReport(FlightEvents.CRASH, p, title, Localizer.Format("#autoLOC_438839"), 0, "", Mathf.Max(h.hardest, w != null ? w.body.V.magnitude : 0f)));
			}
			catch (Exception) { }
			int pieces = 0;
			Hull hull = HullFor(h);
			try
			{
				if (hull != null)
				{
					// A solid part that is not a tank, slid over 2 m and touched within 0.3 s is
					// torn as by the ground, so its bits trail along it, and its frames fly at 40%
					// of its speed.
					bool scraped = !tank && Solid(h) && h.slidOn > 2f && Time.fixedTime - h.lastTouch < 0.3f;
					// Every remaining cell is torn, so Spawn turns the whole skin into pieces and
					// bits.
					hull.TearAll(scraped ? Torn.Ground : Torn.Broken);
					bool hot = tank || h.burst;
					spawnHeat = hot ? 0.8f : 0f;
					spawnBurning = hot ? (solidOnly ? 0.85f : 0.4f) : 0f;
					spawnFrom = p.transform.position;
					spawnViolence = h.burst ? Mathf.Max(crumpled, 1.5f) : crumpled;
					pieces = Spawn(w, h, hull, true);
					spawnHeat = 0f;
					spawnBurning = 0f;
					spawnViolence = 0f;
					Rigidbody rb = BodyOf(p);
					HullPlan plan = hull.plan;
					Vector3 where = p.transform.position;
					Vector3 going = rb != null ? rb.velocity : Vector3.zero;
					if (scraped) going *= 0.4f;
					Quaternion turn = p.transform.rotation;
					// The frames' kick grows with crumpling, and by 6 more for a hot part.
					float kick = 3f + 3f * crumpled + (hot ? 6f : 0f);
					float soot = hot ? 0.5f : 0f;
					int rings = Random.Range(0, 2);
					int bars = Random.Range(1, 3);
					Later(() => Frames.Throw(plan, where, turn, going, kick, rings, bars, soot, null));
				}
				else pieces = Fragments(w, h, crumpled, tank, solidOnly);
			}
			catch (Exception e) { Note("could not break " + Name(h) + " up: " + e.Message); }
			// Small parts hanging off it go with it.
			for (int i = p.children.Count - 1; i >= 0; i--)
			{
				// Only live, childless, armed children not yet doomed can go with it, and of those
				// only ones of at most 0.2 mass, at most 2.5 m² of skin and at most 20 kg of
				// propellant.
				Part child = p.children[i];
				if (child == null || child.State == PartStates.DEAD || child.children.Count > 0) continue;
				Hits ch = child.GetComponent<Hits>();
				if (ch == null || ch.gone || ch.doomed || !ch.armed) continue;
				float area = ch.plan != null && ch.plan.ready ? ch.plan.area : 99f;
				if (child.mass > 0.2f || area > 2.5f || Propellant(child) > 20d) continue;
				// Marked doomed first, so Break cannot queue it while it goes.
				ch.doomed = true;
				ch.why = "the part it was fixed to going";
				try { BreakNow(w, ch, false, null); }
				catch (Exception e) { Note("could not break " + Name(ch) + " up: " + e.Message); }
			}
			// The part's own meshes and hull are hidden, leaving only the pieces to be seen.
			Hide(p);
			string crew = Crewed(p) ? Crew(p) : "";
			// The crew killed are counted from the part's crew list before it dies.
			if (crew.Length > 0) CrewKilled += p.protoModuleCrew.Count;
			Note(Name(h) + " broke up into " + pieces + " pieces" + (tank ? " and went up (" + kg.ToString("F0") + " kg)" : "") + " after " + h.why + (crew.Length > 0 ? "; killed with it: " + crew : ""));
			Vector3 at = p.transform.position;
			// A tank blasts pieces, shoves nearby craft, leaves a fire of 8 to 16 s passed to its
			// parent part, and then explodes; a fuel-only tank blasts and shoves more weakly.
			if (tank)
			{
				float burnt = (float)kg * 0.9f;
				float reach = 1.75f * Mathf.Pow(Mathf.Max(1f, burnt), 0.29f);
				Piece.Blast(at, reach * 2.2f, Mathf.Min(30f, 5f + 3f * Mathf.Sqrt(burnt / 100f)) * (fuelOnly ? FuelBlast : 1f), int.MaxValue);
				ShoveCraft(at, reach * 1.5f, Mathf.Min(2f, 0.4f + 0.2f * Mathf.Sqrt(burnt / 200f)) * (fuelOnly ? FuelShove : 1f), p.vessel);
				Blasted(at, Mathf.Max(25f, reach * 2.2f));
				if (w != null)
				{
					float time = Time.time;
					w.fireUntil = Mathf.Max(w.fireUntil, time + Random.Range(8f, 16f));
					w.fireBig = Mathf.Max(w.fireBig, reach);
					if (w.firePart == null || w.firePart == p)
					{
						w.firePart = p.parent;
						w.fireLocal = Vector3.zero;
						w.fireBegan = time;
					}
				}
				p.explode();
				return;
			}
			// Otherwise a game explosion effect plays only when the break came from a blow, and
			// then the part dies.
			if (blown) FXMonger.Explode(p, (Vector3d)at, 0d);
			p.Die();
		}

		/// <summary>
		/// Turns off the part's mesh renderers, then hides and removes its hull.
		/// </summary>
		static void Hide(Part p)
		{
			foreach (MeshRenderer r in p.FindModelComponents<MeshRenderer>()) if (r != null) r.enabled = false;
			Hull hull = p.GetComponent<Hull>();
			if (hull != null)
			{
				hull.Hide();
				UnityEngine.Object.Destroy(hull);
			}
		}

		// Pushes the watched craft near a blast away from it.
		void ShoveCraft(Vector3 at, float reach, float speed, Vessel source)
		{
			// Each watched, unpacked craft within the reach plus its size is pushed straight away
			// from the blast, fully at the centre and not at all at the edge: with reach 18 and
			// size 5, a craft at 11.5 m gets half the push.
			foreach (Wreck w in wrecks.Values)
			{
				Vessel v = w.vessel;
				if (v == null || v.packed || !w.body.Of(v)) continue;
				Vector3 away = w.body.C - at;
				float distance = away.magnitude;
				if (distance > reach + Size(v)) continue;
				float share = Mathf.Clamp01(1f - distance / (reach + Size(v)));
				Vector3 v0 = w.body.V, w0 = w.body.W;
				Vector3 dir = distance > 0.1f ? away / distance : Vector3.up;
				// The push acts at a point toward the blast, up to half the craft's size from
				// body.C, so it can also turn the craft.
				Vector3 point = w.body.C - dir * Mathf.Min(distance, Size(v) * 0.5f);
				w.body.Push(point, dir * (w.body.M * speed * share));
				w.body.Commit(v, v0, w0);
				v.IgnoreGForces(6);
			}
		}

		/// <summary>
		/// The part's title, or "a part" when there is none.
		/// </summary>
		static string Name(Hits h)
		{
			if (h.part == null || h.part.partInfo == null) return "a part";
			return h.part.partInfo.title;
		}

		/// <summary>
		/// Flushes the pending notes to the log in one entry; called at the end of every physics
		/// step and every frame.
		/// </summary>
		static void Written()
		{
			if (unwritten.Length == 0) return;
			Frag.Log(unwritten.ToString());
			unwritten.Length = 0;
		}

		/// <summary>
		/// Each note is kept, stamped with the time, for the panel (the last 120 only), and added
		/// to the pending log text, each later note on a new prefixed line.
		/// </summary>
		public static void Note(string text)
		{
			string line = Time.time.ToString("F2") + " " + text;
			notes.Add(line);
			if (notes.Count > 120) notes.RemoveRange(0, notes.Count - 120);
			if (unwritten.Length > 0) unwritten.Append("\n[Fragmentation] ");
			unwritten.Append(text);
		}

		/// <summary>
		/// The most recent notes, oldest first, up to the number asked.
		/// </summary>
		public static string Notes(int last)
		{
			int from = Mathf.Max(0, notes.Count - last);
			return string.Join("\n", notes.GetRange(from, notes.Count - from).ToArray());
		}

		/// <summary>
		/// The watched wrecks, read live from the dictionary, so they must not be enumerated across
		/// a change.
		/// </summary>
		public IEnumerable<Wreck> Wrecks
		{
			get { return wrecks.Values; }
		}

		/// <summary>
		/// n empty lists, for the per-cluster cell lists.
		/// </summary>
		static List<int>[] Lists(int n)
		{
			var lists = new List<int>[n];
			for (int i = 0; i < n; i++) lists[i] = new List<int>();
			return lists;
		}

		/// <summary>
		/// Makes pieces at once through SpawnNow; all marks a full break-up, which also settles the
		/// mass owed.
		/// </summary>
		int Spawn(Wreck w, Hits h, Hull hull, bool all = false)
		{
			return SpawnNow(w, h, hull, all);
		}

		// Makes what a hull has lost into pieces and bits: clusters of cells, single cells, cut-off runs, and the mass
		// that makes no piece folded into those that were made.
		int SpawnNow(Wreck w, Hits h, Hull hull, bool all)
		{
			// Mass per square metre of skin: a 2 t part with 8 m² of skin gives 0.25.
			float perArea = Mathf.Max(0.0005f, FullMass(h)) / Mathf.Max(0.05f, hull.plan.area);
			if (hull.removed.Count == 0)
			{
				// With nothing torn, a full break-up still pays out what earlier pieces were owed.
				if (all && KeepMass && CarryOwed && h.owed > 0f) SettleOwed(h, perArea);
				return 0;
			}
			Part p = h.part;
			Rigidbody rb = BodyOf(p);
			CelestialBody body = p.vessel != null ? p.vessel.mainBody : FlightGlobals.currentMainBody;
			Vector3 centre = p.transform.position;
			Vector3 up = body != null ? (Vector3)FlightGlobals.getUpAxis(body, centre) : Vector3.up;
			// Tint 1 for a mostly solid-propellant part with over 1 kg in it.
			byte tint = (byte)(Propellant(p, true) > Propellant(p) * 0.5 && Propellant(p) > 1d ? 1 : 0);
			// Mass owed from earlier calls is taken into this one and zeroed; what cannot be
			// placed is owed again.
			float carried = KeepMass && CarryOwed ? h.owed : 0f;
			h.owed = 0f;
			int madeBefore = Piece.LastId;
			bool fuelled = Propellant(p) > 20d;
			bool foil = false;
			for (int i = 0; i < p.Modules.Count && !foil; i++)
			{
				PartModule m = p.Modules[i];
				// Probe cores with no crew room, science experiments and solar panels shed foil
				// bits as well.
				foil = m is ModuleCommand && p.CrewCapacity == 0 || m is ModuleScienceExperiment || m is ModuleDeployableSolarPanel;
			}
			float slow = Mathf.Clamp01((slowFrames - 1f / 30f) / (1f / 30f));
			int made = 0;
			// A full break-up makes up to 1.2 pieces per square metre, between 2 and 12; a tear
			// makes up to 6. Once one piece is made, more stop after 4 ms, or 2 ms for a tear.
			int most = all ? Mathf.Clamp(Mathf.RoundToInt(hull.plan.area * 1.2f), 2, 12) : 6;
			long until = System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency * (all ? 4 : 2) / 1000L;
			// The scratch arrays must cover every cell before stamps are handed out.
			BreakRoom(hull.plan.cells.Length);
			int inPiece = ++breakStamp;
			float q = BreakQ(h);
			Vector3 struck = h.touches > 0 ? h.point / h.touches : spawnFrom;
			bool solid = Solid(h);
			callPieces.Clear();
			callBasis.Clear();
			callKick.Clear();
			callKickMost.Clear();
			callGround.Clear();
			callSkid.Clear();
			callFlat.Clear();
			callMass.Clear();
			callWhy.Clear();
			for (int i = 0; i < orphan.Length; i++) orphan[i] = 0f;
			int clustered = 0;
			// Clusters are grown per kind in this order. The bit set for each (2, 4 and 8 for
			// crushed, blown and broken) tells the loop below that the big cells of that kind
			// belong to clusters.
			if (BreakUp)
			{
				if (Cluster(w, h, hull, Torn.Crushed, q, struck, rb, up, tint, perArea, fuelled, most, until, slow, inPiece, ref made)) clustered |= 2;
				if (Cluster(w, h, hull, Torn.Blown, q, struck, rb, up, tint, perArea, fuelled, most, until, slow, inPiece, ref made)) clustered |= 4;
				if (Cluster(w, h, hull, Torn.Broken, q, struck, rb, up, tint, perArea, fuelled, most, until, slow, inPiece, ref made)) clustered |= 8;
			}
			int inBits = ++breakStamp;
			int leftStamp = ++breakStamp;
			// How well bits grip where they land, from the ground's feel or the paving.
			float grip = Bits.Grip(h.paved ? null : w != null ? FeelFor(w, centre, Time.fixedTime) : null, h.paved);
			int cutStamp = ++breakStamp;
			cutCells.Clear();
			foreach (KeyValuePair<int, Torn> removed in hull.removed)
			{
				int cell = removed.Key;
				Torn why = removed.Value;
				// Cut cells are gathered once each here and made into pieces by runs below.
				if (why == Torn.Cut)
				{
					if (breakCut[cell] != cutStamp) { breakCut[cell] = cutStamp; cutCells.Add(cell); }
					continue;
				}
				HullPlan.Cell c = hull.plan.cells[cell];
				Vector3 at = hull.WorldMiddle(cell);
				Vector3 velocity = rb != null ? rb.GetPointVelocity(at) : w != null ? w.body.At(at) : Vector3.zero;
				// Only cells over 0.025 m², or marked whole, can become pieces.
				bool big = c.area > 0.025f || c.whole;
				bool asPiece;
				// In a clustered kind, a big cell is a piece only if a cluster made it one.
				// Otherwise a chance by kind decides, lowered on slow frames, within the piece and
				// time limits.
				if (big && !c.whole && (clustered & 1 << (int)why) != 0) asPiece = breakMade[cell] == inPiece;
				else
				{
					float chance;
					switch (why)
					{
						case Torn.Blown: chance = 0.85f; break;
						case Torn.Crushed: chance = 0.65f; break;
						case Torn.Ground: chance = 0.3f; break;
						// Broken cells of at least 40% of the plan's edge squared in area are more
						// likely to become pieces.
						default: chance = c.area > 0.4f * hull.plan.edge * hull.plan.edge ? 0.9f : 0.5f; break;
					}
					chance *= 1f - 0.65f * slow;
					asPiece = big && (c.whole || Random.value < chance) && made < most && Piece.Count < Piece.Most + 10 && (made == 0 || System.Diagnostics.Stopwatch.GetTimestamp() < until);
					if (asPiece)
					{
						cellList.Clear();
						cellList.Add(cell);
						if (MakePiece(w, h, hull, cellList, why, rb, up, tint, perArea, fuelled, 1f) != null) made++;
					}
				}
				// A cell that makes no piece gives up its mass once: a fine share goes as dust,
				// the rest to orphan for Fold.
				if (!asPiece && breakIn[cell] != inBits)
				{
					breakIn[cell] = inBits;
					breakWhy[cell] = why;
					float mass = perArea * c.area;
					float fine = KeepMass ? FineOf(why, solid) : 1f;
					if (fine < 1f) breakLeft[cell] = leftStamp;
					orphan[(int)why] += mass * (1f - fine);
				}
				float size = Mathf.Clamp(hull.plan.edge * 0.35f, 0.05f, 0.25f);
				float burning = 0f;
				int count;
				Vector3 thrown;
				float spread, heat;
				Bits.Kind kind;
				switch (why)
				{
					// Ground bits keep only 10 to 45% of their motion beyond the ground's, plus a
					// little up.
					case Torn.Ground:
						count = Mathf.Clamp(Mathf.RoundToInt(c.area * 18f), 1, 8);
						Vector3 groundV = GroundVelocity(h, at);
						thrown = (velocity - groundV) * Random.Range(0.1f, 0.45f) + groundV + up * 2f;
						spread = 2.5f;
						heat = fuelled || hull.Burnt(cell) ? 0.25f : 0.07f;
						kind = Random.value < 0.45f ? Bits.Kind.Paint : Bits.Kind.Metal;
						break;
					// Blown bits fly out from the burst centre, at the burst speed when it is
					// known and else at 4 to 14 m/s.
					case Torn.Blown:
						count = Mathf.Clamp(Mathf.RoundToInt(c.area * 16f), 2, 10);
						Vector3 away = at - spawnFrom;
						Vector3 outward = away.sqrMagnitude > 0.0001f ? away.normalized : Random.onUnitSphere;
						if (spawnBurstSpeed > 0f)
						{
							thrown = velocity * 0.8f + outward * (spawnBurstSpeed * Random.Range(0.4f, 0.9f)) + up * 3f;
							spread = 0.2f * spawnBurstSpeed;
						}
						else
						{
							thrown = velocity * 0.8f + outward * Random.Range(4f, 14f) + up * 3f;
							spread = 9f;
						}
						burning = 0.35f;
						heat = 0.5f;
						if (Bits.TestPaint == 1f) kind = Random.value < 0.5f ? Bits.Kind.Burnt : Bits.Kind.Metal;
						else { float roll = Random.value; kind = roll < 0.4f ? Bits.Kind.Burnt : roll < 0.7f ? Bits.Kind.Paint : Bits.Kind.Metal; }
						break;
					// Crushed bits keep most of their motion relative to the ground if crushed on
					// it, else relative to still air.
					case Torn.Crushed:
						count = Mathf.Clamp(Mathf.RoundToInt(c.area * 12f), 1, 7);
						Vector3 floorV = h.crushedOnGround ? GroundVelocity(h, at) : Vector3.zero;
						thrown = (velocity - floorV) * Random.Range(0.6f, 0.9f) + floorV + up * 2.5f;
						spread = 4f;
						heat = fuelled ? 0.2f : 0.07f;
						burning = spawnBurning * 0.3f;
						kind = Random.value < 0.4f ? Bits.Kind.Paint : Bits.Kind.Metal;
						break;
					default:
						count = Mathf.Clamp(Mathf.RoundToInt(c.area * 10f), 1, 6);
						thrown = velocity + up * 2f;
						spread = 3f + 4f * spawnViolence;
						heat = spawnHeat > 0f ? 0.4f : 0.07f;
						burning = spawnBurning * 0.4f;
						if (Bits.TestPaint == 1f) kind = spawnHeat > 0f && Random.value < 0.5f ? Bits.Kind.Burnt : Bits.Kind.Metal;
						else { float roll = Random.value; kind = spawnHeat > 0f && roll < 0.45f ? Bits.Kind.Burnt : roll < (spawnHeat > 0f ? 0.7f : 0.45f) ? Bits.Kind.Paint : Bits.Kind.Metal; }
						break;
				}
				Color skinColour;
				// Paint bits take the skin's colour at the cell wherever it has one.
				if (kind == Bits.Kind.Paint && Bits.TestPaint != 1f && hull.SkinAt(cell, out skinColour)) kind = Bits.Skin(skinColour);
				// A cell that also became a piece sheds half as many bits.
				if (asPiece) count = Mathf.Max(1, count / 2);
				Bits.Emit(at, thrown, spread, count, size * 0.15f, size, kind, burning, heat, why == Torn.Ground ? 1.5f : 3f, grip);
				if (foil) Bits.Emit(at, thrown, spread * 1.3f, Mathf.Max(1, count / 2), size * 0.3f, size * 1.5f, Bits.Kind.Foil, 0f, 0f, 2f, grip);
				if (Random.value < 0.35f) Bits.Emit(at, thrown, spread, Mathf.Max(1, count / 4), 0.012f, 0.04f, Bits.Kind.Bolt, 0f, 0f, 0f, grip);
			}
			// Each run of cut cells comes away as one piece.
			for (int i = 0; i < cutCells.Count; i++)
			{
				int start = cutCells[i];
				// A cell already taken by an earlier run is passed over. Each run is flood-filled
				// through neighbours that carry the cut stamp, clearing them as it goes.
				if (breakCut[start] != cutStamp) continue;
				breakCut[start] = 0;
				cellList.Clear();
				cutStack.Clear();
				cutStack.Add(start);
				while (cutStack.Count > 0)
				{
					int cell = cutStack[cutStack.Count - 1];
					cutStack.RemoveAt(cutStack.Count - 1);
					cellList.Add(cell);
					foreach (int near in hull.plan.cells[cell].near)
						if (breakCut[near] == cutStamp) { breakCut[near] = 0; cutStack.Add(near); }
				}
				// A run that makes no piece puts its mass in orphan, less the fine share.
				if (MakePiece(w, h, hull, cellList, Torn.Cut, rb, up, tint, perArea, fuelled, 1f) != null) made++;
				else
				{
					float area = 0f;
					for (int k = 0; k < cellList.Count; k++) area += hull.plan.cells[cellList[k]].area;
					float fine = KeepMass ? FineOf(Torn.Cut, solid) : 1f;
					orphan[(int)Torn.Cut] += perArea * area * (1f - fine);
				}
			}
			cutCells.Clear();
			// With no piece made at all, the largest run of what is left becomes one, so that the mass has somewhere to go.
			if (KeepMass && callPieces.Count == 0 && ToFold() + (all ? carried : 0f) > KeepFrom * LeastPiece && made < most && Piece.Count < Piece.Most + 10)
			{
				// The largest run is picked from the cells left for bits, and once it is a piece
				// its mass is taken back out of orphan. With KeepFrom 3 and LeastPiece 0.003, this
				// happens above 0.009 of unplaced mass.
				Torn why = Largest(hull, leftStamp);
				if (cellList.Count > 0 && MakePiece(w, h, hull, cellList, why, rb, up, tint, perArea, fuelled, 1f) != null)
				{
					made++;
					for (int k = 0; k < cellList.Count; k++)
					{
						int cell = cellList[k];
						float mass = perArea * hull.plan.cells[cell].area;
						float fine = FineOf(breakWhy[cell], solid);
						orphan[(int)breakWhy[cell]] = Mathf.Max(0f, orphan[(int)breakWhy[cell]] - mass * (1f - fine));
					}
				}
			}
			// What is left after folding is owed to the next call, unless this was the full
			// break-up.
			float owed = Fold(perArea, hull.plan.edge, carried, h, all, madeBefore, out _, out _);
			if (KeepMass && CarryOwed && !all) h.owed = owed;
			callPieces.Clear();
			// Removed cells are used up here, so a later call starts clean.
			hull.removed.Clear();
			return made;
		}

		/// <summary>
		/// The share of torn mass that goes as dust and is not folded into pieces; at the defaults,
		/// solids 3%, ground tears all of it, others 15%.
		/// </summary>
		static float FineOf(Torn why, bool solid)
		{
			return Mathf.Clamp01(solid ? FineSolid : why == Torn.Ground ? FineGround : FineShare);
		}

		/// <summary>
		/// Total unplaced mass over all torn kinds.
		/// </summary>
		static float ToFold()
		{
			float total = 0f;
			for (int i = 0; i < orphan.Length; i++) total += orphan[i];
			return total;
		}

		// The largest connected run of cells left for bits, into cellList, and why it was torn.
		Torn Largest(Hull hull, int left)
		{
			// Flood-fills each run of cells stamped left, clearing the stamp as it goes, and keeps
			// the run of most area; its kind is that of its largest cell.
			HullPlan plan = hull.plan;
			cellList.Clear();
			float best = -1f;
			Torn bestWhy = Torn.Crushed;
			for (int i = 0; i < hull.removed.Count; i++)
			{
				int start = hull.removed[i].Key;
				if (breakLeft[start] != left) continue;
				breakLeft[start] = 0;
				breakGroup.Clear();
				cutStack.Clear();
				cutStack.Add(start);
				float area = 0f, largest = -1f;
				Torn why = breakWhy[start];
				while (cutStack.Count > 0)
				{
					int cell = cutStack[cutStack.Count - 1];
					cutStack.RemoveAt(cutStack.Count - 1);
					breakGroup.Add(cell);
					float a = plan.cells[cell].area;
					area += a;
					if (a > largest) { largest = a; why = breakWhy[cell]; }
					foreach (int near in plan.cells[cell].near)
						if (breakLeft[near] == left) { breakLeft[near] = 0; cutStack.Add(near); }
				}
				if (area > best)
				{
					best = area;
					bestWhy = why;
					cellList.Clear();
					cellList.AddRange(breakGroup);
				}
			}
			return bestWhy;
		}

		// Folds the mass that made no piece into the pieces made, and slows down those made heavier by it.
		float Fold(float perArea, float edge, float carried, Hits h, bool all, int madeBefore, out float settled, out int older)
		{
			// callMass starts equal to each piece's own mass.
			int count = callPieces.Count;
			for (int i = 0; i < count; i++) callMass.Add(callFlat[i]);
			float pool = 0f;
			settled = 0f;
			older = 0;
			if (count > 0)
			{
				// Orphan mass goes first to pieces torn the same way; then what is left of all
				// kinds, with the carried mass, goes to any piece, each up to DenseMost times the
				// mass of its area.
				for (int cause = 0; cause < orphan.Length; cause++)
				{
					if (orphan[cause] <= 0f) continue;
					pool += Share(orphan[cause], cause, perArea, DenseMost);
					orphan[cause] = 0f;
				}
				pool += carried;
				if (pool > 0f) pool = Share(pool, -1, perArea, DenseMost);
			}
			else pool = ToFold() + carried;
			// What no new piece can hold goes to the part's older pieces still lying about, with a
			// higher density cap on a full break-up; the rest is returned.
			if (KeepMass && CarryOwed && pool > 0f)
			{
				float dense = all ? Mathf.Max(DenseMost, DenseSettle) : DenseMost;
				if (all && count > 0 && dense > DenseMost) pool = Share(pool, -1, perArea, dense);
				if (pool > 0f) pool = Settle(h, pool, perArea, dense, madeBefore, out settled, out older);
			}
			// unit is the mass of one cell of edge size, the scale the kick-by-mass rule measures
			// against.
			float unit = Mathf.Max(1e-5f, perArea * edge * edge);
			for (int i = 0; i < count; i++)
			{
				Piece piece = callPieces[i];
				if (piece == null || piece.rb == null || callMass[i] <= callFlat[i] + 1e-6f) continue;
				piece.rb.mass = callMass[i];
				piece.mass = callMass[i];
				Torn why = callWhy[i];
				if (!ThrownByMass || why == Torn.Cut || why == Torn.Ground) continue;
				// Kick scales as the mass over unit to the power −KickPower, kept within KickLeast
				// and KickMost: twice the mass at the default 1/6 keeps about 89% of the kick.
				float flatKick = Mathf.Clamp(Mathf.Pow(callFlat[i] / unit, -KickPower), KickLeast, KickMost);
				float heavyKick = Mathf.Clamp(Mathf.Pow(callMass[i] / unit, -KickPower), KickLeast, KickMost);
				// Only pieces made heavier are slowed, and only those kicked by their kind, not
				// cut or ground pieces.
				if (flatKick <= 0.0001f || heavyKick >= flatKick || callKick[i].sqrMagnitude < 1e-8f) continue;
				float most = callKickMost[i];
				Vector3 had = Vector3.ClampMagnitude(callKick[i] * flatKick, most);
				Vector3 change = Vector3.ClampMagnitude(callKick[i] * heavyKick, most) - had;
				Vector3 ground = callGround[i];
				if (ground.sqrMagnitude > 0.5f)
				{
					// The slowing never drives a piece into the ground, and a skidding piece keeps
					// its motion along the normal.
					float into = Vector3.Dot(change, ground);
					if (into < 0f || callSkid[i]) change -= ground * into;
				}
				Vector3 own = piece.rb.velocity - callBasis[i];
				Vector3 slowed = own + change;
				// The change is kept only if it lowers the piece's speed relative to its basis.
				if (slowed.sqrMagnitude < own.sqrMagnitude) piece.rb.velocity = slowed + callBasis[i];
			}
			return pool;
		}

		// Shares a pool of mass among this call's pieces by area, up to a density; what does not fit is returned.
		float Share(float pool, int cause, float perArea, float dense)
		{
			// Each piece's cap is dense (at least 1) times the mass per area times its area.
			float most = Mathf.Max(1f, dense) * perArea;
			// At most four rounds; each gives every piece with room its area's share of the pool,
			// up to its room. With 1 to give over pieces of 1 and 3 m², the first takes 0.25 and
			// the second 0.75, if both have the room.
			for (int round = 0; round < 4 && pool > 1e-7f; round++)
			{
				float room = 0f;
				for (int i = 0; i < callPieces.Count; i++)
				{
					if (cause >= 0 && (int)callWhy[i] != cause) continue;
					if (callPieces[i] != null && most * callPieces[i].area - callMass[i] > 1e-7f) room += callPieces[i].area;
				}
				if (room <= 0f) break;
				float given = 0f;
				for (int i = 0; i < callPieces.Count; i++)
				{
					if (cause >= 0 && (int)callWhy[i] != cause) continue;
					if (callPieces[i] == null) continue;
					float space = most * callPieces[i].area - callMass[i];
					if (space <= 1e-7f) continue;
					float add = Mathf.Min(space, pool * callPieces[i].area / room);
					callMass[i] += add;
					given += add;
				}
				pool -= given;
			}
			return Mathf.Max(0f, pool);
		}

		// Shares a pool of mass among the part's earlier pieces that still lie about.
		static float Settle(Hits h, float pool, float perArea, float dense, int madeBefore, out float given, out int about)
		{
			given = 0f;
			about = 0;
			if (h == null || h.pieces == null || pool <= 0f) return Mathf.Max(0f, pool);
			float most = Mathf.Max(1f, dense) * perArea;
			// Only pieces made before this call and still lying about count; with none, all is
			// returned.
			for (int i = 0; i < h.piecesKept; i++) if (h.pieceIds[i] <= madeBefore && h.Still(i)) about++;
			for (int round = 0; round < 4 && pool > 1e-7f && about > 0; round++)
			{
				float room = 0f;
				for (int i = 0; i < h.piecesKept; i++)
				{
					if (h.pieceIds[i] > madeBefore || !h.Still(i)) continue;
					Piece piece = h.pieces[i];
					if (most * piece.area - piece.mass > 1e-7f) room += piece.area;
				}
				if (room <= 1e-6f) break;
				float added = 0f;
				for (int i = 0; i < h.piecesKept; i++)
				{
					if (h.pieceIds[i] > madeBefore || !h.Still(i)) continue;
					Piece piece = h.pieces[i];
					float space = most * piece.area - piece.mass;
					if (space <= 1e-7f) continue;
					float add = Mathf.Min(space, pool * piece.area / room);
					piece.mass += add;
					// The rigidbody's mass follows the piece's at once.
					piece.rb.mass = piece.mass;
					added += add;
				}
				pool -= added;
				given += added;
			}
			return Mathf.Max(0f, pool);
		}

		static void SettleOwed(Hits h, float perArea)
		{
			// Zeroed before settling, so what cannot be placed is dropped rather than carried on.
			float owed = h.owed;
			h.owed = 0f;
			Settle(h, owed, perArea, Mathf.Max(DenseMost, DenseSettle), Piece.LastId, out _, out _);
		}

		// How hard the part broke, 0 to 1, from its hardest blow.
		float BreakQ(Hits h)
		{
			// Where the hardest blow falls between BreakSlow and BreakFast on a log scale: at the
			// defaults of 15 and 150 m/s, a blow at 47 m/s gives 0.5. A burst raises it to at
			// least BurstBreak.
			float slow = Mathf.Max(0.1f, BreakSlow);
			float q = Mathf.Clamp01(Mathf.Log(Mathf.Max(1f, h.hardest) / slow) / Mathf.Log(Mathf.Max(1.01f, BreakFast / slow)));
			if (spawnHeat >= 1f) q = Mathf.Max(q, BurstBreak);
			return q;
		}

		static void BreakRoom(int cells)
		{
			// The arrays grow to the cell count or double, whichever is more; new arrays are all
			// zero, so the stamp starts over.
			if (breakIn.Length < cells)
			{
				int n = Mathf.Max(cells, breakIn.Length * 2);
				breakIn = new int[n];
				breakOwner = new int[n];
				breakMade = new int[n];
				breakCut = new int[n];
				breakLeft = new int[n];
				breakWhy = new Torn[n];
				breakStamp = 0;
			}
			// Before the stamp can overflow, the stamped arrays are zeroed and the stamp starts
			// again.
			if (breakStamp > 2147483583)
			{
				Array.Clear(breakIn, 0, breakIn.Length);
				Array.Clear(breakMade, 0, breakMade.Length);
				Array.Clear(breakCut, 0, breakCut.Length);
				Array.Clear(breakLeft, 0, breakLeft.Length);
				breakStamp = 0;
			}
		}

		// Grows clusters of the cells torn one way, with sizes drawn from a power law, and makes each a piece.
		bool Cluster(Wreck w, Hits h, Hull hull, Torn why, float q, Vector3 struck, Rigidbody prb, Vector3 up, byte tint, float perArea, bool fuelled, int most, long until, float slow, int inPiece, ref int made)
		{
			// Only big, non-whole cells of this kind count. With fewer than ClusterFrom there is
			// no clustering, and SpawnNow handles the cells one by one.
			HullPlan plan = hull.plan;
			List<int> group = breakGroup;
			group.Clear();
			int mark = ++breakStamp;
			float total = 0f;
			for (int i = 0; i < hull.removed.Count; i++)
			{
				if (hull.removed[i].Value != why) continue;
				int cell = hull.removed[i].Key;
				HullPlan.Cell c = plan.cells[cell];
				if (c.whole || c.area <= 0.025f || breakIn[cell] == mark) continue;
				breakIn[cell] = mark;
				breakOwner[cell] = -1;
				group.Add(cell);
				total += c.area;
			}
			if (group.Count == 0 || group.Count < ClusterFrom) return false;
			int room = Mathf.Max(1, most - made);
			// Clusters wanted: the room for pieces left, fewer on slow frames, and no more than
			// MostClusters or the group's size.
			int wanted = Mathf.Min(group.Count, Mathf.Min(MostClusters, Mathf.Max(1, Mathf.RoundToInt(room * (1f - 0.65f * slow)))));
			// The biggest cluster's share of the area falls as q rises: 80% at 0 to 12% at 1 with
			// the defaults.
			float biggest = total * Mathf.Clamp01(Mathf.Lerp(BreakBiggest0, BreakBiggest1, q));
			float least = Mathf.Max(plan.edge * plan.edge, 0.025f);
			float power = Mathf.Max(0.05f, BreakPower);
			breakTarget[0] = biggest;
			float planned = biggest;
			int n = 1;
			// Further sizes are drawn from a power law between one cell of edge size and the
			// biggest, until BreakKept of the area is planned. With least 0.04, biggest 1, power
			// 0.8 and a draw of 0.5, the target is about 0.087.
			while (n < wanted && planned < BreakKept * total)
			{
				float target;
				if (least >= biggest) target = biggest;
				else
				{
					float low = Mathf.Pow(least, -power);
					float high = Mathf.Pow(biggest, -power);
					target = Mathf.Pow(low - Random.value * (low - high), -1f / power);
				}
				breakTarget[n++] = target;
				planned += target;
			}
			// The biggest grows from the cell farthest from the blow.
			int seed = group[0];
			// The biggest cluster is seeded at the cell farthest from where the part was struck.
			float farthest = -1f;
			for (int i = 0; i < group.Count; i++)
			{
				float d = (hull.WorldMiddle(group[i]) - struck).sqrMagnitude;
				if (d > farthest) { farthest = d; seed = group[i]; }
			}
			Begin(plan, 0, seed);
			for (int k = 1; k < n; k++)
			{
				int start = -1;
				// Other seeds are picked at random among free cells, six tries, then by a scan
				// from a random start; with no free cell left, fewer clusters are made.
				for (int tries = 0; tries < 6 && start < 0; tries++)
				{
					int cell = group[Random.Range(0, group.Count)];
					if (breakOwner[cell] < 0) start = cell;
				}
				if (start < 0)
				{
					int from = Random.Range(0, group.Count);
					for (int j = 0; j < group.Count && start < 0; j++)
					{
						int cell = group[(from + j) % group.Count];
						if (breakOwner[cell] < 0) start = cell;
					}
				}
				if (start < 0) { n = k; break; }
				Begin(plan, k, start);
			}
			// Clusters grow one cell at a time, in turn, so none takes all the room first.
			bool grew = true;
			while (grew)
			{
				grew = false;
				for (int k = 0; k < n; k++)
				{
					if (!breakOpen[k]) continue;
					// A cluster stops when it has no free neighbour, or when half the next cell
					// would overshoot its target.
					int next = Border(plan, k, mark);
					if (next < 0) { breakOpen[k] = false; continue; }
					float area = plan.cells[next].area;
					if (breakArea[k] + 0.5f * area > breakTarget[k]) { breakOpen[k] = false; continue; }
					float edge = breakEdge[k] + Joined(plan, next, k, mark);
					float grown = breakArea[k] + area;
					// Stop a cluster growing into a long thin strip.
					if (edge * edge > Stringy * grown && edge * edge * breakArea[k] > breakEdge[k] * breakEdge[k] * grown) { breakOpen[k] = false; continue; }
					// The cell joins the cluster, and its edges join the cluster's perimeter.
					breakCells[k].Add(next);
					breakOwner[next] = k;
					breakArea[k] = grown;
					breakEdge[k] = edge;
					grew = true;
				}
			}
			// Insertion sort of the clusters by area, largest first.
			for (int k = 0; k < n; k++)
			{
				int j = k;
				for (; j > 0 && breakArea[breakOrder[j - 1]] < breakArea[k]; j--) breakOrder[j] = breakOrder[j - 1];
				breakOrder[j] = k;
			}
			float crumple = why == Torn.Blown ? 1f : 0.5f + 0.5f * q;
			// Pieces are made largest first, so the limits cut the small ones; crushed clusters
			// crumple more the harder the break.
			for (int k = 0; k < n; k++)
			{
				if (made >= most || Piece.Count >= Piece.Most + 10 || made != 0 && System.Diagnostics.Stopwatch.GetTimestamp() >= until) break;
				List<int> cells = breakCells[breakOrder[k]];
				if (MakePiece(w, h, hull, cells, why, prb, up, tint, perArea, fuelled, crumple) == null) continue;
				made++;
				// The cells of pieces made are marked for the cell loop in SpawnNow.
				for (int i = 0; i < cells.Count; i++) breakMade[cells[i]] = inPiece;
			}
			// True means clusters were tried for this kind, even if some made no piece.
			return true;
		}

		/// <summary>
		/// Starts cluster k at one cell, with the cell's area and full perimeter; a mark of −1
		/// matches no stamp, so every edge counts.
		/// </summary>
		static void Begin(HullPlan plan, int k, int cell)
		{
			List<int> cells = breakCells[k];
			cells.Clear();
			cells.Add(cell);
			breakOwner[cell] = k;
			breakArea[k] = plan.cells[cell].area;
			breakEdge[k] = Joined(plan, cell, k, -1);
			breakHead[k] = 0;
			breakOpen[k] = true;
		}

		/// <summary>
		/// The next free cell of this kind next to cluster k. breakHead walks the cluster's cells
		/// in order, and a cell with no free neighbour is passed for good, since cells only ever
		/// become owned.
		/// </summary>
		static int Border(HullPlan plan, int k, int mark)
		{
			List<int> cells = breakCells[k];
			while (breakHead[k] < cells.Count)
			{
				foreach (int near in plan.cells[cells[breakHead[k]]].near)
					if (breakIn[near] == mark && breakOwner[near] < 0) return near;
				breakHead[k]++;
			}
			return -1;
		}

		// How much a cell adds to a cluster's edge: its edges, less those it shares with the cluster.
		static float Joined(HullPlan plan, int cell, int k, int mark)
		{
			// An edge shared with a cell already in cluster k is subtracted instead of added, so
			// the result is the change in perimeter.
			HullPlan.Cell c = plan.cells[cell];
			float edge = 0f;
			for (int i = 0; i < c.edgeA.Length; i++)
			{
				float length = (plan.p[c.edgeA[i]] - plan.p[c.edgeB[i]]).magnitude;
				int other = c.edgeOther[i];
				edge += other >= 0 && breakIn[other] == mark && breakOwner[other] == k ? -length : length;
			}
			return edge;
		}

		/// <summary>
		/// Bits and pieces from ground tears, and from crushes on the ground, move relative to the
		/// ground.
		/// </summary>
		static bool ByGround(Hits h, Torn why)
		{
			return why == Torn.Ground || why == Torn.Crushed && h.crushedOnGround;
		}

		/// <summary>
		/// The ground's velocity in the scene's frame: the opposite of the floating frame's
		/// velocity, plus the body's rotation at the point unless the frame already turns with the
		/// body.
		/// </summary>
		static Vector3 GroundVelocity(Hits h, Vector3 at)
		{
			CelestialBody body = h.part != null && h.part.vessel != null ? h.part.vessel.mainBody : FlightGlobals.currentMainBody;
			return -(Vector3)Krakensbane.GetFrameVelocity() + (body != null && !body.inverseRotation ? (Vector3)body.getRFrmVel((Vector3d)at) : Vector3.zero);
		}

		/// <summary>
		/// Makes one piece from a list of cells: crumple and scorch by kind, a throw by kind and by
		/// mass, lifted off the ground, with spin. It records the piece in the call lists for Fold.
		/// </summary>
		Piece MakePiece(Wreck w, Hits h, Hull hull, List<int> cells, Torn why, Rigidbody prb, Vector3 up, byte tint, float perArea, bool fuelled, float crumpleBy = 1f)
		{
			bool whole = cells.Count == 1 && hull.Whole(cells[0]);
			bool burnt = false;
			foreach (int cell in cells) if (hull.Burnt(cell)) burnt = true;
			float crumple;
			switch (why)
			{
				case Torn.Crushed: crumple = Random.Range(0.6f, 1f); break;
				case Torn.Cut: crumple = Random.Range(0f, 0.15f); break;
				case Torn.Blown: crumple = Random.Range(0.35f, 0.9f); break;
				case Torn.Ground: crumple = Random.Range(0.7f, 1f); break;
				default: crumple = Random.Range(0.2f, 0.6f); break;
			}
			crumple *= crumpleBy;
			// A single whole cell crumples a quarter as much.
			if (whole) crumple *= 0.25f;
			float scorch = burnt || spawnHeat > 0f ? Random.Range(0.45f, 0.85f) : why == Torn.Ground ? Random.Range(0.15f, 0.35f) : Random.Range(0f, 0.12f);
			Vector3 at;
			Quaternion turn;
			Vector3 extent;
			float area;
			Material[] materials;
			Color[] colours;
			Mesh mesh = hull.PieceOf(cells, crumple, scorch, out at, out turn, out extent, out area, out materials, out colours);
			if (mesh == null) return null;
			// Motion is worked relative to the ground for ground tears, and the basis is added
			// back when the piece is made.
			Vector3 basis = ByGround(h, why) ? GroundVelocity(h, at) : Vector3.zero;
			Vector3 velocity = (prb != null ? prb.GetPointVelocity(at) : w != null ? w.body.At(at) : Vector3.zero) - basis;
			Vector3 carried = velocity;
			float keep = 1f;
			Quaternion fan = Quaternion.identity;
			Vector3 outward = at - h.part.transform.position;
			outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Random.onUnitSphere;
			// Mass is the skin's mass per area times the piece's area, at least LeastPiece.
			float mass = Mathf.Max(LeastPiece, perArea * area);
			float unit = Mathf.Max(1e-5f, perArea * hull.plan.edge * hull.plan.edge);
			// Heavier pieces get less kick; see Fold.
			float byMass = ThrownByMass ? Mathf.Clamp(Mathf.Pow(mass / unit, -KickPower), KickLeast, KickMost) : 1f;
			Vector3 kick = Vector3.zero;
			float kickMost = float.PositiveInfinity;
			switch (why)
			{
				case Torn.Ground:
					// Ground tears keep 25 to 60% of their motion and hop a little.
					keep = Random.Range(0.25f, 0.6f);
					velocity = velocity * keep + up * Random.Range(0.5f, 3f) + Random.insideUnitSphere * 1.5f;
					break;
				case Torn.Crushed:
					keep = Random.Range(0.7f, 0.95f);
					// Crushed pieces are kicked sideways over the ground and fanned by a random
					// angle; the angle is a sum of three draws, so most angles are small.
					if (!ThrownByMass) velocity = velocity * keep + outward * Random.Range(2f, 7f) + up * Random.Range(1f, 4f);
					else
					{
						Vector3 flat = Vector3.ProjectOnPlane(outward, up);
						if (flat.sqrMagnitude < 0.0001f) flat = Vector3.ProjectOnPlane(Random.onUnitSphere, up);
						flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.zero;
						kick = flat * (CrushKick * Random.Range(0.25f, 1f));
						velocity = velocity * keep + kick * byMass + up * (CrushUp * Random.Range(0.25f, 1f));
						float angle = (Random.value + Random.value + Random.value - 1.5f) * 2f * CrushFan;
						Vector3 lift = up * Vector3.Dot(velocity, up);
						fan = Quaternion.AngleAxis(angle, up);
						velocity = lift + fan * (velocity - lift);
						kick = fan * kick;
					}
					break;
				case Torn.Blown:
					Vector3 away = at - spawnFrom;
					away = away.sqrMagnitude > 0.0001f ? away.normalized : outward;
					keep = 0.8f;
					// Burst pieces fly out at the burst speed, kept within the burst limits;
					// otherwise at 6 to 20 m/s.
					if (spawnBurstSpeed > 0f)
					{
						kick = (away + Random.insideUnitSphere * 0.35f).normalized * (spawnBurstSpeed * Random.Range(0.6f, 1.2f));
						kickMost = Mathf.Max(BurstLeast, BurstMost);
						velocity = velocity * keep + Vector3.ClampMagnitude(kick * byMass, kickMost) + up * Random.Range(0f, 2f);
					}
					else velocity = velocity * keep + (away + Random.insideUnitSphere * 0.35f).normalized * Random.Range(6f, 20f) * (0.7f + 0.3f * spawnHeat) + up * Random.Range(2f, 8f);
					break;
				case Torn.Cut:
					// Cut pieces drift with the part, plus any ring-cut kick.
					velocity += Random.insideUnitSphere * 0.8f + spawnCutKick;
					break;
				default:
					kick = (outward + Random.insideUnitSphere * 0.5f + (ThrownByMass ? Vector3.zero : up * 0.25f)).normalized * (Mathf.Min(35f, (1.5f + 5f * spawnViolence) * Random.Range(0.4f, 1.1f)) + (spawnHeat > 0f ? Random.Range(2f, 7f) : 0f));
					velocity += kick * byMass;
					break;
			}
			// The motion carried with the part, fanned as the kick was; the spin rate is judged
			// against it.
			Vector3 drift = carried * keep;
			Vector3 driftUp = up * Vector3.Dot(drift, up);
			drift = driftUp + fan * (drift - driftUp);
			Vector3 ground = Vector3.zero;
			bool skid = false;
			RaycastHit hit;
			// A ray from 4 m above the piece looks down for the ground within 8 m plus the piece's
			// size.
			if (Physics.Raycast(at + up * 4f, -up, out hit, 8f + extent.magnitude, 32768, QueryTriggerInteraction.Ignore))
			{
				// Lift the piece clear of the ground, and turn what it was flung into the ground with into a skid.
				ground = hit.normal;
				// A piece lower than half its least extent plus 5 cm is lifted clear.
				float height = Vector3.Dot(at - hit.point, hit.normal);
				float clear = 0.5f * Mathf.Max(0.06f, Mathf.Min(extent.x, Mathf.Min(extent.y, extent.z))) + 0.05f;
				if (height < clear) at += hit.normal * (clear - height);
				float into = Vector3.Dot(velocity, hit.normal);
				// Motion into the ground is turned into a small bounce and a skid along it.
				if (into < 0f)
				{
					float speed = -into;
					skid = true;
					velocity -= hit.normal * into;
					velocity += hit.normal * speed * Random.Range(0.04f, 0.25f);
					Vector3 along = Vector3.ProjectOnPlane(velocity, hit.normal);
					if (ThrownByMass && along.sqrMagnitude > 0.25f) along = Quaternion.AngleAxis(Random.Range(-SkidFan, SkidFan), hit.normal) * along;
					else along = Vector3.ProjectOnPlane(Random.onUnitSphere, hit.normal);
					if (along.sqrMagnitude > 0.0001f) velocity += along.normalized * speed * Random.Range(0.1f, 0.4f);
				}
			}
			Vector3 spin;
			if (ThrownByMass)
			{
				// Spin starts from the parent body's turning times SpinKept, and adds a rate from
				// the throw speed over the piece's size.
				Vector3 turning = (prb != null ? prb.angularVelocity : w != null ? w.body.W : Vector3.zero) * SpinKept;
				float rate = why == Torn.Cut ? Random.Range(0.2f, 1.5f) : Mathf.Clamp((velocity - drift).magnitude / Mathf.Max(0.1f, extent.magnitude), TearSpinLeast, Mathf.Max(TearSpinLeast, TearSpinMost)) * Random.Range(0.4f, 1f);
				spin = turning + Random.onUnitSphere * rate;
			}
			else spin = Random.onUnitSphere * (why == Torn.Cut ? Random.Range(0.2f, 1.5f) : Random.Range(2f, 9f) * (0.6f + 0.4f * spawnViolence));
			float heat = spawnHeat > 0f ? Random.Range(0.15f, 0.5f) * spawnHeat : 0f;
			float burns = Random.value < spawnBurning ? Random.Range(3f, 10f) : 0f;
			// Pieces of solid parts are made as steel, others as aluminium.
			Piece piece = Piece.Make(mesh, materials, colours, at, turn, velocity + basis, spin, mass, area, heat, burns, tint, tint == 1, h.part, Solid(h) ? Piece.Steel : Piece.Aluminium);
			Made++;
			callPieces.Add(piece);
			callBasis.Add(basis);
			callKick.Add(kick);
			callKickMost.Add(kickMost);
			callGround.Add(ground);
			callSkid.Add(skid);
			callFlat.Add(piece.mass);
			callWhy.Add(why);
			// Kept on the part so later calls can settle owed mass onto the piece.
			if (KeepMass && CarryOwed) h.Keep(piece);
			float time = Time.time;
			bool hot = heat > 0f || burnt || burns > 0f;
			// Hot pieces smoke thicker and longer, and are darker.
			piece.smoke = hot ? Random.Range(0.25f, 0.6f) : fuelled ? Random.Range(0.12f, 0.25f) : Random.Range(0.05f, 0.12f);
			piece.smokeUntil = time + (hot ? Random.Range(8f, 16f) : Random.Range(2.5f, 5f));
			piece.shade = hot ? Random.Range(0.05f, 0.14f) : h.paved ? Random.Range(0.4f, 0.55f) : Random.Range(0.3f, 0.45f);
			piece.warm = hot ? 0.3f : h.paved ? 0.15f : 0.7f;
			return piece;
		}

		// A part with no cut skin shatters whole into pieces of its own model.
		int Fragments(Wreck w, Hits h, float violence, bool burns, bool solid)
		{
			// Used for a part with no hull.
			Part p = h.part;
			// With solid propellant 85% of hot pieces burn; with other contents, 40%.
			burningShare = solid ? 0.85f : 0.4f;
			int room = Piece.Most + 10 - Piece.Count;
			if (room <= 0) return 0;
			// Nothing is made when there is no room for pieces or the model cannot be gathered.
			if (!Shatter.Gather(p, skin, 4000)) return 0;
			float size = skin.size;
			// The piece count grows with the model's size and the violence: size 2 at violence 1
			// gives 4, within 2 to 12, fewer on slow frames and never more than the room.
			int count = Mathf.Clamp(Mathf.RoundToInt((1.5f + 1.6f * size) * (0.6f + 0.25f * Mathf.Min(violence, 3f))), 2, 12);
			float slow = Mathf.Clamp01((slowFrames - 1f / 30f) / (1f / 30f));
			count = Mathf.Max(2, Mathf.RoundToInt(count * (1f - 0.65f * slow)));
			count = Mathf.Min(count, room);
			float cell = Mathf.Clamp(size * 0.5f / (1f + 0.25f * violence), 0.25f, 5f);
			float jitter = Mathf.Max(0.15f, cell * 0.18f);
			Shatter.Split(skin, Mathf.Clamp(cell * 0.3f, 0.1f, 1.2f), 7000);
			List<Shatter.Cell> cells = Shatter.Cut(skin, count, cell, jitter, default(Vector3), 0f);
			return Launch(w, h, cells, violence, burns, count, p.mass);
		}

		/// <summary>
		/// Makes a piece of each shattered cell, its mass the cell's share of the part's mass by
		/// area.
		/// </summary>
		int Launch(Wreck w, Hits h, List<Shatter.Cell> cells, float violence, bool burns, int count, float massOfAll)
		{
			Part p = h.part;
			Rigidbody rb = BodyOf(p);
			float total = 0f;
			foreach (Shatter.Cell c in cells) total += c.area;
			if (total <= 0f) return 0;
			CelestialBody body = p.vessel != null ? p.vessel.mainBody : FlightGlobals.currentMainBody;
			Vector3 up = body != null ? (Vector3)FlightGlobals.getUpAxis(body, p.transform.position) : Vector3.up;
			byte tint = (byte)(Propellant(p, true) > Propellant(p) * 0.5 ? 1 : 0);
			int made = 0;
			for (int i = 0; i < cells.Count && made < count; i++)
			{
				Shatter.Cell cell = cells[i];
				// Cells under 0.02 m² are skipped, except the first.
				if (cell.area < 0.02f && i > 0) continue;
				Quaternion turn;
				Vector3 extent;
				Mesh mesh = Shatter.Build(skin, cell, out turn, out extent);
				Material[] materials = new Material[Shatter.usedMaterials.Count];
				Color[] colours = new Color[materials.Length];
				// A burning part's colours are dimmed more.
				float dim = burns ? Random.Range(0.25f, 0.6f) : Random.Range(0.7f, 0.95f);
				for (int m = 0; m < materials.Length; m++)
				{
					materials[m] = skin.materials[Shatter.usedMaterials[m]];
					Color colour = skin.colours[Shatter.usedMaterials[m]];
					colours[m] = new Color(colour.r * dim, colour.g * dim * 0.98f, colour.b * dim * 0.95f, colour.a);
				}
				Vector3 at = cell.middle;
				Vector3 velocity = rb != null ? rb.GetPointVelocity(at) : w != null ? w.body.At(at) : Vector3.zero;
				Vector3 outward = at - skin.middle;
				outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Random.onUnitSphere;
				float speed = Mathf.Min(35f, (1.5f + 5f * violence) * Random.Range(0.4f, 1.1f)) + (burns ? Random.Range(2f, 7f) : 0f);
				velocity += (outward + Random.insideUnitSphere * 0.5f + up * 0.25f).normalized * speed;
				RaycastHit hit;
				if (Physics.Raycast(at + up * 4f, -up, out hit, 8f + extent.magnitude, 32768, QueryTriggerInteraction.Ignore))
				{
					float height = Vector3.Dot(at - hit.point, hit.normal);
					float clear = 0.5f * Mathf.Max(0.06f, extent.y) + 0.05f;
					if (height < clear) at += hit.normal * (clear - height);
					float into = Vector3.Dot(velocity, hit.normal);
					// Motion into the ground is reversed with a little to spare, so the piece
					// leaves it.
					if (into < 0f) velocity -= hit.normal * into * 1.1f;
				}
				Vector3 spin = Random.onUnitSphere * Random.Range(2f, 9f) * (0.6f + 0.4f * violence);
				float heat = burns ? Random.Range(0.15f, 0.5f) : 0f;
				float burning = burns && Random.value < burningShare ? Random.Range(3f, 10f) : 0f;
				float mass = Mathf.Max(LeastPiece, massOfAll * cell.area / total);
				Piece piece = Piece.Make(mesh, materials, colours, at, turn, velocity, spin, mass, cell.area, heat, burning, tint, tint == 1, p, 0f);
				piece.smoke = burns ? Random.Range(0.25f, 0.5f) : Random.Range(0.05f, 0.12f);
				piece.smokeUntil = Time.time + (burns ? Random.Range(8f, 14f) : Random.Range(2.5f, 5f));
				piece.shade = burns ? 0.1f : 0.4f;
				piece.warm = 0.3f;
				made++;
				Made++;
			}
			return made;
		}

		// Asked by the explosion mod, when it is ready, for this frame's fires, trails, movers and dust.
		void Asked()
		{
			// Nothing is fed while the mod is off, while fires are off, or before the feed is
			// ready.
			if (Frag.On == null || !(bool)Frag.On || TestOff || !(bool)Frag.Fires || !Feed.Ready()) return;
			long start = System.Diagnostics.Stopwatch.GetTimestamp();
			try { Say(); }
			finally { AskedTicks += System.Diagnostics.Stopwatch.GetTimestamp() - start; }
		}

		/// <summary>
		/// Recent bursts are kept by latitude, longitude and altitude, so their positions survive
		/// the scene's frame shifts; at most MostClusters + 1 are kept, the oldest dropped first.
		/// </summary>
		void Blasted(Vector3 at, float reach)
		{
			CelestialBody body = FlightGlobals.currentMainBody;
			if (body == null) return;
			if (bursts.Count > MostClusters) bursts.RemoveAt(0);
			bursts.Add(new Blown { body = body, lat = body.GetLatitude((Vector3d)at, false), lon = body.GetLongitude((Vector3d)at, false), alt = body.GetAltitude((Vector3d)at), at = Time.time, reach = reach });
		}

		/// <summary>
		/// Hands the feeds this frame's leaks, fires, smoking pieces and bits, moving pieces and
		/// dust. Each source gets an id built the same way every frame.
		/// </summary>
		void Say()
		{
			float now = Time.time;
			Vector3d frame = Krakensbane.GetFrameVelocity();
			riding.Clear();
			Vessel rider = null;
			float biggest = 0f;
			// With RideFires on, the craft with the biggest fire begun at least 0.35 s ago, or
			// else one with a lit leak, has its fires fed as burning jets fixed to it; others get
			// trails.
			if (RideFires)
			{
				foreach (Wreck w in wrecks.Values)
					if (w.vessel != null && !w.vessel.packed && w.fireUntil > now && now - w.fireBegan >= 0.35f && w.fireBig > biggest) { biggest = w.fireBig; rider = w.vessel; }
				if (rider == null)
					foreach (Leak leak in leaks)
						if (leak.lit && leak.h != null && leak.h.part != null && leak.h.part.vessel != null) { rider = leak.h.part.vessel; break; }
			}
			if (FeedLeaks)
			{
				foreach (Leak leak in leaks)
				{
					Hits h = leak.h;
					if (h == null || h.part == null || h.gone) continue;
					Part p = h.part;
					Vessel v = p.vessel;
					if (v == null) continue;
					Vector3 at = p.transform.TransformPoint(leak.local);
					Vector3 dir = p.transform.TransformDirection(leak.dir).normalized;
					Vector3 up = (Vector3)FlightGlobals.getUpAxis(v.mainBody, at);
					Rigidbody rb = BodyOf(p);
					// Speeds given to the feed include the floating frame's velocity.
					Vector3d velocity = (rb != null ? (Vector3d)rb.velocity : v.srf_velocity - frame) + frame;
					bool air = v.staticPressurekPa > 1d;
					float size = Mathf.Clamp(p.prefabSize.magnitude * 0.08f, 0.1f, 0.5f);
					float flow = Mathf.Clamp01(leak.flow * 2f + 0.2f);
					Vector3 flat = Vector3.ProjectOnPlane(dir, up);
					if (flat.sqrMagnitude < 0.04f) flat = Vector3.ProjectOnPlane(p.transform.right, up);
					// A leak pointing down rises mostly sideways; one pointing up rises along its
					// own way, leaning up.
					Vector3 rising = Vector3.Dot(dir, up) < 0f ? (flat.normalized * 0.75f + up * 0.6f).normalized : (dir + up * 0.35f).normalized;
					if (leak.lit && v == rider)
					{
						riding.Add(v);
						Feed.Burn((int)(p.flightID * 7u + 3u), at + dir * 0.2f, rising, velocity, size, 2.5f + 6f * size, flow, air ? 0.35f * flow : 0f, leak.shade, leak.warm, 11f, leak.tint, 0.75f * flow, v.transform, Feed.Jet);
					}
					else if (!noTrails)
					{
						try { Feed.Trail((int)(p.flightID * 7u + 3u), at + rising * (0.3f + size), velocity, size * 1.5f, leak.lit ? 0.7f : 0.3f * flow, leak.lit ? 0.8f * flow : 0f, leak.lit ? leak.shade : 0.82f, leak.lit ? leak.warm : 0f, leak.tint, leak.lit ? 10f : 5f); }
						catch (Exception) { noTrails = true; }
					}
				}
			}
			if (FeedFire)
			{
				foreach (Wreck w in wrecks.Values)
				{
					Vessel v = w.vessel;
					// A wreck's fire shows from 0.35 s after it began until it ends, fading over
					// its last 6 s.
					if (v == null || v.packed || w.fireUntil <= now || now - w.fireBegan < 0.35f) continue;
					// The fire stays on its part while that part is alive on the same vessel;
					// otherwise it sits at the craft's centre of mass.
					Part part = w.firePart != null && w.firePart.vessel == v && w.firePart.State != PartStates.DEAD ? w.firePart : null;
					Vector3 at = part != null ? part.transform.TransformPoint(w.fireLocal) : v.CoM;
					float strength = Mathf.Clamp01((w.fireUntil - now) / 6f) * Mathf.Clamp01((now - w.fireBegan) / 0.4f + 0.3f);
					Vector3 up = (Vector3)FlightGlobals.getUpAxis(v.mainBody, at);
					Rigidbody rb = part != null ? BodyOf(part) : v.rootPart != null ? v.rootPart.rb : null;
					Vector3d velocity = (rb != null ? (Vector3d)rb.velocity : v.srf_velocity - frame) + frame;
					float size = Mathf.Clamp(w.fireBig * 0.14f, 0.4f, 1.8f);
					if (v == rider)
					{
						// The riding fire leans up and against its own motion, up to 1.5 times its
						// up at 22.5 m/s.
						Vector3 wind = -(Vector3)velocity;
						float windSpeed = wind.magnitude;
						Vector3 lean = (up + (windSpeed > 0.5f ? wind / windSpeed * Mathf.Min(1.5f, windSpeed / 15f) : Vector3.zero)).normalized;
						riding.Add(v);
						Feed.Burn((int)v.persistentId * 13 + 9, at, lean, velocity, size, size * 4.5f, 0.35f * strength, 0.75f * strength, 0.05f, 0.3f, 16f, 0, 0.8f * strength, v.transform, Feed.Burning);
					}
					else if (!noTrails)
					{
						try { Feed.Trail((int)v.persistentId * 13 + 9, at + up * (size * 0.2f), velocity, size, Mathf.Max(0.5f, strength), 0.85f * strength, 0.05f, 0.3f, 0, 14f); }
						catch (Exception) { noTrails = true; }
					}
				}
			}
			if (FeedTrails && !noTrails)
			{
				try
				{
					smoking.Clear();
					foreach (Piece piece in Piece.All)
						if (piece != null && piece.rb != null && (piece.burns > 0f || piece.smokeUntil > now && piece.smoke > 0f)) smoking.Add(piece);
					// Over 140 smoking pieces are sorted burning first and then by smoke, and only
					// the first 140 are fed.
					if (smoking.Count > 140) smoking.Sort(Smokier);
					for (int i = 0; i < smoking.Count && i < 140; i++)
					{
						Piece piece = smoking[i];
						Vector3d velocity = (Vector3d)piece.rb.velocity + frame;
						bool burning = piece.burns > 0f;
						float fading = Mathf.Clamp01((piece.smokeUntil - now) / 2f);
						float smoke = burning ? Mathf.Max(0.5f, piece.smoke) : piece.smoke * fading * (piece.resting ? 0.5f : 1f);
						Feed.Trail(900000 + piece.id, piece.transform.position, velocity, Mathf.Clamp(piece.reach * 0.35f, 0.06f, 0.6f), smoke, burning ? Mathf.Clamp01(piece.burns / 3f) : 0f, burning ? 0.06f : piece.shade, piece.warm, piece.tint, burning ? 8f : 6f);
					}
					if (sayBit == null)
						sayBit = (id, at, v, size, smoke, fire) => Feed.Trail(1800000 + id, at, (Vector3d)v + Krakensbane.GetFrameVelocity(), size, smoke, fire, fire > 0f ? 0.06f : 0.25f, 0.3f, 0, 4f);
					Bits.Smoking(sayBit, 100);
				}
				catch (Exception) { noTrails = true; }
			}
			if (!noMovers && FeedMovers)
			{
				moving.Clear();
				// Only pieces not at rest, reaching over 0.12 m and faster than 2 m/s count.
				foreach (Piece piece in Piece.All)
					if (piece != null && !piece.resting && piece.rb != null && piece.reach > 0.12f && piece.rb.velocity.sqrMagnitude > 4f) moving.Add(piece);
				if (moving.Count > MostMovers) moving.Sort(Bigger);
				try
				{
					for (int i = 0; i < moving.Count && i < MostMovers; i++)
						Feed.Moving(moving[i].transform.position, (Vector3d)moving[i].rb.velocity + frame, Mathf.Max(0.2f, moving[i].reach * 0.8f));
				}
				catch (Exception) { noMovers = true; }
			}
			if (FeedDust && !noTrails)
			{
				foreach (Wreck w in wrecks.Values)
				{
					Vessel v = w.vessel;
					// Dust only for craft in contact on unpaved ground and sliding over 6 m/s; it
					// thickens up to 46 m/s.
					if (v == null || v.packed || !w.inContact || w.dustSpeed < 6f || w.dustPaved) continue;
					float fast = Mathf.Clamp01((w.dustSpeed - 6f) / 40f);
					Ground.Feel feel = w.feel ?? Ground.Soft;
					try { Feed.Trail((int)(v.persistentId * 13u + 5u), w.dustAt + w.dustNormal * 0.4f, (Vector3d)(w.dustGoing * 0.3f), w.dustSize * 0.6f * Mathf.Sqrt(feel.Dust), Mathf.Min(1f, (0.25f + 0.5f * fast) * feel.Dust), 0f, feel.Shade, feel.Warm, 0, feel.Kind == Ground.Kind.Snow ? 6f : 10f); }
					catch (Exception) { noTrails = true; }
				}
			}
		}

		/// <summary>
		/// Watched craft, by vessel; added by Arm and taken out by Disarm.
		/// </summary>
		readonly Dictionary<Vessel, Wreck> wrecks = new Dictionary<Vessel, Wreck>();
		/// <summary>
		/// Scratch copy of the wrecks, so they can be disarmed while being stepped.
		/// </summary>
		readonly List<Wreck> stepping = new List<Wreck>();
		/// <summary>
		/// The current wreck's touched parts in Step; also read by Slide.
		/// </summary>
		readonly List<Hits> touching = new List<Hits>();
		readonly List<Leak> leaks = new List<Leak>();
		/// <summary>
		/// Per-vessel caches, emptied every two seconds by Watch.
		/// </summary>
		readonly Dictionary<Vessel, float> tolerances = new Dictionary<Vessel, float>();
		readonly Dictionary<Vessel, float> sizes = new Dictionary<Vessel, float>();
		/// <summary>
		/// Smoothed frame time from Update.
		/// </summary>
		float slowFrames = 0.02f;
		/// <summary>
		/// The frame count the budget is being counted for.
		/// </summary>
		int budgetFrame = -1;
		/// <summary>
		/// Time of the last thud, for their 0.4 s spacing.
		/// </summary>
		float thudAt = -10f;
		/// <summary>
		/// Set per wreck in Step and read by Blow: the number of strikes, and the share of blow
		/// energy kept.
		/// </summary>
		int strikes = 1;
		float energyScale = 1f;
		/// <summary>
		/// Parallel queues: each Hits entry has its wreck at the same index in the list after it.
		/// </summary>
		readonly List<Hits> spawnLater = new List<Hits>();
		readonly List<Wreck> spawnLaterWreck = new List<Wreck>();
		readonly List<Hits> severing = new List<Hits>();
		readonly List<Wreck> severingWreck = new List<Wreck>();
		/// <summary>
		/// Actions waiting for RunLater.
		/// </summary>
		readonly Queue<Action> later = new Queue<Action>();
		readonly Queue<Doomed> doomed = new Queue<Doomed>();
		/// <summary>
		/// Scratch model reused by Fragments for every shattered part.
		/// </summary>
		readonly Shatter.Skin skin = new Shatter.Skin();
		/// <summary>
		/// Share of hot shattered pieces set alight; set by Fragments for Launch.
		/// </summary>
		float burningShare = 0.4f;
		/// <summary>
		/// Scratch list of cells for the piece being made.
		/// </summary>
		readonly List<int> cellList = new List<int>();
		readonly List<Piece> moving = new List<Piece>();
		readonly List<Piece> smoking = new List<Piece>();
		/// <summary>
		/// Craft whose fires rode on them in the last ask.
		/// </summary>
		readonly HashSet<Vessel> riding = new HashSet<Vessel>();
		/// <summary>
		/// Recent bursts, which Thud checks to skip near them.
		/// </summary>
		readonly List<Blown> bursts = new List<Blown>();

		/// <summary>
		/// Collider to its part's Hits, shared by all instances.
		/// </summary>
		static readonly Dictionary<Collider, Hits> owners = new Dictionary<Collider, Hits>();
		/// <summary>
		/// Panel text, rebuilt every half second.
		/// </summary>
		public static string Report = "";
		/// <summary>
		/// Why the leaks, smoke and dust are missing, or empty.
		/// </summary>
		public static string Why = "";
		/// <summary>
		/// Tuning values, public so they can be set from outside; each is read when a blow, slide
		/// or break is worked, so a change applies from then on.
		/// </summary>
		public static float Restitution = 0.12f;
		public static float Toughness = 6f;
		public static float Bite = 0.45f;
		public static float BitePaved = 0.25f;
		public static float Friction = 0.5f;
		public static float FrictionPaved = 0.35f;
		public static float Gouge = 0.9f;
		public static float Plough = 0.18f;
		public static float PloughPaved = 0.04f;
		public static float Dig = 0.18f;
		public static float Scoop = 2.6f;
		public static float Anchor = 1.4f;
		public static float Rolling = 0.15f;
		public static float GrindSoil = 0.025f;
		public static float GrindPaved = 0.03f;
		public static float SkinShare = 0.6f;
		public static float GrazeFriction = 0.5f;
		public static float LatEmpty = 0.3f;
		public static float LatFull = 0.7f;
		public static float SideLeast = 0.1f;
		public static float FrictionSteel = 0.7f;
		public static float GougeSteel = 1.2f;
		public static float CatchPaved = 0.35f;
		public static float WearPaved = 0.4f;
		public static float WearSoil = 0.3f;
		public static bool HoldWrecks = true;
		public static bool BrakeRolling = true;
		public static bool GripStrikes = true;
		public static bool BridgeHops = true;
		public static bool TellLawn = true;
		public static float RollPlough = 0.35f;
		public static float SpinLost = 0.3f;
		public static float Vault = 0.1f;
		/// <summary>
		/// 0 to 5 forces a ground kind in FeelFor; −1 reads the real ground.
		/// </summary>
		public static int TestGround = -1;
		public static float CabinTolerance = 14f;
		public static float CabinCrush = 0.25f;
		public static float CabinLeft = 0.6f;
		public static bool EnergyBudget = true;
		public static float PartedMost = 25f;
		public static float PartedSpin = 25f;
		/// <summary>
		/// Parts held by HoldParted, with their speed when torn and the steps left; 32 at most.
		/// </summary>
		static readonly Part[] parted = new Part[32];
		static readonly Vector3[] partedWas = new Vector3[32];
		static readonly int[] partedLeft = new int[32];
		public static float BurstBiprop = 500f;
		public static float BurstMono = 250f;
		public static float BurstSolid = 100f;
		public static float BurstFuel = 50f;
		public static float BurstLeast = 12f;
		public static float BurstMost = 150f;
		public static float FuelLeave = 0.85f;
		public static float FuelBlast = 0.2f;
		public static float FuelShove = 0.3f;
		public static float CatchBase = 0.3f;
		public static float CatchRise = 0.8f;
		public static float CatchSlow = 12f;
		public static float CatchFast = 50f;
		public static float CatchMost = 0.97f;
		public static bool BurstByPropellant = true;
		/// <summary>
		/// Indexed by the content codes.
		/// </summary>
		internal static readonly string[] ContentsSaid = { "fuel alone", "fuel and oxidiser", "monopropellant", "solid propellant" };
		/// <summary>
		/// Notes for the panel, the last 120.
		/// </summary>
		static readonly List<string> notes = new List<string>();
		/// <summary>
		/// Notes not yet written to the log.
		/// </summary>
		static readonly System.Text.StringBuilder unwritten = new System.Text.StringBuilder();
		public static float BreakSlow = 15f;
		public static float BreakFast = 150f;
		public static float BurstBreak = 0.5f;
		public static float BreakBiggest0 = 0.8f;
		public static float BreakBiggest1 = 0.12f;
		public static float BreakPower = 0.8f;
		public static float BreakKept = 0.9f;
		public static float Stringy = 40f;
		public static int ClusterFrom = 2;
		public static bool BreakUp = true;
		public static float KickPower = 1f / 6f;
		public static float KickLeast = 0.6f;
		public static float KickMost = 1.6f;
		public static float CrushKick = 2f;
		public static float CrushUp = 1.2f;
		public static float CrushFan = 12f;
		public static float SkidFan = 15f;
		public static float SpinKept = 1f;
		public static float TearSpinLeast = 0.3f;
		public static float TearSpinMost = 25f;
		public static bool ThrownByMass = true;
		public static float FineShare = 0.15f;
		public static float FineGround = 1f;
		public static float FineSolid = 0.03f;
		public static float DenseMost = 6f;
		public static bool CarryOwed = true;
		public static float DenseSettle = 15f;
		public static float KeepFrom = 3f;
		public static bool KeepMass = true;
		/// <summary>
		/// Per SpawnNow call, parallel lists over its pieces: the piece, its velocity basis, its
		/// kick and the kick's cap, the ground normal, whether it skidded, its own mass, its mass
		/// after folding, and its kind.
		/// </summary>
		static readonly List<Piece> callPieces = new List<Piece>();
		static readonly List<Vector3> callBasis = new List<Vector3>();
		static readonly List<Vector3> callKick = new List<Vector3>();
		static readonly List<Vector3> callGround = new List<Vector3>();
		static readonly List<float> callKickMost = new List<float>();
		static readonly List<bool> callSkid = new List<bool>();
		static readonly List<float> callFlat = new List<float>();
		static readonly List<float> callMass = new List<float>();
		static readonly List<Torn> callWhy = new List<Torn>();
		/// <summary>
		/// Unplaced mass per torn kind, indexed by the kind's value.
		/// </summary>
		static readonly float[] orphan = new float[5];
		/// <summary>
		/// Per-cell scratch arrays, meaningful only where a cell holds the current stamp; sized by
		/// BreakRoom.
		/// </summary>
		static int[] breakIn = new int[0];
		static int[] breakOwner = new int[0];
		static int[] breakMade = new int[0];
		static int[] breakCut = new int[0];
		static int[] breakLeft = new int[0];
		static Torn[] breakWhy = new Torn[0];
		static readonly List<int> breakGroup = new List<int>();
		static readonly List<int> cutCells = new List<int>();
		static readonly List<int> cutStack = new List<int>();
		/// <summary>
		/// Per-cluster state for Cluster: cells, target, area, perimeter, walk head, order and
		/// whether the cluster still grows.
		/// </summary>
		static readonly List<int>[] breakCells = Lists(MostClusters);
		static readonly float[] breakTarget = new float[MostClusters];
		static readonly float[] breakArea = new float[MostClusters];
		static readonly float[] breakEdge = new float[MostClusters];
		static readonly int[] breakHead = new int[MostClusters];
		static readonly int[] breakOrder = new int[MostClusters];
		static readonly bool[] breakOpen = new bool[MostClusters];
		public static bool FeedLeaks = true;
		public static bool FeedMovers = true;
		public static bool FeedTrails = true;
		public static bool FeedDust = true;
		public static bool FeedFire = true;
		public static bool RideFires = false;
		/// <summary>
		/// Sort orders: pieces widest first; and burning pieces first, then the smokiest.
		/// </summary>
		static readonly Comparison<Piece> Bigger = (a, b) => b.reach.CompareTo(a.reach);
		static readonly Comparison<Piece> Smokier = (a, b) => (b.burns > 0f ? 2f : b.smoke).CompareTo(a.burns > 0f ? 2f : a.smoke);

		/// <summary>
		/// A burst remembered by its place on its body, its time and its reach.
		/// </summary>
		struct Blown
		{
			public CelestialBody body;
			public double lat;
			public double lon;
			public double alt;
			public float at;
			public float reach;
		}

		/// <summary>
		/// A queued break-up: the part, its wreck, whether it came from a blow, and the other part
		/// it struck.
		/// </summary>
		struct Doomed
		{
			public Wreck w;
			public Hits h;
			public bool blown;
			public Part other;
		}
	}
}
