using UnityEngine;

using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Emitters
{
	/// <summary>
	/// Base class for all emitters: spawns particles into its Fluid's free slots.
	/// </summary>
	public abstract class FluidEmitter : FluvioBase, IFluidObject
	{
		[SerializeField] private Fluid m_Fluid;
		[SerializeField] private float m_EmissionRate = 100f;
		[SerializeField] private float m_ParticleLife = Mathf.Infinity;
		[SerializeField] private float m_ParticleLifeJitter;
		[SerializeField] private float m_MaxParticleDistance = Mathf.Infinity;
		[SerializeField] private float m_ForceMultiplier = 1f;

		private bool m_Initialized;
		private float m_EmissionTimer;
		internal int _emitterID = -1;

		/// <summary>
		/// Reset is called when the user hits the Reset button in the Inspector's
		/// context menu or when adding the component the first time.
		/// </summary>
		private void Reset()
		{
			FluvioHelpers.FindLikelyParentFluid( m_Fluid, this, "FluidEmitter" );
		}

		/// <summary>
		/// Any class derived from FluidEmitter and defining OnEnable should call this base method.
		/// </summary>
		protected virtual void OnEnable()
		{
			if ( ( _emitterID == -1 ) && ( m_Fluid ) )
			{
				_emitterID = m_Fluid.AddEmitter_INTERNAL_CALL( this );
			}

			if ( m_Initialized )
			{
				return;
			}

			// Look for a valid Fluid Container in the assignment and parent chain.
			if ( FluvioHelpers.FindLikelyParentFluid( m_Fluid, this, "FluidEmitter" ) )
			{
				Initialize();
				m_Initialized = true;
			}
		}

		/// <summary>
		/// Any class derived from FluidEmitter and defining OnDestroy should call this base method.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if ( ( m_Fluid ) && ( _emitterID != -1 ) )
			{
				m_Fluid.RemoveEmitter( this );
			}
		}

		/// <summary>
		/// Internal - Called by the parent Fluid. Spawns the particles due in this step and
		/// answers how many it spawned.
		/// </summary>
		internal int Emit_INTERNAL_CALL( ref FluvioTimeStep timeStep )
		{
			if ( !isEmitting )
			{
				m_EmissionTimer = 0f;
				return 0;
			}

			m_EmissionTimer += m_EmissionRate * timeStep.dt;
			int due = ( int )m_EmissionTimer;
			m_EmissionTimer -= due;

			int count = 0;
			for ( ; count < due; ++count )
			{
				float life = m_ParticleLife + Random.Range( -m_ParticleLifeJitter, m_ParticleLifeJitter );
				bool timed = ( ( m_ParticleLife > 0f ) || ( m_ParticleLifeJitter != 0 ) ) && ( m_ParticleLife < float.PositiveInfinity );

				// Emit forces are in units per second; particles hold their velocity per step.
				if ( !m_Fluid.SpawnParticle_INTERNAL( this, ChangeEmitPosition(), ChangeEmitForce() * timeStep.dt, life, timed ) )
				{
					break;
				}
			}

			return count;
		}

		/// <summary>
		/// Override to perform any one-time initialization operations.
		/// </summary>
		protected virtual void Initialize()
		{
		}

		/// <summary>
		/// Returns the world position of the next particle to emit.
		/// </summary>
		protected abstract Vector3 ChangeEmitPosition();

		/// <summary>
		/// Returns the world start velocity, in units per second, of the next particle to emit.
		/// </summary>
		protected abstract Vector3 ChangeEmitForce();

		protected virtual Vector3 GetEmissionCenter()
		{
			return cachedTransform.position;
		}

		/// <summary>
		/// The Fluid object that this emitter is assigned.
		/// </summary>
		public Fluid fluid
		{
			get{ return m_Fluid; }
			set
			{
				if ( m_Fluid != null )
				{
					// Unregister the emitter from the Fluid container.
					m_Fluid.RemoveEmitter( this );
					_emitterID = -1;
				}

				if ( value != null )
				{
					_emitterID = value.AddEmitter( this );
				}

				m_Fluid = value;
			}
		}

		/// <summary>
		/// Particles emitted per second.
		/// </summary>
		public float emissionRate
		{
			get{ return m_EmissionRate; }
			set{ m_EmissionRate = value; }
		}

		/// <summary>
		/// Seconds a particle lives; infinite by default.
		/// </summary>
		public float particleLife
		{
			get{ return m_ParticleLife; }
			set{ m_ParticleLife = value; }
		}

		public float particleLifeJitter
		{
			get{ return m_ParticleLifeJitter; }
			set{ m_ParticleLifeJitter = value; }
		}

		/// <summary>
		/// Particles farther than this from the emitter are removed; infinite by default.
		/// </summary>
		public float maxParticleDistance
		{
			get{ return m_MaxParticleDistance; }
			set{ m_MaxParticleDistance = value; }
		}

		public float forceMultiplier
		{
			get{ return m_ForceMultiplier; }
			set{ m_ForceMultiplier = value; }
		}

		/// <summary>
		/// True while the emitter is enabled, active, has an emission rate and its Fluid plays.
		/// </summary>
		public bool isEmitting
		{
			get
			{
				return enabled && gameObject.active && ( m_EmissionRate > 0f ) && ( m_Fluid ) && m_Fluid.isPlaying;
			}
		}

		public Vector3 emissionCenter
		{
			get{ return GetEmissionCenter(); }
		}
	}
}
