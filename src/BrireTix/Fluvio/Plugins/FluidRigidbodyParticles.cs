using System;

using UnityEngine;

using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// Plugin that lets Fluid particles act like real rigidbodies.
	/// Applied rotations on the rigidbody object will be automatically reflected in the resulting
	/// particles for FluiD to immediately calculate in velocity, collision, and buoyancy. The result
	/// is that the rigidbody no longer is subject to these forces, because it becomes controlled by
	/// the Fluid simulation instead.
	/// </summary>
	[FluvioDocumentationName( "BrireTix.Fluvio.Plugins.FluidRigidbodyParticles" )]
	[AddComponentMenu( "Fluvio/Plugins/Fluid Rigidbody Particles" )]
	public sealed class FluidRigidbodyParticles : FluidPlugin
	{
		[SerializeField] private float m_ColliderSizeModifier = 0.5f;
		[SerializeField] private float m_MassModifier = 1.0f;
		[SerializeField] private RigidbodyInterpolation m_RigidbodyInterpolation;
		[SerializeField] private PhysicMaterial m_PhysicMaterial;

		private Transform m_ParentTransform;
		private Rigidbody[] m_Rigidbodies;
		private SphereCollider[] m_Colliders;
		private bool m_Paused;

		private Rigidbody[] m_EmptyRigidbodyArray = new Rigidbody[ 0 ];

		private void OnAllocation( int oldCount, int newCount )
		{
			if ( !m_ParentTransform )
			{
				GameObject go = new GameObject( fluid.name + ": Rigidbody Particles" );
				go.hideFlags |= HideFlags.HideInHierarchy;

				m_ParentTransform = go.transform;
			}

			// Configure all the rigidbody objects.
			if ( newCount > oldCount )
			{
				Array.Resize( ref m_Rigidbodies, newCount );
				Array.Resize( ref m_Colliders, newCount );
				for ( int i = oldCount; i < newCount; ++i )
				{
					GameObject go = new GameObject( "Particle " + i );
					go.layer = fluid.layer;
					go.transform.parent = m_ParentTransform;
						
					SphereCollider col = go.AddComponent<SphereCollider>();
					Rigidbody rb = go.AddComponent<Rigidbody>();

					m_Rigidbodies[ i ] = rb;
					m_Colliders[ i ] = col;

					rb.freezeRotation = true;
					rb.useGravity = false;
					rb.velocity = Vector3.zero;
				}
			}
			// Or when the maximum number of particles aren't needed anymore.
			else if ( newCount < oldCount )
			{
				for ( int i = oldCount - 1; i >= newCount; --i )
				{
					UnityEngine.Object.DestroyImmediate( m_Rigidbodies[ i ].gameObject );
				}

				Array.Resize( ref m_Rigidbodies, newCount );
				Array.Resize( ref m_Colliders, newCount );
			}

			// Don't want the rigidbody objects to collide with each other.
			Physics.IgnoreLayerCollision( fluid.layer, fluid.layer, true );
		}

		/// <summary>
		/// Pass status as active or inactive, overwrite particle position and velocity to match rigidbody
		/// position and velocity.
		/// </summary>
		private void OnPreSolve( FluvioTimeStep timeStep )
		{
			if ( m_Rigidbodies == null )
			{
				return;
			}

			int length = Mathf.Min( m_Rigidbodies.Length, fluid.particleCount );
			for ( int i = 0; i < length; ++i )
			{
				Rigidbody rb = m_Rigidbodies[ i ];
				SphereCollider col = m_Colliders[ i ];
				FluidParticle particle = fluid.GetParticle_INTERNAL( i );

				rb.gameObject.SetActive( particle.enabled );
				if ( rb.isKinematic )
				{
					rb.isKinematic = false;
				}
				rb.mass = fluid.particleMass * m_MassModifier;
				rb.interpolation = m_RigidbodyInterpolation;
				col.radius = fluid.smoothingDistance * m_ColliderSizeModifier;
				col.sharedMaterial = m_PhysicMaterial;

				if ( !particle._firstFrame )
				{
					particle._position = rb.position;
					particle._velocity = rb.velocity * timeStep.dt;
					fluid._solver.ApplyPositionAndVelocityConstraints( ref particle );

					fluid.SetParticle_INTERNAL( ref particle, i );
				}
			}
		}

		/// <summary>
		/// Get new position and velocity from Fluid and overwrite them into the rigidbody.
		/// </summary>
		private void OnPostSolve( FluvioTimeStep timeStep)
		{
			if ( m_Rigidbodies == null )
			{
				return;
			}

			int length = Mathf.Min( m_Rigidbodies.Length, fluid.particleCount );
			for ( int i = 0; i < length; ++i )
			{
				Rigidbody rb = m_Rigidbodies[ i ];
				FluidParticle particle = fluid.GetParticle_INTERNAL( i );

				if ( rb.isKinematic )
				{
					rb.isKinematic = false;
				}
				rb.MovePosition( particle._position );
				rb.velocity = particle._velocity * timeStep.inv_dt;
			}
		}

		/// <summary>
		/// Set kinematic and sleep all the rigidbodies if the fluid has been paused.
		/// That way, if the rigidbody is clicked on with the Rigidbody passthrough tool, there will be
		/// extra control over the rigidbody.
		/// </summary>
		private void Update()
		{
			if ( m_Rigidbodies == null )
			{
				return;
			}

			// When the fluid is paused, move the rigidbodies to their particles, set them to kinematic, and sleep them.
			if ( !fluid.isPlaying && !m_Paused )
			{
				m_Paused = true;

				int length = Mathf.Min( m_Rigidbodies.Length, fluid.particleCount );
				for ( int i = 0; i < length; ++i )
				{
					Rigidbody rb = m_Rigidbodies[ i ];
					FluidParticle particle = fluid.GetParticle_INTERNAL( i );

					rb.MovePosition( particle._position );
					rb.velocity = Vector3.zero;
					rb.isKinematic = true;
					rb.Sleep();
				}
			}
			// The fluid is playing again.
			else if ( fluid.isPlaying && m_Paused )
			{
				m_Paused = false;
			}
		}

		/// <summary>
		/// Register the plugin's callbacks when it has been added to a valid Fluid container.
		/// </summary>
		protected override void Initialize()
		{
			fluid.OnAllocation += OnAllocation;
			fluid.OnPreSolve += OnPreSolve;
			fluid.OnPostSolve += OnPostSolve;
		}

		/// <summary>
		/// Get rid of the rigidbody particle game objects.
		/// </summary>
		protected override void OnDestroy()
		{
			if ( m_ParentTransform )
			{
				DestroyImmediate( m_ParentTransform.gameObject );
			}

			if ( fluid )
			{
				// Remove this plugin from the pre and post solver functions.
				fluid.OnAllocation -= OnAllocation;
				fluid.OnPreSolve -= OnPreSolve;
				fluid.OnPostSolve -= OnPostSolve;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// Controls how big the particle's main collider is. This determines how far away the rigidbody object starts to
		/// interact with objects. Larger is farther away. Connected to the smoothing distance on the Fluid object.
		/// </summary>
		public float colliderSizeModifier
		{
			get{ return m_ColliderSizeModifier; }
			set{ m_ColliderSizeModifier = value; }
		}

		/// <summary>
		/// Controls the mass on the rigidbody object. Larger is more mass.
		/// </summary>
		public float massModifier
		{
			get{ return m_MassModifier; }
			set{ m_MassModifier = value; }
		}

		/// <summary>
		/// Controls the interpolation of the rigidbody object. Smoother is more expensive.
		/// </summary>
		public RigidbodyInterpolation rigidbodyInterpolation
		{
			get{ return m_RigidbodyInterpolation; }
			set{ m_RigidbodyInterpolation = value; }
		}

		/// <summary>
		/// Lets you add and tweak a physic material that can modify the physics of the rigidbody object.
		/// Stickier is heavier, slippier is lighter.
		/// </summary>
		public PhysicMaterial physicMaterial
		{
			get{ return m_PhysicMaterial; }
			set{ m_PhysicMaterial = value; }
		}
		
		/// <summary>
		/// Array of all Rigidbody objects that get moved around.
		/// Returns an empty array when no rigidbodies have been allocated.
		/// </summary>
		public Rigidbody[] rigidbodies
		{
			get{ return m_Rigidbodies ?? m_EmptyRigidbodyArray; }
		}
	}
}
