/*
 * Keeps one shared world-space particle system for spark bursts, built lazily. Emit scales the
 * requested count through Frag.Times and, if any remain, calls Ready to build the system on first
 * use. It then sizes capacity, points the force-over-lifetime at local gravity and emits the
 * particles one by one with random position, velocity, lifetime, size and tint. Ready sets up
 * manual emission, a colour fade, collision and an additive stretched material whose texture Dot
 * makes once and caches. Clear destroys the system and its material so the next Emit or Prepare
 * rebuilds them; the dot texture is kept.
 */
using UnityEngine;


namespace Fragmentation {
  public static class Sparks {
    static ParticleSystem system;   // shared, worldspace, collider-enabled
    static GameObject holder;
    static Texture2D dot;   // soft round sprite, built in code

    // Emit a few bright dots.
    //
    // Worldspace, with the gravity taken at the spawn point.
    public static void Emit(Vector3 at, Vector3 v, Vector3 up, int n) {
      // The same multiplier scales both n here and the capacity below; a scaled count of zero or
      // less returns before the system is ever built.
      float times = Frag.Times(Frag.SparkCount);
      n           = Frag.Times(n, times);
      if (n <= 0) return;

      // Every later line reads system, so the build must come first.
      Ready();

      var main = system.main;
      // Capacity scales with the multiplier but never drops below 400. A multiplier of 2.5 gives
      // 1000; 0.5 gives 400.
      int need = Mathf.RoundToInt(400f * Mathf.Max(1f, times));
      // Written only on change, so repeated emits at one multiplier leave it alone.
      if (main.maxParticles != need) main.maxParticles = need;

      var body  = FlightGlobals.currentMainBody;
      // Gravity at the spawn point, or 9.81 straight down with no current body; gravityModifier is
      // zero, so this force is the sparks' only pull, and it acts on every live particle, not just
      // this batch.
      Vector3 g = body != null
        ? (Vector3)FlightGlobals.getGeeForceAtPosition(at, body)
        : Vector3.down * 9.81f;
      var force = system.forceOverLifetime;
      force.x = g.x; force.y = g.y; force.z = g.z;

      // One EmitParams is reused; each field set below is overwritten every pass.
      var p = new ParticleSystem.EmitParams();
      for (int i = 0; i < n; i++) {
        p.position      = at + Random.insideUnitSphere * 0.15f;
        // 30–80% of v, plus 0.5–4 along up, plus a random kick up to 3 in any direction.
        p.velocity      = v * Random.Range(0.3f, 0.8f) + up * Random.Range(0.5f, 4f)
                          + Random.insideUnitSphere * 3f;
        p.startLifetime = Random.Range(0.2f, 0.7f);
        p.startSize     = Random.Range(0.035f, 0.08f);
        // The lifetime gradient multiplies this start colour.
        p.startColor    = new Color(1f, Random.Range(0.75f, 0.95f),
                                    Random.Range(0.4f, 0.6f), 1f);
        system.Emit(p, 1);
      }
    }

    /// <summary>
    /// Builds the shared system without emitting anything.
    /// </summary>
    public static void Prepare() { Ready(); }

    static void Ready() {
      // Only the first call builds; Clear nulls system to allow a rebuild.
      if (system != null) return;

      holder = new GameObject("Fragmentation sparks") { layer = 0 };
      system = holder.AddComponent<ParticleSystem>();
      // Stopped and cleared so nothing exists before configuration.
      system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

      var main = system.main;
      main.playOnAwake            = false;
      main.loop                   = true;
      main.simulationSpace        = ParticleSystemSimulationSpace.World;
      main.startSpeed             = 0f;                  // velocity given at emission
      main.gravityModifier        = 0f;
      main.maxParticles           = 400;

      // With emission and shape off, particles come only from Emit's explicit calls.
      var emission = system.emission; emission.enabled = false;
      var shape    = system.shape;    shape.enabled    = false;

      var force = system.forceOverLifetime;   // set per emit
      force.enabled = true;
      force.space   = ParticleSystemSimulationSpace.World;

      var fade = system.colorOverLifetime;
      fade.enabled = true;
      var gradient = new Gradient();
      gradient.SetKeys(
        new[] {
          new GradientColorKey(new Color(1f, 0.95f, 0.8f), 0f),
          new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.45f),
          new GradientColorKey(new Color(0.7f, 0.12f, 0.02f), 1f),
        },
        new[] {
          new GradientAlphaKey(1f, 0f),
          new GradientAlphaKey(0.9f, 0.6f),     // held
          new GradientAlphaKey(0f, 1f),         // faded out by the end of the lifetime
        });
      fade.color = gradient;   // white-hot → dull red, and out

      // Sparks bounce off what they strike.
      var col = system.collision;
      col.enabled          = true;
      col.type             = ParticleSystemCollisionType.World;   // the terrain
      col.mode             = ParticleSystemCollisionMode.Collision3D;
      col.quality          = ParticleSystemCollisionQuality.Low;
      col.collidesWith     = 1 << 15;
      col.bounce           = 0.35f;
      col.dampen           = 0.4f;
      // Each bounce also costs a quarter of the remaining lifetime.
      col.lifetimeLoss     = 0.25f;

      var render = holder.GetComponent<ParticleSystemRenderer>();
      render.renderMode   = ParticleSystemRenderMode.Stretch;    // dots with a tail
      render.velocityScale = 0.05f;
      render.lengthScale   = 2f;
      render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      render.receiveShadows    = false;
      // The first shader name that resolves is used.
      var m = new Material(Shader.Find("KSP/Particles/Additive")
                        ?? Shader.Find("Legacy Shaders/Particles/Additive")
                        ?? Shader.Find("Particles/Additive")) { name = "Fragmentation sparks" };
      m.mainTexture = Dot();
      // A tint above 1 brightens the additive sprite; set only where the shader has the property.
      if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(3f, 2.2f, 1.2f, 0.5f));
      render.sharedMaterial = m;

      system.Play(false);
      // Any exception from registering is swallowed, so the build still completes.
      try { FloatingOrigin.RegisterParticleSystem(system); } catch { }
    }

    // A soft round dot, its alpha falling off squared toward the rim.
    static Texture2D Dot() {
      // Clear never destroys this texture, so it survives rebuilds.
      if (dot != null) return dot;
      dot = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            { name = "Fragmentation spark" };
      dot.wrapMode = TextureWrapMode.Clamp;
      var px = new Color[16 * 16];
      for (int y = 0; y < 16; y++)
        for (int x = 0; x < 16; x++) {
          // Distance from the centre (7.5, 7.5) over 7.5: corner pixel (0,0) gives r ≈ 1.41, alpha
          // 0; pixel (4,7) gives r ≈ 0.47, alpha 0.53² ≈ 0.28.
          float r = new Vector2(x - 7.5f, y - 7.5f).magnitude / 7.5f;
          float a = Mathf.Clamp01(1f - r);
          a *= a;
          px[y * 16 + x] = new Color(1f, 1f, 1f, a);
        }
      dot.SetPixels(px);
      // Apply uploads the pixels; before it the texture shows none of them.
      dot.Apply();
      return dot;
    }

    // Tear down the shared particle system.
    public static void Clear() {
      if (system != null)
        try { FloatingOrigin.UnregisterParticleSystem(system); } catch { }
      if (holder != null) {
        // Ready makes the material anew for each system, so it goes with the system.
        var m = holder.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        if (m != null) Object.Destroy(m);
        Object.Destroy(holder);
      }
      // Nulling both lets the next Emit or Prepare rebuild through Ready.
      system = null; holder = null;
    }
  }
}
