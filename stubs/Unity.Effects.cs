// Stand-in for Unity's particles, sound and on-screen labels (UnityEngine): each keeps what it is given, and its
// count; nothing is drawn or heard. An AudioSource plays for as long as its clip lasts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    public sealed class ParticleSystem : Component
    {
        public readonly List<EmitParams> Emitted = new List<EmitParams>();
        Particle[] held = new Particle[0];
        public int particleCount => held.Length;
        public bool isPlaying { get; private set; }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();

        internal override void Added() { if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior how) { isPlaying = false; if (how == ParticleSystemStopBehavior.StopEmittingAndClear) held = new Particle[0]; }
        public void Emit(EmitParams p, int count) { for (int i = 0; i < count; i++) Emitted.Add(p); }
        public void SetParticles(Particle[] ps, int count) { held = new Particle[count]; Array.Copy(ps, held, count); }
        public int GetParticles(Particle[] into) { Array.Copy(held, into, Math.Min(held.Length, into.Length)); return held.Length; }

        public struct Particle
        {
            public Vector3 position, rotation3D, velocity, angularVelocity3D;
            public float startSize, startLifetime, remainingLifetime;
            public Color32 startColor;
            public uint randomSeed;
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startLifetime, startSize;
            public Color32 startColor;
        }

        public sealed class MainModule
        {
            public bool playOnAwake, loop, startRotation3D;
            public ParticleSystemSimulationSpace simulationSpace;
            public float startSpeed, gravityModifier;
            public int maxParticles = 1000;
        }

        public sealed class EmissionModule { public bool enabled = true; }
        public sealed class ShapeModule { public bool enabled = true; }

        public sealed class ForceOverLifetimeModule
        {
            public bool enabled;
            public float x, y, z;
            public ParticleSystemSimulationSpace space;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public Gradient color;
        }

        public sealed class CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public int collidesWith;
            public float bounce, dampen, lifetimeLoss;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public Mesh mesh;
        public float velocityScale, lengthScale;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = samples, channels = channels, frequency = frequency, data = new float[samples * channels] };

        public bool SetData(float[] from, int offset)
        {
            Array.Copy(from, 0, data, offset, Math.Min(from.Length, data.Length - offset));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioSource : Behaviour
    {
        // Every clip started anywhere, with how loud: what the example prints of the sounds.
        public static readonly List<(string clip, float volume, float pitch, float delay)> Played = new List<(string, float, float, float)>();

        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public AudioRolloffMode rolloffMode;
        public int timeSamples;
        float began = -1f, pausedAt = -1f;

        public bool isPlaying => began >= 0f && pausedAt < 0f && (loop || Time.time < began + Length);
        public float time => began >= 0f ? Math.Max(0f, (pausedAt >= 0f ? pausedAt : Time.time) - began) : 0f;
        float Length => clip != null ? clip.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f;

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            if (clip == null) return;
            began = Time.time + delay;
            pausedAt = -1f;
            Played.Add((clip.name, volume, pitch, delay));
        }

        public void Pause() { if (isPlaying) pausedAt = Time.time; }

        public void UnPause()
        {
            if (pausedAt < 0f) return;
            began += Time.time - pausedAt;
            pausedAt = -1f;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public sealed class GUIStyle { }

    public static class GUILayout
    {
        // The last label drawn, so that it can be printed.
        public static string Last = "";
        public static void Label(string text, GUIStyle style) => Last = text;
    }
}
