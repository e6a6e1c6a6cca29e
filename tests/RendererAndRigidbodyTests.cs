/*
 * Checks that the particle-system renderer and the rigidbody plugin each keep one object per fluid
 * slot in step with the fluid. Counts follow maxParticles, and positions and velocities are copied
 * out every frame. External forces or a moved body are read back into the fluid, and pausing the
 * fluid carries through to both plugins. Fill stores the fluid in m_Fluid for the test that called
 * it. The fluid keeps velocity per 0.02 s step, whereas particle systems and rigidbodies use units
 * per second.
 */
using UnityEngine;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.Plugins;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class RendererAndRigidbodyTests : SceneTest
	{
		private Fluid m_Fluid;

		/// <summary>
		/// A fluid without gravity or damping, filled by an emitter at the origin.
		/// </summary>
		private void Fill( int maxParticles, float emissionRate = 5000f )
		{
			Physics.gravity = Vector3.zero;
			// Layer 8 is what the rigidbody test expects on each body. Zero damping keeps
			// velocities exact for the worked numbers.
			Fluid fluid = m_Fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = maxParticles; f.damping = 0f; f.gameObject.layer = 8; } );
			// A 5 s life keeps every emitted particle alive for the length of each test.
			Add<FluidEllipsoidEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = emissionRate; e.force = new Vector3( 1f, 0f, 0f ); e.particleLife = 5f; } );
		}

		private static void Near( Vector3 expected, Vector3 actual )
		{
			Assert.True( ( expected - actual ).magnitude < 1e-4f, "expected " + expected + ", got " + actual );
		}

		private static ParticleSystem.Particle[] RenderParticles( ParticleSystem system )
		{
			// The array is sized from particleCount so that GetParticles copies every render
			// particle.
			ParticleSystem.Particle[] particles = new ParticleSystem.Particle[ system.particleCount ];
			system.GetParticles( particles );
			return particles;
		}

		[Fact]
		public void RenderParticlesMatchTheFluidParticles()
		{
			Fill( 20, 250f );
			ParticleSystem system = Add<FluidParticleRenderer>( Vector3.zero, r => r.fluid = m_Fluid ).GetComponent<ParticleSystem>();
			HostLoop.RunFrames( 2 );

			ParticleSystem.Particle[] render = RenderParticles( system );
			Assert.Equal( 20, render.Length );
			Assert.InRange( m_Fluid.activeParticleCount, 1, 19 );
			for ( int i = 0; i < render.Length; ++i )
			{
				FluidParticle particle = m_Fluid._particles[ i ];
				if ( !particle.enabled )
				{
					// A disabled slot still has a render particle, hidden by size 0, so render
					// index i matches slot i.
					Assert.Equal( 0f, render[ i ].size );
					continue;
				}
				Near( particle.position, render[ i ].position );
				// Per-step velocity × 50 gives units per second. For example, 0.04 per step
				// becomes 2 per second.
				Near( particle.velocity * 50f, render[ i ].velocity );
				Assert.Equal( system.startSize, render[ i ].size );
				Assert.Equal( particle._particleLife, render[ i ].remainingLifetime, 5 );
			}
		}

		[Fact]
		public void AllocationAndResetKeepTheRenderCountEqual()
		{
			Fill( 20 );
			ParticleSystem system = Add<FluidParticleRenderer>( Vector3.zero, r => r.fluid = m_Fluid ).GetComponent<ParticleSystem>();
			HostLoop.RunFrame();

			// Setting maxParticles resizes the system at once, with no frame in between, both when
			// shrinking and when growing.
			m_Fluid.maxParticles = 12;
			Assert.Equal( 12, system.particleCount );
			m_Fluid.maxParticles = 30;
			Assert.Equal( 30, system.particleCount );
			m_Fluid.ResetObject();
			Assert.Equal( 30, system.particleCount );
		}

		[Fact]
		public void ExternalForcesFeedTheSystemsMotionBack()
		{
			Fill( 1 );
			ParticleSystem system = Add<FluidParticleRenderer>( Vector3.zero, r => { r.fluid = m_Fluid; r.useExternalForces = true; } ).GetComponent<ParticleSystem>();
			HostLoop.RunFrames( 3 );

			ParticleSystem.Particle[] render = RenderParticles( system );
			render[ 0 ].position = new Vector3( 3f, 4f, 5f );
			render[ 0 ].velocity = new Vector3( 0f, 10f, 0f );
			// Writing back 10 units a second upward should reach the fluid on the next frame.
			system.SetParticles( render, render.Length );
			HostLoop.RunFrame();

			// The solve step moves the fed-back particle by its per-step velocity.
			Near( new Vector3( 0f, 0.2f, 0f ), m_Fluid._particles[ 0 ].velocity );
			Near( new Vector3( 3f, 4.2f, 5f ), m_Fluid._particles[ 0 ].position );
		}

		[Fact]
		public void TheSystemPausesWithTheFluidAndRefillsOnPlay()
		{
			Fill( 10 );
			ParticleSystem system = Add<FluidParticleRenderer>( Vector3.zero, r => r.fluid = m_Fluid ).GetComponent<ParticleSystem>();
			HostLoop.RunFrame();

			m_Fluid.Pause();
			HostLoop.RunFrame();
			Assert.False( system.isPlaying );

			m_Fluid.Play();
			HostLoop.RunFrame();
			Assert.True( system.isPlaying );
			ParticleSystem.Particle[] render = RenderParticles( system );
			Assert.Equal( 10, render.Length );
			// After Play the system is filled again from the slots, shown by slot 4 matching.
			Near( m_Fluid._particles[ 4 ].position, render[ 4 ].position );
		}

		[Fact]
		public void RigidbodiesAreMadePerSlotAndCoupledBothWays()
		{
			Fill( 3 );
			FluidRigidbodyParticles plugin = Add<FluidRigidbodyParticles>( Vector3.zero, p => p.fluid = m_Fluid );
			HostLoop.RunFrame();

			Rigidbody[] bodies = plugin.rigidbodies;
			Assert.Equal( 3, bodies.Length );
			Assert.All( bodies, rb => Assert.Equal( 8, rb.gameObject.layer ) );
			Assert.All( bodies, rb => Assert.NotNull( rb.GetComponent<SphereCollider>() ) );
			// The fluid's layer ignores collisions with itself, so the particle bodies do not
			// collide with each other.
			Assert.True( Physics.GetIgnoreLayerCollision( 8, 8 ) );
			Near( m_Fluid._particles[ 1 ].position, bodies[ 1 ].position );

			// A script moves a body: its particle takes the position and velocity, the body follows the solve.
			bodies[ 0 ].position = new Vector3( 5f, 0f, 0f );
			bodies[ 0 ].velocity = new Vector3( 0f, 0f, 2f );
			HostLoop.RunFrame();
			// 2 per second becomes 0.04 per step, so the particle moves 0.04 along z from x 5.
			Near( new Vector3( 5f, 0f, 0.04f ), m_Fluid._particles[ 0 ].position );
			Near( new Vector3( 0f, 0f, 0.04f ), m_Fluid._particles[ 0 ].velocity );
			Near( new Vector3( 5f, 0f, 0.04f ), bodies[ 0 ].position );
			// The body keeps 2 per second while its position follows the solved particle.
			Near( new Vector3( 0f, 0f, 2f ), bodies[ 0 ].velocity );

			Object.Destroy( plugin );
			// Comparing with == lets a destroyed but still referenced Unity object count as null.
			Assert.All( bodies, rb => Assert.True( rb == null ) );
		}

		[Fact]
		public void PausingTheFluidMakesTheRigidbodiesKinematic()
		{
			Fill( 3 );
			FluidRigidbodyParticles plugin = Add<FluidRigidbodyParticles>( Vector3.zero, p => p.fluid = m_Fluid );
			HostLoop.RunFrame();

			m_Fluid.Pause();
			HostLoop.RunFrame();
			Assert.All( plugin.rigidbodies, rb => Assert.True( rb.isKinematic ) );
			// Pausing also zeroes each body's velocity, so resuming starts from rest.
			Assert.All( plugin.rigidbodies, rb => Assert.Equal( Vector3.zero, rb.velocity ) );

			m_Fluid.Play();
			HostLoop.RunFrame();
			Assert.All( plugin.rigidbodies, rb => Assert.False( rb.isKinematic ) );
		}
	}
}
