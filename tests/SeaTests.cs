/*
 * Tests water and meetings between craft: a part striking the sea once and splashing, where the
 * water height comes from, and collisions where harm depends on closing speed. NaturalOcean.Sea
 * gives one fixed height at every point, and the mod reads it when Keystone's provider is null.
 * Collision tests count GameEvents.onCollision and read the log for the watch, hit and break-up
 * lines in order.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Fragmentation;
using Stand;
using UnityEngine;
using Xunit;

namespace NaturalOcean
{
    // A wave mod's sea, found by the mod by its name in the loaded assemblies.
    public static class Sea
    {
        /// <summary>
        /// This field is static, so a value stays set across tests until the flat-sea test puts it
        /// back to 0.
        /// </summary>
        public static float Wave;
        public static float HeightAt(Vector3d at) => Wave;
    }
}

namespace Tests
{
    // Water and other craft.
    public class SeaTests : Flights
    {
        [Fact]
        public void A_part_going_under_the_sea_takes_one_blow_from_it_and_splashes()
        {
            Vessel v = Crash("sea", "pod,engine", 40f, 40f);
            Part pod = v.rootPart;
            Assert.True(RunUntil(() => Log.Contains("Mk1 Command Pod hit the water"), 4f), Log);
            // The log gives the speed, the area meeting the water, the share of a ground blow as a
            // percentage, and the hurt done.
            Assert.Matches(@"Mk1 Command Pod hit the water at \d+ m/s, [\d.]+ m2 of it meeting it \(\d+% of its blow on hard ground\): hurt [\d.]+", Log);
            Assert.True(HitsOf(pod).damage > 0f);
            Assert.Contains(AudioSource.Played, s => s.clip.StartsWith("Fragmentation splash"));
            // Bobbing at the surface strikes no more.
            Game.Run(6f);
            // Exactly one strike is allowed over the whole run, including the six seconds of
            // bobbing.
            Assert.Single(Regex.Matches(Log, "Mk1 Command Pod hit the water"));
            Assert.DoesNotContain("hit the ground", Log);
        }

        [Fact]
        public void The_sea_is_flat_unless_a_wave_height_is_given_and_a_body_without_one_is_dry()
        {
            Game.EnterFlight(new World());
            Vector3d below = new Vector3d(0, -2, 0);
            // With the flat sea's surface at 0, a point at y = -2 lies 2 deep.
            Assert.Equal(2f, Water.Depth(below), 3);
            NaturalOcean.Sea.Wave = 0.5f;
            // Keystone's provider takes precedence over the wave: height is 0.7, so depth is 0.7 +
            // 2 = 2.7. With the provider cleared, height falls back to the wave's 0.5.
            Keystone.Water.Provider = at => 0.7f;
            try
            {
                Assert.Equal(0.7f, Water.Height(below), 3);
                Assert.Equal(2.7f, Water.Depth(below), 3);
                Keystone.Water.Provider = null;
                Assert.Equal(0.5f, Water.Height(below), 3);
            }
            finally
            {
                // Both height sources are reset in finally, so a failed assert leaves no height
                // behind for later tests.
                Keystone.Water.Provider = null;
                NaturalOcean.Sea.Wave = 0f;
            }
            Game.LeaveFlight();
            Game.EnterFlight(new World { ocean = false });
            // On a body without an ocean, depth is far below zero, so no point counts as under
            // water, while density still reads 1.
            Assert.True(Water.Depth(below) < -1e8f);
            Assert.Equal(1f, Water.Density);
        }

        [Fact]
        public void Craft_closing_fast_are_watched_before_they_meet_and_a_part_running_into_another_is_hurt()
        {
            // Collisions fired before this crash are skipped.
            int told = GameEvents.onCollision.Fired.Count;
            Crash(parts: "engine,engine", speed: 70f, angle: 0f, other: "engine,engine");
            Assert.True(RunUntil(() => GameEvents.onCollision.Fired.Skip(told).Any(e => e.other == "LV-T45 Engine"), 4f), Log);
            Assert.Matches(@"LV-T45 Engine ran into LV-T45 Engine at \d+ m/s: hurt [\d.]+", Log);
            Assert.Matches(@"LV-T45 Engine broke up into \d+ pieces after LV-T45 Engine at \d+ m/s", Log);
            // The craft in the way must be logged as watched before the ran-into line.
            Assert.True(Log.IndexOf("watching Craft in the way") < Log.IndexOf(" ran into "));
        }

        [Fact]
        public void A_part_running_into_another_craft_slower_than_it_takes_is_not_hurt()
        {
            // At 5 m/s the tank is under the 6 m/s it takes, so the hit is logged but causes no
            // damage.
            Vessel v = Crash(parts: "tank", speed: 5f, angle: 0f, other: "tank,tank");
            Assert.True(RunUntil(() => Log.Contains("ran into FL-T400 Fuel Tank at"), 4f), Log);
            Assert.Matches(@"ran into FL-T400 Fuel Tank at [\d.]+ m/s: within what it takes \(6 m/s\)", Log);
            Assert.Equal(0f, HitsOf(v.rootPart).damage);
        }
    }
}
