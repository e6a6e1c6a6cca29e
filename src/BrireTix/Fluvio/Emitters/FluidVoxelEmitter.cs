/*
 * Voxelises the volume of the object's mesh into a table of local-space points and spawns
 * particles at those points one by one in table order. CreatePointTable temporarily unparents the
 * object, resets it to the origin with no rotation and unit scale, adds a trigger MeshCollider
 * with the mesh and sweeps a grid of vertical raycasts over the mesh bounds. FinishCalc stores the
 * result, removes the collider and restores the transform. The table is serialized, so a table
 * built in the editor is reused at runtime, and changing the voxel size, iteration limit or shell
 * mode rebuilds it through Refresh.
 */
using UnityEngine;
using System.Collections.Generic;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Emitters
{
    /// <summary>
    /// An emitter that emits from a voxelized volume.
    /// </summary>
    [RequireComponent(typeof(MeshFilter))]
    [FluvioDocumentationName("BrireTix.Fluvio.Emitters.FluidVoxelEmitter")]
    [AddComponentMenu("Fluvio/Emitters/Voxel Emitter")]
    public sealed class FluidVoxelEmitter : FluidEmitter
    {
        [SerializeField] private float m_VoxelSize = 0.05f;
        [SerializeField] private bool m_VoxelShell = true;
        [SerializeField, HideInInspector] MeshFilter m_MeshFilter;
        [SerializeField] private int m_MaxIterations = 10000;
        /// <summary>
        /// Voxel points in mesh-local space, or null when the scan found none or has not run.
        /// </summary>
        [SerializeField, HideInInspector] private Vector3[] m_PointTable;
        [SerializeField] private Vector3 m_Force = Vector3.zero;
        /// <summary>
        /// Starts at -1 because ChangeEmitPosition increments before it reads, so the first
        /// emission uses index 0.
        /// </summary>
        private int m_Ptr = -1;
        private Vector3 m_OldPosition;
        private Vector3 m_OldScale;
        private Quaternion m_OldRotation;
        private Transform m_OldParent;
        void CreatePointTable()
        {
            // Raycasts hit only colliders on this object's layer, so other colliders on that layer
            // inside the scanned region also count as hits.
            int layerMask = (1 << gameObject.layer);

            m_OldPosition = cachedTransform.position;
            m_OldRotation = cachedTransform.rotation;
            m_OldScale = cachedTransform.localScale;
            m_OldParent = cachedTransform.parent;
            // With the object at the origin, unrotated and at unit scale, world coordinates match
            // mesh coordinates, so mesh.bounds can lay out the grid and the stored points come out
            // in local space.
            cachedTransform.parent = null;
            cachedTransform.position = Vector3.zero;
            cachedTransform.rotation = Quaternion.identity;
            cachedTransform.localScale = Vector3.one;

            List<Vector3> pointList = new List<Vector3> { };

            // Temporary collider for the raycasts to hit; FinishCalc removes it with
            // DestroyImmediate, which also works in edit mode.
            MeshCollider mC = gameObject.AddComponent<MeshCollider>();
            mC.isTrigger = true;
            mC.sharedMesh = sharedMesh;
            Mesh m = mC.sharedMesh;
            m.RecalculateBounds();

            // The grid starts one voxel below the bounds on every axis, so the first casts begin
            // outside the mesh.
            Vector3 startPosition = m.bounds.min - (cachedTransform.right * m_VoxelSize) - (cachedTransform.up * m_VoxelSize) - (cachedTransform.forward * m_VoxelSize);
            Vector3 position = startPosition;
            Vector3 rayPos = position;
            float xCount = 0f;
            int iterations = 0;
            bool toggle = false;

            // z, x and y only count the steps; the positions come from startPosition and xCount.
            // Bounds one unit across at voxel size 0.05 take about 22 steps per axis, roughly
            // 10,600 cells, so the default cap of 10,000 ends the scan early and the last z slices
            // are left out.
            for (float z = position.z; z < m.bounds.max.z + m_VoxelSize; z += m_VoxelSize)
            {
                startPosition += cachedTransform.forward * m_VoxelSize;
                position = startPosition;
                rayPos = position;
                toggle = false;

                for (float x = position.x; x < m.bounds.max.x + m_VoxelSize; x += m_VoxelSize)
                {
                    position = startPosition + (cachedTransform.right * (m_VoxelSize * xCount));
                    rayPos = position;
                    // Clearing the toggle for each column makes the inside/outside count start
                    // fresh in every vertical line of cells.
                    toggle = false;

                    for (float y = position.y; y < m.bounds.max.y + m_VoxelSize; y += m_VoxelSize)
                    {
                        iterations++;

                        // The cap counts cells visited, not points found; it also ends the scan
                        // when a voxel size of zero would keep the loops from advancing.
                        if (iterations >= m_MaxIterations)
                        {
                            FinishCalc(pointList, mC, m_OldParent, m_OldPosition, m_OldRotation, m_OldScale);
                            return;
                        }

                        // Shell mode keeps only cells where a surface lies within one voxel step,
                        // found by the upward cast from this cell or by the downward cast from the
                        // cell above.
                        if (m_VoxelShell)
                        {
                            if (Physics.Raycast(rayPos, cachedTransform.up, m_VoxelSize, layerMask))
                            {
                                toggle = true;
                            }
                            else if (Physics.Raycast(rayPos + (cachedTransform.up.normalized * m_VoxelSize), -cachedTransform.up, m_VoxelSize, layerMask))
                            {
                                toggle = true;
                            }
                            else
                            {
                                toggle = false;
                            }
                        }
                        else
                        {
                            // Solid mode flips the toggle once for every hit from either cast, so
                            // cells are kept while the number of flips so far in the column is
                            // odd.
                            RaycastHit[] upHits = Physics.RaycastAll(rayPos, cachedTransform.up, m_VoxelSize, layerMask);

                            for (int i = 0; i < upHits.Length; i++)
                            {
                                toggle = !toggle;
                            }

                            RaycastHit[] downHits = Physics.RaycastAll(rayPos + (cachedTransform.up.normalized * m_VoxelSize), -cachedTransform.up, m_VoxelSize, layerMask);

                            for (int i = 0; i < downHits.Length; i++)
                            {
                                toggle = !toggle;
                            }
                        }

                        // The point recorded is the top of the step just tested, one voxel above
                        // where the casts began.
                        rayPos += cachedTransform.up * m_VoxelSize;

                        if (toggle)
                        {
                            pointList.Add(rayPos);
                        }
                    }
                    // xCount sets how far right the next column sits; it is cleared after each
                    // slice so every slice starts at the left edge.
                    xCount++;
                }

                xCount = 0;
            }

            FinishCalc(pointList, mC, m_OldParent, m_OldPosition, m_OldRotation, m_OldScale);
        }

        /// <summary>
        /// Must run on every exit from the scan, because it removes the collider and puts the
        /// transform back. An empty or null point list leaves the table null, which GetVoxelCount
        /// reports as zero and ChangeEmitPosition answers with the object's origin.
        /// </summary>
        void FinishCalc(List<Vector3> pointList, MeshCollider mC, Transform oldParent, Vector3 oldPosition, Quaternion oldRotation, Vector3 oldScale)
        {
            if (pointList != null)
            {
                if (pointList.Count > 0)
                {
                    m_PointTable = pointList.ToArray();
                }
                else
                {
                    m_PointTable = null;
                }
            }
            else
            {
                m_PointTable = null;
            }

            DestroyImmediate(mC);
            cachedTransform.parent = oldParent;
            cachedTransform.position = oldPosition;
            cachedTransform.rotation = oldRotation;
            cachedTransform.localScale = oldScale;
        }

        void Reset()
        {
            m_MeshFilter = GetComponent<MeshFilter>();
            if (!m_MeshFilter)
            {
                m_MeshFilter = gameObject.AddComponent<MeshFilter>();
            }
        }

        /// <summary>
        /// The points are local, so the gizmo matrix maps them, and the cubes sized in local units,
        /// into world space.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (m_PointTable == null)
            {
                return;
            }

            Gizmos.color = new Color(1f, 1f, 0f, 0.5f);
            Gizmos.matrix = cachedTransform.localToWorldMatrix;

            for (int i = 0; i < m_PointTable.Length; i++)
            {
                Gizmos.DrawCube(m_PointTable[i], Vector3.one * m_VoxelSize);
            }
        }

        protected override void Initialize()
        {
            if (!sharedMesh)
            {
                Debug.LogError("FluidVoxelEmitter : No mesh specified");
                return;
            }

            // A serialized table is kept as it is; only a missing one is built here.
            if (m_PointTable == null)
            {
                CreatePointTable();
            }
        }

        protected override Vector3 ChangeEmitPosition()
        {
            m_Ptr++;
            // Wraps to the first point after the last, so emissions cycle through the table.
            if (m_PointTable != null && m_Ptr >= m_PointTable.Length)
            {
                m_Ptr = 0;
            }

            if (m_PointTable == null || m_PointTable.Length <= 0)
            {
                return cachedTransform.TransformPoint(Vector3.zero);
            }

            return cachedTransform.TransformPoint(m_PointTable[m_Ptr]);
        }

        protected override Vector3 ChangeEmitForce()
        {
            return worldForce * forceMultiplier;
        }

        /// <summary>Gets or sets the mesh to voxelize.</summary>
        public Mesh mesh { get { if (!m_MeshFilter) { Reset(); } return m_MeshFilter.mesh; } set { if (!m_MeshFilter) { Reset(); } m_MeshFilter.mesh = value; } }
        /// <summary>Gets or sets the mesh to voxelize.</summary>
        public Mesh sharedMesh { get { if (!m_MeshFilter) { Reset(); } return m_MeshFilter.sharedMesh; } set { if (!m_MeshFilter) { Reset(); } m_MeshFilter.sharedMesh = value; } }
        /// <summary>The dimensions of each voxel.</summary>
        public float voxelSize { get { return m_VoxelSize; } set { if (m_VoxelSize != value) { m_VoxelSize = value; Refresh(); } } }
        /// <summary>The number of iterations to terminate the algorythm.</summary>
        public int maxIterations { get { return m_MaxIterations; } set { if (m_MaxIterations != value) { m_MaxIterations = value; Refresh(); } } }
        /// <summary>Whether or not to generate the shell of the mesh.</summary>
        public bool voxelShell { get { return m_VoxelShell; } set { if (m_VoxelShell != value) { m_VoxelShell = value; Refresh(); } } }
        /// <summary>Relative force direction.</summary>
        public Vector3 force { get { return m_Force; } set { m_Force = value; } }
        /// <summary>Force direction in world space.</summary>
        public Vector3 worldForce { get { return cachedTransform.TransformDirection(m_Force); } set { m_Force = cachedTransform.InverseTransformDirection(value); } }

        /// <summary>Gets the amount of voxels generated when the volume is dissected.</summary>
        /// <returns>Returns the number of voxels generated.</returns>
        public int GetVoxelCount()
        {
            if (!sharedMesh)
            {
                return 0;
            }
            else if (m_PointTable == null)
            {
                return 0;
            }
            else
            {
                return m_PointTable.Length;
            }
        }

        /// <summary>Recalculates the point table.</summary>
        public void Refresh()
        {
            // Does nothing without a mesh; otherwise it rebuilds the table, moving the object to
            // the origin for the length of the scan.
            if (sharedMesh)
            {
                CreatePointTable();
            }
        }

        /// <summary>Returns the cached point table.</summary>
        /// <returns>The voxelized point table.</returns>
        public Vector3[] GetPointTable() { return m_PointTable; }
    }
}
