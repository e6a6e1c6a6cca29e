/*
 * Spawns particles at the vertices of the mesh in the object's MeshFilter, taking them one after
 * another in index order and wrapping back to the first, and pushes them along a local force
 * turned into world space. The index m_Ptr persists between calls, so consecutive emissions walk
 * the vertex array. When no mesh is assigned, Initialize only logs an error and emission falls
 * back to the transform's position. Reset finds or adds the MeshFilter, and the mesh accessors
 * call it whenever the reference is missing.
 */
using UnityEngine;
using BrireTix.FluvioInternal;
using System.Collections.Generic;

namespace BrireTix.Fluvio.Emitters
{
    /// <summary>
    /// An emitter that emits from the vertices of a mesh.
    /// </summary>
    [AddComponentMenu("Fluvio/Emitters/Mesh Emitter")]
    [FluvioDocumentationName("BrireTix.Fluvio.Emitters.FluidMeshEmitter")]
    [RequireComponent(typeof(MeshFilter))]
    public sealed class FluidMeshEmitter : FluidEmitter
    {
        [SerializeField, HideInInspector] MeshFilter m_MeshFilter;
        [SerializeField] private Vector3 m_Force = Vector3.zero;
        private int m_Ptr;
        /// <summary>
        /// Scratch list for the gizmo; it is rebuilt on every draw.
        /// </summary>
        private List<Vector3> m_LinePoints = new List<Vector3>();
        protected override void Initialize()
        {
            if (!sharedMesh)
            {
                Debug.LogError("FluidMeshEmitter : No mesh specified");
                return;
            }
        }

        protected override Vector3 ChangeEmitPosition()
        {
            if (!sharedMesh)
            {
                return cachedTransform.position;
            }

            // The check comes before indexing, so the index also wraps when the mesh has been
            // replaced by one with fewer vertices.
            if (m_Ptr >= sharedMesh.vertexCount)
            {
                m_Ptr = 0;
            }

            // Vertices are in mesh space, so TransformPoint places them with the object's
            // position, rotation and scale; the post-increment moves the index on for the next
            // call.
            return cachedTransform.TransformPoint(sharedMesh.vertices[m_Ptr++]);
        }

        protected override Vector3 ChangeEmitForce()
        {
            return worldForce * forceMultiplier;
        }

        /// <summary>
        /// Unity calls this when the component is added or reset in the editor; it keeps
        /// m_MeshFilter pointing at a MeshFilter on the same object.
        /// </summary>
        void Reset()
        {
            m_MeshFilter = GetComponent<MeshFilter>();
            if (!m_MeshFilter)
            {
                m_MeshFilter = gameObject.AddComponent<MeshFilter>();
            }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            m_LinePoints = new List<Vector3> { };
            Mesh m = sharedMesh;
            if (!m)
            {
                return;
            }

            // Gathers the three corners of every triangle in order, so each group of three list
            // entries is one triangle.
            for (int i = 0; i < (m.triangles.Length / 3); i++)
            {
                m_LinePoints.Add(m.vertices[m.triangles[i * 3]]);
                m_LinePoints.Add(m.vertices[m.triangles[(i * 3) + 1]]);
                m_LinePoints.Add(m.vertices[m.triangles[(i * 3) + 2]]);
            }

            // Draws the three edges of each triangle in world space, giving a wireframe of the
            // mesh.
            for (int i = 0; i < (m_LinePoints.Count / 3); i++)
            {
                Gizmos.DrawLine(cachedTransform.TransformPoint(m_LinePoints[i * 3]), cachedTransform.TransformPoint(m_LinePoints[(i * 3) + 1]));
                Gizmos.DrawLine(cachedTransform.TransformPoint(m_LinePoints[(i * 3) + 1]), cachedTransform.TransformPoint(m_LinePoints[(i * 3) + 2]));
                Gizmos.DrawLine(cachedTransform.TransformPoint(m_LinePoints[(i * 3) + 2]), cachedTransform.TransformPoint(m_LinePoints[i * 3]));
            }
        }

        /// <summary>The mesh to be emitted from.</summary>
        public Mesh mesh { get { if (!m_MeshFilter) { Reset(); } return m_MeshFilter.mesh; } set { if (!m_MeshFilter) { Reset(); } m_MeshFilter.mesh = value; } }
        /// <summary>The mesh to be emitted from.</summary>
        public Mesh sharedMesh { get { if (!m_MeshFilter) { Reset(); } return m_MeshFilter.sharedMesh; } set { if (!m_MeshFilter) { Reset(); } m_MeshFilter.sharedMesh = value; } }
        /// <summary>Relative force direction.</summary>
        public Vector3 force { get { return m_Force; } set { m_Force = value; } }
        /// <summary>Force direction in world space.</summary>
        public Vector3 worldForce { get { return cachedTransform.TransformDirection(m_Force); } set { m_Force = cachedTransform.InverseTransformDirection(value); } }

        /// <summary>Returns the amount of vertices in the shared mesh.</summary>
        public int GetVertexCount()
        {
            // Returns zero when no mesh is assigned, so callers need not check the mesh
            // themselves.
            if (!sharedMesh)
            {
                return 0;
            }

            return sharedMesh.vertexCount;
        }
    }
}
