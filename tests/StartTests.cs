/*
 * Checks that the game builds the mod page from its attributes with unique setting keys. It also
 * checks that entering flight brings up one Crashes and one Kept. The page's settings must not
 * double when Crashes sets it up again, and leaving flight removes Crashes and clears the panel.
 */
using System.Linq;
using Fragmentation;
using Keystone;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests : Flights
    {
        [Fact]
        public void The_game_makes_the_mod_by_its_attributes_and_flight_brings_up_Crashes_and_Kept()
        {
            Mod page = Kit.Find("Fragmentation");
            Assert.Same(Frag.Page, page);
            string[] keys = page.Settings.Select(s => s.key).ToArray();
            // Every setting key must be unique.
            Assert.Equal(keys.Distinct().Count(), keys.Length);
            Assert.Subset(keys.ToHashSet(), new[] { "on", "fires", "stains", "cabins", "sounds", "farwrecks", "slide", "tough", "most", "lasts" }.ToHashSet());

            Game.EnterFlight(new World());
            Game.Frame();
            Assert.Single(Object.FindObjectsOfType<Crashes>());
            Assert.Single(Object.FindObjectsOfType<Kept>());
            // Crashes sets the page up again on waking: nothing is registered twice, and its panel is drawn.
            Assert.Equal(keys.Length, Frag.Page.Settings.Count);
            Assert.NotNull(Frag.Page.Panel);

            Game.LeaveFlight();
            Assert.Empty(Object.FindObjectsOfType<Crashes>());
            // Leaving flight clears the panel along with Crashes.
            Assert.Null(Frag.Page.Panel);
        }
    }
}
