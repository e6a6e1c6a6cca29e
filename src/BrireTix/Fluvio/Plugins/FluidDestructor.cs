/*
 * Removes fluid particles that enter a box after a randomized delay: Initialize hooks OnPostSolve
 * to the fluid's post-solve event, and OnDestroy unhooks it. The box lives in the local space of
 * this object's transform.
 */
using UnityEngine;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
    [AddComponentMenu("Fluvio/Plugins/Fluid Destructor")]
    [FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidDestructor")]
    public sealed partial class FluidDestructor : FluidPlugin
    {
        [SerializeField]
        private float m_DestructionTimeJitter;
        [SerializeField]
        private float m_DestructionTime = 0.1f;
        [SerializeField]
        private Bounds m_Bounds = new Bounds(Vector3.zero, Vector3.one);

        public float destructionTime
        {
            get { return m_DestructionTime; }
            set { m_DestructionTime = value; }
        }

        public float destructionTimeJitter
        {
            get { return m_DestructionTimeJitter; }
            set { m_DestructionTimeJitter = value; }
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        private void OnDrawGizmosSelected()
        {
            // With this matrix, the gizmo box moves, rotates and scales with the object, matching
            // the local-space test below.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(m_Bounds.center, m_Bounds.size);
        }
        protected override void Initialize()
        {
            fluid.OnPostSolve += OnPostSolve;
        }

        protected override void OnDestroy()
        {
            // This uses Unity's overloaded bool check, so unsubscribing is skipped if the fluid is
            // already destroyed.
            if (fluid)
            {
                fluid.OnPostSolve -= OnPostSolve;
            }
            base.OnDestroy();
        }
    }
}
