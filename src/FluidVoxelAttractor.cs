/*
 * Fills a mesh with a grid of points and uses them as the attraction targets for fluid particles.
 * CreatePointTable puts the object at an identity transform, adds a temporary trigger MeshCollider
 * and steps through the mesh bounds one voxel at a time, casting short rays to decide which cells
 * lie on the surface or inside. The resulting local-space points replace the base point table, and
 * FinishCalc removes the collider and restores the transform. The base GetAttractorPosition then
 * maps those points back to world space, and an empty result leaves the table null so particles
 * head for the attractor center.
 */
using UnityEngine;
using System.Collections.Generic;
using BrireTix.Fluvio.Attractors;
using BrireTix.FluvioInternal;

[AddComponentMenu ("Fluvio/Attractors/Voxel Attractor")]
[RequireComponent (typeof(MeshFilter))]
[FluvioDocumentationName ("BrireTix.Fluvio.Attractors.FluidVoxelAttractor")]

public sealed class FluidVoxelAttractor : FluidAttractor
{
	[HideInInspector]
	[SerializeField] private MeshFilter m_MeshFilter;

	private Vector3 m_OldPosition;
	private Vector3 m_OldScale;
	private Quaternion m_OldRotation;
	private Transform m_OldParent;

	[SerializeField] private float m_VoxelSize = 0.05f;
	[SerializeField] private bool m_VoxelShell = true;
	[SerializeField] private int m_MaxIterations = 10000;

	/// <summary>
	/// Bounds of the shared mesh are in local space while raycasts run in world space; clearing
	/// parent, position, rotation and scale makes the two coincide, and it makes right, up and
	/// forward the world axes.
	/// </summary>
	private void CreatePointTable ()
	{
		// Store off old transform data
		m_OldPosition = cachedTransform.position;
		m_OldRotation = cachedTransform.rotation;
		m_OldScale = cachedTransform.localScale;
		m_OldParent = cachedTransform.parent;

		// Force an identity transform
		cachedTransform.parent = null;
		cachedTransform.position = Vector3.zero;
		cachedTransform.rotation = Quaternion.identity;
		cachedTransform.localScale = Vector3.one;

		// Get attracted points
		List<Vector3> pointList = new List<Vector3> ();
		MeshCollider mC = gameObject.AddComponent<MeshCollider> ();
		mC.isTrigger = true;
		mC.sharedMesh = sharedMesh;
		Mesh sM = mC.sharedMesh;
		sM.RecalculateBounds ();
		// Rays only test colliders on this object's layer, so the temporary collider added above
		// is what they can hit.
		int mask = 1 << gameObject.layer;

		// Starts one voxel below the bounds minimum on every axis; the z loop adds one step before
		// sampling, so with voxelSize 0.05 and a minimum of (0,0,0) the first slice sits at z 0
		// and the first column at x -0.05.
		Vector3 o = sM.bounds.min - cachedTransform.right * m_VoxelSize - cachedTransform.up * m_VoxelSize - cachedTransform.forward * m_VoxelSize;
		Vector3 ro = o;
		float xvoffset = 0f;
		int iterations = 0;
		bool voxelFound = false;

		//Move in Z direction
		for (float z = ro.z; z < sM.bounds.max.z + m_VoxelSize; z += m_VoxelSize) {
			o += cachedTransform.forward * m_VoxelSize;
			ro = o;
			voxelFound = false;
			//Move in X direction
			for (float x = ro.x; x < sM.bounds.max.x + m_VoxelSize; x += m_VoxelSize) {
				ro = o + cachedTransform.right * (m_VoxelSize * xvoffset);
				voxelFound = false;
				//Move in Y direction
				for (float y = ro.y; y < sM.bounds.max.y + m_VoxelSize; y += m_VoxelSize) {
					iterations++;
					// Every y step counts as an iteration: a 1x1x1 bound at voxelSize 0.05 runs
					// about 22 steps per axis, roughly 10648 samples, so the default limit of
					// 10000 stops the scan before the far corner; reaching maxParticles points
					// also ends it.
					if (iterations >= m_MaxIterations || pointList.Count >= maxParticles) {
						FinishCalc (pointList, mC, m_OldParent, m_OldPosition, m_OldRotation, m_OldScale);
						return;
					}
				
					// Shell mode marks a cell when either the upward ray or the downward ray
					// across the same segment hits a surface.
					if (m_VoxelShell) {
						if (Physics.Raycast (ro, cachedTransform.up, m_VoxelSize, mask)) {
							voxelFound = true;
						} else {
							if (Physics.Raycast (ro + cachedTransform.up.normalized * m_VoxelSize, -cachedTransform.up, m_VoxelSize, mask)) {
								voxelFound = true;
							} else {
								voxelFound = false;
							}
						}
					} else {
						// Fill mode flips the flag on every hit in both directions, and because
						// the flag is only reset per column, it stays true from one surface
						// crossing along y until the next one.
						RaycastHit[] hits = Physics.RaycastAll (ro, cachedTransform.up, m_VoxelSize, mask);
						for (int hitIndex = 0; hitIndex < hits.Length; ++hitIndex) {
							voxelFound = !voxelFound;
						}
					
						hits = Physics.RaycastAll (ro + cachedTransform.up.normalized * m_VoxelSize, -cachedTransform.up, m_VoxelSize, mask);
						for (int hitIndex = 0; hitIndex < hits.Length; ++hitIndex) {
							voxelFound = !voxelFound;
						}
					}
				
					ro += cachedTransform.up * m_VoxelSize;
				
					// The point is stored after stepping up, so it is the top end of the tested
					// segment.
					if (voxelFound)
						pointList.Add (ro);
				}
				xvoffset++;
			}
			xvoffset = 0f;
		}
	
		FinishCalc (pointList, mC, m_OldParent, m_OldPosition, m_OldRotation, m_OldScale);
	}

	/// <summary>
	/// Null is stored for an empty or null list so GetAttractorPosition falls back to the attractor
	/// center; DestroyImmediate removes the collider at once, before the saved transform is put
	/// back.
	/// </summary>
	private void FinishCalc (List<Vector3> pointList, MeshCollider mC, Transform oldParent, Vector3 oldPosition, Quaternion oldRotation, Vector3 oldScale)
	{
		if (pointList != null) {
			if (pointList.Count > 0) {
				_pointTable = pointList.ToArray ();
			} else {
				_pointTable = null;
			}
		} else {
			_pointTable = null;
		}		
		DestroyImmediate (mC);
	
		// Reset transform data
		cachedTransform.parent = oldParent;
		cachedTransform.position = oldPosition;
		cachedTransform.rotation = oldRotation;
		cachedTransform.localScale = oldScale;
	}

	private void Reset ()
	{
		m_MeshFilter = GetComponent<MeshFilter> ();
		if (!m_MeshFilter)
			m_MeshFilter = gameObject.AddComponent<MeshFilter> ();
	}

	private void OnDrawGizmosSelected ()
	{
		if (_pointTable == null)
			return;
	
		Gizmos.color = new Color (0f, 1f, 1f, 0.5f);
		Gizmos.matrix = cachedTransform.localToWorldMatrix;
	
		for (int index = 0; index < _pointTable.Length; ++index) {
			Gizmos.DrawCube (_pointTable [index], Vector3.one * m_VoxelSize);
		}
	}

	public override void ResetPointTable ()
	{
		if (!sharedMesh) {
			Debug.LogError ("FluidVoxelAttractor : No mesh specified");
			return;
		}
	
		CreatePointTable ();
	}

	/// <summary>
	/// Gets or sets the mesh reference. Recommended to use sharedMesh, if possible, for performance reasons.
	/// </summary>
	public Mesh mesh {
		get {
			if (!m_MeshFilter) {
				Reset ();
			}
			return m_MeshFilter.mesh;
		}
		set {
			if (!m_MeshFilter) {
				Reset ();
			}
			m_MeshFilter.mesh = value;
		}
	}

	/// <summary>
	/// Gets or sets the shared mesh reference.
	/// </summary>
	public Mesh sharedMesh {
		get {
			if (!m_MeshFilter) {
				Reset ();
			}
			return m_MeshFilter.sharedMesh;
		}
		set {
			if (!m_MeshFilter) {
				Reset ();
			}
			m_MeshFilter.sharedMesh = value;
		}
	}

	/// <summary>
	/// How large the voxel check will be.
	/// </summary>
	public float voxelSize {
		// Unlike dimensions on the other attractors, these setters do not rebuild the table; the
		// new value applies on the next ResetPointTable.
		get{ return m_VoxelSize; }
		set{ m_VoxelSize = value; }
	}

	/// <summary>
	/// How many points to check for voxels before stopping. This ensures the game does not freeze.
	/// </summary>
	public int maxIterations {
		get{ return m_MaxIterations; }
		set{ m_MaxIterations = value; }
	}

	/// <summary>
	/// Whether or not to only fill the shell of the volume.
	/// </summary>
	public bool voxelShell {
		get{ return m_VoxelShell; }
		set{ m_VoxelShell = value; }
	}

	/// <summary>
	/// Returns 0 when there is no mesh or the last scan found no points, otherwise the number of
	/// stored points.
	/// </summary>
	public int GetVoxelCount ()
	{
		if (!sharedMesh)
			return 0;
		if (_pointTable == null)
			return 0;

		return _pointTable.Length;
	}
}
