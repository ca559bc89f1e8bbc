// Stand-in for UnityEngine's particle system, its modules, curves and gradients: they hold their settings
// and simulate nothing, so no particle is ever alive.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    // Modules are views on the system in the engine; here they are the system's own setting holders.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new() { gradient = gradient };
        }
        public struct Particle
        {
            public Vector3 position { get; set; }
        }
        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve startSpeed { get; set; }
        }
        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }
        public sealed class EmissionModule { public MinMaxCurve rateOverTime { get; set; } }
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }
        public sealed class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } }
        public sealed class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public sealed class NoiseModule { public bool enabled { get; set; } public MinMaxCurve strength { get; set; } public float frequency { get; set; } }

        public MainModule main { get; } = new();
        public ShapeModule shape { get; } = new();
        public EmissionModule emission { get; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public NoiseModule noise { get; } = new();
        /// <summary>
        /// isPlaying stays false until Play is called, even with main.playOnAwake true, while the
        /// engine starts such a system by itself when it awakes.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear() => particleCount = 0;
        /// <summary>
        /// Only the count is returned and the array is left untouched, whereas the engine fills it
        /// with the live particles.
        /// </summary>
        public int GetParticles(Particle[] particles) => Math.Min(particleCount, particles.Length);
        /// <summary>
        /// The particles passed in are dropped and only their number, capped at main.maxParticles,
        /// is kept, whereas the engine stores them in the system.
        /// </summary>
        public void SetParticles(Particle[] particles, int size) => particleCount = Math.Min(size, main.maxParticles);
    }
}
