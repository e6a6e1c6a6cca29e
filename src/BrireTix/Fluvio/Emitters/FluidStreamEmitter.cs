/*
 * Spawns particles at random points around the end of a local-space segment and pushes them from
 * the start toward the end. The force is the segment itself, so both its direction and its
 * strength come from the two points rather than from a separate field. The emitterAxes setting can
 * flatten the random spread into a disc in one plane.
 */
using UnityEngine;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Emitters
{
    /// <summary>
    /// Stream based emitter.
    /// </summary>
    [FluvioDocumentationName("BrireTix.Fluvio.Emitters.FluidStreamEmitter")]
    [AddComponentMenu("Fluvio/Emitters/Stream Emitter")]
    public sealed class FluidStreamEmitter : FluidEmitter
    {
        [SerializeField] private Vector3 m_Position = Vector3.down;
        [SerializeField] private Vector3 m_EndPosition = Vector3.zero;
        /// <summary>
        /// The radius is in world units; the transform does not scale it.
        /// </summary>
        [SerializeField] private float m_Radius = 1f;
        [SerializeField] private FluidAxes m_EmitterAxes;
        private Vector3 m_RandomVector;

        protected override Vector3 ChangeEmitPosition()
        {
            // The sample lies in a ball of the given radius along the world axes; the transform's
            // rotation does not turn it.
            m_RandomVector = Random.insideUnitSphere * radius;

            // Zeroing one component flattens the ball into a disc in the named world plane, so XZ
            // gives a horizontal disc; any other axes value leaves the full ball.
            if (emitterAxes == FluidAxes.XY)
            {
                m_RandomVector.z = 0f;
            }
            else if (emitterAxes == FluidAxes.XZ)
            {
                m_RandomVector.y = 0f;
            }
            else if (emitterAxes == FluidAxes.YZ)
            {
                m_RandomVector.x = 0f;
            }

            return worldEndPosition + m_RandomVector;
        }

        protected override Vector3 ChangeEmitForce()
        {
            // worldForce is end minus start, turned into world space by rotation only: with the
            // default start (0, -1, 0) and end (0, 0, 0) the force is one unit up along local y
            // before forceMultiplier is applied.
            return worldForce * forceMultiplier;
        }

        protected override Vector3 GetEmissionCenter()
        {
            return worldEndPosition;
        }

        /// <summary>Relative start position of the emitter.</summary>
        public Vector3 position { get { return m_Position; } set { m_Position = value; } }
        /// <summary>Relative end position of the emitter.</summary>
        public Vector3 endPosition { get { return m_EndPosition; } set { m_EndPosition = value; } }
        /// <summary>The force of the emission.</summary>
        Vector3 force { get { return m_EndPosition - m_Position; } }
        /// <summary>Start position of the emitter.</summary>
        public Vector3 worldPosition { get { return cachedTransform.TransformPoint(m_Position); } set { m_Position = cachedTransform.InverseTransformPoint(value); } }
        /// <summary>End position of the emitter.</summary>
        public Vector3 worldEndPosition { get { return cachedTransform.TransformPoint(m_EndPosition); } set { m_EndPosition = cachedTransform.InverseTransformPoint(value); } }
        /// <summary>The force direction in world space.</summary>
        public Vector3 worldForce { get { return cachedTransform.TransformDirection(force); } }
        /// <summary>The radius of emission.</summary>
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        /// <summary>The emitter's axes.</summary>
        public FluidAxes emitterAxes { get { return m_EmitterAxes; } set { m_EmitterAxes = value; } }
    }
}
