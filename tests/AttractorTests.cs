/*
 * Builds small scenes with a fluid, a cube emitter and one attractor, steps them frame by frame
 * through HostLoop, and checks where the particles end up. The shape tests run the same seeded
 * scene twice, once without the attractor and once with it, and compare the mean distance to a
 * fixed centre. The remaining tests use one particle with gravity, damping and interactions off,
 * so any change in its velocity can only come from the attractor. They also check the capacity
 * limits, how the lattice is rebuilt and how a held particle's life is paused.
 */
using System.Linq;
using UnityEngine;
using BrireTix.Fluvio.Attractors;
using BrireTix.Fluvio.Emitters;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class AttractorTests : SceneTest
	{
		private static readonly Vector3 s_Centre = new Vector3( 5f, 1f, 0f );

		/// <summary>
		/// Mean distance of the particles to s_Centre after a second, with the attractor given by
		/// <paramref name="setup"/> at s_Centre, or without one when it is null.
		/// </summary>
		private static float MeanDistance<T>( System.Action<T> setup ) where T : FluidAttractor
		{
			HostLoop.ResetScene();
			// The fixed seed makes both runs emit the same particles, so the attractor is the only
			// difference between them.
			Random.InitState( 7 );
			Physics.gravity = Vector3.zero;
			Fluid fluid = Add<Fluid>( Vector3.zero, f => f.maxParticles = 50 );
			// The emitter sits 3 units along x from the centre, so with gravity off the particles
			// start about 3 away and stay there unless pulled. At 5000 per second and 0.02 per
			// frame, the 50 slots fill in the first frame.
			Add<FluidCubeEmitter>( s_Centre + new Vector3( 3f, 0f, 0f ), e => { e.fluid = fluid; e.emissionRate = 5000f; } );
			if ( setup != null )
			{
				Add<T>( s_Centre, a => { a.fluid = fluid; a.transform.rotation = Quaternion.Euler( 0f, 0f, 90f ); setup( a ); } );
			}
			// 50 frames of 0.02 make one second of simulation.
			HostLoop.RunFrames( 50 );
			return Active( fluid ).Average( p => ( p.position - s_Centre ).magnitude );
		}

		private static void AssertAttracts<T>( System.Action<T> setup ) where T : FluidAttractor
		{
			float without = MeanDistance<T>( null );
			float with = MeanDistance<T>( setup );
			// Both bounds must hold: the run without the attractor shows the particles start far
			// away, and the run with it shows they were drawn to within 1 of the centre.
			Assert.True( without > 2.5f && with < 1f, "without " + without + ", with " + with );
		}

		[Fact]
		public void CubeAttractorGathersParticles()
		{
			AssertAttracts<FluidCubeAttractor>( a => a.uniform = true );
		}

		[Fact]
		public void EllipsoidAttractorGathersParticles()
		{
			AssertAttracts<FluidEllipsoidAttractor>( a => a.dimensions = new Vector3( 0.5f, 0.25f, 0.25f ) );
		}

		[Fact]
		public void LineAttractorGathersParticles()
		{
			AssertAttracts<FluidLineAttractor>( a => { } );
		}

		[Fact]
		public void MeshAttractorGathersParticles()
		{
			AssertAttracts<FluidMeshAttractor>( a => { a.sharedMesh = EmitterTests.Cube(); a.transform.localScale = Vector3.one * 0.5f; } );
		}

		[Fact]
		public void VoxelAttractorGathersParticles()
		{
			AssertAttracts<FluidVoxelAttractor>( a => { a.voxelSize = 0.1f; a.sharedMesh = EmitterTests.Cube(); } );
		}

		[Fact]
		public void AttractorPullsWithItsForceBeforeIntegrationAndStopsWhenDetachedOrDestroyed()
		{
			Physics.gravity = Vector3.zero;
			Fluid fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = 1; f.maxInteractions = 0; f.damping = 0f; } );
			Add<FluidCubeEmitter>( new Vector3( 2f, 0f, 0f ), e => { e.fluid = fluid; e.emissionRate = 50f; e.dimensions = Vector3.zero; e.force = Vector3.up; } );
			FluidCubeAttractor attractor = Add<FluidCubeAttractor>( Vector3.zero, a => { a.fluid = fluid; a.dimensions = Vector3.zero; a.attractionForce = 100f; a.velocityMultiplier = 0.5f; } );
			HostLoop.RunFrame();

			// Start velocity 0.02 up, halved; the force 100 toward the attractor adds 100 * 0.02².
			Vector3 velocity = fluid._particles[ 0 ].velocity;
			// The x part is negative because the particle starts at x = 2 and the attractor sits
			// at the origin. The 0.04 is the pull and the 0.01 is the halved upward start.
			Assert.True( ( velocity - new Vector3( -0.04f, 0.01f, 0f ) ).magnitude < 1e-5f, velocity.ToString() );

			// Detached, it stays detached when enabled again.
			attractor.fluid = null;
			attractor.enabled = false;
			attractor.enabled = true;
			HostLoop.RunFrame();
			Assert.Null( attractor.fluid );
			// Nothing else acts on the particle, so an unchanged velocity shows the detached
			// attractor no longer pulls.
			Assert.True( ( fluid._particles[ 0 ].velocity - velocity ).magnitude < 1e-6f );

			attractor.fluid = fluid;
			// The attractor is attached again before it is destroyed, so an unchanged velocity
			// after the next frame comes from the destruction, not from a missing fluid.
			Object.Destroy( attractor );
			HostLoop.RunFrame();
			Assert.True( ( fluid._particles[ 0 ].velocity - velocity ).magnitude < 1e-6f );
		}

		[Fact]
		public void UniformCubeAttractorRebuildsItsLatticeFromTheStart()
		{
			// Reads each attractor's private point table so the two lattices can be compared
			// directly.
			System.Reflection.FieldInfo table = typeof( FluidAttractor ).GetField( "_pointTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance );
			FluidCubeAttractor fresh = Add<FluidCubeAttractor>( Vector3.zero, a => { a.spacing = 0.2f; a.uniform = true; } );
			FluidCubeAttractor changed = Add<FluidCubeAttractor>( Vector3.zero, a => a.uniform = true );
			changed.spacing = 0.2f;

			// One attractor had spacing 0.2 before its first build and the other got it
			// afterwards. Equal tables show that the later change gives the same lattice as
			// setting the spacing from the outset.
			Assert.Equal( (Vector3[]) table.GetValue( fresh ), (Vector3[]) table.GetValue( changed ) );
		}

		[Fact]
		public void AttractorHoldsAtMostMaxParticlesWithinItsDistance()
		{
			Physics.gravity = Vector3.zero;
			Fluid fluid = Add<Fluid>( Vector3.zero, f => f.maxParticles = 40 );
			// At 1000 per second the origin emitter adds 20 particles in the frame and the far one
			// up to 100 at x = 20, with the 40-slot pool capping the total.
			Add<FluidCubeEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = 1000f; } );
			Add<FluidCubeEmitter>( new Vector3( 20f, 0f, 0f ), e => { e.fluid = fluid; e.emissionRate = 5000f; } );
			FluidLineAttractor few = Add<FluidLineAttractor>( Vector3.zero, a => { a.fluid = fluid; a.maxParticles = 5; a.maxParticleDistance = 2f; } );
			FluidLineAttractor many = Add<FluidLineAttractor>( Vector3.zero, a => { a.fluid = fluid; a.maxParticles = 100; a.maxParticleDistance = 2f; } );
			HostLoop.RunFrame();

			int near = Active( fluid ).Count( p => p.position.magnitude < 5f );
			// At least 10 particles lie near the origin but not all 40, so some of the slots went
			// to the far emitter.
			Assert.True( near >= 10 && near < 40 );
			Assert.Equal( 5, few.particleCount );
			Assert.True( few.fullCapacity );
			// A full attractor's particles array has exactly maxParticles entries.
			Assert.Equal( 5, few.particles.Length );
			Assert.Equal( near, many.particleCount );
			Assert.False( many.fullCapacity );
			FluidParticle[] held = null;
			many.GetParticles( ref held );
			// Every held particle lies within maxParticleDistance 2, although near counted out to
			// 5.
			Assert.All( held, p => Assert.True( p.position.magnitude < 2f ) );
		}

		[Fact]
		public void AttractorPausesTheLifeOfAParticleItHolds()
		{
			Physics.gravity = Vector3.zero;
			Fluid fluid = Add<Fluid>( Vector3.zero, f => f.maxParticles = 1 );
			FluidCubeEmitter emitter = Add<FluidCubeEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = 50f; e.dimensions = Vector3.zero; e.particleLife = 0.1f; } );
			Add<FluidCubeAttractor>( Vector3.zero, a => a.fluid = fluid );
			HostLoop.RunFrame();
			emitter.enabled = false;

			// A life of 0.1 covers 5 frames and these 20 frames pass 0.4 seconds. With the emitter
			// off and a single slot, the surviving particle must be the original one.
			HostLoop.RunFrames( 20 );
			Assert.Single( Active( fluid ) );
		}
	}
}
