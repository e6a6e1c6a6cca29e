using BrireTix.Fluvio.ObjectModel;
using UnityEngine;
using System;
using BrireTix.FluvioInternal;

using Debug = UnityEngine.Debug;

namespace BrireTix.Fluvio.Plugins {
    /// <summary>
    /// A plugin for <see cref="UnityEngine.ParticleSystem"/>-based fluid particle rendering.
    /// </summary>
    [AddComponentMenu("Fluvio/Plugins/Fluid Particle Renderer")]
    [RequireComponent(typeof(ParticleSystem))]
    [FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidParticleRenderer")]
    public sealed class FluidParticleRenderer : FluidPlugin {
        [SerializeField]
        [HideInInspector]
        private ParticleSystem m_ParticleSystem;

        [HideInInspector]
        [SerializeField]
        private bool m_RenderInWorldSpace;

        [SerializeField]
        private bool m_UseExternalForces;

        /// <summary>
        /// Whether or not the system uses external forces from other plugins.
        /// </summary>
        public bool useExternalForces {
            get {
                return m_UseExternalForces;
            }

            set {
                m_UseExternalForces = value;
            }
        }

        /// <summary>
        /// Whether or not the system renders in world space.
        /// </summary>
        public bool renderInWorldSpace {
            get {
                return m_RenderInWorldSpace;
            }
        }

        private ParticleSystem.Particle[] m_RenderParticles;

        private int m_Count;

        private bool m_Warning;

        internal void UpdatePhysicsParticles_INTERNAL_CALL(ref FluvioTimeStep timeStep) {
            //If there is no particle system, just return.
            if(!m_ParticleSystem) {
                return;
            }

            //Triggers once if there is a scale discrepancy. Which there shouldn't be.
            if(!m_Warning && !m_RenderInWorldSpace && !(Mathf.Approximately(cachedTransform.lossyScale.x, 1.0f) && Mathf.Approximately(cachedTransform.lossyScale.y, 1.0f) && Mathf.Approximately(cachedTransform.lossyScale.z, 1.0f))) {
                Debug.LogWarning("FluidParticleRenderer (" + fluid.name + ") : Rendering in local space without a lossy scale of (1,1,1). This may produce strange results.");
                m_Warning = true;
            }

            //Get the particles from the particle system.
            m_ParticleSystem.GetParticles(m_RenderParticles);

            //If we have more than one rigidbody plugin we don't use external forces, this ensures stability.
            if(fluid.GetPlugin<FluidRigidbodyParticles>()) {
                m_UseExternalForces = false;
            }

            //If we use external forces then the rest of this does not concern us.
            if(!m_UseExternalForces) {
                return;
            }

            Vector3 constraintVector;
            float dt = timeStep.dt;

            for(int i = 0; i < m_Count; i++) {
                FluidParticle particle = fluid._particles[i];
                ParticleSystem.Particle renderParticle = m_RenderParticles[i];
                if(particle.enabled && particle._renderFrame > 2) {
                    constraintVector = particle._position - (m_RenderInWorldSpace ? renderParticle.position : cachedTransform.TransformPoint(renderParticle.position));
                    particle._position -= constraintVector;
                    particle._velocity = (m_RenderInWorldSpace ? (renderParticle.velocity * dt) : cachedTransform.TransformDirection(renderParticle.velocity * dt));
                }
                fluid._solver.ApplyPositionAndVelocityConstraints(ref particle);
                fluid._particles[i] = particle;
            }
        }

        internal void UpdateRenderParticles_INTERNAL_CALL(ref FluvioTimeStep timeStep) {
            //If there is no particle system, just return.
            if(!m_ParticleSystem) {
                return;
            }

            FluidParticle particle;
            ParticleSystem.Particle renderParticle;

            for(int i = 0; i < m_Count; i++) {
                particle = fluid._particles[i];
                renderParticle = m_RenderParticles[i];

                renderParticle.size = particle.enabled ? particle._renderFrame < 2 ? m_ParticleSystem.startSize : renderParticle.size : 0.0f;

                if(particle.enabled) {
                    renderParticle.startLifetime = Mathf.Max(particle._startLife, 0.001f);
                    renderParticle.lifetime = Mathf.Max(particle._particleLife, 0.001f);

                    //Don't override external forces from other plugins, it creates chaos.
                    if(!m_UseExternalForces || (particle._renderFrame++) < 2) {
                        renderParticle.position = m_RenderInWorldSpace ? fluid._particles[i]._position : cachedTransform.InverseTransformPoint(fluid._particles[i]._position);
                    }
                    renderParticle.velocity = m_RenderInWorldSpace ? (fluid._particles[i]._velocity * timeStep.inv_dt) : cachedTransform.InverseTransformDirection(fluid._particles[i]._velocity * timeStep.inv_dt);

                    m_RenderParticles[i] = renderParticle;

                    fluid._particles[i] = particle;
                }
                else {
                    renderParticle.velocity = Vector3.zero;
                    m_RenderParticles[i] = renderParticle;
                }
            }

            //Set the render particles to the particle system.
            m_ParticleSystem.SetParticles(m_RenderParticles, m_Count);
        }

        private void OnAllocation(int oldCount, int newCount) {
            //If there is no particle system, just return.
            if(!m_ParticleSystem) {
                return;
            }

            /*
             * If the fluid allocation size changes, then we update the particles.
             */

            m_ParticleSystem.startLifetime = 1e9f;

            m_Count = newCount;

            Array.Resize(ref m_RenderParticles, newCount);

            if(newCount > oldCount) {
                m_ParticleSystem.Emit(newCount - oldCount);
            }
            else {
                m_ParticleSystem.SetParticles(m_RenderParticles, newCount);
            }

            m_Warning = false;

            m_ParticleSystem.GetParticles(m_RenderParticles);
        }

        private void OnResetObject(IResettable obj) {
            //If there is no particle system, just return.
            if(!m_ParticleSystem) {
                return;
            }

            /*
             * If we are asked to reset an object, do so by killing all current particles and 
             * re-emitting.
             */

            m_ParticleSystem.Clear();
            m_ParticleSystem.Emit(m_Count);
        }

        protected override void Initialize() {
            //If there is a particle system, cache it.
            if(!m_ParticleSystem) {
                m_ParticleSystem = GetComponent<ParticleSystem>();
            }

            //Register the plugin events.
            fluid.OnAllocation += OnAllocation;
            fluid.OnResetObject += OnResetObject;

            //Emit the max number of particles immediately.
            OnAllocation(0, fluid.particleCount);
        }

        protected override void OnDestroy() {
            if(fluid) {
                fluid.OnAllocation -= OnAllocation;
                fluid.OnResetObject -= OnResetObject;
            }

            base.OnDestroy();
        }
    }
}
