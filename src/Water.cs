using System;
using System.Reflection;
using UnityEngine;


namespace Fragmentation {
  // KSP's sea — flat at the mean level, unless Keystone or NaturalOcean
  // supplies a wave height. NaturalOcean's `Sea` class is reached by
  // reflection rather than a hard dependency.
  public static class Water {
    static Func<Vector3d, float> waves;   // NaturalOcean's wave height, via its accessor

    // Keystone's wave height, when it has a provider.
    static bool keystones = true;   // cleared once Keystone throws
    /// <summary>
    /// Only a set provider counts; without one the other sources are tried.
    /// </summary>
    static bool Keystones(Vector3d world, out float height) {
      bool present = Keystone.Water.Provider != null;
      height = present ? Keystone.Water.HeightAt(world) : 0f;
      return present;
    }

    static bool looked;

    // Metres below the wave surface at this point; negative above it, and
    // very negative where the body has no ocean.
    public static float Depth(Vector3d world) {
      var body = FlightGlobals.currentMainBody;
      // A huge negative depth makes any depth check read dry.
      if (body == null || !body.ocean) return -1e9f;           // no ocean at all: dry
      // Depth is wave height minus altitude. A wave of 0.5 at altitude -2 gives depth 2.5.
      double alt = (world - body.position).magnitude - body.Radius;   // metres above the mean level
      return Height(world) - (float)alt;
    }

    // Wave height above the mean level; 0 where the sea is flat.
    public static float Height(Vector3d world) {
      if (keystones) try {
        if (Keystones(world, out float height)) return height;
      } catch (Exception) {
        keystones = false;                     // gone since — stop asking
      }

      // The lookup runs once. Assemblies loaded later are never searched.
      if (!looked) {
        looked = true;
        try {
          Type sea = null;
          foreach (var a in AssemblyLoader.loadedAssemblies)
            if (a?.assembly != null && (sea = a.assembly.GetType("NaturalOcean.Sea")) != null) break;
          var m = sea?.GetMethod("HeightAt",
            BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Vector3d) }, null);
          // It needs an exact static HeightAt(Vector3d) returning float, or no delegate is made.
          if (m != null && m.ReturnType == typeof(float))
            waves = (Func<Vector3d, float>)m.CreateDelegate(typeof(Func<Vector3d, float>));
        } catch (Exception) { waves = null; }
      }
      if (waves == null) return 0f;
      try { return waves(world); }
      catch (Exception) { waves = null; return 0f; }
    }

    // Density of this body's ocean, or 1 where there is none.
    public static float Density =>
      FlightGlobals.currentMainBody is CelestialBody b && b.ocean && b.oceanDensity > 0
        ? (float)b.oceanDensity : 1f;
  }
}
