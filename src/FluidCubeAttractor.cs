using UnityEngine;
using BrireTix.Fluvio.Attractors;
using BrireTix.FluvioInternal;

[AddComponentMenu ("Fluvio/Attractors/Cube Attractor")]
[FluvioDocumentationName ("BrireTix.Fluvio.Attractors.FluidCubeAttractor")]

public sealed class FluidCubeAttractor : FluidAttractor
{
	[SerializeField] private bool m_Uniform;
	[SerializeField] private Vector3 m_Dimensions = Vector3.one;
	[SerializeField] private float m_Spacing = 0.1f;

	private float m_X = -0.5f;
	private float m_Y = -0.5f;
	private float m_Z = -0.5f;

	public override void ResetPointTable ()
	{
		base.ResetPointTable ();
		m_X = m_Y = m_Z = -0.5f;

		for (int index = 0; index < maxParticles; ++index) {
			if (m_Uniform) {
				if (m_Dimensions.x != 0f)
					m_X += spacing / m_Dimensions.x;
			
				if (m_X >= 0.5f) {
					m_X = -0.5f;
					m_Y += m_Spacing / m_Dimensions.y;
					if (m_Y >= 0.5f) {
						// Return to starting position and move up the z axis
						m_Y = -0.5f;
						m_Z += m_Spacing / m_Dimensions.z;

						if (m_Z >= 0.5f) {
							// Reset to the beginning
							m_X = -0.5f;
							m_Y = -0.5f;
							m_Z = -0.5f;
						}
					}
				}
		
				if (m_X == -0.5f && m_Dimensions.x != 0f)
					m_X += m_Spacing / m_Dimensions.x;
				if (m_Y == -0.5f && m_Dimensions.y != 0f)
					m_Y += m_Spacing / m_Dimensions.y;
				if (m_Z == -0.5f && m_Dimensions.z != 0f)
					m_Z += m_Spacing / m_Dimensions.z;
		
				Vector3 pos = new Vector3 (m_Dimensions.x * m_X, m_Dimensions.y * m_Y, m_Dimensions.z * m_Z);
				_pointTable [index] = pos;
			} else {
				_pointTable [index] = new Vector3 (Random.Range (m_Dimensions.x * -0.5f, m_Dimensions.x * 0.5f), Random.Range (m_Dimensions.y * -0.5f, m_Dimensions.y * 0.5f), Random.Range (m_Dimensions.z * -0.5f, m_Dimensions.z * 0.5f));
			}
		}
	}

	private void OnDrawGizmosSelected ()
	{
		Gizmos.color = Color.cyan;
		Gizmos.matrix = Matrix4x4.TRS (cachedTransform.position, cachedTransform.rotation, Vector3.Scale (cachedTransform.lossyScale, dimensions));
		Gizmos.DrawWireCube (Vector3.zero, Vector3.one);
	}

	/// <summary>
	/// Gets or sets the dimensions of the cube that is to be attracted.
	/// </summary>
	public Vector3 dimensions {
		get{ return m_Dimensions; }
		set {
			if (m_Dimensions != value)
			{
				m_Dimensions = value;
				ResetPointTable ();
			}
		}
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
