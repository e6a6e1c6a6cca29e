/*
 * Owns a fixed pool of particle structs and steps it once per fixed update. While playing,
 * emitters first fill free slots. Particle renderers then sync their physics particles, the solver
 * runs its iterations while playing, and renderers read the results. Slots are structs in a list,
 * so every change is read, changed and written back to its index; each slot's _proxyID is its
 * index and also serves as its broad-phase ID. Awake builds the solver and broad phase and Start
 * allocates the pool, so FixedUpdate does nothing before Start.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using BrireTix.Fluvio.Attractors;
using BrireTix.Fluvio.BroadPhase;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.Fluvio.Plugins;
using BrireTix.Fluvio.Solvers;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio
{
	/// <summary>
	/// The fluid container: holds the particle pool and its settings, and runs the solver step
	/// with its emitters, attractors and plugins.
	/// </summary>
	[AddComponentMenu( "Fluvio/Fluid" )]
	[FluvioDocumentationName( "BrireTix.Fluvio.Fluid" )]
	public sealed class Fluid : FluvioBase, IResettable
	{
		[SerializeField] private int m_MaxParticles = 1000;
		[SerializeField] private float m_SmoothingDistance = 0.2f;
		[SerializeField] private float m_ParticleMass = 1f;
		[SerializeField] private float m_GasConstant = 0.001f;
		[SerializeField] private float m_InitialDensity = 10f;
		[SerializeField] private float m_MinimumDensity = 5f;
		[SerializeField] private float m_Viscosity = 0.5f;
		[SerializeField] private float m_Damping = 0.5f;
		[SerializeField] private float m_VelocityLimit = 0.5f;
		[SerializeField] private float m_VelocityDampen = 0.5f;
		[SerializeField] private int m_MaxInteractions = 32;
		[SerializeField] private float m_SimulationScale = 1f;
		[SerializeField] private FluidAxes m_Dimensions = FluidAxes.XYZ;
		[SerializeField] private Vector3 m_InteractiveForce = Vector3.zero;
		/// <summary>
		/// None leaves _broadPhase null, and then every broad-phase call below is skipped.
		/// </summary>
		[SerializeField] private FluidBroadPhaseType m_BroadPhaseType = FluidBroadPhaseType.None;
		[SerializeField] private int m_SolverIterations = 1;
		[SerializeField] private Material m_SharedMaterial;
		[SerializeField] private bool m_IsPlaying = true;

		private readonly List<FluidAttractor> m_Attractors = new List<FluidAttractor>();
		private readonly List<FluidPlugin> m_Plugins = new List<FluidPlugin>();
		private readonly List<FluidEmitter> m_Emitters = new List<FluidEmitter>();
		/// <summary>
		/// Set by the first Allocate. It gates FixedUpdate and the reallocation in the maxParticles
		/// setter.
		/// </summary>
		private bool m_Allocated;

		/// <summary>
		/// Slot i holds _proxyID i, which is set when the slot is created and removed from the end.
		/// </summary>
		internal List<FluidParticle> _particles = new List<FluidParticle>();
		internal IFluidSolver _solver;
		internal IFluidBroadPhase _broadPhase;
		internal double _neighborSearchTime;
		internal double _densityAndPressureTime;
		internal double _sphTime;

		public event SolverDelegate OnPreSolve;
		public event SolverDelegate OnPostSolve;
		public event AllocationDelegate OnAllocation;
		public event ResetDelegate OnResetObject;
		public event FluidEmissionCallback OnFluidEmission;

		private void Awake()
		{
			_solver = new SPHSimulationSolver( this );
			// _particles is still empty here, so the broad phase starts with no slots and Allocate
			// sizes it later.
			CreateBroadPhase();
		}

		/// <summary>
		/// The pool is allocated after the components of the scene have enabled, so their
		/// OnAllocation handlers are registered.
		/// </summary>
		private void Start()
		{
			Allocate();
		}

		private void OnDestroy()
		{
			if ( _broadPhase != null )
			{
				_broadPhase.Dispose();
				_broadPhase = null;
			}
		}

		private void FixedUpdate()
		{
			if ( !m_Allocated )
			{
				return;
			}

			FluvioTimeStep timeStep = new FluvioTimeStep( Time.fixedDeltaTime, m_SolverIterations );

			if ( m_IsPlaying )
			{
				for ( int i = 0; i < m_Emitters.Count; ++i )
				{
					// Every emitter gets the same time step, and the event fires only for an
					// emitter that spawned at least one particle.
					int count = m_Emitters[ i ].Emit_INTERNAL_CALL( ref timeStep );
					if ( ( count > 0 ) && ( OnFluidEmission != null ) )
					{
						OnFluidEmission( m_Emitters[ i ], count );
					}
				}
			}

			// Renderers pause and resume their systems themselves, so they run while paused too.
			for ( int i = 0; i < m_Plugins.Count; ++i )
			{
				FluidParticleRenderer renderer = m_Plugins[ i ] as FluidParticleRenderer;
				if ( renderer )
				{
					renderer.UpdatePhysicsParticles_INTERNAL_CALL( ref timeStep );
				}
			}

			if ( m_IsPlaying )
			{
				Solve( ref timeStep );
			}

			for ( int i = 0; i < m_Plugins.Count; ++i )
			{
				FluidParticleRenderer renderer = m_Plugins[ i ] as FluidParticleRenderer;
				if ( renderer )
				{
					renderer.UpdateRenderParticles_INTERNAL_CALL( ref timeStep );
				}
			}
		}

		private void Solve( ref FluvioTimeStep timeStep )
		{
			if ( OnPreSolve != null )
			{
				OnPreSolve( timeStep );
			}

			_solver.Synchronize();
			_solver.StartSolverFrame( ref timeStep );

			// Gravity is read once per step and shared by all iterations.
			Vector3 gravity = Physics.gravity;
			// Each iteration clears forces and lets the attractors add theirs. The grid is then
			// refiled, if dirty, just before FindNeighbors, so the neighbor search sees current
			// cells.
			for ( int iteration = 0; iteration < m_SolverIterations; ++iteration )
			{
				_solver.ClearForces();

				for ( int i = 0; i < m_Attractors.Count; ++i )
				{
					m_Attractors[ i ].UpdateAttractor( ref timeStep );
				}

				if ( ( _broadPhase != null ) && _broadPhase.isDirty )
				{
					_broadPhase.Rebalance();
				}

				_solver.FindNeighbors();
				_solver.Solve( ref timeStep );
				_solver.IntegrateVelocities( ref timeStep, ref gravity );
			}

			if ( OnPostSolve != null )
			{
				OnPostSolve( timeStep );
			}
		}

		/// <summary>
		/// Allocates the pool to maxParticles slots, keeping the particles that still fit.
		/// </summary>
		private void Allocate()
		{
			// Zero on the first call, so OnAllocation then reports growth from an empty pool.
			int oldCount = m_Allocated ? _particles.Count : 0;
			m_Allocated = true;

			// Shrinking despawns the tail slots first so their proxies leave the broad phase. For
			// example, going from 1000 to 600 despawns slots 999 down to 600 and reports (1000,
			// 600).
			for ( int i = _particles.Count - 1; i >= m_MaxParticles; --i )
			{
				DespawnParticle( _particles[ i ] );
				_particles.RemoveAt( i );
			}

			while ( _particles.Count < m_MaxParticles )
			{
				// New slots are disabled by default, carry their own index as _proxyID and get a
				// fresh neighbor list.
				FluidParticle particle = new FluidParticle();
				particle._proxyID = _particles.Count;
				particle._fluid = this;
				particle._neighbors = CreateNeighbors();
				_particles.Add( particle );
			}

			if ( _broadPhase != null )
			{
				_broadPhase.SetCapacity( m_MaxParticles );
			}

			if ( OnAllocation != null )
			{
				OnAllocation( oldCount, m_MaxParticles );
			}
		}

		private int[] CreateNeighbors()
		{
			// Entries start at -1, the same value SpawnParticle resets them to. A maxInteractions
			// of 0 gives an empty list.
			int[] neighbors = new int[ m_MaxInteractions ];
			for ( int i = 0; i < neighbors.Length; ++i )
			{
				neighbors[ i ] = -1;
			}
			return neighbors;
		}

		private void CreateBroadPhase()
		{
			// The old broad phase is disposed before any new one is built, so switching to None
			// drops it.
			if ( _broadPhase != null )
			{
				_broadPhase.Dispose();
				_broadPhase = null;
			}

			if ( m_BroadPhaseType == FluidBroadPhaseType.IndexGrid )
			{
				_broadPhase = new IndexGrid();
				_broadPhase.Initialize( this );
				_broadPhase.SetCapacity( _particles.Count );
				// Proxy IDs are handed out lowest first, so each proxy gets its particle's index once
				// every slot is added; the slots that are not enabled are removed after.
				for ( int i = 0; i < _particles.Count; ++i )
				{
					FluidParticle particle = _particles[ i ];
					_broadPhase.AddProxy( ref particle._position );
				}
				for ( int i = 0; i < _particles.Count; ++i )
				{
					if ( !_particles[ i ]._enabled )
					{
						_broadPhase.RemoveProxy( i );
					}
				}
			}
		}

		/// <summary>
		/// Internal - Called by emitters. Places a particle in the first free slot; false when
		/// the pool is full.
		/// </summary>
		internal bool SpawnParticle_INTERNAL( FluidEmitter emitter, Vector3 position, Vector3 velocity, float life, bool timed )
		{
			// A linear scan where the first disabled slot wins, so spawns fill the lowest free
			// indices.
			for ( int i = 0; i < _particles.Count; ++i )
			{
				FluidParticle particle = _particles[ i ];
				if ( particle._enabled )
				{
					continue;
				}

				particle._enabled = true;
				particle._position = position;
				particle._velocity = velocity;
				particle._force = Vector3.zero;
				particle._mass = m_ParticleMass;
				particle._invMass = 1f / m_ParticleMass;
				particle._density = m_InitialDensity;
				particle._pressure = 0f;
				particle._timed = timed;
				particle._particleLife = life;
				particle._startLife = life;
				particle._firstFrame = true;
				particle._renderFrame = 0;
				particle._lastQuery = -1;
				particle._emitter = emitter;
				for ( int n = 0; n < particle._neighbors.Length; ++n )
				{
					particle._neighbors[ n ] = -1;
				}
				// Constraints run before the proxy is added, so the grid files the constrained
				// position.
				_solver.ApplyPositionAndVelocityConstraints( ref particle );

				if ( _broadPhase != null )
				{
					// The ID the grid returns is not kept. The grid hands out its lowest free ID,
					// which lines up with slot i while its live IDs match the enabled slots.
					_broadPhase.AddProxy( ref particle._position );
				}

				// The loop variable is a copy of the struct, so without this write the spawn would
				// be lost.
				_particles[ i ] = particle;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Removes a particle from the simulation at once.
		/// </summary>
		public void DespawnParticle( FluidParticle particle )
		{
			// Reads the live slot by _proxyID, so a stale copy passed in still acts on the current
			// state. A slot that is already disabled is left alone.
			FluidParticle current = _particles[ particle._proxyID ];
			if ( !current._enabled )
			{
				return;
			}

			current._enabled = false;
			current._velocity = Vector3.zero;
			if ( _broadPhase != null )
			{
				_broadPhase.RemoveProxy( current._proxyID );
			}
			// Written back by the slot's own index because the struct was copied.
			_particles[ current._proxyID ] = current;
		}

		/// <summary>
		/// Removes a particle after the given delay, in seconds.
		/// </summary>
		public void DespawnParticle( FluidParticle particle, float delay )
		{
			FluidParticle current = _particles[ particle._proxyID ];
			if ( !current._enabled )
			{
				return;
			}

			current._timed = true;
			// Min keeps the earlier end: a remaining life of 3 with delay 0.1 becomes 0.1, while a
			// delay of 5 keeps 3.
			current._particleLife = Mathf.Min( current._particleLife, delay );
			_particles[ current._proxyID ] = current;
		}

		internal FluidParticle GetParticle_INTERNAL( int index )
		{
			return _particles[ index ];
		}

		internal void SetParticle_INTERNAL( ref FluidParticle particle, int index )
		{
			_particles[ index ] = particle;
		}

		/// <summary>
		/// Copies every particle slot into the array, resizing it to particleCount.
		/// </summary>
		public void GetParticles( ref FluidParticle[] particles )
		{
			// Disabled slots are copied too, so callers must check enabled on each.
			Array.Resize( ref particles, _particles.Count );
			_particles.CopyTo( particles );
		}

		public void Play()
		{
			m_IsPlaying = true;
		}

		public void Pause()
		{
			m_IsPlaying = false;
		}

		/// <summary>
		/// Removes every particle.
		/// </summary>
		public void ResetObject()
		{
			for ( int i = 0; i < _particles.Count; ++i )
			{
				// Despawning removes each live proxy before the broad phase clears itself.
				DespawnParticle( _particles[ i ] );
			}

			if ( _broadPhase != null )
			{
				_broadPhase.ResetObject();
			}

			if ( OnResetObject != null )
			{
				OnResetObject( this );
			}
		}

		/// <summary>
		/// Draws the broad phase, when there is one.
		/// </summary>
		public int DrawDebug( Camera camera )
		{
			return _broadPhase != null ? _broadPhase.DrawDebug( camera ) : 0;
		}

		#region Registries
		internal int AddAttractor_INTERNAL_CALL( FluidAttractor attractor )
		{
			return Add( m_Attractors, attractor );
		}

		public int AddAttractor( FluidAttractor attractor )
		{
			return AddAttractor_INTERNAL_CALL( attractor );
		}

		public void RemoveAttractor( FluidAttractor attractor )
		{
			m_Attractors.Remove( attractor );
		}

		internal int AddPlugin_INTERNAL_CALL( FluidPlugin plugin )
		{
			return Add( m_Plugins, plugin );
		}

		public int AddPlugin( FluidPlugin plugin )
		{
			return AddPlugin_INTERNAL_CALL( plugin );
		}

		public void RemovePlugin( FluidPlugin plugin )
		{
			m_Plugins.Remove( plugin );
		}

		/// <summary>
		/// The first live plugin of type T in registration order, or null.
		/// </summary>
		public T GetPlugin<T>() where T : FluidPlugin
		{
			for ( int i = 0; i < m_Plugins.Count; ++i )
			{
				FluidPlugin plugin = m_Plugins[ i ];
				if ( plugin && ( plugin is T ) )
				{
					return ( T )plugin;
				}
			}
			return null;
		}

		internal int AddEmitter_INTERNAL_CALL( FluidEmitter emitter )
		{
			return Add( m_Emitters, emitter );
		}

		public int AddEmitter( FluidEmitter emitter )
		{
			return AddEmitter_INTERNAL_CALL( emitter );
		}

		public void RemoveEmitter( FluidEmitter emitter )
		{
			m_Emitters.Remove( emitter );
		}

		private static int Add<T>( List<T> list, T item )
		{
			// An item already present is not added again; its existing index is returned. Removing
			// an item shifts the indices of those after it.
			int index = list.IndexOf( item );
			if ( index == -1 )
			{
				list.Add( item );
				index = list.Count - 1;
			}
			return index;
		}
		#endregion registries

		#region Properties
		public IEnumerable<FluidEmitter> emitters
		{
			get{ return m_Emitters; }
		}

		/// <summary>
		/// The number of particle slots allocated.
		/// </summary>
		public int particleCount
		{
			get{ return _particles.Count; }
		}

		/// <summary>
		/// The number of particles in the simulation.
		/// </summary>
		public int activeParticleCount
		{
			get
			{
				// Scans every slot on each call.
				int count = 0;
				for ( int i = 0; i < _particles.Count; ++i )
				{
					if ( _particles[ i ]._enabled )
					{
						++count;
					}
				}
				return count;
			}
		}

		public bool isPlaying
		{
			get{ return m_IsPlaying; }
		}

		public int layer
		{
			get{ return gameObject.layer; }
		}

		/// <summary>
		/// The size of the particle pool; changing it reallocates the pool.
		/// </summary>
		public int maxParticles
		{
			get{ return m_MaxParticles; }
			set
			{
				// Negative sizes clamp to 0. Before Start only the field changes, and Start
				// allocates with it.
				if ( m_MaxParticles != value )
				{
					m_MaxParticles = Mathf.Max( 0, value );
					if ( m_Allocated )
					{
						Allocate();
					}
				}
			}
		}

		public float smoothingDistance
		{
			get{ return m_SmoothingDistance; }
			set
			{
				m_SmoothingDistance = value;
				if ( _solver != null )
				{
					// The index grid reads the new distance only at its next Rebalance, which runs
					// while it is dirty.
					_solver.SetCellSpace( this );
				}
			}
		}

		public float particleMass
		{
			get{ return m_ParticleMass; }
			set{ m_ParticleMass = value; }
		}

		public float gasConstant
		{
			get{ return m_GasConstant; }
			set{ m_GasConstant = value; }
		}

		public float initialDensity
		{
			get{ return m_InitialDensity; }
			set{ m_InitialDensity = value; }
		}

		public float minimumDensity
		{
			get{ return m_MinimumDensity; }
			set{ m_MinimumDensity = value; }
		}

		public float viscosity
		{
			get{ return m_Viscosity; }
			set{ m_Viscosity = value; }
		}

		public float damping
		{
			get{ return m_Damping; }
			set{ m_Damping = value; }
		}

		/// <summary>
		/// The speed, per solver step, above which velocities are damped.
		/// </summary>
		public float velocityLimit
		{
			get{ return m_VelocityLimit; }
			set{ m_VelocityLimit = value; }
		}

		public float velocityDampen
		{
			get{ return m_VelocityDampen; }
			set{ m_VelocityDampen = value; }
		}

		/// <summary>
		/// The length of each particle's neighbor list.
		/// </summary>
		public int maxInteractions
		{
			get{ return m_MaxInteractions; }
			set
			{
				m_MaxInteractions = Mathf.Max( 0, value );
				// Every slot's neighbor list is rebuilt at the new length and its last query
				// reset, which drops neighbors already found.
				for ( int i = 0; i < _particles.Count; ++i )
				{
					FluidParticle particle = _particles[ i ];
					particle._neighbors = CreateNeighbors();
					particle._lastQuery = -1;
					_particles[ i ] = particle;
				}
			}
		}

		public float simulationScale
		{
			get{ return m_SimulationScale; }
			set{ m_SimulationScale = value; }
		}

		public FluidAxes dimensions
		{
			get{ return m_Dimensions; }
			set{ m_Dimensions = value; }
		}

		public Vector3 interactiveForce
		{
			get{ return m_InteractiveForce; }
			set{ m_InteractiveForce = value; }
		}

		public FluidBroadPhaseType broadPhaseType
		{
			get{ return m_BroadPhaseType; }
			set
			{
				if ( m_BroadPhaseType != value )
				{
					m_BroadPhaseType = value;
					// Before Awake there is no solver yet, and Awake builds the broad phase
					// itself.
					if ( _solver != null )
					{
						CreateBroadPhase();
					}
				}
			}
		}

		/// <summary>
		/// Solver iterations per step.
		/// </summary>
		public int solverIterations
		{
			get{ return m_SolverIterations; }
			// Clamped to at least one iteration.
			set{ m_SolverIterations = Mathf.Max( 1, value ); }
		}

		public Material sharedMaterial
		{
			get{ return m_SharedMaterial; }
			set{ m_SharedMaterial = value; }
		}
		#endregion properties
	}
}
