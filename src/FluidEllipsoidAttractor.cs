using UnityEngine;
using BrireTix.Fluvio.Attractors;
using BrireTix.FluvioInternal;

[AddComponentMenu ("Fluvio/Attractors/Ellipsoid Attractor")]
[FluvioDocumentationName ("BrireTix.Fluvio.Attractors.FluidEllipsoidAttractor")]

public sealed class FluidEllipsoidAttractor : FluidAttractor
{
	[SerializeField] private Vector3 m_Position = Vector3.zero;
	[SerializeField] private Vector3 m_Dimensions = Vector3.one;

	Vector3 m_RandomVector;

	public override void ResetPointTable ()
	{
		base.ResetPointTable ();
	
		for (int index = 0; index < maxParticles; ++index) {
			m_RandomVector = Random.insideUnitSphere;
			m_RandomVector = new Vector3 (m_RandomVector.x * m_Dimensions.x, m_RandomVector.y * m_Dimensions.y, m_RandomVector.z * m_Dimensions.z);
			_pointTable [index] = m_Position + m_RandomVector;
		}
	}

	private void OnDrawGizmosSelected ()
	{
		Gizmos.color = Color.cyan;
		Gizmos.matrix = Matrix4x4.TRS (worldPosition, cachedTransform.rotation, Vector3.Scale (cachedTransform.lossyScale, dimensions));
		Gizmos.DrawWireSphere (Vector3.zero, 1f);
	}

	/// <summary>
	/// Gets or sets the position of the attraction volume (local to the parent GameObject).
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
	/// Gets or sets the world position of the attraction volume.
	/// </summary>
	public Vector3 worldPosition {
		get{ return cachedTransform.TransformPoint (position); }
		set{ position = cachedTransform.InverseTransformPoint (value); }
	}

	/// <summary>
	/// Gets or sets the dimensions of the attracted volume.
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
}
