/*
 * Pulls fluid particles toward the vertices of the mesh on this object's MeshFilter. The
 * attraction target for each particle comes straight from the mesh rather than from the base point
 * table, so the base class's UpdateAttractor loop supplies the index and this class turns it into
 * a world-space vertex position. The mesh and sharedMesh properties find or add a MeshFilter on
 * first use, so a mesh can be assigned from code before the editor Reset hook has run.
 */
using UnityEngine;
using System.Collections.Generic;
using BrireTix.Fluvio.Attractors;
using BrireTix.FluvioInternal;

[RequireComponent (typeof(MeshFilter))]
[AddComponentMenu ("Fluvio/Attractors/Mesh Attractor")]
[FluvioDocumentationName ("BrireTix.Fluvio.Attractors.FluidMeshAttractor")]

public sealed class FluidMeshAttractor : FluidAttractor
{
	[HideInInspector]
	[SerializeField] private MeshFilter m_MeshFilter;

	private List<Vector3> m_LinePoints = new List<Vector3> ();

	/// <summary>
	/// Replaces the base Initialize, so ResetPointTable is not called here; with no shared mesh it
	/// only logs an error.
	/// </summary>
	protected override void Initialize ()
	{
		if (!sharedMesh) {
			Debug.LogError ("FluidMeshAttractor : No mesh specified");
			return;
		}
	}

	/// <summary>
	/// The base class passes proxyID modulo maxParticles, and this wraps again by vertex count:
	/// with maxParticles 100 and 24 vertices, proxyID 130 gives 30, then vertex 6, transformed from
	/// mesh space to world space.
	/// </summary>
	protected override Vector3 GetAttractorPosition (int index)
	{
		if (!sharedMesh)
			return cachedTransform.position;
	
		return cachedTransform.TransformPoint (sharedMesh.vertices [index % sharedMesh.vertexCount]);
	}

	/// <summary>
	/// Editor reset hook, also called lazily by the mesh properties; reuses an existing MeshFilter
	/// or adds one so m_MeshFilter is never left unset.
	/// </summary>
	private void Reset ()
	{
		m_MeshFilter = GetComponent<MeshFilter> ();
		if (!m_MeshFilter)
			m_MeshFilter = gameObject.AddComponent<MeshFilter> ();
	}

	private void OnDrawGizmosSelected ()
	{
		Gizmos.color = Color.yellow;
		m_LinePoints = new List<Vector3> ();
	
		Mesh m = sharedMesh;
	
		if (!m)
			return;
	
		// Gathers the three corner vertices of each triangle, then draws each triangle's three
		// edges in world space.
		for (int index = 0; index < m.triangles.Length / 3; ++index) {
			m_LinePoints.Add (m.vertices [m.triangles [index * 3]]);
			m_LinePoints.Add (m.vertices [m.triangles [index * 3 + 1]]);
			m_LinePoints.Add (m.vertices [m.triangles [index * 3 + 2]]);
		}
	
		for (int index = 0; index < m_LinePoints.Count / 3; ++index) {
			Gizmos.DrawLine (cachedTransform.TransformPoint (m_LinePoints [index * 3]), cachedTransform.TransformPoint (m_LinePoints [index * 3 + 1]));
			Gizmos.DrawLine (cachedTransform.TransformPoint (m_LinePoints [index * 3 + 1]), cachedTransform.TransformPoint (m_LinePoints [index * 3 + 2]));
			Gizmos.DrawLine (cachedTransform.TransformPoint (m_LinePoints [index * 3 + 2]), cachedTransform.TransformPoint (m_LinePoints [index * 3]));
		}
	}

	/// <summary>
	/// Gets or sets a mesh reference. Recommended to use sharedMesh if possible, for performance reasons.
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
	/// Gets or sets a shared mesh reference.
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
	/// Vertex count of the mesh, 0 if there is no mesh.
	/// </summary>
	/// <returns>The vertex count.</returns>
	public int GetVertexCount ()
	{
		if (!sharedMesh)
			return 0;
	
		return sharedMesh.vertexCount;
	}
}
