using System;
using System.Collections.Generic;
using System.Linq;
using Fragmentation;
using Keystone;
using Stand;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// A test that runs the game: started with the mod loaded, its settings as installed, and the flight left after.
    /// </summary>
    public abstract class Flights : IDisposable
    {
        static Dictionary<string, string> installed;

        // Keystone holds one recording of the mod's, of a crunch.
        static Flights()
        {
            AudioClip recorded = AudioClip.Create("recorded crunch", 44100, 1, 44100, false);
            Keystone.Sounds.Held["Fragmentation"] = new Dictionary<string, AudioClip> { ["crunch-recorded"] = recorded };
        }
        int logged;

        protected Flights()
        {
            Game.Start(typeof(Crashes).Assembly, typeof(Flights).Assembly);
            installed = installed ?? Frag.Page.Settings.ToDictionary(s => s.key, s => s.Text);
            UnityEngine.Random.InitState(1);
            logged = Kit.Lines.Count;
        }

        public void Dispose()
        {
            if (Game.Paused) Game.Unpause();
            if (FlightGlobals.ready) Game.LeaveFlight();
            foreach (Setting s in Frag.Page.Settings) s.Text = installed[s.key];
            Crashes.TestGround = -1;
        }

        protected static void Set(string key, string value) => Frag.Page[key].Text = value;

        // What the mod has written to the log since the last flight began.
        protected string Log => string.Join("\n", Kit.Lines.Skip(logged));

        protected Vessel Crash(string ground = "soil", string parts = "pod,tank,engine", float speed = 60f, float angle = 30f, string other = null, World world = null)
        {
            logged = Kit.Lines.Count;
            return Example.Flight.Set(world ?? Example.Flight.WorldFor(ground), parts.Split(','), speed, angle, other?.Split(','));
        }

        protected static Hits HitsOf(Part p) => p.GetComponent<Hits>();

        // The particles a system of that name holds, and those it was given to throw.
        protected static int Particles(string name) => UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == name).Sum(p => p.particleCount + p.Emitted.Count);

        protected static int Named(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);

        // Crashes the craft again, each time with another seed and parts made anew (so their skins are cut otherwise), until
        // what is looked for comes about; whether it did.
        protected bool Sometime(Func<Vessel> crash, Func<bool> seen, float seconds, int tries = 32)
        {
            for (int i = 1; i <= tries; i++)
            {
                if (FlightGlobals.ready) Game.LeaveFlight();
                foreach (Example.Scene.Kind kind in Example.Scene.Kinds.Values) kind.mesh = null;
                UnityEngine.Random.InitState(i);
                crash();
                if (RunUntil(seen, seconds)) return true;
            }
            return false;
        }

        // Runs until the condition holds, for at most so long; whether it came to hold.
        protected static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.fixedDeltaTime)
            {
                if (done()) return true;
                Game.Frame();
            }
            return done();
        }
    }
}
