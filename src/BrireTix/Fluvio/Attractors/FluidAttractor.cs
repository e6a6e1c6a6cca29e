namespace BrireTix.Fluvio.Attractors
{
	using UnityEngine;
	using System;
	using System.Collections.Generic;
	using BrireTix.Fluvio.ObjectModel;
	using BrireTix.FluvioInternal;

	public abstract class FluidAttractor : FluvioBase, IFluidObject
	{
		[SerializeField]
		private Fluid m_Fluid;

		// Particle Data

		[HideInInspector]
		[SerializeField]
		protected Vector3[] _pointTable;

		private bool m_Initialized = false;

		internal List<FluidParticle> _particles = new List<FluidParticle>(100);
		internal int _particleCount = 0;
		internal List<FluidParticle> _lastParticles = new List<FluidParticle>(100);

		[SerializeField] private int m_MaxParticles = 100;
		[SerializeField] private float m_MaxParticleDistance = 10f;
		[SerializeField] private float m_AttractionForce = 400f;
		[SerializeField] private float m_VelocityMultiplier = 0.9f;
		[SerializeField] private bool m_PauseParticleLife = true;

		internal int _attractorID = -1;

		private void Reset ()
		{
			FluvioHelpers.FindLikelyParentFluid (m_Fluid, this, "FluidAttractor");
		}

		private void OnEnable ()
		{
			// Register with the parent fluid if required
			if (_attractorID == -1 && m_Fluid) {
				_attractorID = m_Fluid.AddAttractor_INTERNAL_CALL (this);
			}

			// If we haven't initialized, and this attractor had a parent fluid...
			if (m_Initialized)
				return;

			// Find the parent fluid
			if (FluvioHelpers.FindLikelyParentFluid (m_Fluid, this, "FluidAttractor")) {
				Initialize ();
				m_Initialized = true;
			}
		}

		private void OnDestroy ()
		{
			// Remove from the parent fluid (if registered and currently attached)
			if (m_Fluid && _attractorID != -1)
				m_Fluid.RemoveAttractor (this);
		}

		/// <summary>
		/// Internal - Called by the parent Fluid. Do not use.
		/// </summary>
		internal void UpdateAttractor (ref FluvioTimeStep timeStep)
		{
			// If this attractor is disabled, continue on
			if (!enabled || !gameObject.active)
				return;

			FluidParticle p, np;
			int proxyID;

			// If we're pausing particle life, loop through cached particles
			if (m_PauseParticleLife) {
				for (int index = 0; index < _particleCount; ++index) {
					p = _particles [index];
					proxyID = p._proxyID;
					if (proxyID >= 0 && proxyID < m_Fluid._particles.Count) {
						np = m_Fluid._particles [proxyID];
						if (np.enabled) { 
							np._timed = ((np.emitter.particleLife > 0f) || (np.emitter.particleLifeJitter != 0)) && (np.emitter.particleLife < float.PositiveInfinity);
							_particles [index] = np;
							m_Fluid._particles [np._proxyID] = np;
						}
					}
				}
			}

			// Do particle life calculations and track particles that were attracted
			_particles.Clear ();
			_particleCount = 0;
			Vector3 localCenter = cachedTransform.InverseTransformPoint (GetAttractorCenter ());
			Vector3 localPos;
			float distanceSqr;
			float maxDistanceSqr = m_MaxParticleDistance * m_MaxParticleDistance;

			for (int index = 0; index < m_Fluid._particles.Count; ++index) {
				p = m_Fluid._particles [index];

				if (_particleCount >= m_MaxParticles)
					break;

				if (!p.enabled)
					continue;

				localPos = cachedTransform.InverseTransformPoint (p._position);
			
				distanceSqr = (localPos - localCenter).sqrMagnitude;

				// If not in the attractors roaming area, move on
				if (distanceSqr > maxDistanceSqr)
					continue;

				// Disable timing while held; it is restored at the start of the next update
				if (m_PauseParticleLife) {
					p._timed = false;
					m_Fluid._particles [index] = p;
				}

				// Particle is attracted, track to index
				_particles.Add (p);
				_particleCount++;
			}

			// Force particles in the attractor
			for (int index = 0; index < _particleCount; ++index) {
				p = _particles [index];

				// Get world position of the closest attraction point
				Vector3 worldPos = GetAttractorPosition (p._proxyID % m_MaxParticles);

				// Set particle position, apply force
				p.AddForce ((worldPos - p.position).normalized * m_AttractionForce);
				p._velocity *= m_VelocityMultiplier;

				// Update main list
				m_Fluid._particles [p._proxyID] = p;
			}

			// Update last particle list
			_lastParticles.Clear ();
			_lastParticles.AddRange (_particles);
		}

		protected virtual Vector3 GetAttractorPosition (int index)
		{
			if (_pointTable == null)
				return GetAttractorCenter ();

			index = Mathf.Min (_pointTable.Length - 1, index);

			return cachedTransform.TransformPoint (_pointTable [index]);
		}

		protected virtual void Initialize ()
		{
			ResetPointTable ();
		}

		public virtual void ResetPointTable ()
		{
			Array.Resize (ref _pointTable, m_MaxParticles);
		}

		protected virtual Vector3 GetAttractorCenter ()
		{
			return cachedTransform.position;
		}

		/// <summary>
		/// Gets or sets a reference to the Fluid that this attractor will attract particles from.
		/// </summary>
		public Fluid fluid {
			get { return m_Fluid; }
			set {
				// Remove from old fluid
				if (m_Fluid != null) {
					m_Fluid.RemoveAttractor (this);
					_attractorID = -1;
				}

				// If we're being assigned a new value...
				if (value != null) {
					// Add attractor and assign ID
					_attractorID = value.AddAttractor (this);
				}

				// Assign new value, null when detached
				m_Fluid = value;
			}
		}

		public FluidParticle[] particles {
			get {
				FluidParticle[] result = new FluidParticle[_particleCount];
				_particles.CopyTo (result);
				return result;
			}
		}

		public void GetParticles (ref FluidParticle[] particles)
		{
			Array.Resize (ref particles, _particleCount);
			GetParticles (particles);
		}

		public int GetParticles (FluidParticle[] particles)
		{
			if (particles == null)
				throw new System.ArgumentNullException ("particles");
		
			int count = Mathf.Min (_particleCount, particles.Length);
		
			for (int index = 0; index < count; ++index) {
				particles [index] = _particles [index];
			}
		
			return count;
		}

		/// <summary>
		/// Gets or sets the maximum amount of particles the attractor can handle. This can impact performance.
		/// </summary>
		public int maxParticles {
			get{ return m_MaxParticles; }
			set{ 
				if (m_MaxParticles != value)
				{
					m_MaxParticles = value;
					ResetPointTable ();
				}
			}
		}

		public float maxParticleDistance {
			get{ return m_MaxParticleDistance; }
			set{ m_MaxParticleDistance = value; }
		}

		public float attractionForce {
			get{ return m_AttractionForce; }
			set{ m_AttractionForce = value; }
		}

		public float velocityMultiplier {
			get{ return m_VelocityMultiplier; }
			set{ m_VelocityMultiplier = value; }
		}

		public bool pauseParticleLife {
			get{ return m_PauseParticleLife; }
			set{ m_PauseParticleLife = value; }
		}

		public bool fullCapacity {
			get{ return _particleCount >= m_MaxParticles; }
		}

		public int particleCount {
			get{ return _particleCount; }
		}

		public Vector3 attractorCenter {
			get{ return GetAttractorCenter (); }
		}
	}
}
