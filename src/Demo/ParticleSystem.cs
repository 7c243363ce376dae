/*
 * Spawns copies of a hidden prototype node under a parent at a jittered rate, moves and rescales
 * each copy on every Update, and removes it once its age passes lifetime. Three delegates supply
 * each new particle's position, rotation and velocity. Start and Stop only control spawning, and
 * live particles keep ageing until they are removed.
 */
using System;
using Syvidor.Daltavia.Stubble.InteropTypes;
using System.Collections.Generic;

namespace Syvidor.Demo
{
    public class ParticleSystem
    {
        public delegate vec4 InitVec4();

        private class Particle
        {
            public SceneNode particleNode;
            public vec4 velocity = vec4.make(0, 0, 0, 0);
            public float age;
            public float downVelocity;
        };

        public float rateRandom;
        private SceneNode particleProtoNode;
        private SceneNode parentNode;
        private float delayToNextParticle;
        private bool enabled;
        private int idx;

        private InitVec4 initPosDelegate;
        private InitVec4 initDirDelegate;
        private InitVec4 initRotDelegate;

        public float rate = 1.0f;
        public float lifetime = 2.0f;
        public vec3 velocity = vec3.make(0.0f, 1.0f, 0.0f);
        public vec4 gravity = vec4.make(0.0f, 0.0f, 0.0f, 0.0f);
        public float startScale = 1;
        public float endScale = 1;
        public float startAlpha = 1;
        public float endAlpha = 1;
        public vec3 spawnPositionRandom = vec3.make(0, 0, 0);

        string guidString;

        private List<Particle> activeParticles = new List<Particle>();

        public ParticleSystem(SceneNode parentNode, SceneNode particleProtoNode, InitVec4 spawnPosition, InitVec4 spawnVelocity, InitVec4 spawnRotation)
        {
            this.parentNode = parentNode;
            this.particleProtoNode = particleProtoNode;
            initPosDelegate = spawnPosition;
            initDirDelegate = spawnVelocity;
            initRotDelegate = spawnRotation;
            // Disabled so that only its copies are seen.
            particleProtoNode.enabled = false;

            guidString = Guid.NewGuid().ToString();
        }

        public void Reset()
        {
        }

        public void Update(float deltaTime)
        {
            if (delayToNextParticle <= 0 && enabled)
            {

                // create new particle
                Particle particle = new Particle();



                // The per-instance guid and the running idx keep the names distinct across systems
                // and across particles.
                SceneNode particleNode = particleProtoNode.GetParticleCopy(parentNode, "_p" + guidString + "_" + idx);
                particleNode.pos = initPosDelegate();
                particleNode.rot = initRotDelegate();
                particle.velocity = initDirDelegate();
                particle.particleNode = particleNode;

                activeParticles.Add(particle);
                idx += 1;

                // With rate 4, rateRandom 2 and a random value of 0.75, the delay is 1/4.5, about
                // 0.222. Any overshoot of the old delay is dropped, so at most one particle spawns
                // per call.
                delayToNextParticle = 1 / (rate + ((float)Math.Random() - 0.5f) * rateRandom);
            }
            delayToNextParticle -= deltaTime;

            var particlesToRemove = new List<Particle>();
            foreach (Particle particle in activeParticles)
            {

                // With lifetime 2 and steps of 0.5, a particle moves at ages 0 to 2.0 and is
                // removed on the call where its age is 2.5.
                if (particle.age > lifetime)
                {
                    parentNode.RemoveChild(particle.particleNode);
                    particlesToRemove.Add(particle);
                }
                else
                {
                    {
                        float nt = particle.age / lifetime;
                        particle.downVelocity += deltaTime;
                        // downVelocity grows by deltaTime on every call, so gravity's share rises
                        // linearly with age. The factor 60 makes velocities per sixtieth of
                        // deltaTime's unit.
                        particle.particleNode.pos += (particle.velocity + gravity * particle.downVelocity) * deltaTime * 60;
                        // A linear blend, so halfway through lifetime the scale is midway between
                        // startScale and endScale.
                        particle.particleNode.scale = startScale * (1.0f - nt) + endScale * nt;
                    }
                }
                particle.age += deltaTime;

            }

            // Removal waits until after the loop, because changing a List during foreach throws.
            foreach (Particle particle in particlesToRemove)
                activeParticles.Remove(particle);
        }

        public void Start()
        {
            // Calling Start again while running leaves the delay alone. The first Start spawns on
            // the next Update.
            if (enabled == false)
            {
                enabled = true;
                delayToNextParticle = 0;
            }
        }

        public void Stop()
        {
            enabled = false;
        }

    }
}
