/*
 * keeps a list of audio sources, pauses the ones playing when the game pauses and starts again
 * only those it paused when the game unpauses. The first Add hooks one Hooks object to the pause,
 * unpause and scene-load events. A source added while paused and playing is paused at once.
 * Destroyed sources are dropped on each add, pause and scene change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    internal static class Hush
    {
        /// <summary>
        /// every source added and not yet destroyed, each at most once.
        /// </summary>
        private static readonly List<AudioSource> sources = new List<AudioSource>();
        /// <summary>
        /// only the sources paused here, so unpause never starts a sound that was already stopped.
        /// </summary>
        private static readonly List<AudioSource> held = new List<AudioSource>();
        private static Hooks hooks;

        internal static bool Paused { get; private set; }

        // on pause we pause the sources that are playing,
        // and on the way back we start them again
        internal static void Add(AudioSource source)
        {
            if (source == null)
            {
                return;
            }
            // the handlers are hooked once, on the first add, and never removed here.
            if (hooks == null)
            {
                Hooks made = new Hooks();
                GameEvents.onGamePause.Add(made.Pause);
                GameEvents.onGameUnpause.Add(made.Unpause);
                GameEvents.onGameSceneLoadRequested.Add(made.Scene);
                hooks = made;
            }
            // Unity's == null is true for destroyed objects, so this drops sources that are gone.
            sources.RemoveAll(s => s == null);
            if (!sources.Contains(source))
            {
                sources.Add(source);
            }
            if (Paused && source.isPlaying)
            {
                source.Pause();
                held.Add(source);
            }
        }

        private static void OnPause()
        {
            Paused = true;
            sources.RemoveAll(s => s == null);
            foreach (AudioSource source in sources)
            {
                // the held check keeps a source from being held twice if pause comes twice.
                if (source.isPlaying && !held.Contains(source))
                {
                    source.Pause();
                    held.Add(source);
                }
            }
        }

        private static void OnUnpause()
        {
            Paused = false;
            // a held source may have been destroyed since the pause, so each is checked first.
            foreach (AudioSource source in held)
            {
                if (source != null)
                {
                    source.UnPause();
                }
            }
            held.Clear();
        }

        // leaving for another scene ends the pause: the sources
        // still held are let go and the lost ones dropped
        private static void OnScene(GameScenes scene)
        {
            Paused = false;
            // the held sources are forgotten here without being unpaused.
            held.Clear();
            sources.RemoveAll(s => s == null);
        }

        // a named class holding the handlers for the game's events
        private sealed class Hooks
        {
            internal void Pause()
            {
                OnPause();
            }

            internal void Unpause()
            {
                OnUnpause();
            }

            internal void Scene(GameScenes scene)
            {
                OnScene(scene);
            }
        }
    }
}
