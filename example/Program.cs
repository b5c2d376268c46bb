/*
 * Reads the switches, applies the mod's settings, builds a world and a craft through Flight, runs
 * the game for the given seconds, and prints the log, the mod's counts and the text of the save.
 * With --again it leaves the flight, parses that same text back, enters the flight from it, flies
 * the first craft loaded from it, and runs three more seconds, printing only what was logged after
 * re-entry. The order matters: settings are applied after Game.Start and before the craft is set,
 * and the save is taken only after Tell has printed the first run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fragmentation;
using Stand;
using UnityEngine;
using VolumetricExplosions;

namespace Example
{
    /// <summary>
    /// Runs a craft into the ground, the sea or another craft, and prints what the mod made of it.
    /// </summary>
    public static class Program
    {
        const string Usage = @"example [switches]
  --parts pod,tank,engine   the craft, nose first: pod, tank, engine, strut
  --speed 60                its speed in m/s
  --angle 30                how steeply it comes down, in degrees below level
  --ground soil             soil, runway or sea
  --kind sand               the kind of soil: soil, sand, snow, regolith, ice, rock
  --other tank,strut        a second craft standing in its way
  --set key=value           a setting of the mod's page (on, fires, stains, cabins, sounds, farwrecks, slide, tough,
                            most, lasts, bits, earth, sparks, loud); may be given again
  --seconds 8               how long to run after it is set going
  --seed 1                  the seed of chance
  --again                   leave the flight after the save, enter it again from that save, and tell what came back";

        /// <summary>
        /// Returns 0 after help or a finished run, and 2 when a switch or a setting is not
        /// understood; text that does not parse as a number throws instead.
        /// </summary>
        public static int Main(string[] args)
        {
            var sets = new List<string>();
            var given = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                // Leading dashes are dropped, so "--speed", "-speed" and "speed" all name the same
                // switch.
                string key = args[i].TrimStart('-');
                if (key == "help" || key == "h") { Console.WriteLine(Usage); return 0; }
                // --again is the only switch that takes no value after it.
                if (key == "again") { given[key] = "yes"; continue; }
                // Every other switch needs a value after it, so "--speed" given last, or a name
                // missing from Known, stops the run with code 2.
                if (i + 1 >= args.Length || !Known.Contains(key)) { Console.Error.WriteLine("not understood: " + args[i] + "\n" + Usage); return 2; }
                // --set goes into a list because it may be given more than once; any other switch
                // given twice keeps only its last value.
                if (key == "set") sets.Add(args[++i]);
                else given[key] = args[++i];
            }
            string Get(string key, string fallback) => given.TryGetValue(key, out string v) ? v : fallback;
            UnityEngine.Random.InitState(int.Parse(Get("seed", "1")));

            Game.Start(typeof(Crashes).Assembly);
            // The settings are applied before the craft is set going, so they hold from the first
            // moment of the run.
            foreach (string set in sets)
            {
                // Splitting on every '=' means a value that itself contains '=' gives more than
                // two parts and is refused as no such setting.
                string[] kv = set.Split('=');
                Keystone.Setting setting = kv.Length == 2 ? Frag.Page[kv[0]] : null;
                if (setting == null) { Console.Error.WriteLine("no such setting: " + set); return 2; }
                setting.Text = kv[1];
            }
            string ground = Get("ground", "soil");
            // The kind is set only when given, and its name is read ignoring case, so "Sand"
            // works; a name that is not in Ground.Kind throws.
            if (given.ContainsKey("kind")) Crashes.TestGround = (int)Enum.Parse(typeof(Ground.Kind), Get("kind", "soil"), true);
            World world = Flight.WorldFor(ground);
            Flight.Set(world, Get("parts", "pod,tank,engine").Split(','), float.Parse(Get("speed", "60")), float.Parse(Get("angle", "30")),
                given.ContainsKey("other") ? Get("other", "").Split(',') : null);
            Game.Run(float.Parse(Get("seconds", "8")));
            Tell(0);

            ConfigNode save = Game.Save();
            Scene.Save(save);
            // The text is both what is printed and what --again parses back, so the second flight
            // begins from exactly what was shown.
            string text = save.ToString();
            Console.WriteLine("\nthe save:\n" + text);
            if (!given.ContainsKey("again")) return 0;

            Game.LeaveFlight();
            ConfigNode back = ConfigNode.Parse(text);
            Game.EnterFlight(world, back);
            // Scene.Load makes every craft in the save, but only the first one is flown.
            Game.Fly(Scene.Load(back).First());
            // The count of log lines so far lets only the lines written after re-entry be printed.
            int logged = Keystone.Kit.Lines.Count;
            Game.Run(3f);
            Console.WriteLine("\nentered the flight again from the save:");
            foreach (string line in Keystone.Kit.Lines.Skip(logged)) Console.WriteLine("  " + line);
            Console.WriteLine("  torn parts: " + Kept.Said);
            Console.WriteLine("  marks on the ground: " + Marks.Count + "; " + Marks.StainsSaid());
            return 0;
        }

        static readonly HashSet<string> Known = new HashSet<string> { "parts", "speed", "angle", "ground", "kind", "other", "set", "seconds", "seed" };

        static void Tell(int logged)
        {
            Console.WriteLine("the log:");
            // Kit lines are shown from the given count onwards, followed by every Debug line;
            // lines that span several rows are indented on each row.
            foreach (string line in Keystone.Kit.Lines.Skip(logged).Concat(UnityEngine.Debug.Lines)) Console.WriteLine("  " + line.Replace("\n", "\n  "));
            // The panel, when the page has one, is drawn before GUILayout.Last is printed.
            Frag.Page.Panel?.Invoke();
            Console.WriteLine("\nthe panel:\n  " + GUILayout.Last.Replace("\n", "\n  "));
            Console.WriteLine("\nparts broken up " + Crashes.Broken + ", torn away " + Crashes.TornAway + ", tanks split " + Crashes.Split
                + ", gone up " + Crashes.Burst + ", pieces made " + Crashes.Made + ", crew killed " + Crashes.CrewKilled);
            Console.WriteLine("pieces lying about: " + Piece.Count + " (" + Piece.All.Count(p => p != null && !p.resting) + " moving)");
            Console.WriteLine("bits: " + Bits.Count + "; " + Bits.SaySkins());
            Console.WriteLine("marks on the ground: " + Marks.Count + "; " + Marks.StainsSaid());
            // Only particle systems named "Fragmentation sparks" are counted, summing what each
            // has emitted.
            int sparks = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "Fragmentation sparks").Sum(p => p.Emitted.Count);
            Console.WriteLine("sparks thrown: " + sparks);
            Console.WriteLine(Paints.Say());
            Console.WriteLine("sounds played: " + AudioSource.Played.Count);
            foreach (var s in AudioSource.Played) Console.WriteLine("  " + s.clip + ", volume " + s.volume.ToString("F2") + ", pitch " + s.pitch.ToString("F2"));
            Console.WriteLine("Volumetric Explosions was handed: " + Sources.Burnings + " flames, " + Trails.Smokes + " trails of smoke and dust, "
                + Movers.Moved + " movers, " + Records.Bursts + " bursts, " + Records.Thuds + " thuds, " + Trails.Warmed + " warm-ups");
            Console.WriteLine("the game: " + GameEvents.onCrash.Fired.Count + " crashes and " + GameEvents.onCollision.Fired.Count + " collisions told, "
                + FXMonger.Explosions.Count + " explosions");
        }
    }
}
