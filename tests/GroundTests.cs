/*
 * End-to-end xUnit tests that crash a craft through the Crash helper inherited from Flights, step
 * the simulated game, and judge the outcome mostly by searching the text of Log and by counting
 * named objects and particle systems. RunUntil and Sometime take a condition and a time limit and
 * return whether the condition came true in that time, so each is wrapped in Assert.True. Settings
 * are changed by name with Set before a crash, and Crashes.TestGround is set ahead of a crash to
 * pick the ground kind. Several tests crash twice, calling Stand.Game.LeaveFlight in between, so
 * that a run with a changed setting or ground can be compared with the first.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Fragmentation;
using UnityEngine;
using Xunit;

namespace Tests
{
    // A crash on the ground, end to end.
    public class GroundTests : Flights
    {
        [Fact]
        public void A_craft_coming_down_fast_is_watched_armed_and_let_go_once_it_lies_still()
        {
            // Parts are named in one comma-separated string, with the first becoming the root
            // part; 20 m/s at 10 degrees is the gentle case that is watched and then let go.
            Vessel v = Crash(parts: "pod,engine", speed: 20f, angle: 10f);
            Part engine = v.parts.First(p => p.partInfo.name == "engine");
            // Arming lifts the engine's crashTolerance above 1e6, which keeps the game's own
            // destruction of parts that hit too hard out of the way while the craft is watched.
            Assert.True(RunUntil(() => Log.Contains("watching Crashing craft"), 2f));
            Assert.True(HitsOf(engine).armed);
            Assert.True(engine.crashTolerance > 1e6f);
            // "farwrecks": landed and splashed take the flying ranges while it is watched.
            Assert.Equal(v.vesselRanges.flying.load, v.vesselRanges.landed.load);
            // Up to 20 s is allowed for the craft to come to rest; once it is let go the tolerance
            // is back to 7 and the landed load range is again the one a new VesselRanges starts
            // with.
            Assert.True(RunUntil(() => Log.Contains("is left as it lies: slid"), 20f));
            Assert.False(HitsOf(engine).armed);
            Assert.Equal(7f, engine.crashTolerance);
            Assert.Equal(new VesselRanges().landed.load, v.vesselRanges.landed.load);
        }

        [Fact]
        public void Going_on_rails_lets_a_watched_craft_go()
        {
            Vessel v = Crash(parts: "pod,engine", speed: 20f, angle: 10f);
            // HitsOf gives null until the part has been picked up, so the null check has to come
            // before reading armed.
            Assert.True(RunUntil(() => HitsOf(v.rootPart) != null && HitsOf(v.rootPart).armed, 2f));
            // Going on rails must disarm every part at once and give the pod back a tolerance of
            // 14, without waiting for the craft to lie still.
            Stand.Game.Pack(v);
            Assert.All(v.parts, p => Assert.False(HitsOf(p).armed));
            Assert.Equal(14f, v.rootPart.crashTolerance);
        }

        // The pod's first blow and what it did to the part.
        (float hurt, Hull hull) FirstBlow(string tough)
        {
            // The setting is made before the crash so that it is in force for it; 45 m/s at 40
            // degrees is a blow the pod's log line is expected from within 4 s.
            Set("tough", tough);
            Vessel v = Crash(parts: "pod,engine", speed: 45f, angle: 40f);
            Part pod = v.rootPart;
            Assert.True(RunUntil(() => Log.Contains("Mk1 Command Pod hit the ground"), 4f));
            // Regex.Match takes the first such line, which is the pod's first blow; for a line
            // ending "dented, hurt 0.42", group 1 is "dented" and group 2 is "0.42".
            Match m = Regex.Match(Log, @"Mk1 Command Pod hit the ground at \d+ m/s \(\d+ m/s in all\): (crushed in|dented|crushed through), hurt ([\d.]+)");
            Assert.True(m.Success, Log);
            // InvariantCulture makes the dot in the logged figure parse whatever the machine's
            // locale is.
            float hurt = float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            Hull hull = pod.GetComponent<Hull>();
            // The hull is fetched before this extra second is run, so the caller checks the same
            // component that was on the pod at the blow.
            Stand.Game.Run(1f);
            return (hurt, hull);
        }

        [Fact]
        public void A_blow_harder_than_a_part_takes_hurts_it_and_dents_its_skin_and_tough_parts_take_more()
        {
            // With tough 1 the blow must hurt more than 0.05; with tough 3 it must hurt under a
            // third of that, so 0.6 at tough 1 needs less than 0.2 at tough 3.
            var (hurt, hull) = FirstBlow("1");
            Assert.True(hurt > 0.05f);
            Assert.NotNull(hull);
            Assert.True(hull.shown);
            Assert.Contains("crushed", hull.Damage());
            // The cut skin is drawn in place of the part's own model.
            Assert.All(hull.part.FindModelComponents<MeshRenderer>(), r => Assert.False(r.enabled));
            Stand.Game.LeaveFlight();
            var (tougher, _) = FirstBlow("3");
            Assert.True(tougher < hurt / 3f, tougher + " against " + hurt);
        }

        /// <summary>
        /// Only the whole metres are captured, so no decimal separator is parsed and the culture
        /// does not matter here.
        /// </summary>
        static float Slid(string log) => float.Parse(Regex.Match(log, @"is left as it lies: slid (\d+) m").Groups[1].Value);

        // A long low slide of sturdy parts: how far it went.
        float Slide(string ground = "soil")
        {
            // Two engines at 40 m/s and only 4 degrees give a long low slide; the ground name goes
            // first, with "soil" as the default.
            Crash(ground, "engine,engine", speed: 40f, angle: 4f);
            // Log is passed as the failure message, so a slide that does not end within 30 s shows
            // what happened.
            Assert.True(RunUntil(() => Log.Contains("is left as it lies"), 30f), Log);
            return Slid(Log);
        }

        [Fact]
        public void A_slide_is_slowed_by_the_ground_lays_tracks_throws_earth_and_wears_the_parts()
        {
            Vessel v = Crash(parts: "engine,engine", speed: 40f, angle: 4f);
            Part engine = v.rootPart;
            Assert.True(RunUntil(() => Log.Contains("is left as it lies"), 30f), Log);
            float slid = Slid(Log);
            Assert.True(Named("Fragmentation scar") > 0);
            Assert.True(Particles("Fragmentation bits Clod") > 0);
            Assert.True(HitsOf(engine).groundWork > 0f && HitsOf(engine).damage > 0f);
            Stand.Game.LeaveFlight();

            // With slide at 3 the same crash must go more than 1.3 times as far: 50 m before needs
            // over 65 m now.
            Set("slide", "3");
            Assert.True(Slide() > slid * 1.3f);
        }

        [Fact]
        public void Paving_throws_sparks_from_steel_and_ends_the_slide_otherwise_than_soil()
        {
            float soil = Slide();
            Stand.Game.LeaveFlight();
            float paving = Slide("runway");
            Assert.True(Particles("Fragmentation sparks") > 0);
            Assert.True(Named("Fragmentation scrape") > 0);
            // Paving must leave a scrape and no crater, and the slide must end at a different
            // distance from the soil run.
            Assert.Equal(0, Named("Fragmentation crater"));
            Assert.NotEqual(soil, paving);
        }

        [Fact]
        public void The_same_slide_ends_otherwise_on_two_kinds_of_ground()
        {
            // The same slide is run on forced Sand and then forced Ice; ice must carry it more
            // than 1.3 times as far, and the message gives both distances.
            Crashes.TestGround = (int)Ground.Kind.Sand;
            float sand = Slide();
            Stand.Game.LeaveFlight();
            Crashes.TestGround = (int)Ground.Kind.Ice;
            float ice = Slide();
            Assert.True(ice > sand * 1.3f, ice + " on ice, " + sand + " on sand");
        }

        [Fact]
        public void A_spent_part_breaks_up_into_pieces_with_its_frames_and_bits_and_dies()
        {
            // Crashes.Broken is read through the type and carries over between tests, so the test
            // compares against the value taken first.
            int broken = Crashes.Broken;
            Part tank = null;
            // tank is assigned inside the lambda, so it is the root part of the last crash the
            // lambda made.
            Assert.True(Sometime(() => { Vessel v = Crash(parts: "tank,engine", speed: 70f, angle: 60f); tank = v.rootPart; return v; },
                () => Log.Contains("FL-T400 Fuel Tank broke up into"), 4f), Log);
            Assert.Matches(@"FL-T400 Fuel Tank broke up into \d+ pieces.* after ", Log);
            // Half a second more is run before the tank is expected to be DEAD and the crash
            // event, frame pieces and bits to be there.
            Stand.Game.Run(0.5f);
            Assert.Equal(PartStates.DEAD, tank.State);
            Assert.True(Crashes.Broken > broken);
            Assert.Contains(GameEvents.onCrash.Fired, e => e.origin == tank);
            Assert.Contains(Piece.All, p => p.mesh != null && p.mesh.name == "Fragmentation frame");
            Assert.True(Bits.Count > 0);
        }

        [Fact]
        public void A_part_with_no_cut_skin_shatters_whole()
        {
            Vessel v = Crash(parts: "tank,engine", speed: 70f, angle: 60f);
            Part tank = v.rootPart;
            // The hull and plan are taken away only once the tank is armed, so the break-up has to
            // go ahead with neither.
            Assert.True(RunUntil(() => HitsOf(tank) != null && HitsOf(tank).armed, 2f));
            // As when its skin could not be read: no plan, and no skin made ahead.
            Hits hits = HitsOf(tank);
            if (hits.hull != null) Object.Destroy(hits.hull);
            hits.hull = null;
            hits.plan = null;
            Assert.True(RunUntil(() => Log.Contains("FL-T400 Fuel Tank broke up into"), 4f), Log);
            Assert.Contains("skin is not to be read", Log);
            // [1-9]\d* refuses a count of 0, so the tank must still come apart into at least one
            // piece.
            Assert.Matches(@"FL-T400 Fuel Tank broke up into [1-9]\d* pieces", Log);
        }

        // A pod comes down steeply on its nose: whether it broke up, and what became of its crew.
        (bool broke, ProtoCrewMember crew) Cabin(string cabins)
        {
            // The cabins setting is passed as the text "True" or "False"; the crew member is taken
            // before the run so it can still be checked if the pod breaks up.
            Set("cabins", cabins);
            Vessel v = Crash(parts: "pod,tank", speed: 50f, angle: 60f);
            ProtoCrewMember crew = v.rootPart.protoModuleCrew[0];
            Stand.Game.Run(3f);
            return (Log.Contains("Mk1 Command Pod broke up into"), crew);
        }

        [Fact]
        public void A_crushed_cabin_breaks_up_with_its_crew_and_holds_with_cabins_off()
        {
            // The kill counter is compared against its earlier value, and the pod's one crew
            // member must raise it by exactly one.
            int killed = Crashes.CrewKilled;
            var (broke, crew) = Cabin("True");
            Assert.True(broke, Log);
            Assert.Contains("killed with it: Jebediah Kerman", Log);
            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, crew.rosterStatus);
            Assert.Equal(killed + 1, Crashes.CrewKilled);
            Stand.Game.LeaveFlight();
            (broke, crew) = Cabin("False");
            Assert.False(broke);
            Assert.NotEqual(ProtoCrewMember.RosterStatus.Dead, crew.rosterStatus);
        }

        [Fact]
        public void Skin_cut_loose_comes_away_as_pieces()
        {
            int made = 0;
            // && stops early, so made is only assigned once the tear has been logged, and the
            // condition fails until at least one piece was made.
            Assert.True(Sometime(() => Crash(parts: "tank,tank", speed: 30f, angle: 6f), () => Log.Contains("was torn right through") && (made = Crashes.Made) > 0, 6f), Log);
            Stand.Game.Run(0.5f);
            Assert.True(Crashes.Made >= made);
        }

        [Fact]
        public void A_part_held_by_little_skin_is_torn_away_and_watched_as_a_craft_of_its_own()
        {
            // TornAway is compared against its earlier value, and the torn part must be watched as
            // a craft named Debris within 1 s.
            int torn = Crashes.TornAway;
            Assert.True(Sometime(() => Crash(parts: "tank,tank", speed: 30f, angle: 6f), () => Log.Contains(" is torn away from "), 6f), Log);
            Assert.True(Crashes.TornAway > torn);
            Assert.True(RunUntil(() => Log.Contains("watching Crashing craft Debris"), 1f));
        }

        [Fact]
        public void A_hurt_part_has_its_joint_eased()
        {
            Vessel v = Crash(parts: "pod,tank,engine", speed: 60f, angle: 30f);
            // The first ConfigurableJoint of each attached part is watched, and all are measured
            // against joints[0]'s spring: a baseline of 1000 passes once any joint drops below
            // 950.
            ConfigurableJoint[] joints = v.parts.Where(p => p.attachJoint != null).Select(p => p.attachJoint.joints[0]).ToArray();
            float stiff = joints[0].angularXDrive.positionSpring;
            Assert.True(RunUntil(() => joints.Any(j => j.angularXDrive.positionSpring < stiff * 0.95f), 4f));
        }

        [Fact]
        public void A_hard_blow_into_soil_leaves_a_crater_facing_up_with_clods_and_rock_takes_none()
        {
            Vessel v = Crash(parts: "pod,engine", speed: 45f, angle: 40f);
            Assert.True(RunUntil(() => Named("Fragmentation crater") > 0, 4f));
            Stand.Game.Run(0.2f);
            // After 0.2 s more, the crater mesh's normals must average a y above 0.5, so the bowl
            // faces mostly up.
            GameObject crater = Object.FindObjectsOfType<GameObject>().First(g => g.name == "Fragmentation crater");
            Mesh bowl = crater.GetComponent<MeshFilter>().sharedMesh;
            Assert.True(bowl.normals.Average(n => n.y) > 0.5f);
            Assert.True(Particles("Fragmentation bits Clod") > 0);
            Stand.Game.LeaveFlight();
            // On forced Rock the pod's hit must still be logged while no crater is made.
            Crashes.TestGround = (int)Ground.Kind.Rock;
            Crash(parts: "pod,engine", speed: 45f, angle: 40f);
            Assert.True(RunUntil(() => Log.Contains("Mk1 Command Pod hit the ground"), 4f));
            Assert.Equal(0, Named("Fragmentation crater"));
        }

        [Fact]
        public void With_the_mod_off_nothing_is_armed_and_the_game_destroys_what_hits_too_hard()
        {
            // With on set to False nothing is watched or given Hits, and the pod is left to the
            // game, which kills it and reports a crash against "the surface".
            Set("on", "False");
            Vessel v = Crash(parts: "pod,tank,engine", speed: 60f, angle: 30f);
            Part pod = v.rootPart;
            Stand.Game.Run(2f);
            Assert.DoesNotContain("watching", Log);
            Assert.Null(HitsOf(pod));
            Assert.Equal(PartStates.DEAD, pod.State);
            Assert.Contains(GameEvents.onCrash.Fired, e => e.origin == pod && e.other == "the surface");
        }

        [Fact]
        public void Grass_the_game_tags_as_paving_is_told_from_the_paving()
        {
            CelestialBody body = Stand.Game.EnterFlight(new Stand.World { runway = 100f });
            // The lawn is given layer 15, the KSC tag and a grass material, so Crashes.Paved takes
            // it for paving.
            var lawn = new GameObject("space centre lawn") { layer = 15, tag = "KSC" };
            Stand.Surface grass = lawn.AddComponent<Stand.Surface>();
            grass.body = body;
            grass.height = 5.01;
            grass.patch = 40f;
            grass.patchAt = new Vector3(0f, 5f, 300f);
            lawn.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = "ksc_grass" };
            // Ground.Prepare is called at the height of the queries before Lawn is asked, which
            // must pick out the point at patchAt as lawn and the origin at height 5 as not.
            Ground.Prepare(Vector3.up * 5f);
            Assert.True(Crashes.Paved(grass));
            Assert.True(Ground.Lawn(new Vector3(0f, 5f, 300f), Vector3.up));
            Assert.False(Ground.Lawn(Vector3.up * 5f, Vector3.up));
        }

        [Fact]
        public void The_inside_material_is_made_once()
        {
            // Two calls must give the very same material object.
            Assert.Same(Hull.Inside(), Hull.Inside());
        }
    }
}
