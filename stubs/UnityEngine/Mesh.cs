// Stand-in for Unity's engine (not Unity's source): Mesh (vertices, triangles, bounds) and
// MeshFilter, as the project calls them.
namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		internal Vector3[] m_Vertices = new Vector3[0];
		internal int[] m_Triangles = new int[0];
		internal int m_Version;
		Bounds m_Bounds;

		// The getters hand out copies, as Unity does.
		public Vector3[] vertices
		{
			get { return (Vector3[])m_Vertices.Clone(); }
			set
			{
				m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
				m_Version++;
				RecalculateBounds();
			}
		}

		public int[] triangles
		{
			get { return (int[])m_Triangles.Clone(); }
			set
			{
				int[] tris = value ?? new int[0];
				foreach (int index in tris)
					if (index < 0 || index >= m_Vertices.Length)
					{
						Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
						return;
					}
				m_Triangles = (int[])tris.Clone();
				m_Version++;
			}
		}

		public int vertexCount { get { return m_Vertices.Length; } }
		public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

		public void RecalculateBounds()
		{
			m_Bounds = new Bounds(m_Vertices.Length > 0 ? m_Vertices[0] : Vector3.zero, Vector3.zero);
			foreach (Vector3 v in m_Vertices)
				m_Bounds.Encapsulate(v);
		}
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }

		// Plain: the same mesh as sharedMesh (no per-filter copy is made).
		public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
	}
}
