/*
 * Removes fluid particles that enter a box and can spawn splash particles where they were removed.
 * Initialize hooks OnPostSolve to the fluid's post-solve event. After each solver step, every
 * enabled particle is tested against m_Bounds in this object's local space and despawned after a
 * randomly jittered delay. OnDestroy removes the hook.
 */
using System;
using UnityEngine;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	public sealed partial class FluidDestructor : FluidPlugin
	{
		[SerializeField] private        ParticleSystem  m_SplashParticleSystem;
		[SerializeField] private        int             m_SplashEmissionCount = 1;
		[SerializeField] private        Vector3         m_SplashEmissionOffset = Vector3.zero;
		[SerializeField] private        Vector3         m_SplashEmissionEllipsoid = Vector3.zero;

		public ParticleSystem splashParticleSystem
		{
			get
			{
				return m_SplashParticleSystem;
			}
			set
			{
				m_SplashParticleSystem = value;
			}
		}

		public int splashEmissionCount
		{
			get
			{
				return m_SplashEmissionCount;
			}
			set
			{
				m_SplashEmissionCount = value;
			}
		}

		public Vector3 splashEmissionOffset
		{
			get
			{
				return m_SplashEmissionOffset;
			}
			set
			{
				m_SplashEmissionOffset = value;
			}
		}

		public Vector3 splashEmissionEllipsoid
		{
			get
			{
				return m_SplashEmissionEllipsoid;
			}
			set
			{
				m_SplashEmissionEllipsoid = value;
			}
		}

		private void OnPostSolve(FluvioTimeStep timeStep)
		{
			for (int i = 0; i < base.fluid.particleCount; i++)
			{
				FluidParticle particle = base.fluid.GetParticle_INTERNAL(i);
				if (particle.enabled)
				{
					// Moving the particle position into local space lets the axis-aligned bounds
					// rotate and scale with the object.
					if (this.bounds.Contains(this.cachedTransform.InverseTransformPoint(particle._position)))
					{
						// Random.Range with floats can return either end. A destruction time of
						// 0.1 with a jitter of 0.05 gives delays from 0.05 to 0.15 seconds.
						float jitter = UnityEngine.Random.Range(-this.destructionTimeJitter, this.destructionTimeJitter);
						base.fluid.DespawnParticle(particle, this.destructionTime + jitter);
						if (this.m_SplashParticleSystem)
						{
							for (int j = 0; j < this.m_SplashEmissionCount; j++)
							{
								// A random point in the unit sphere is stretched per axis by the
								// ellipsoid, turned by the transform as a direction. With the default
								// zero ellipsoid and offset, every splash starts at the removed
								// particle and at rest.
								Vector3 direction = UnityEngine.Random.insideUnitSphere;
								Vector3 ellipsoid = this.cachedTransform.TransformDirection(this.m_SplashEmissionEllipsoid);
								direction.Set(direction.x * ellipsoid.x, direction.y * ellipsoid.y, direction.z * ellipsoid.z);
								Vector3 emitPosition = particle._position + this.cachedTransform.TransformDirection(this.m_SplashEmissionOffset);
								// Each splash takes the system's start speed, size, lifetime and
								// colour, with the speed scaled by the length of the random
								// direction.
								this.m_SplashParticleSystem.Emit(emitPosition + direction, direction * this.m_SplashParticleSystem.startSpeed, this.m_SplashParticleSystem.startSize, this.m_SplashParticleSystem.startLifetime, this.m_SplashParticleSystem.startColor);
							}
						}
					}
				}
			}
		}
	}
}
