using UnityEngine;
using System;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins {

    /// <summary>
    /// A plugin that spawns a rigidbody for each fluid particle.
    /// </summary>
    [AddComponentMenu("Fluvio/Plugins/Fluid Rigidbody Particles")]
    [FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidRigidbodyParticles")]
    public sealed class FluidRigidbodyParticles : FluidPlugin {

        [SerializeField]
        private float m_ColliderSizeModifier = 0.5f;

        [SerializeField]
        private RigidbodyInterpolation m_RigidbodyInterpolation;

        [SerializeField]
        private PhysicMaterial m_PhysicMaterial;

        /// <summary>
        /// The modifier for SphereCollider size.
        /// </summary>
        public float colliderSizeModifier {
            get {
                return m_ColliderSizeModifier;
            }

            set {
                m_ColliderSizeModifier = value;
            }
        }

        /// <summary>
        /// The rigidbody interpolation for this rigidbody plugin.
        /// </summary>
        public RigidbodyInterpolation rigidbodyInterpolation {
            get {
                return m_RigidbodyInterpolation;
            }

            set {
                m_RigidbodyInterpolation = value;
            }
        }

        /// <summary>
        /// The physical material for particle sphere colliders.
        /// </summary>
        public PhysicMaterial physicMaterial {
            get {
                return m_PhysicMaterial;
            }

            set {
                m_PhysicMaterial = value;
            }
        }

        /*
         * We store a reference to a parent transform for clean inspectors and easier debugging.
         */
        private Transform m_ParentTransform;

        //Rigidbody array
        private Rigidbody[] m_Rigidbodies;

        //Sphere collider array
        private SphereCollider[] m_Colliders;

        private void OnAllocation(int oldCount, int newCount) {

            //If we don't already have one, create a parent for the rigidbodies.
            if(!m_ParentTransform) {
                GameObject transformParent = new GameObject(fluid.name + ": Rigidbody Particles");
                transformParent.hideFlags |= HideFlags.HideInHierarchy;
                m_ParentTransform = transformParent.transform;
            }

            if(newCount > oldCount) {
                /*
                 * If we are increasing the allocation, we are going to add new rigidbodies and collider
                 * and store references to them for easier access at runtime.
                 */

                Array.Resize(ref m_Rigidbodies, newCount);
                Array.Resize(ref m_Colliders, newCount);

                for(int i = oldCount; i < newCount; i++) {
                    GameObject particleObject = new GameObject("Particle " + i);
                    particleObject.layer = fluid.layer;
                    particleObject.transform.parent = m_ParentTransform;

                    SphereCollider collider = particleObject.AddComponent<SphereCollider>();
                    Rigidbody rigidbody = particleObject.AddComponent<Rigidbody>();
                    m_Rigidbodies[i] = rigidbody;
                    m_Colliders[i] = collider;

                    rigidbody.freezeRotation = true;
                    rigidbody.useGravity = false;
                    rigidbody.velocity = Vector3.zero;

                }
            }
            else if(newCount < oldCount) {

                /*
                 * Since we are decreasing the allocation count, we do the reverse operation and destroy
                 * the unused rigidbodies and resize the array. THIS MAY PRODUCE GARBAGE, but will not
                 * do any harm as gc is incremental. If you are worried about it freezing, simply write your
                 * own FluidPlugin that doesn't destroy them - they will get re-used in the future
                 * (to do so you'll need a structure where you can re-enable disabled rigidbodies).
                 */

                for(int i = oldCount - 1; i >= newCount; i--) {
                    //Destroy current rigidbody and collider immediately.
                    GameObject.DestroyImmediate(m_Rigidbodies[i].gameObject);
                }

                //Resize arrays.
                Array.Resize(ref m_Rigidbodies, newCount);
                Array.Resize(ref m_Colliders, newCount);

            }

            //Disable collision between particles. We don't need it.
            Physics.IgnoreLayerCollision(fluid.layer, fluid.layer);
        }

        /*
         * This plugin implements two-way coupling. We don't reallly need it, but we'll do it anyway
         * as an example for how to accomplish this.
         */
        private void OnPreSolve(FluvioTimeStep timeStep) {

            //If there are no rigidbodies, return. Something must be wrong.
            if(m_Rigidbodies == null) {
                return;
            }

            int count = Mathf.Min(m_Rigidbodies.Length, fluid._particles.Count);

            /*
             * Update the rigidbodies from the fluid particles.
             */

            for(int i = 0; i < count; i++) {
                Rigidbody rigidbody = m_Rigidbodies[i];
                SphereCollider collider = m_Colliders[i];
                FluidParticle particle = fluid._particles[i];


                //Enable or disable based on particle enabled state.
                rigidbody.gameObject.SetActiveRecursively(particle.enabled);

                //Update masses
                rigidbody.mass = fluid.particleMass;

                //Update interpolation
                rigidbody.interpolation = m_RigidbodyInterpolation;

                //Update collider size
                collider.radius = fluid.smoothingDistance * m_ColliderSizeModifier;

                //Update the physic material.
                collider.sharedMaterial = m_PhysicMaterial;

                if(!particle._firstFrame) {
                    particle._position = rigidbody.position;
                    particle._velocity = rigidbody.velocity * timeStep.dt;

                    fluid._solver.ApplyPositionAndVelocityConstraints(ref particle);

                    fluid._particles[i] = particle;
                }

            }
        }

        private void OnPostSolve(FluvioTimeStep timeStep) {
            //If there are no rigidbodies, return. Something must be wrong.
            if(m_Rigidbodies == null) {
                return;
            }

            int count = Mathf.Min(m_Rigidbodies.Length, fluid._particles.Count);

            /*
             * Update the fluid particles from the rigidbodies.
             */

            for(int i = 0; i < count; i++) {
                Rigidbody rigidbody = m_Rigidbodies[i];
                FluidParticle particle = fluid._particles[i];

                rigidbody.MovePosition(particle._position);
                rigidbody.velocity = particle._velocity * timeStep.inv_dt;
            }
        }

        protected override void Initialize() {
            fluid.OnAllocation += OnAllocation;
            fluid.OnPreSolve += OnPreSolve;
            fluid.OnPostSolve += OnPostSolve;
        }

        protected override void OnDestroy() {
            if(m_ParentTransform) {
                GameObject.DestroyImmediate(m_ParentTransform.gameObject);
            }

            if(fluid) {
                fluid.OnAllocation -= OnAllocation;
                fluid.OnPreSolve -= OnPreSolve;
                fluid.OnPostSolve -= OnPostSolve;
            }

            base.OnDestroy();
        }
    }
}
