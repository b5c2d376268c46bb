/*
 * Connects the crash effects to the VolumetricExplosions library and registers the settings page.
 * Feed is a thin pass-through that packs arguments into that library's structs or forwards them to
 * its static sources, trails, movers and records. It also exposes the library's Asked event and
 * Ready flag. Frag builds the settings page through Kit and keeps its toggles and sliders in
 * public static fields, with Times to turn sliders into multipliers. FragAtStart triggers Setup as
 * the game starts and then removes itself.
 */
using Keystone;
using UnityEngine;

namespace Fragmentation
{
	internal static class Feed
	{
		public const int Jet = 1;
		public const int Burning = 2;
		public const int Dust = 3;
		public const int Spray = 4;

		/// <summary>
		/// Hook and Unhook must be given the same delegate, because removing a handler from an
		/// event only takes off an equal one.
		/// </summary>
		public static void Hook(System.Action asked) { VolumetricExplosions.Sources.Asked += asked; }
		public static void Unhook(System.Action asked) { VolumetricExplosions.Sources.Asked -= asked; }

		public static bool Ready() { return VolumetricExplosions.Sources.Ready; }

		/// <summary>
		/// Copies every argument into one Exhaust struct and passes it by reference; the library's
		/// bool result is returned unchanged.
		/// </summary>
		public static bool Burn(int id, Vector3 rim, Vector3 along, Vector3d going,
			float nozzle, float flame, float running, float amount, float shade, float warm,
			float lasts, int tint, float fire, Transform rides, int kind)
		{
			VolumetricExplosions.Exhaust x = new VolumetricExplosions.Exhaust {
				id = id, rim = rim, along = along, going = going,
				nozzle = nozzle, flame = flame, running = running, amount = amount,
				shade = shade, warm = warm, lasts = lasts, tint = tint, fire = fire,
				rides = rides, kind = kind };
			return VolumetricExplosions.Sources.Burning(ref x);
		}

		public static void Moving(Vector3 at, Vector3d going, float radius)
		{
			VolumetricExplosions.Movers.Moving(at, going, radius);
		}

		/// <summary>
		/// Like Burn: the fields go into a Trail struct passed by reference to Trails.Smoking, and
		/// its result is returned.
		/// </summary>
		public static bool Trail(int id, Vector3 at, Vector3d going, float size, float smoke,
			float fire, float shade, float warm, int tint, float lasts)
		{
			VolumetricExplosions.Trail x = new VolumetricExplosions.Trail {
				id = id, at = at, going = going, size = size, smoke = smoke,
				fire = fire, shade = shade, warm = warm, tint = tint, lasts = lasts };
			return VolumetricExplosions.Trails.Smoking(ref x);
		}

		public static void Burst(Part p, Vector3 at, float impact, bool collision)
		{
			VolumetricExplosions.Records.Burst(p, at, impact, collision);
		}

		/// <summary>
		/// The same record call as Burst, with collision false and a fifth argument of false.
		/// </summary>
		public static void Thud(Part p, Vector3 at, float impact)
		{
			VolumetricExplosions.Records.Burst(p, at, impact, false, false);
		}

		public static void Warm(Vector3 at) { VolumetricExplosions.Trails.Warm(at); }
	}

	public static class Frag
	{
		public const string Version = "0.7.0";

		public static Mod Page;
		public static Toggle On, Fires, Heard, Spills, FarWrecks, Cabins;
		public static Slider Slide, Tough, Most, Lasts;
		public static Slider BitCount, EarthCount, SparkCount, Loudness;

		/// <summary>
		/// Reads a slider as a multiplier through its float conversion; a null slider counts as 1,
		/// leaving amounts unchanged.
		/// </summary>
		public static float Times(Slider slider)
		{
			if (slider == null) return 1;
			return (float)slider;
		}

		/// <summary>
		/// Scales a count and rounds the fraction up at random, so the average is exact: n 5 with
		/// times 0.3 gives 1.5, so 1 or 2 with even odds. With times 1 it returns n without drawing
		/// a random number.
		/// </summary>
		public static int Times(int n, float times)
		{
			if (times == 1) return n;
			float x = n * times;
			return (int)x + (Random.value < x - (int)x ? 1 : 0);
		}

		/// <summary>
		/// Switches the page between its advanced and simple modes; any exception from that is
		/// dropped, so Setup goes on making the remaining controls.
		/// </summary>
		private static void Fine(bool fine)
		{
			try { if (fine) Advanced(Page); else Simple(Page); }
			catch (System.Exception) { }
		}

		/// <summary>
		/// Kept out of line so that page.Advanced is bound when this method is compiled, which
		/// happens inside Fine's try block; a failure to bind it is then caught there.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void Advanced(Mod page) { page.Advanced(); }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void Simple(Mod page) { page.Simple(); }

		public static void Setup()
		{
			// A repeated call does nothing while Kit still holds this same page under the name;
			// otherwise the page and every control are made afresh and the fields replaced.
			if (Page != null && Kit.Find("Fragmentation") == Page) return;
			Page = Kit.Register("Fragmentation", Version, "Crashes as they are: a craft that hits the " +
				"ground breaks up from the parts that hit, slides on and comes apart as it goes, " +
				"and leaves real pieces of itself.");
			On = Page.Toggle("on", "Fragmentation", true,
				"Off: crashes as the game has them (a part that is hit too hard is gone at once).");
			Slide = Page.Slider("slide", "How far a wreck slides", 1f, 0.3f, 3f, "", 2,
				"1: as far as a real wreck of that speed would, by the friction and the ploughing " +
				"of the ground. More: further.");
			Tough = Page.Slider("tough", "How tough parts are", 1f, 0.3f, 3f, "", 2,
				"How hard a blow or how long a scrape a part takes before it breaks up. More: " +
				"craft hold together longer.");
			Most = Page.Slider("most", "Pieces at most", 150f, 20f, 400f, "", 0,
				"Pieces of wreckage lying about at once. The oldest go first when there are more.");
			Lasts = Page.Slider("lasts", "How long pieces stay", 120f, 15f, 600f, " s", 0,
				"Seconds before a piece of wreckage is taken away.");
			// The Fine(true)/Fine(false) pairs bracket the controls made between them, so the
			// bits, earth and sparks sliders and the loudness slider are made while the page is in
			// its advanced mode. Moving a control across these calls changes the mode it is made
			// in.
			Fine(true);
			BitCount = Page.Slider("bits", "Small bits of wreckage", 1f, 0f, 3f, "x", 2,
				"How many small bits of metal, bolts and foil a part throws as it breaks up, against as " +
				"installed: 0, none (the pieces of its skin are left).");
			EarthCount = Page.Slider("earth", "Earth thrown up", 1f, 0f, 3f, "x", 2,
				"How many clods and tufts of turf a blow and a slide throw up out of the ground: 0, none " +
				"(the marks in the ground are left).");
			SparkCount = Page.Slider("sparks", "Sparks", 1f, 0f, 3f, "x", 2,
				"How many sparks steel dragged along paving throws (an engine's bell, a heavy part's " +
				"fittings): 0, none.");
			Fine(false);
			Fires = Page.Toggle("fires", "Leaks, fires and dust", true,
				"Split tanks leak before they go up, pieces burn and the slide raises dust (in the " +
				"air of the Volumetric Explosions mod, where it is installed).");
			Spills = Page.Toggle("stains", "Fuel on the ground", true,
				"(0.3.0) Fuel run out of a split tank lies on the ground under it as a dark stain, " +
				"spreading as more comes (on paving wider, on soil soaking in), and burns there as a " +
				"pool if it is alight.");
			FarWrecks = Page.Toggle("farwrecks", "Wrecks moving further off", true,
				"(0.4.0) The game stops a craft on the ground dead, on rails, once it is 350 m from " +
				"the craft you fly: a wreck still sliding there, or its pieces still tumbling, froze. " +
				"While a crash is going on its wrecks are kept moving as far off as a craft in the air is " +
				"(2.25 km), and given back to the game's ranges when they are left as they lie (and while " +
				"you fly faster than 250 m/s).");
			Cabins = Page.Toggle("cabins", "Cabins break up too", true,
				"(0.5.0) A cockpit or pod is as strong as a capsule of its weight (the game gives an " +
				"aeroplane's cockpit three times a capsule's crash tolerance, so that a hard landing does " +
				"not lose its crew). Crushed in, torn open or burst by its own propellant, it goes to " +
				"pieces and its crew with it, as the game kills a crew. Off: as before, a cabin holds and " +
				"its crew live for as long as any of it is left.");
			Heard = Page.Toggle("sounds", "Sounds", true,
				"The crash heard: a wreck grinding along paving or ploughing through earth, the crunch of " +
				"each blow, metal tearing as it comes away. Made by the mod as it goes, from where it happens.");
			Fine(true);
			Loudness = Page.Slider("loud", "How loud", 1f, 0f, 2f, "x", 2,
				"How loud the crash's sounds are, against the game's own volume for craft: past 1 the " +
				"quiet ones gain most (none is louder than the game lets a sound be).");
			Fine(false);
		}

		/// <summary>
		/// Every message goes through Kit.Log under the page's name.
		/// </summary>
		public static void Log(string text) { Kit.Log("Fragmentation", text); }
	}

	/// <summary>
	/// With Startup.Instantly and once set to true, the game creates this a single time, as soon as
	/// it starts.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class FragAtStart : MonoBehaviour
	{
		private void Awake()
		{
			Frag.Setup();
			Object.Destroy(gameObject);  // nothing here wants an Update or a scene of its own
		}
	}
}
