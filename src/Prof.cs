/*
 * Adds up elapsed Stopwatch ticks for each named pass in Ticks: a caller takes Now before a pass
 * and hands it to Add afterwards. Calls to Add are dropped unless DEV is defined where they are
 * made.
 */
using System.Diagnostics;

namespace Fragmentation
{
    /// <summary>
    /// Time spent in each pass, counted only when DEV is defined.
    /// </summary>
    internal static class Prof
    {
        /// <summary>
        /// Each constant is an index into both Names and Ticks, in the same order.
        /// </summary>
        public const int Watch = 0, Blows = 1, Slide = 2, Decide = 3, Leaks = 4, Break = 5;
        public const int Pieces = 6, Skin = 7, Bits = 8, Marks = 9, Spawn = 10, FirstSkin = 11, PieceMesh = 12, PieceMake = 13, Events = 14, Explode = 15, BlowOff = 16, Frames = 17, Sever = 18, Shape = 19, Measure = 20, Mass = 21, Crush = 22, Crater = 23, HitSound = 24, Dies = 25, Hide = 26, Show = 27, Feel = 28, Thud = 29, Prepared = 30;

        public static readonly string[] Names =
        {
            "watch", "blows", "slide", "decide", "leaks", "break",
            "pieces", "skin", "bits", "marks", "spawn", "first skins", "piece meshes", "piece making", "crash events", "explosions", "blowing off", "frames", "severing", "colliders", "measuring", "mass", "crushing", "craters", "hit sounds", "the game's parting", "hiding", "skins shown", "ground feel", "thuds", "skins drawn ahead",
        };
        /// <summary>
        /// One slot for each constant, 0 to 30.
        /// </summary>
        public static readonly long[] Ticks = new long[31];
        public static long Now => Stopwatch.GetTimestamp();

        /// <summary>
        /// The sum is in raw Stopwatch ticks; dividing by Stopwatch.Frequency gives seconds.
        /// </summary>
        [Conditional("DEV")]
        public static void Add(int k, long since) => Ticks[k] += Stopwatch.GetTimestamp() - since;
    }
}
