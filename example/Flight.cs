using System.Collections.Generic;
using System.Linq;
using Stand;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// A flight set going: the world for a kind of ground, a craft on its way down to it, and maybe a second craft
    /// standing in its way.
    /// </summary>
    public static class Flight
    {
        // How long a flight runs, at the least, before the craft is let go.
        public const float Settle = 3f;

        public static World WorldFor(string ground)
        {
            switch (ground)
            {
                case "runway": return new World { runway = 600f };
                case "sea": return new World { floor = -40 };
                case "soil": return new World();
                default: throw new System.ArgumentException("no such ground: " + ground);
            }
        }

        /// <summary>
        /// Enters flight on the world and sets the craft going at a speed and angle below level, so that its nose comes
        /// down by the world's origin about a second on; the other craft stands where it is halfway down.
        /// </summary>
        public static Vessel Set(World world, IList<string> parts, float speed, float angle, IList<string> other = null)
        {
            Game.EnterFlight(world);
            Vector3 up = Vector3.up, forward = Vector3.forward;
            Vector3 meet = up * (float)System.Math.Max(world.floor, 0);
            float a = angle * Mathf.Deg2Rad, g = 9.81f, down = speed * Mathf.Sin(a);
            float high = Mathf.Max(2f, down);
            float t = (-down + Mathf.Sqrt(down * down + 2f * g * high)) / g;
            Vector3 velocity = (forward * Mathf.Cos(a) - up * Mathf.Sin(a)) * speed;
            Vector3 nose = meet + up * high - forward * (speed * Mathf.Cos(a) * t);
            Vessel craft = Scene.Craft("Crashing craft", parts, nose, velocity.sqrMagnitude > 0 ? velocity : -up, velocity);
            if (other != null)
            {
                float tall = other.Sum(k => Scene.Kinds[k].length);
                // Where the craft is halfway down.
                Vector3 way = meet - forward * (0.5f * speed * Mathf.Cos(a) * t);
                Scene.Craft("Craft in the way", other, way + up * (tall + 0.05f), up, Vector3.zero);
            }
            FlightCamera.fetch.transform.position = meet + Vector3.right * 30f + up * 5f;
            Game.Fly(craft);
            // Held where it is while the flight settles, as launch clamps would, then let go.
            foreach (Part p in craft.parts) p.rb.isKinematic = true;
            Game.Run(Settle);
            // A craft in the game has long settled before it crashes: the work the mod handed to other threads (skins
            // cut, sounds made) is done by then, and a frame more takes it up. At most a minute of real time is waited.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!Game.Idle && clock.Elapsed.TotalSeconds < 60) Game.Frame();
            Game.Frame();
            foreach (Part p in craft.parts)
            {
                p.rb.isKinematic = false;
                p.rb.velocity = velocity;
            }
            return craft;
        }
    }
}
