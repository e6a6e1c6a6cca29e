using UnityEngine;
using BrireTix.Fluvio.Attractors;
using BrireTix.FluvioInternal;

[AddComponentMenu ("Fluvio/Attractors/Line Attractor")]
[FluvioDocumentationName ("BrireTix.Fluvio.Attractors.FluidLineAttractor")]

public sealed class FluidLineAttractor : FluidAttractor
{
	[SerializeField] private bool m_Uniform = false;
	[SerializeField] private Vector3 m_Position = Vector3.left;
	[SerializeField] private Vector3 m_EndPosition = Vector3.right;
	[SerializeField] private float m_Spacing = 0.1f;

	private float m_Count = 0f;
	private int m_Diff = 0;

	public override void ResetPointTable ()
	{
		base.ResetPointTable ();
		m_Count = 0f;
		m_Diff = 0;
	
		for (int index = 0; index < maxParticles; ++index) {
			if (m_Uniform) {
				if (m_Spacing * m_Count >= 1f) {
					m_Diff = -1;
				} else if (m_Spacing * m_Count <= 0f) {
					m_Diff = 1;
				}
			
				Vector3 pos = Vector3.Lerp (m_Position, m_EndPosition, m_Spacing * m_Count);
				m_Count += m_Diff;
				_pointTable [index] = pos;
			} else {
				_pointTable [index] = Vector3.Lerp (m_Position, m_EndPosition, Random.Range (0f, 1f));
			}
		}
	}

	/// <summary>
	/// Gets or sets the position of the line start point (local to the parent GameObject).
	/// </summary>
	public Vector3 position {
		get{ return m_Position; }
		set {
			if (m_Position != value)
			{
				m_Position = value;
				ResetPointTable ();
			}
		}
	}

	/// <summary>
	/// Gets or sets the local position of the line end point.
	/// </summary>
	public Vector3 endPosition {
		get{ return m_EndPosition; }
		set {
			if (m_EndPosition != value)
			{
				m_EndPosition = value;
				ResetPointTable ();
			}
		}
	}

	/// <summary>
	/// Gets or sets the position of the line start point in world space.
	/// </summary>
	public Vector3 worldPosition {
		get{ return transform.TransformPoint (position); }
		set{ position = transform.InverseTransformPoint (value); }
	}

	/// <summary>
	/// Gets or sets the world position of the line end point.
	/// </summary>
	public Vector3 worldEndPosition {
		get{ return cachedTransform.TransformPoint (endPosition); }
		set{ endPosition = cachedTransform.InverseTransformPoint (value); }
	}

	/// <summary>
	/// Gets or sets a boolean that determines whether or not the attracted particles are uniformly distributed (true), or randomly distributed (false).
	/// </summary>
	public bool uniform {
		get{ return m_Uniform; }
		set {
			if (m_Uniform != value)
			{
				m_Uniform = value;
				ResetPointTable ();
			}
		}
	}


	/// <summary>
	/// Gets or sets the space between particles for uniform dispersion.
	/// </summary>
	public float spacing {
		get{ return m_Spacing; }
		set {
			if (m_Spacing != value)
			{
				m_Spacing = value;
				ResetPointTable ();
			}
		}
	}
}
