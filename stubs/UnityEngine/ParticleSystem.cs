// Stand-in for the Unity engine's particle system. Particles are emitted by Emit only (the
// system's own emission and shape are not simulated) and stay where they were emitted until their
// lifetime runs out.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        // The modules are the system's own settings, so a change through a copy of the module
        // reference reaches the system, as in the engine.
        public sealed class MainModule
        {
            public bool loop = true;
            public bool playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public float startSpeed = 5f;
            public float startLifetime = 5f;
            public float startSize = 1f;
            public int maxParticles = 1000;

            internal MainModule Copy() => (MainModule)MemberwiseClone();
        }

        public sealed class EmissionModule
        {
            public bool enabled = true;

            internal EmissionModule Copy() => (EmissionModule)MemberwiseClone();
        }

        public sealed class ShapeModule
        {
            public bool enabled = true;

            internal ShapeModule Copy() => (ShapeModule)MemberwiseClone();
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startLifetime;
            public float startSize;
            public Color32 startColor;
        }

        public struct Particle
        {
            public Vector3 position;
            public float remainingLifetime;
        }

        List<Particle> particles = new List<Particle>();
        bool playing = true;

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public int particleCount => particles.Count;

        public void Play() => playing = true;

        /// <summary>
        /// Both arguments are ignored: particles are always cleared and child systems keep playing.
        /// When withChildren is true, Unity stops the children too.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            particles.Clear();
        }

        /// <summary>
        /// Only position and lifetime are kept here; the velocity, size and color given are
        /// dropped, where Unity uses them.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
                particles.Add(new Particle { position = emitParams.position, remainingLifetime = emitParams.startLifetime });
        }

        public int GetParticles(Particle[] buffer)
        {
            int count = Mathf.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, count);
            return count;
        }

        internal void Simulate(float deltaTime)
        {
            if (!playing) return;
            for (int i = 0; i < particles.Count; i++)
            {
                Particle particle = particles[i];
                particle.remainingLifetime -= deltaTime;
                particles[i] = particle;
            }
            particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }

        internal override Component Clone()
        {
            ParticleSystem copy = (ParticleSystem)base.Clone();
            copy.main = main.Copy();
            copy.emission = emission.Copy();
            copy.shape = shape.Copy();
            copy.particles = new List<Particle>(particles);
            return copy;
        }
    }
}
