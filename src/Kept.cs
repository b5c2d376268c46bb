using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    // the hulls come back on the flight scene
    // a part is only there once its vessel has loaded,
    // so the torn pieces wait in a list until one is found
    // and then each goes back into the part it lost
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.FLIGHT)]
    public sealed class Kept : ScenarioModule
    {
        /// <summary>
        /// static and shared by every instance of the scenario, emptied again on each load
        /// </summary>
        private static readonly List<ConfigNode> waiting = new List<ConfigNode>();
        /// <summary>
        /// unscaled time, so the time scale does not stretch the wait
        /// </summary>
        private static float waitingSince;
        internal static int restored;
        public override void OnSave(ConfigNode node)
        {
            // each save on its own, so an exception
            // from one does not stop the other
            try
            {
                Marks.Save(node);
            }
            catch (System.Exception e)
            {
                Keystone.Kit.Log("Fragmentation", "the marks on the ground could not be saved: " + e.Message);
            }
            try
            {
                SaveHulls(node);
            }
            catch (System.Exception e)
            {
                Keystone.Kit.Log("Fragmentation", "the torn parts could not be saved: " + e.Message);
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            try
            {
                Marks.Load(node);
            }
            catch (System.Exception e)
            {
                Keystone.Kit.Log("Fragmentation", "the marks on the ground could not be read from the save: " + e.Message);
            }
            LoadHulls(node);
        }

        public static void SaveHulls(ConfigNode node)
        {
            // ids of parts already written, so a waiting copy of the same part is not added as
            // well and the live hull wins
            HashSet<uint> written = new HashSet<uint>();
            // only the loaded vessels have parts to read: see what each one says
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
            {
                if (vessel == null)
                {
                    continue;
                }
                foreach (Part part in vessel.parts)
                {
                    Hull hull = Hull.Of(part, false);
                    ConfigNode saved = hull != null ? hull.Saved() : null;
                    if (saved != null)
                    {
                        node.AddNode(saved);
                        written.Add(part.persistentId);
                    }
                }
            }
            // hulls still waiting for their part are kept as they were read,
            // unless that part was written above
            foreach (ConfigNode saved in waiting)
            {
                uint part;
                // a waiting hull whose part id cannot be read is not written again and is lost
                // with the next save
                if (uint.TryParse(saved.GetValue("part"), out part) && !written.Contains(part))
                {
                    node.AddNode(saved);
                }
            }
        }

        // read apart from the marks: a hull waits until its part is loaded
        public static void LoadHulls(ConfigNode node)
        {
            waiting.Clear();
            if (node != null)
            {
                waiting.AddRange(node.GetNodes("HULL"));
            }
            // the 120 second window opens here, e.g. loaded at 30 s it closes at 150 s
            waitingSince = Time.unscaledTime;
        }

        // called often: the vessels are only there once they are loaded
        // and may be loaded long after the flight began
        public static void Restore()
        {
            if (waiting.Count == 0)
            {
                return;
            }
            // after waiting too long the hulls are no longer put back
            if (Time.unscaledTime - waitingSince > 120f)
            {
                return;
            }
            // walked backwards so RemoveAt does not skip the entry after the one removed
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                uint id;
                if (!uint.TryParse(waiting[i].GetValue("part"), out id))
                {
                    waiting.RemoveAt(i);
                    continue;
                }
                Part part = Find(id);
                if (part == null)
                {
                    // its vessel is not loaded yet, so it stays waiting for a later call
                    continue;
                }
                Hull hull = Hull.Of(part, true);
                if (hull == null)
                {
                    continue;
                }
                // removed whether or not Restore took it, so a failing hull is not tried again on
                // every call; only successes are counted
                if (hull.Restore(waiting[i]))
                {
                    restored++;
                }
                waiting.RemoveAt(i);
            }
        }

        /// <summary>
        /// searches only the loaded vessels and returns the first part with the id, or null
        /// </summary>
        private static Part Find(uint id)
        {
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
            {
                if (vessel == null)
                {
                    continue;
                }
                foreach (Part part in vessel.parts)
                {
                    if (part != null && part.persistentId == id)
                    {
                        return part;
                    }
                }
            }
            return null;
        }

        public static string Said
        {
            get
            {
                return waiting.Count + " torn parts waiting, " + restored + " done again";
            }
        }
    }
}
