// Stand-in for Volumetric Explosions, the smoke and fire mod: it asks its sources each frame and keeps what it is
// handed (how many of each, the last, and this frame's flames and trails), so that it can be printed. It draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    public struct Exhaust
    {
        public int id, tint, kind;
        public Vector3 rim, along;
        public Vector3d going;
        public float nozzle, flame, running, amount, shade, warm, lasts, fire;
        public Transform rides;
    }

    public struct Trail
    {
        public int id, tint;
        public Vector3 at;
        public Vector3d going;
        public float size, smoke, fire, shade, warm, lasts;
    }

    public static class Sources
    {
        public static event Action Asked;
        public static bool Ready = true;
        public static int Burnings;
        public static Exhaust LastBurning;
        // What was handed this frame.
        public static readonly List<Exhaust> Flames = new List<Exhaust>();

        public static bool Burning(ref Exhaust x)
        {
            Burnings++;
            LastBurning = x;
            Flames.Add(x);
            return true;
        }

        // Called by the frame loop as a frame begins: it asks its sources for this frame's fires and smoke.
        public static void Frame()
        {
            Flames.Clear();
            Trails.Handed.Clear();
            Asked?.Invoke();
        }
    }

    public static class Trails
    {
        public static int Smokes, Warmed;
        public static Trail LastSmoke;
        public static readonly List<Trail> Handed = new List<Trail>();

        public static bool Smoking(ref Trail x)
        {
            Smokes++;
            LastSmoke = x;
            Handed.Add(x);
            return true;
        }

        public static void Warm(Vector3 at) => Warmed++;
    }

    public static class Movers
    {
        public static int Moved;
        public static float LastRadius;

        public static void Moving(Vector3 at, Vector3d going, float radius)
        {
            Moved++;
            LastRadius = radius;
        }
    }

    public static class Records
    {
        public static int Bursts, Thuds;
        public static float LastImpact;

        public static void Burst(Part p, Vector3 at, float impact, bool collision)
        {
            Bursts++;
            LastImpact = impact;
        }

        public static void Burst(Part p, Vector3 at, float impact, bool collision, bool big)
        {
            Thuds++;
            LastImpact = impact;
        }
    }
}
