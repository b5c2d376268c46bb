/*
 * Tests of the Piece pool and of particle bits, run in the same simulated game as the ground
 * tests. Pieces are taken with Piece.Make, either through a crash or directly through Loose, and
 * the tests follow them in Piece.All, Piece.Count and Pooled to see pieces made ahead, retired,
 * and handed out again as the same objects. Piece.MostOverride caps how many pieces may be out at
 * once, and every test that sets it puts it back to -1 in a finally block so the cap does not
 * reach other tests. Bits are checked through Bits.Count and the particle systems named for each
 * kind.
 */
using System.Collections.Generic;
using System.Linq;
using Fragmentation;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Pieces and bits: how long they last, how many there are, what colour they are.
    public class PieceTests : Flights
    {
        /// <summary>
        /// The true argument includes inactive objects, and an inactive piece is counted as one
        /// waiting in the pool.
        /// </summary>
        static int Pooled() => Object.FindObjectsOfType<Piece>(true).Count(p => !p.gameObject.activeSelf);

        [Fact]
        public void Pieces_are_made_ahead_fall_and_rest_and_are_taken_away_after_lasts_and_used_again()
        {
            // With lasts at 15, each piece's life must lie between 12 and 18, that is between 0.8
            // and 1.2 times lasts.
            Set("lasts", "15");
            Crash(parts: "pod,tank,engine", speed: 60f, angle: 30f);
            Assert.True(RunUntil(() => Pooled() > 0, 2f));
            Assert.True(RunUntil(() => Piece.Count > 0, 4f));
            Game.Run(0.5f);
            // The list is a copy, so the later checks follow these same pieces while Piece.All
            // changes.
            List<Piece> made = Piece.All.ToList();
            Assert.All(made, p => Assert.InRange(p.life, 12f, 18f));
            Assert.True(RunUntil(() => made.Any(p => p.resting), 15f));
            // A piece lasts at most 1.2 of lasts and then fades for 1.5 s, so 20 s past the first
            // rest is past the end of the longest-lived piece taken in made.
            Assert.True(RunUntil(() => made.All(p => !Piece.All.Contains(p)), 20f));
            // Once all of made are gone, a newly made piece must be one of those same objects,
            // which shows the pool hands them out again.
            Piece again = Piece.Make(made[0].mesh ?? new Mesh(), new Material[0], null, Vector3.up * 20f, Quaternion.identity, Vector3.zero, Vector3.zero, 0.01f, 0.1f, 0f, 0f, 0, false, null);
            Assert.Contains(again, made);
        }

        /// <summary>
        /// A small four-vertex, two-triangle mesh; painted defaults to an empty material array, and
        /// every later argument to Make is fixed.
        /// </summary>
        static Piece Loose(Vector3 at, Vector3 velocity, Material[] painted = null, Color[] tints = null, float heat = 0f)
        {
            var mesh = new Mesh();
            mesh.vertices = new[] { new Vector3(-0.2f, 0, -0.2f), new Vector3(0.2f, 0, -0.2f), new Vector3(0, 0.05f, 0.2f), new Vector3(0, 0.1f, 0) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            return Piece.Make(mesh, painted ?? new Material[0], tints, at, Quaternion.identity, velocity, Vector3.zero, 0.01f, 0.1f, heat, 0f, 0, false, null);
        }

        [Fact]
        public void A_piece_used_again_shows_none_of_the_heat_or_tint_of_its_last_use()
        {
            Game.EnterFlight(new World());
            var painted = new[] { new Material(Shader.Find("KSP/Diffuse")) };
            // A most of 0 puts every piece over the cap; the finally block sets it back to -1 even
            // when an assertion fails.
            Piece.MostOverride = 0;
            try
            {
                // Past the most it fades at once, so it is put away still hot.
                Piece hot = Loose(Vector3.up * 50f, Vector3.zero, painted, new[] { new Color(1f, 0f, 0f, 1f) }, 1f);
                Assert.True(RunUntil(() => !Piece.All.Contains(hot), 3f));
                Piece again = Loose(Vector3.up * 50f, Vector3.zero, painted);
                // The same object comes back, and the empty property block on its first material
                // shows that neither the red tint nor the heat of its last use was carried over.
                Assert.Same(hot, again);
                var block = new MaterialPropertyBlock();
                again.drawn.GetPropertyBlock(block, 0);
                Assert.True(block.isEmpty);
            }
            finally { Piece.MostOverride = -1; }
        }

        [Fact]
        public void Past_the_most_the_oldest_resting_pieces_go_first()
        {
            Game.EnterFlight(new World());
            // Three pieces are left to rest and then two are thrown upward, making five against a
            // most of 3, so after one frame the two oldest resting ones (5 - 3 = 2) must fade,
            // while the third and the moving ones must not.
            Piece.MostOverride = 3;
            try
            {
                var resting = Enumerable.Range(0, 3).Select(i => Loose(new Vector3(i, 5.2f, 0), Vector3.zero)).ToList();
                Assert.True(RunUntil(() => resting.All(p => p.resting), 8f));
                var moving = Enumerable.Range(0, 2).Select(i => Loose(new Vector3(i, 300f, 0), Vector3.up * 30f)).ToList();
                Game.Frame();
                Assert.True(resting[0].Fading && resting[1].Fading && !resting[2].Fading);
                Assert.DoesNotContain(moving, p => p.Fading);
            }
            finally { Piece.MostOverride = -1; }
        }

        [Fact]
        public void The_air_and_the_sea_slow_a_falling_piece()
        {
            // Each run starts a piece at 80 m/s downward and reads its speed after 0.5 s; the
            // floor at -1000 is far below the 40 m it can fall in that time.
            float Fallen(World world, float from)
            {
                Game.EnterFlight(world);
                Piece p = Loose(Vector3.up * from, Vector3.down * 80f);
                Game.Run(0.5f);
                float speed = p.rb.velocity.magnitude;
                Game.LeaveFlight();
                return speed;
            }
            float vacuum = Fallen(new World { atmosphere = false, ocean = false, floor = -1000 }, 500f);
            // Air must take more than 5 m/s off the vacuum speed; starting 10 below zero with the
            // ocean left on must leave under a quarter of it.
            Assert.True(Fallen(new World { ocean = false, floor = -1000 }, 500f) < vacuum - 5f);
            Assert.True(Fallen(new World { atmosphere = false, floor = -1000 }, -10f) < vacuum / 4f);
        }

        [Fact]
        public void Bits_earth_and_sparks_are_thrown_as_their_settings_count_and_none_at_nought()
        {
            Crash("runway", "pod,tank,engine", 60f, 30f);
            Game.Run(4f);
            // With the default counts more than 13 bits and more than one spark system are
            // expected after 4 s.
            Assert.True(Bits.Count > 13);
            Assert.True(Particles("Fragmentation sparks") > 1);
            Game.LeaveFlight();
            Set("bits", "0");
            Set("earth", "0");
            Set("sparks", "0");
            Crash("runway", "pod,tank,engine", 60f, 30f);
            Game.Run(4f);
            // Only the few thrown out of sight to make them ready ahead.
            Assert.True(Bits.Count <= 13);
            Assert.True(Particles("Fragmentation sparks") <= 1);
        }

        [Fact]
        public void Bits_come_to_rest_on_the_ground_and_move_with_the_world_when_its_origin_shifts()
        {
            Crash(parts: "pod,tank,engine", speed: 60f, angle: 30f);
            // Twelve seconds gives the clods time to land; z must hold to 3 places over one frame
            // and y must stay above 4.9.
            Game.Run(12f);
            ParticleSystem clods = Object.FindObjectsOfType<ParticleSystem>().First(p => p.name == "Fragmentation bits Clod");
            var before = new ParticleSystem.Particle[clods.particleCount];
            clods.GetParticles(before);
            Game.Frame();
            var still = new ParticleSystem.Particle[clods.particleCount];
            clods.GetParticles(still);
            // Lying on the ground, not under it, and not moving.
            Assert.All(before.Zip(still, (a, b) => (a, b)), x => Assert.Equal(x.a.position.z, x.b.position.z, 3));
            Assert.All(still, p => Assert.True(p.position.y > 4.9f));
            // An origin shift of 10 in x must move every resting clod by -10 in x, checked to 2
            // places.
            GameEvents.onFloatingOriginShift.Fire(new Vector3d(10, 0, 0), Vector3d.zero);
            Game.Frame();
            var after = new ParticleSystem.Particle[clods.particleCount];
            clods.GetParticles(after);
            Assert.All(still.Zip(after, (a, b) => (a, b)), x => Assert.Equal(x.a.position.x - 10f, x.b.position.x, 2));
        }

        [Fact]
        public void Paint_bits_take_the_colours_of_the_part_they_came_off()
        {
            Crash(parts: "tank,engine", speed: 60f, angle: 60f);
            Game.Run(4f);
            // Only text is checked: the bits must report this paint colour, and the paint reader
            // must report that its rows were read.
            Assert.Contains("in 0.90,0.45,0.10", Bits.SaySkins());
            Assert.Contains(" read, rows as a texture's", Paints.Say());
        }
    }
}
