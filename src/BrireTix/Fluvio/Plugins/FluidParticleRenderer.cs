/*
 * Mirrors simulated fluid particles into the ParticleSystem on the same object, slot for slot, and
 * can feed that system's motion back into the simulation. OnAllocation keeps m_RenderParticles and
 * the render particle count equal to the fluid's particle count. UpdateRenderParticles copies
 * size, position, lifetime and velocity from each fluid particle into its render particle.
 * UpdatePhysicsParticles, when external forces are on, moves each simulated particle to its render
 * particle's position and velocity. Both methods pause the system while the fluid is stopped and
 * refill it with m_Count particles when it plays again.
 */
using System;
using UnityEngine;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	[RequireComponent(typeof(ParticleSystem))]
	[FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidParticleRenderer")]
	[AddComponentMenu("Fluvio/Plugins/Fluid Particle Renderer")]
	public sealed class FluidParticleRenderer : FluidPlugin
	{
		[SerializeField, HideInInspector]
		private         ParticleSystem          m_ParticleSystem;
		[SerializeField]
		private         bool                    m_UseExternalForces;
		/// <summary>
		/// When false, positions and velocities are converted to and from this transform's local
		/// space.
		/// </summary>
		[SerializeField, HideInInspector]
		private         bool                    m_RenderInWorldSpace;
		/// <summary>
		/// One render particle per fluid particle slot; index i always pairs with fluid particle i.
		/// </summary>
		private         ParticleSystem.Particle[] m_RenderParticles;
		private         int                     m_Count;
		/// <summary>
		/// Makes the local-space scale warning log only once per allocation.
		/// </summary>
		private         bool                    m_Warning;

		/// <summary>
		/// Gets a value indicating whether this <see cref="BrireTix.Fluvio.Plugins.FluidParticleRenderer"/> is rendering in world space.
		/// </summary>
		/// <value><c>true</c> if rendering in world space; otherwise, <c>false</c>.</value>
		public bool renderInWorldSpace
		{
			get
			{
				return this.m_RenderInWorldSpace;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="BrireTix.Fluvio.Plugins.FluidParticleRenderer"/> should use the external forces from the ParticleSystem to influence the physics simulation.
		/// </summary>
		/// <value><c>true</c> if use the external forces from the ParticleSystem; otherwise, <c>false</c>.</value>
		public bool useExternalForces
		{
			get
			{
				return this.m_UseExternalForces;
			}
			set
			{
				this.m_UseExternalForces = value;
			}
		}

		internal void UpdatePhysicsParticles_INTERNAL_CALL(ref FluvioTimeStep timeStep)
		{
			if (!this.m_ParticleSystem)
			{
				return;
			}
			if (!base.fluid.isPlaying)
			{
				if (this.m_ParticleSystem.isPlaying)
				{
					this.m_ParticleSystem.Pause(true);
				}
				return;
			}
			// After a restart, this step only refills the system and returns, so feedback resumes
			// on the next step.
			if (!this.m_ParticleSystem.isPlaying)
			{
				this.m_ParticleSystem.Clear(true);
				this.m_ParticleSystem.Play(true);
				this.m_ParticleSystem.Emit(this.m_Count);
				return;
			}
			if (!this.m_Warning && !this.m_RenderInWorldSpace && (!Mathf.Approximately(this.cachedTransform.lossyScale.x, 1f) || !Mathf.Approximately(this.cachedTransform.lossyScale.y, 1f) || !Mathf.Approximately(this.cachedTransform.lossyScale.z, 1f)))
			{
				Debug.LogWarning(string.Concat("FluidParticleRenderer (", base.fluid.name, ") : Rendering in local space without a lossy scale of (1,1,1). This may produce strange results."));
				this.m_Warning = true;
			}
			this.m_ParticleSystem.GetParticles(this.m_RenderParticles);
			// Clearing the field switches feedback off for good while a FluidRigidbodyParticles
			// plugin is present.
			if (base.fluid.GetPlugin<FluidRigidbodyParticles>())
			{
				this.m_UseExternalForces = false;
			}
			if (!this.m_UseExternalForces)
			{
				return;
			}
			float dt = timeStep.dt;
			int i = 0;
			while (i < this.m_Count)
			{
				FluidParticle particle = base.fluid.GetParticle_INTERNAL(i);
				UnityEngine.ParticleSystem.Particle renderParticle = this.m_RenderParticles[i];
				// Only particles shown for more than two render frames take their state from the
				// render system, so newly spawned ones keep their simulated start.
				if (particle.enabled && particle._renderFrame > 2)
				{
					// Subtracting the offset sets the simulated position to the render particle's
					// world position.
					Vector3 offset = particle._position - (!this.m_RenderInWorldSpace ? this.cachedTransform.TransformPoint(renderParticle.position) : renderParticle.position);
					particle._position -= offset;
					// Render velocity is in units per second; multiplying by dt gives the per-step
					// value the simulation holds, the inverse of the inv_dt used when rendering.
					particle._velocity = (!this.m_RenderInWorldSpace ? this.cachedTransform.TransformDirection(renderParticle.velocity * dt) : renderParticle.velocity * dt);
				}
				// Constraints are applied to every slot, fed back or not, before the particle is
				// written back.
				base.fluid._solver.ApplyPositionAndVelocityConstraints(ref particle);
				base.fluid.SetParticle_INTERNAL(ref particle, i);
				i++;
			}
		}

		internal void UpdateRenderParticles_INTERNAL_CALL(ref FluvioTimeStep timeStep)
		{
			if (!this.m_ParticleSystem)
			{
				return;
			}
			if (!base.fluid.isPlaying)
			{
				if (this.m_ParticleSystem.isPlaying)
				{
					this.m_ParticleSystem.Pause();
				}
				return;
			}
			if (!this.m_ParticleSystem.isPlaying)
			{
				this.m_ParticleSystem.GetParticles(this.m_RenderParticles);
				this.m_ParticleSystem.Clear(false);
				this.m_ParticleSystem.Play();
				this.m_ParticleSystem.Emit(this.m_Count);
			}
			for (int i = 0; i < this.m_Count; i++)
			{
				FluidParticle particle = base.fluid.GetParticle_INTERNAL(i);
				UnityEngine.ParticleSystem.Particle renderParticle = this.m_RenderParticles[i];
				// Disabled particles get size 0 so they vanish; particles with fewer than two
				// render frames take the system's start size; all others keep their current size.
				renderParticle.size = (!particle.enabled ? 0f : particle._renderFrame >= 2 ? renderParticle.size : this.m_ParticleSystem.startSize);
				if (!particle.enabled)
				{
					renderParticle.velocity = Vector3.zero;
					this.m_RenderParticles[i] = renderParticle;
				}
				else
				{
					// Because || stops at a true left side, _renderFrame advances only when
					// external forces are on. Without them, position is copied every frame; with
					// them, it is copied only for the first two frames, after which the render
					// system drives it.
					if (!this.m_UseExternalForces || particle._renderFrame++ < 2)
					{
						renderParticle.position = (!this.m_RenderInWorldSpace ? this.cachedTransform.InverseTransformPoint(particle._position) : particle._position);
					}
					// Lifetimes are kept at 0.001 or more, because the particle system removes
					// particles whose remaining lifetime reaches zero.
					renderParticle.startLifetime = Mathf.Max(particle._startLife, 0.001f);
					renderParticle.remainingLifetime = Mathf.Max(particle._particleLife, 0.001f);
					// Multiplying the per-step velocity by inv_dt gives units per second: 0.02 per
					// step at 50 steps per second is 1 unit per second.
					renderParticle.velocity = (!this.m_RenderInWorldSpace ? this.cachedTransform.InverseTransformDirection(particle._velocity * timeStep.inv_dt) : particle._velocity * timeStep.inv_dt);
					this.m_RenderParticles[i] = renderParticle;
					// Writes back the advanced _renderFrame.
					base.fluid.SetParticle_INTERNAL(ref particle, i);
				}
			}
			// Only the first m_Count particles are handed to the system.
			this.m_ParticleSystem.SetParticles(this.m_RenderParticles, this.m_Count);
		}

		private void OnAllocation(int oldCount, int newCount)
		{
			if (!this.m_ParticleSystem)
			{
				return;
			}
			// A very large start lifetime keeps newly emitted render particles from expiring
			// before their lifetimes are set from the fluid.
			this.m_ParticleSystem.startLifetime = 1E+09f;
			this.m_Count = newCount;
			Array.Resize<ParticleSystem.Particle>(ref this.m_RenderParticles, newCount);
			// Shrinking trims the system to the new count; growing emits the extra particles.
			if (newCount <= oldCount)
			{
				this.m_ParticleSystem.SetParticles(this.m_RenderParticles, newCount);
			}
			else
			{
				this.m_ParticleSystem.Emit(newCount - oldCount);
			}
			// Re-arms the scale warning after each allocation.
			this.m_Warning = false;
			// GetParticles returns how many particles it copied; a count below newCount means the
			// system's particle limit is lower than the fluid's.
			int allocated = this.m_ParticleSystem.GetParticles(this.m_RenderParticles);
			if (allocated < newCount)
			{
				Debug.LogWarning(string.Concat("FluidParticleRenderer (", base.fluid.name, ") : Not enough render particles were allocated. Make sure that Shuriken maxParticles >= Fluid maxParticles"));
			}
		}

		private void OnResetObject(IResettable obj)
		{
			if (!this.m_ParticleSystem)
			{
				return;
			}
			this.m_ParticleSystem.Clear(true);
			// Refills the system with m_Count fresh particles after a reset.
			this.m_ParticleSystem.Emit(this.m_Count);
		}

		protected override void Initialize()
		{
			if (!this.m_ParticleSystem)
			{
				this.m_ParticleSystem = base.GetComponent<ParticleSystem>();
			}
			base.fluid.OnAllocation += new AllocationDelegate(this.OnAllocation);
			base.fluid.OnResetObject += new ResetDelegate(this.OnResetObject);
			// Sizes the buffer and the render particles for the particles the fluid already has.
			this.OnAllocation(0, base.fluid.particleCount);
		}

		protected override void OnDestroy()
		{
			if (base.fluid)
			{
				base.fluid.OnAllocation -= new AllocationDelegate(this.OnAllocation);
				base.fluid.OnResetObject -= new ResetDelegate(this.OnResetObject);
			}
			base.OnDestroy();
		}
	}
}
