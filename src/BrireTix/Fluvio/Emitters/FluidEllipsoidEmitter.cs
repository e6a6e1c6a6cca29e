/*
 * Spawns particles at random points inside an ellipsoid whose centre is offset from the transform,
 * and pushes each one along a fixed direction turned by the transform's rotation. The base emitter
 * calls ChangeEmitPosition and ChangeEmitForce for every particle and GetEmissionCenter for the
 * emitter's centre. All three read only the serialized fields and the cached transform, so edits
 * to the properties apply from the next emission.
 */
using UnityEngine;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Emitters
{
    /// <summary>
    /// An ellipsoid shaped emitter.
    /// </summary>
    [AddComponentMenu("Fluvio/Emitters/Ellipsoid Emitter")]
    [FluvioDocumentationName("BrireTix.Fluvio.Emitters.FluidEllipsoidEmitter")]
    public sealed class FluidEllipsoidEmitter : FluidEmitter
    {
        /// <summary>
        /// Offset of the ellipsoid centre in the transform's local space; worldPosition converts it
        /// to and from world space.
        /// </summary>
        [SerializeField] private Vector3 m_Position = Vector3.zero;
        [SerializeField] private Vector3 m_Dimensions = Vector3.one;
        [SerializeField] private Vector3 m_Force = Vector3.zero;
        private Vector3 m_RandomVector;

        protected override Vector3 ChangeEmitPosition()
        {
            // A point of length at most 1 is stretched per axis, so dimensions act as the
            // half-axes: with dimensions (2, 1, 1) the sample (0.5, 0.5, 0) becomes (1, 0.5, 0).
            m_RandomVector = Random.insideUnitSphere;
            m_RandomVector = new Vector3(m_RandomVector.x * m_Dimensions.x, m_RandomVector.y * m_Dimensions.y, m_RandomVector.z * m_Dimensions.z);
            // The stretched sample is offset by the local centre and goes through TransformPoint,
            // which applies the transform's rotation, scale and position, so it falls inside the
            // ellipsoid the gizmo draws around worldPosition.
            return cachedTransform.TransformPoint(m_Position + m_RandomVector);
        }

        protected override Vector3 ChangeEmitForce()
        {
            // TransformDirection turns the local force by rotation only, ignoring scale, and
            // forceMultiplier from the base emitter then scales it.
            return worldForce * forceMultiplier;
        }

        protected override Vector3 GetEmissionCenter()
        {
            return worldPosition;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            // A unit wire sphere scaled by lossyScale times dimensions, rotated with the transform
            // and centred at worldPosition, outlines the ellipsoid in the scene view.
            Gizmos.matrix = Matrix4x4.TRS(worldPosition, cachedTransform.rotation, Vector3.Scale(cachedTransform.lossyScale, dimensions));
            Gizmos.DrawWireSphere(Vector3.zero, 1f);
        }

        /// <summary>Relative position of the emission center.</summary>
        public Vector3 position { get { return m_Position; } set { m_Position = value; } }
        /// <summary>Position of the emission center.</summary>
        public Vector3 worldPosition { get { return cachedTransform.TransformPoint(m_Position); } set { position = cachedTransform.InverseTransformPoint(value); } }
        /// <summary>Dimensions of the ellipsoid.</summary>
        public Vector3 dimensions { get { return m_Dimensions; } set { m_Dimensions = value; } }
        /// <summary>Relative force direction.</summary>
        public Vector3 force { get { return m_Force; } set { m_Force = value; } }
        /// <summary>Force direction in world space.</summary>
        public Vector3 worldForce { get { return cachedTransform.TransformDirection(m_Force); } set { m_Force = cachedTransform.InverseTransformDirection(value); } }
    }
}
