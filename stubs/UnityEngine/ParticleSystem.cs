/*
 * Stand-in for the Unity engine's particle system, written for this plugin. The settings live in
 * one serialized block that Instantiate copies; the main, shape and emission module structs read
 * and write through to it, as the engine's do. Simulation only counts particles: emission rate and
 * bursts over time, capped at maxParticles.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
    }

    [Serializable]
    internal class ParticleSettings
    {
        public bool loop = true;
        public bool playOnAwake = true;
        public float duration = 5f;
        public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        public float startLifetime = 5f;
        public ParticleSystem.MinMaxCurve startSize = new ParticleSystem.MinMaxCurve(1f);
        public ParticleSystem.MinMaxCurve startSpeed = new ParticleSystem.MinMaxCurve(5f);
        public int maxParticles = 1000;
        public ParticleSystem.MinMaxGradient startColor = new ParticleSystem.MinMaxGradient(Color.white);
        public bool shapeEnabled = true;
        public float rateOverTime = 10f;
        public List<ParticleSystem.Burst> bursts = new List<ParticleSystem.Burst>();
    }

    public class ParticleSystem : Component
    {
        [SerializeField] internal ParticleSettings m_settings = new ParticleSettings();
        private bool m_playing;
        private float m_time;
        private float m_particles;

        public float time => m_time;

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play(bool withChildren = true) => ForEach(withChildren, ps => ps.m_playing = true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => ForEach(withChildren, ps =>
        {
            ps.m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particles = 0f;
        });
        public void Clear(bool withChildren = true) => ForEach(withChildren, ps => ps.m_particles = 0f);

        /// <summary>Advances the effect by t seconds, optionally from the start.</summary>
        public void Simulate(float t, bool withChildren, bool restart) => ForEach(withChildren, ps =>
        {
            if (restart) { ps.m_time = 0f; ps.m_particles = 0f; }
            var s = ps.m_settings;
            float before = ps.m_time;
            ps.m_time += t;
            // Each burst adds count.constant, which reads constantMax, once when its time falls
            // inside the step. cycleCount, repeatInterval and probability are ignored here, while
            // Unity repeats bursts and rolls their probability. For example, a burst at time 0.5
            // with a step from 0.4 to 0.6 adds its count once.
            float emitted = s.rateOverTime * t;
            foreach (var b in s.bursts)
                if (b.time >= before && b.time < ps.m_time) emitted += b.count.constant;
            // Particles never expire here because startLifetime is not applied, so the count only
            // rises until it reaches maxParticles or is cleared. In Unity, particles die after
            // their lifetime.
            ps.m_particles = Math.Min(s.maxParticles, ps.m_particles + emitted);
            if (s.loop && s.duration > 0f && ps.m_time >= s.duration) ps.m_time %= s.duration;
        });

        private void ForEach(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) { act(this); return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) act(ps);
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { colorMin = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
            public Color color { get => colorMax; set { colorMin = value; colorMax = value; } }
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;
            public Burst(float time, float count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            private ParticleSettings S => m_ps.m_settings;

            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public float duration { get => S.duration; set => S.duration = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public float startLifetimeMultiplier { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public float startSizeMultiplier
            {
                get => S.startSize.constantMax;
                set { var f = S.startSize.constantMax == 0f ? 0f : value / S.startSize.constantMax; S.startSize = new MinMaxCurve(S.startSize.constantMin * f, value); }
            }
            public float startSpeedMultiplier
            {
                get => S.startSpeed.constantMax;
                set { var f = S.startSpeed.constantMax == 0f ? 0f : value / S.startSpeed.constantMax; S.startSpeed = new MinMaxCurve(S.startSpeed.constantMin * f, value); }
            }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_settings.shapeEnabled; set => m_ps.m_settings.shapeEnabled = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public float rateOverTimeMultiplier { get => m_ps.m_settings.rateOverTime; set => m_ps.m_settings.rateOverTime = value; }
            public int burstCount => m_ps.m_settings.bursts.Count;
            public Burst GetBurst(int index) => m_ps.m_settings.bursts[index];
            public void SetBurst(int index, Burst burst) => m_ps.m_settings.bursts[index] = burst;
        }
    }
}
