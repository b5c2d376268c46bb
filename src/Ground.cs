using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
    /// <summary>
    /// The kinds of ground a wreck meets, and how each feels to it: how it grips, how deep a part digs in, what it
    /// throws up and what dust it raises.
    /// </summary>
    public static class Ground
    {
        public enum Kind { Soil, Sand, Snow, Regolith, Ice, Rock }

        /// <summary>
        /// The multipliers on Crashes' tunables for one kind of ground, and what it throws up. Shade and Warm are the
        /// colour of its dust.
        /// </summary>
        public sealed class Feel
        {
            public Kind Kind;
            public bool Hard, Clods, Turf, Sparks;
            public float Bite = 1f, Grip = 1f, Friction = 1f, Gouge = 1f, Steel = 1f, Catch = 1f, Deep = 1f;
            public float Anchor = 1f, Plough = 1f, Scoop = 1f, Dust = 1f, Shade = 0.4f, Warm = 0.7f;
        }

        /// <summary>
        /// Plain soil: every multiplier 1. A new wreck feels this until the ground is read, and so does paving.
        /// </summary>
        public static readonly Feel Soft = new Feel { Kind = Kind.Soil, Clods = true, Turf = true };

        // Sand lets a part dig deep and raises much dust; snow is soft, slippery and white; regolith is fine grey
        // dust over a firm bed; ice is slick; rock is hard, takes no crater and strikes sparks from steel.
        private static readonly Feel[] feels =
        {
            Soft,
            new Feel { Kind = Kind.Sand, Clods = true, Bite = 0.9f, Friction = 0.85f, Deep = 1.6f, Anchor = 0.7f, Plough = 1.3f, Scoop = 1.2f, Dust = 1.8f, Shade = 0.62f, Warm = 0.6f },
            new Feel { Kind = Kind.Snow, Clods = true, Bite = 0.6f, Friction = 0.5f, Deep = 1.4f, Anchor = 0.5f, Plough = 0.7f, Scoop = 0.8f, Dust = 1.2f, Shade = 0.92f, Warm = 0.05f },
            new Feel { Kind = Kind.Regolith, Clods = true, Friction = 1.1f, Deep = 0.7f, Plough = 0.9f, Dust = 1.4f, Shade = 0.45f, Warm = 0.1f },
            new Feel { Kind = Kind.Ice, Hard = true, Bite = 0.3f, Grip = 0.3f, Friction = 0.3f, Gouge = 0.4f, Steel = 0.3f, Catch = 0.3f, Deep = 0.3f, Dust = 0.3f, Shade = 0.85f, Warm = 0.1f },
            new Feel { Kind = Kind.Rock, Hard = true, Sparks = true, Grip = 1.1f, Steel = 1.1f, Catch = 1.2f, Deep = 0.4f, Dust = 0.4f, Shade = 0.4f, Warm = 0.3f },
        };

        /// <summary>
        /// Never null: a number that names no kind feels as soil.
        /// </summary>
        public static Feel FeelOf(Kind kind)
        {
            int k = (int)kind;
            return k >= 0 && k < feels.Length ? feels[k] : Soft;
        }

        /// <summary>
        /// The kind of ground at a spot: each body's own, and where the game tells the biome there, which of them.
        /// Runs inside the physics step, so nothing here may throw.
        /// </summary>
        public static Kind KindAt(CelestialBody body, double lat, double lon)
        {
            if (body == null) return Kind.Soil;
            string biome = Biome(body, lat, lon);
            // Ice caps and poles lie under snow wherever there is air to bring it.
            if (body.atmosphere && Has(biome, "Ice", "Pole", "Tundra", "Snow")) return Kind.Snow;
            switch (body.bodyName)
            {
                case "Duna": return Kind.Sand;
                case "Laythe": return Has(biome, "Dune", "Shore", "Beach", "Sand") ? Kind.Sand : Kind.Soil;
                case "Minmus": return Has(biome, "Flats") ? Kind.Ice : Kind.Regolith;
                case "Mun":
                case "Ike":
                case "Dres": return Kind.Regolith;
                case "Moho": return Kind.Rock;
                default: return Kind.Soil;
            }
        }

        private static string Biome(CelestialBody body, double lat, double lon)
        {
            if (body.BiomeMap == null) return "";
            try
            {
                CBAttributeMapSO.MapAttribute at = body.BiomeMap.GetAtt(lat * Mathf.Deg2Rad, lon * Mathf.Deg2Rad);
                return at != null && at.name != null ? at.name : "";
            }
            catch (Exception) { return ""; }
        }

        private static bool Has(string biome, params string[] words)
        {
            foreach (string w in words) if (biome.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // How far from the craft the space centre's paving is read.
        private const float Reach = 5000f;

        /// <summary>
        /// The space centre's colliders that the game tags as paving but that are drawn as grass.
        /// </summary>
        private static readonly HashSet<Collider> lawns = new HashSet<Collider>();

        /// <summary>
        /// Reads the paving near the craft once, ahead of any crash, for Lawn to look up.
        /// </summary>
        public static void Prepare(Vector3 near)
        {
            lawns.Clear();
            foreach (Collider c in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (c == null || c.gameObject.layer != 15 || !Crashes.Paved(c)) continue;
                if ((c.ClosestPoint(near) - near).sqrMagnitude > Reach * Reach) continue;
                Renderer drawn = c.GetComponent<Renderer>();
                if (drawn != null && Grass(drawn.sharedMaterial)) lawns.Add(c);
            }
        }

        private static bool Grass(Material m)
        {
            if (m == null) return false;
            string texture = m.mainTexture != null ? m.mainTexture.name : "";
            return Has(m.name, "grass") || Has(texture, "grass");
        }

        /// <summary>
        /// Whether the ground under a point, tagged as paving, is the space centre's grass in fact.
        /// </summary>
        public static bool Lawn(Vector3 point, Vector3 up)
        {
            if (lawns.Count == 0) return false;
            RaycastHit hit;
            return Physics.Raycast(point + up * 2f, -up, out hit, 4f, 1 << 15, QueryTriggerInteraction.Ignore) && lawns.Contains(hit.collider);
        }
    }
}
