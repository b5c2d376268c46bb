/*
 * Tests crash sounds against the loud and sounds settings, against pausing, and against recordings
 * Keystone holds. Heard crashes a three-part craft on soil and reads only the AudioSource.Played
 * entries added since it began. It returns the loudest thud and the count of sounds played.
 */
using System.Linq;
using Fragmentation;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SoundTests : Flights
    {
        // The loudest thud played in a crash on soil, and how many sounds were played.
        (float loudest, int played) Heard()
        {
            int from = AudioSource.Played.Count;
            Crash("soil", "pod,tank,engine", 60f, 30f);
            Game.Run(5f);
            var played = AudioSource.Played.Skip(from).ToList();
            // DefaultIfEmpty(0f) keeps Max from throwing when no thud played, so loudest reads 0
            // instead.
            return (played.Where(s => s.clip.StartsWith("Fragmentation thud")).Select(s => s.volume).DefaultIfEmpty(0f).Max(), played.Count);
        }

        [Fact]
        public void A_crash_is_heard_louder_with_loud_up_and_not_at_all_with_sounds_off()
        {
            var (loudest, played) = Heard();
            Assert.True(loudest > 0f && played > 1);
            Game.LeaveFlight();
            Set("loud", "2");
            // With loud at 2, the loudest thud must be over 1.5 times the first crash's.
            Assert.True(Heard().loudest > loudest * 1.5f);
            Game.LeaveFlight();
            // Loud goes back to 1 before sounds are turned off, so only the sounds setting can
            // account for nothing being played.
            Set("loud", "1");
            Set("sounds", "False");
            Assert.Equal(0, Heard().played);
        }

        [Fact]
        public void The_sounds_that_play_are_paused_with_the_game_and_play_on_after()
        {
            Crash(parts: "pod,tank,engine", speed: 60f, angle: 30f);
            Assert.True(RunUntil(() => Playing() > 0, 4f));
            Game.Pause();
            Assert.Equal(0, Playing());
            Game.Unpause();
            Assert.True(Playing() > 0);
        }

        /// <summary>
        /// Counts the sources playing at this moment, not the Played history.
        /// </summary>
        static int Playing() => Object.FindObjectsOfType<AudioSource>().Count(s => s.isPlaying);

        [Fact]
        public void A_recording_Keystone_holds_is_played_in_place_of_a_made_sound()
        {
            int from = AudioSource.Played.Count;
            // Whether a part strikes the paving hard enough to crunch rests on how it is cut, so the crash is tried again.
            Assert.True(Sometime(() => Crash("runway"), () => AudioSource.Played.Skip(from).Any(s => s.clip.StartsWith("recorded crunch") && s.volume > 0f), 5f));
            // A crunch played from the recording must replace the made crunch entirely.
            Assert.DoesNotContain(AudioSource.Played, s => s.clip.StartsWith("Fragmentation crunch"));
        }
    }
}
