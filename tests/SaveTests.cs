/*
 * Checks that crash marks and a torn hull survive a save and load. A tank and engine are crashed
 * until scars, craters, fuel stains and a hull with gone cells all remain. The test then records
 * the mark counts, one torn part's persistentId and gone cells, and how many hulls have saved
 * state. The game and the scene go to text, flight is left, and the text is parsed back into a new
 * flight. The same marks must reappear, Kept must restore exactly the saved hulls, and the same
 * part must have the same cells gone.
 */
using System.Linq;
using Fragmentation;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SaveTests : Flights
    {
        /// <summary>
        /// Gathers parts from every loaded vessel, so pieces torn off into vessels of their own are
        /// searched too.
        /// </summary>
        static Part[] Parts() => FlightGlobals.VesselsLoaded.SelectMany(v => v.parts).ToArray();

        /// <summary>
        /// Gives one flag per cell index from 0 to Cells - 1, so two hulls' arrays can be compared
        /// element by element.
        /// </summary>
        static bool[] Gone(Hull h) => Enumerable.Range(0, h.Cells).Select(h.Gone).ToArray();

        [Fact]
        public void The_marks_and_the_torn_skin_are_saved_with_the_game_and_come_back_as_they_were()
        {
            // Fuel alone where nothing lights it: the tank leaks, and lies torn.
            var airless = new World { oxygen = false };
            Vessel Crashing()
            {
                Vessel v = Crash(parts: "tank,engine", speed: 40f, angle: 30f, world: airless);
                v.rootPart.Resources.First(r => r.resourceName == "Oxidizer").amount = 0;
                return v;
            }
            bool Left() => Named("Fragmentation scar") > 0 && Named("Fragmentation crater") > 0 && Named("Fragmentation fuel stain") > 0
                && Parts().Any(p => p.GetComponent<Hull>() is Hull h && Gone(h).Any(g => g));
            Assert.True(Sometime(Crashing, Left, 6f));
            Game.Run(1f);
            int scars = Named("Fragmentation scar"), craters = Named("Fragmentation crater"), stains = Named("Fragmentation fuel stain");
            Part torn = Parts().First(p => p.GetComponent<Hull>() is Hull h && Gone(h).Any(g => g));
            uint id = torn.persistentId;
            bool[] gone = Gone(torn.GetComponent<Hull>());
            int hulls = Parts().Count(p => p.GetComponent<Hull>() is Hull h && h.Saved() != null);
            // This is Kept's count before the load, so the later check counts only this load's
            // restorations: with done at 2 and 3 saved hulls, it waits for 5.
            int done = Kept.restored;

            ConfigNode save = Game.Save();
            Example.Scene.Save(save);
            string text = save.ToString();
            Game.LeaveFlight();
            // Leaving must clear the marks, or the counts after loading could match without
            // anything being restored.
            Assert.Equal(0, Named("Fragmentation scar"));

            // The node is parsed from the string, not reused, so everything is read back from
            // text.
            ConfigNode back = ConfigNode.Parse(text);
            Game.EnterFlight(airless, back);
            Game.Fly(Example.Scene.Load(back).First());
            Game.Frame();
            Assert.Equal(scars, Named("Fragmentation scar"));
            Assert.Equal(craters, Named("Fragmentation crater"));
            Assert.Equal(stains, Named("Fragmentation fuel stain"));
            Assert.True(RunUntil(() => Kept.restored == done + hulls, 3f), Kept.Said);
            Assert.StartsWith("0 torn parts waiting, ", Kept.Said);
            // The part is found by the persistentId recorded before the save, not by its place in
            // the list.
            Part again = Parts().First(p => p.persistentId == id);
            Assert.Equal(gone, Gone(again.GetComponent<Hull>()));
        }
    }
}
