/*
 * Spawns particles on the straight segment between two points given in the transform's local
 * space, either at random along it or stepping back and forth at fixed fractions. In uniform mode
 * the fields m_Count and m_Diff carry the walk from one call of ChangeEmitPosition to the next, so
 * each result depends on the calls before it.
 */
using UnityEngine;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Emitters
{
    /// <summary>
    /// A linear emitter.
    /// </summary>
    [AddComponentMenu("Fluvio/Emitters/Line Emitter")]
    [FluvioDocumentationName("BrireTix.Fluvio.Emitters.FluidLineEmitter")]
    public sealed class FluidLineEmitter : FluidEmitter
    {
        [SerializeField] private bool m_Uniform;
        /// <summary>
        /// Step index along the segment; multiplied by m_Spacing it gives the lerp fraction.
        /// </summary>
        private float m_Count;
        [SerializeField] private Vector3 m_Position = Vector3.left;
        [SerializeField] private Vector3 m_EndPosition = Vector3.right;
        [SerializeField] private Vector3 m_Force = Vector3.zero;
        [SerializeField] private float m_Spacing = 0.1f;
        /// <summary>
        /// Step direction, +1 or -1; it is zero until the first uniform call sets it.
        /// </summary>
        private int m_Diff;

        protected override Vector3 ChangeEmitPosition()
        {
            // The fraction bounces between 0 and 1: with spacing 0.1 the returned fractions run 0,
            // 0.1, …, 1, 0.9, …, 0, 0.1 and so on. When spacing does not divide 1 evenly, for
            // example 0.3, the fraction reaches 1.2 before turning back, and Vector3.Lerp clamps
            // that to the end point.
            if (m_Uniform)
            {
                if (m_Spacing * m_Count >= 1f)
                {
                    m_Diff = -1;
                }
                else if (m_Spacing * m_Count <= 0f)
                {
                    m_Diff = 1;
                }
                Vector3 ret = Vector3.Lerp(worldPosition, worldEndPosition, m_Spacing * m_Count);
                // The count advances only after the position is taken, so each turning point is
                // emitted once before the walk reverses.
                m_Count += m_Diff;
                return ret;
            }
            else
            {
                // A uniformly random fraction, so every point on the segment is equally likely.
                return Vector3.Lerp(worldPosition, worldEndPosition, Random.Range(0f, 1f));
            }
        }

        protected override Vector3 ChangeEmitForce()
        {
            return worldForce * forceMultiplier;
        }

        protected override Vector3 GetEmissionCenter()
        {
            // The midpoint of the segment in world space.
            return Vector3.Lerp(worldPosition, worldEndPosition, 0.5f);
        }

        /// <summary>Relative start position of the emitter.</summary>
        public Vector3 position { get { return m_Position; } set { m_Position = value; } }
        /// <summary>Relative end position of the emitter.</summary>
        public Vector3 endPosition { get { return m_EndPosition; } set { m_EndPosition = value; } }
        /// <summary>Relative force direction.</summary>
        public Vector3 force { get { return m_Force; } set { m_Force = value; } }
        /// <summary>Start position.</summary>
        public Vector3 worldPosition { get { return transform.TransformPoint(m_Position); } set { m_Position = transform.InverseTransformPoint(value); } }
        /// <summary>End position.</summary>
        public Vector3 worldEndPosition { get { return cachedTransform.TransformPoint(m_EndPosition); } set { m_EndPosition = cachedTransform.InverseTransformPoint(value); } }
        /// <summary>Force direction in world space.</summary>
        public Vector3 worldForce { get { return cachedTransform.TransformDirection(m_Force); } set { m_Force = cachedTransform.InverseTransformDirection(value); } }
        /// <summary>Whether or not to evenly space out emissions.</summary>
        public bool uniform { get { return m_Uniform; } set { m_Uniform = value; } }
        /// <summary>Amount of spacing between evenly spaced out emissions.</summary>
        public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }
    }
}
