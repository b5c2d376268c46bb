using System.Collections.Generic;
using System.Linq;
using Fragmentation;
using Stand;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

namespace Tests
{
    // Tanks: leaks, fire, going up, fuel on the ground, and what Volumetric Explosions is handed.
    public class TankTests : Flights
    {
        static double Held(Part p) => p.Resources.Sum(r => r.amount);

        [Fact]
        public void A_split_tank_leaks_and_drains_and_with_fires_off_nothing_leaks()
        {
            int split = 0;
            Part tank = null;
            double full = 0;
            Vessel Crashing()
            {
                split = Crashes.Split;
                Vessel v = Crash(parts: "tank,engine", speed: 40f, angle: 30f);
                tank = v.rootPart;
                full = Held(tank);
                return v;
            }
            // Whether the tank splits rather than breaks up is chance.
            Assert.True(Sometime(Crashing, () => Log.Contains("FL-T400 Fuel Tank split and is leaking ("), 4f), Log);
            Assert.Equal(split + 1, Crashes.Split);
            Game.Run(0.1f);
            Assert.True(tank.State == PartStates.DEAD || Held(tank) < full);
            Game.LeaveFlight();

            Set("fires", "False");
            Crash(parts: "tank,engine", speed: 40f, angle: 30f);
            Game.Run(4f);
            Assert.DoesNotContain("leaking", Log);
        }

        [Fact]
        public void A_lit_leak_goes_up_and_shoves_what_is_near()
        {
            int burst = 0, explosions = 0;
            Part tank = null;
            Vessel Crashing()
            {
                burst = Crashes.Burst;
                Vessel v = Crash(parts: "tank,engine", speed: 40f, angle: 30f);
                tank = v.rootPart;
                explosions = FXMonger.Explosions.Count;
                return v;
            }
            // Whether the tank splits, whether its leak lights, and whether it goes up alone or as it breaks up is chance.
            Assert.True(Sometime(Crashing, () => Log.Contains("FL-T400 Fuel Tank went up ("), 6f), Log);
            Assert.Equal(burst + 1, Crashes.Burst);
            Assert.True(FXMonger.Explosions.Count > explosions);
            Assert.Contains(GameEvents.onCrash.Fired, e => e.origin == tank);
            Assert.True(tank.State == PartStates.DEAD || tank.Resources.All(r => r.amount == 0));
            Assert.True(Records.Bursts > 0);
            Assert.Contains(Piece.All, p => p.from == tank && p.burns > 0f || p.heat > 0f);
        }

        [Fact]
        public void An_unlit_leak_stops_where_nothing_catches()
        {
            Vessel Airless()
            {
                Vessel v = Crash(parts: "tank,engine", speed: 40f, angle: 30f, world: new World { oxygen = false });
                // Fuel alone, with nothing to light it.
                v.rootPart.Resources.First(r => r.resourceName == "Oxidizer").amount = 0;
                return v;
            }
            // Whether the tank splits rather than breaks up is chance.
            Assert.True(Sometime(Airless, () => Log.Contains("has stopped leaking: nothing caught"), 12f), Log);
            Assert.DoesNotContain("went up", Log);
        }

        static int Stains() => Object.FindObjectsOfType<GameObject>().Count(g => g.name == "Fragmentation fuel stain");

        // The kilograms and the width of the stain laid so far.
        static (float kg, float across) Stain()
        {
            var m = System.Text.RegularExpressions.Regex.Match(Marks.StainsSaid(), @"; (\d+) kg spilt, ([\d.]+) m across");
            return m.Success ? (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)) : (0f, 0f);
        }

        // An unlit leak of fuel alone, which runs for some seconds: the stain it has laid by then.
        (float kg, float across) Leaking(string ground)
        {
            Vessel Spilling()
            {
                Vessel v = Crash(ground, "tank,engine", 25f, 20f, world: new World { oxygen = false, runway = ground == "runway" ? 600f : 0f });
                v.rootPart.Resources.First(r => r.resourceName == "Oxidizer").amount = 0;
                return v;
            }
            // Whether the tank splits rather than breaks up is chance.
            Assert.True(Sometime(Spilling, () => Stains() > 0, 4f), Log);
            (float kg, float across) first = Stain();
            Game.Run(2f);
            Assert.True(Stain().kg > first.kg && Stain().across > first.across, Log + Marks.StainsSaid() + first);
            return Stain();
        }

        [Fact]
        public void Spilt_fuel_lies_as_a_stain_that_spreads_and_is_wider_on_paving()
        {
            var soil = Leaking("soil");
            Game.LeaveFlight();
            var paving = Leaking("runway");
            Assert.True(paving.across * paving.across / paving.kg > 1.5f * soil.across * soil.across / soil.kg, Marks.StainsSaid());
        }

        [Fact]
        public void A_lit_stain_burns_as_a_pool_and_with_stains_off_none_is_laid()
        {
            Assert.True(Sometime(() => Crash(parts: "tank,engine", speed: 25f, angle: 20f), () => Marks.StainsSaid().Contains("alight"), 6f), Marks.StainsSaid());
            // A burning pool is handed to the explosions mod as a fire of its own kind, until its fuel is gone.
            Assert.True(RunUntil(() => Sources.Flames.Any(f => f.kind == 2 && f.id >= 900000), 2f));
            string burning = Marks.StainsSaid();
            Game.Run(3f);
            Assert.True(Sources.Flames.Any(f => f.kind == 2));
            Assert.NotEqual(burning, Marks.StainsSaid());
            Game.LeaveFlight();

            // A small pool burns until its fuel is gone, and no further.
            Game.EnterFlight(new World());
            Marks.Spill(this, Vector3.up * 5f, Vector3.up, 2f, true, false);
            int burns = 0;
            while (Marks.Burning(0, 5f, out _, out _, out _, out _, out float left, out _) && burns < 100) burns++;
            Assert.InRange(burns, 2, 99);
            Assert.EndsWith("alight, 2 kg burnt", Marks.StainsSaid());
            Game.LeaveFlight();

            Set("stains", "False");
            Crash(parts: "tank,engine", speed: 25f, angle: 20f);
            Game.Run(4f);
            Assert.Equal(0, Stains());
        }

        [Fact]
        public void Volumetric_Explosions_is_handed_the_leak_the_fire_the_smoke_the_movers_and_the_dust()
        {
            var flames = new HashSet<int>();
            var trails = new HashSet<int>();
            var craft = new HashSet<uint>();
            int thuds = 0, moved = 0;
            uint leak = 0, dust = 0;
            Vessel Crashing()
            {
                flames.Clear();
                trails.Clear();
                craft.Clear();
                thuds = Records.Thuds;
                moved = Movers.Moved;
                Vessel v = Crash(parts: "pod,tank,engine", speed: 60f, angle: 30f);
                leak = v.parts.First(p => p.partInfo.name == "tank").flightID * 7u + 3u;
                dust = v.persistentId * 13u + 5u;
                return v;
            }
            bool Handed()
            {
                foreach (Exhaust x in Sources.Flames) flames.Add(x.id);
                foreach (Trail t in Trails.Handed) trails.Add(t.id);
                foreach (Vessel c in FlightGlobals.VesselsLoaded) craft.Add(c.persistentId);
                return (flames.Contains((int)leak) || trails.Contains((int)leak))
                    && trails.Any(id => id >= 900000 && id < 1800000)
                    && trails.Any(id => id >= 1800000)
                    && trails.Contains((int)dust)
                    // The fire of the wreck the tank went up in, or of what came off it.
                    && craft.Any(id => trails.Contains((int)id * 13 + 9))
                    && Movers.Moved > moved
                    && Records.Thuds > thuds;
            }
            Assert.True(Sometime(Crashing, Handed, 6f), Log);
        }
    }
}
