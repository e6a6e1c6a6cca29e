using System;

using UnityEngine;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// Base class for plugins on a collider's object that react to the fluid's particles hitting
	/// it. Only contacts with the rigidbodies of the fluid's FluidRigidbodyParticles are handed on.
	/// </summary>
	public abstract class FluidCollisionPlugin : FluidPlugin
	{
		private void OnCollisionEnter( Collision collision )
		{
			if ( IsFluidParticle( collision ) )
			{
				OnFluidCollisionEnter( collision );
			}
		}

		private void OnCollisionStay( Collision collision )
		{
			if ( IsFluidParticle( collision ) )
			{
				OnFluidCollisionStay( collision );
			}
		}

		private void OnCollisionExit( Collision collision )
		{
			if ( IsFluidParticle( collision ) )
			{
				OnFluidCollisionExit( collision );
			}
		}

		/// <summary>
		/// True when the other object is one of the fluid's rigidbody particles.
		/// </summary>
		private bool IsFluidParticle( Collision collision )
		{
			if ( !fluid || !collision.rigidbody || ( collision.gameObject.layer != fluid.layer ) )
			{
				return false;
			}

			FluidRigidbodyParticles particles = fluid.GetPlugin<FluidRigidbodyParticles>();
			return particles && ( Array.IndexOf( particles.rigidbodies, collision.rigidbody ) >= 0 );
		}

		protected abstract void OnFluidCollisionEnter( Collision collision );

		protected abstract void OnFluidCollisionStay( Collision collision );

		protected abstract void OnFluidCollisionExit( Collision collision );
	}
}
