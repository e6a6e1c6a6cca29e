using System;

using UnityEngine;

using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Solvers
{
	/// <summary>
	/// Main Fluid solver. Based on fluid physics with added fudges for smoothing problems out.
	/// Accounts for particle collision, balance, attraction, and velocity sharing.
	/// </summary>
	internal sealed class SPHSimulationSolver : IFluidTreeQueryCallback, IFluidSolver
	{
		private Fluid m_Fluid;

		private float m_CellSpace;
		private float m_CellSpace2;
		private float m_CellSpace2Sq;
		private float m_MinDistance;
		private float m_MinDistanceSq;
		private SmoothingKernel m_GeneralKernel;
		private SmoothingKernel m_PressureKernel;
		private SmoothingKernel m_ViscosityKernel;

		private FluidParticle m_QueryParticle;
		private int m_QueryCount;

		/// <summary>
		/// Returns or sets whether the solver is enabled.
		/// </summary>
		public bool enabled{ get; set; }

		/// <summary>
		/// Creates the Fluid solver from the specified Fluid container.
		/// </summary>
		public SPHSimulationSolver( Fluid fluid )
		{
			m_Fluid = fluid;
			SetCellSpace( fluid );

			enabled = true;
		}

		/// <summary>
		/// Initializes smoothing kernels with specified kernel size.
		/// </summary>
		public void SetCellSpace( Fluid fluid )
		{
			m_CellSpace = fluid.smoothingDistance;
			m_CellSpace2 = m_CellSpace * 2f;
			m_CellSpace2Sq = m_CellSpace2 * m_CellSpace2;

			m_MinDistance = 0.5f * m_CellSpace;
			m_MinDistanceSq = m_MinDistance * m_MinDistance;

			if ( m_GeneralKernel == null )
			{
				m_GeneralKernel = new Poly6Kernel( fluid.smoothingDistance );
				m_PressureKernel = new SpikyKernel( fluid.smoothingDistance );
				m_ViscosityKernel = new ViscosityKernel( fluid.smoothingDistance );
			}
			else
			{
				m_GeneralKernel.Initialize( m_CellSpace );
				m_PressureKernel.Initialize( m_CellSpace );
				m_ViscosityKernel.Initialize( m_CellSpace );
			}
		}

		/// <summary>
		/// Clears the applied forces on the particles.
		/// </summary>
		public void ClearForces()
		{
			// Reset force acting on each point.
			for ( int index = 0; index < m_Fluid._particles.Count; ++index )
			{
				FluidParticle particle = m_Fluid._particles[ index ];
				particle._force = Vector3.zero;
				m_Fluid._particles[ index ] = particle;
			}
		}

		/// <summary>
		/// Synchronize the fluid's broadphase.
		/// </summary>
		public void Synchronize()
		{
			for ( int i = 0; i < m_Fluid._particles.Count; ++i )
			{
				m_Fluid._particles[ i ].SynchronizeProxy();
			}
		}

		/// <summary>
		/// Start a pre-emptive strike to take care of very fast moving particles,
		/// that should be removed, or active/inactive.
		/// </summary>
		/// <param name="timeStep">The time step information.</param>
		public void StartSolverFrame( ref FluvioTimeStep timeStep )
		{
			PreSolve( ref timeStep );
		}

		/// <summary>
		/// Perform the neighbor search for particles to know what particles can affect them.
		/// </summary>
		public void FindNeighbors()
		{
			if ( !enabled )
			{
				return;
			}

			FindNeighborsInternal();

			m_Fluid._neighborSearchTime = FluidProfiler.StopwatchTime();
		}

		/// <summary>
		/// Calculate all the SPH values for all the particles, and solve part by part.
		/// </summary>
		public void Solve( ref FluvioTimeStep timeStep )
		{
			if ( !enabled )
			{
				return;
			}

			m_Fluid._densityAndPressureTime = 0.0;
			m_Fluid._sphTime = 0.0;

			CalculateDensityAndPressure();
			m_Fluid._densityAndPressureTime = FluidProfiler.StopwatchTime();

			CalculateForces( ref timeStep );
			m_Fluid._sphTime = FluidProfiler.StopwatchTime();
		}

		/// <summary>
		/// Callback function from the broadphase query, adds particles to the neighbor list
		/// if they are close enough.
		/// </summary>
		bool IFluidTreeQueryCallback.FluidTreeQueryCallback( int particleProxyID )
		{
			if ( m_QueryParticle._proxyID == particleProxyID )
			{
				return true;
			}

			if ( m_QueryCount >= m_QueryParticle._neighbors.Length )
			{
				return false;
			}
			
			FluidParticle proxyParticle = m_Fluid._particles[ particleProxyID ];
			Vector3 diff = m_QueryParticle._position - proxyParticle._position;
			if ( diff.sqrMagnitude <= m_CellSpace2Sq )
			{
				m_QueryParticle._neighbors[ m_QueryCount++ ] = particleProxyID;
			}

			return true;
		}

		/// <summary>
		/// Perform checks for what particles should be despawned on this frame.
		/// </summary>
		/// <param name="timeStep">The time step information.</param>
		private void PreSolve( ref FluvioTimeStep timeStep )
		{
			for ( int index = 0; index < m_Fluid._particles.Count; ++index )
			{
				FluidParticle particle = m_Fluid._particles[ index ];

				if ( !particle.enabled )
				{
					continue;
				}

				// Get rid of particles that moved too far away from their emitter.
				if ( ( particle._emitter.maxParticleDistance < float.PositiveInfinity ) &&
					( Vector3.Distance( particle._position, particle._emitter.transform.position ) * m_Fluid.simulationScale > 
					particle._emitter.maxParticleDistance ) )
				{
					m_Fluid.DespawnParticle( particle );
				}
				else
				{
					if ( particle._timed )
					{
						particle._particleLife -= timeStep.dt;
						if ( particle._particleLife <= 0.0f )
						{
							m_Fluid.DespawnParticle( m_Fluid._particles[ index ] );
							continue;
						}
					}

					m_Fluid._particles[ index ] = particle;
				}
			}
		}

		/// <summary>
		/// Grabs all the 'neighbors' for a particle.
		/// Neighbors are the particles nearby that can affect the particle simulation.
		/// </summary>
		private void FindNeighborsInternal()
		{
			for ( int index = 0; index < m_Fluid._particles.Count; ++index )
			{
				m_QueryParticle = m_Fluid._particles[ index ];

				if ( !m_QueryParticle.enabled )
				{
					continue;
				}

				if ( m_Fluid._broadPhase != null )
				{
					if ( m_QueryParticle._lastQuery == m_Fluid._broadPhase.version )
					{
						continue;
					}

					m_QueryParticle._lastQuery = m_Fluid._broadPhase.version;
				}

				m_QueryCount = 0;

				if ( m_Fluid._broadPhase != null )
				{
					// Call the Query callback function on all objects that collide with the bounding volume.
					m_Fluid._broadPhase.Query( this, ref m_QueryParticle._position, m_CellSpace2 );

					// Set the rest of the buffer to be 'null' because it is most likely the array is not filled.
					for ( int i = m_QueryCount; i < m_QueryParticle._neighbors.Length; ++i )
					{
						m_QueryParticle._neighbors[ i ] = -1;
					}
				}
				// Without a broadphase, check every other particle directly.
				else
				{
					int i = 0;
					for ( int j = 0; ( j < m_Fluid._particles.Count ) && ( i < m_Fluid.maxInteractions ); ++j )
					{
						if ( ( j == index ) || !m_Fluid._particles[ j ]._enabled )
						{
							continue;
						}

						if ( ( m_QueryParticle._position - m_Fluid._particles[ j ]._position ).sqrMagnitude <=
							m_CellSpace2Sq )
						{
							m_QueryParticle._neighbors[ i++ ] = j;
						}
					}

					// Set the rest of the buffer to be 'null', so no entry of an earlier search stays.
					for ( ; i < m_QueryParticle._neighbors.Length; ++i )
					{
						m_QueryParticle._neighbors[ i ] = -1;
					}
				}

				m_Fluid._particles[ index ] = m_QueryParticle;
			}
		}

		/// <summary>
		/// Calculates the density and pressure for all particles that have been assigned.
		/// </summary>
		private void CalculateDensityAndPressure()
		{
			for ( int index = 0; index < m_Fluid._particles.Count; ++index )
			{
				FluidParticle particle = m_Fluid._particles[ index ];

				if ( !particle.enabled )
				{
					continue;
				}

				float temp = 0f;
				Vector3 diff;
				for ( int n = 0; n < particle._neighbors.Length; ++n )
				{
					if ( particle._neighbors[ n ] == -1 )
					{
						continue;
					}

					FluidParticle curNeighbor = m_Fluid._particles[ particle._neighbors[ n ] ];
					if ( !curNeighbor.enabled )
					{
						continue;
					}

					// Calculate density based on distance between current point and its number of neighbors.
					diff = particle._position - curNeighbor._position;
					temp += particle._mass * m_GeneralKernel.Calculate( ref diff );
				}

				// If the density goes below a minimum, it is raised to that minimum.
				particle._density = Mathf.Max( temp, m_Fluid.minimumDensity );

				// Calculate pressure of particle. If pressure is negative, it is actually attractive.
				particle._pressure = m_Fluid.gasConstant * ( particle._density - m_Fluid.initialDensity );

				m_Fluid._particles[ index ] = particle;
			}
		}

		/// <summary>
		/// Apply several forces based on SPH calculations for density, pressure, and viscosity.
		/// </summary>
		/// <param name="timeStep">The time step information.</param>
		private void CalculateForces( ref FluvioTimeStep timeStep )
		{
			int particleCount = m_Fluid._particles.Count;
			for ( int index = 0; index < particleCount; ++index )
			{
				FluidParticle particle = m_Fluid._particles[ index ];

				if ( !particle.enabled )
				{
					continue;
				}

				if ( particle._firstFrame )
				{
					particle._firstFrame = false;
					m_Fluid._particles[ index ] = particle;
				}
				else
				{
					particle._force += m_Fluid.interactiveForce * timeStep.inv_iter;

					for ( int n = 0; n < particle._neighbors.Length; ++n )
					{
						if ( particle._neighbors[ n ] == -1 )
						{
							continue;
						}

						FluidParticle neighbor = m_Fluid._particles[ particle._neighbors[ n ] ];

						// Skip if the current particle was already been iterated.
						if ( neighbor._proxyID >= index )
						{
							continue;
						}

						if ( !neighbor.enabled )
						{
							continue;
						}

						if ( neighbor._firstFrame )
						{
							neighbor._firstFrame = false;
							m_Fluid._particles[ particle._neighbors[ n ] ] = neighbor;
						}
						else
						{
							SolveSPH( ref particle, ref neighbor );

							m_Fluid._particles[ particle._neighbors[ n ] ] = neighbor;
						}
					} // End neighbor iteration

					m_Fluid._particles[ index ] = particle;
				} // End first frame check
			} // End particle iteration
		}

		/// <summary>
		/// Solves the force interactions between particles for pressure and viscosity.
		/// </summary>
		private void SolveSPH( ref FluidParticle particle, ref FluidParticle neighbor )
		{
			Vector3 diff = particle._position - neighbor._position;
			Vector3 gradient;
			float temp = neighbor._mass * ( particle._pressure + neighbor._pressure ) /
				( 2.0f * neighbor._density );

			gradient = m_PressureKernel.CalculateGradient( ref diff );
			gradient.x *= temp;
			gradient.y *= temp;
			gradient.z *= temp;

			particle._force -= gradient;
			neighbor._force += gradient;

			temp = neighbor._mass * m_ViscosityKernel.CalculateLaplacian( ref diff ) *
				m_Fluid.viscosity * ( 1.0f / neighbor._density );

			gradient = neighbor._velocity - particle._velocity;
			gradient.x *= temp;
			gradient.y *= temp;
			gradient.z *= temp;

			particle._force += gradient;
			neighbor._force -= gradient;
		}

		/// <summary>
		/// Integrates the velocities of the particles and perform some position adjustments to
		/// prevent particle overlap.
		/// </summary>
		/// <param name="timeStep">The time step information.</param>
		/// <param name="gravity">The constant gravity value used for forces.</param>
		public void IntegrateVelocities( ref FluvioTimeStep timeStep, ref Vector3 gravity )
		{
			if ( !enabled )
			{
				return;
			}

			Vector3 accel, newLin;
			float dist, offset;
			int particleCount = m_Fluid._particles.Count;
			for ( int index = 0; index < particleCount; ++index )
			{
				FluidParticle particle = m_Fluid._particles[ index ];

				if ( !particle.enabled )
				{
					continue;
				}

				accel = particle._force * particle._invMass;

				accel += gravity;

				newLin = timeStep.dt2_iter * accel;
				particle._velocity += newLin;

				// Apply velocity damping.
				particle._velocity *= Mathf.Clamp01( 1f - timeStep.dt_iter * m_Fluid.damping );

				// Dampen the velocities of particles going beyond the specified velocity limit.
				if ( particle._velocity.sqrMagnitude >
					m_Fluid.velocityLimit * m_Fluid.velocityLimit )
				{
					particle._velocity = Vector3.ClampMagnitude( particle._velocity, Mathf.Max( 0f,
						( m_Fluid.velocityLimit + ( m_Fluid.velocityLimit - particle._velocity.magnitude ) *
						( 1f - Mathf.Clamp01( m_Fluid.velocityDampen ) ) ) ) );
				}

				particle._position += particle._velocity;

				for ( int n = 0; n < particle._neighbors.Length; ++n )
				{
					if ( particle._neighbors[ n ] == -1 )
					{
						continue;
					}

					FluidParticle neighbor = m_Fluid._particles[ particle._neighbors[ n ] ];
					if ( !neighbor.enabled )
					{
						continue;
					}

					if ( neighbor._proxyID >= index )
					{
						continue;
					}

					newLin = neighbor._position - particle._position;
					dist = newLin.sqrMagnitude;
					if (dist < m_MinDistanceSq)
					{
						if (dist > 0.00001f)
						{
							offset = Mathf.Sqrt(dist);
							newLin *= 0.5f * ( offset - m_MinDistance ) / offset;

							neighbor._position -= newLin;
							neighbor._velocity -= newLin;

							particle._position += newLin;
							particle._velocity += newLin;
						}
						// Because for 2D mode, they will always be exactly 0, in this case, an arbitrary
						// value is chosen to push them slightly.
						else
						{
							offset = m_MinDistance * 0.5f;

							if ( m_Fluid.dimensions == FluidAxes.XZ )
							{
								neighbor._position.z -= offset;
								neighbor._velocity.z -= offset;

								particle._position.z += offset;
								particle._velocity.z += offset;
							}
							else
							{
								neighbor._position.y -= offset;
								neighbor._velocity.y -= offset;

								particle._position.y += offset;
								particle._velocity.y += offset;
							}
						}

						m_Fluid._particles[ particle._neighbors[ n ] ] = neighbor;
					}
				}

				ApplyPositionAndVelocityConstraints( ref particle );

				particle.SynchronizeProxy();
				m_Fluid._particles[ index ] = particle;
			}
		}

		/// <summary>
		/// Apply valid in-plane position constraints.
		/// </summary>
		public void ApplyPositionAndVelocityConstraints( ref FluidParticle particle )
		{
			// Flatten positions down into specified axis.
			switch ( m_Fluid.dimensions )
			{
				case FluidAxes.XY:
					particle._position.z = m_Fluid.cachedTransform.position.z;
					particle._velocity.z = 0.0f;
					break;

				case FluidAxes.XZ:
					particle._position.y = m_Fluid.cachedTransform.position.y;
					particle._velocity.y = 0.0f;
					break;

				case FluidAxes.YZ:
					particle._position.x = m_Fluid.cachedTransform.position.x;
					particle._velocity.x = 0.0f;
					break;
			}
		}
	}
}
