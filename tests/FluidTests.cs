/*
 * Runs whole fluids through HostLoop and checks the simulation's behaviour over many frames, along
 * with a few direct calls into the solver and the particle pool. Most scenes come from Emitter,
 * which places a fluid and an ellipsoid emitter at the same point. At 5000 per second and 0.02 per
 * frame, that emitter fills up to 100 slots in the first frame. Tests that need exact numbers turn
 * gravity off, or set emission to zero after the first frame so that later frames only move or
 * remove existing particles.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrireTix.Fluvio;
using BrireTix.Fluvio.Emitters;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class FluidTests : SceneTest
	{
		/// <summary>
		/// A fluid of <paramref name="max"/> slots with an ellipsoid emitter of radius <paramref name="size"/> at its centre.
		/// </summary>
		private static FluidEllipsoidEmitter Emitter( Vector3 position, int max, float size, FluidAxes axes = FluidAxes.XYZ )
		{
			// The fluid's dimensions setting decides which axes the particles may move along.
			Fluid fluid = Add<Fluid>( position, f => { f.maxParticles = max; f.dimensions = axes; } );
			return Add<FluidEllipsoidEmitter>( position, e => { e.fluid = fluid; e.emissionRate = 5000f; e.dimensions = Vector3.one * size; } );
		}

		[Fact]
		public void EmittedParticlesFallAndSpreadWithBoundedSpeeds()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 200, 0.1f );
			// 1000 per second adds 20 particles per frame, so the 200 slots are full after 10 of
			// the 60 frames.
			emitter.emissionRate = 1000f;
			HostLoop.RunFrames( 60 );

			List<FluidParticle> active = Active( emitter.fluid );
			Assert.Equal( 200, active.Count );
			// The sum of the three coordinates is NaN if any one of them is NaN.
			Assert.All( active, p => Assert.False( float.IsNaN( p.position.x + p.position.y + p.position.z ) ) );
			Assert.All( active, p => Assert.InRange( p.velocity.magnitude, 0f, emitter.fluid.velocityLimit ) );
			// With gravity at its default, the particles fall well below the emitter in 1.2
			// seconds.
			Assert.True( active.Average( p => p.position.y ) < -1f );
			Assert.True( active.Max( p => System.Math.Abs( p.position.x ) ) > 1f );
		}

		[Theory]
		[InlineData( FluidAxes.XY )]
		[InlineData( FluidAxes.XZ )]
		[InlineData( FluidAxes.YZ )]
		public void TwoDimensionalFluidKeepsParticlesInItsPlane( FluidAxes axes )
		{
			Vector3 origin = new Vector3( 1f, 2f, 3f );
			Vector3 normal = axes == FluidAxes.XY ? Vector3.forward : axes == FluidAxes.XZ ? Vector3.up : Vector3.right;
			FluidEllipsoidEmitter emitter = Emitter( origin, 100, 0.5f, axes );
			HostLoop.RunFrames( 20 );

			List<FluidParticle> active = Active( emitter.fluid );
			Assert.Equal( 100, active.Count );
			// This is exact equality: the coordinate along the plane normal must stay at the
			// origin's, which is 3 for XY, 2 for XZ and 1 for YZ.
			Assert.All( active, p => Assert.Equal( Vector3.Dot( origin, normal ), Vector3.Dot( p.position, normal ) ) );
			Assert.All( active, p => Assert.Equal( 0f, Vector3.Dot( p.velocity, normal ) ) );
			// The particles still move within the plane.
			Assert.True( active.Max( p => ( p.position - origin ).magnitude ) > 1f );
		}

		[Fact]
		public void TimedParticlesAreRemovedAfterTheirOwnLife()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 50, 0.1f );
			emitter.particleLife = 0.1f;
			emitter.particleLifeJitter = 0.04f;
			HostLoop.RunFrame();
			emitter.emissionRate = 0f;

			List<FluidParticle> active = Active( emitter.fluid );
			Assert.Equal( 50, active.Count );
			Assert.All( active, p => Assert.True( p._timed ) );
			// A life of 0.1 with a jitter of 0.04 gives start lives from 0.06 to 0.14.
			Assert.All( active, p => Assert.InRange( p._startLife, 0.06f, 0.14f ) );
			// A spread of more than 0.04 shows the jitter is drawn for each particle, not once.
			Assert.True( active.Max( p => p._startLife ) - active.Min( p => p._startLife ) > 0.04f );

			HostLoop.RunFrame();
			// Two frames in, no particle has reached even the shortest life of 0.06.
			Assert.Equal( 50, emitter.fluid.activeParticleCount );
			HostLoop.RunFrames( 3 );
			Assert.InRange( emitter.fluid.activeParticleCount, 1, 49 );
			HostLoop.RunFrames( 3 );
			// After eight frames (0.16 seconds), even the longest life of 0.14 has passed.
			Assert.Equal( 0, emitter.fluid.activeParticleCount );
		}

		[Fact]
		public void ParticlesBeyondMaxParticleDistanceAreRemoved()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 10, 0.3f );
			// The emitter radius of 0.3 keeps every spawn point well inside this distance of 1.
			emitter.maxParticleDistance = 1f;
			HostLoop.RunFrame();
			emitter.emissionRate = 0f;

			HostLoop.RunFrames( 5 );
			Assert.Equal( 10, emitter.fluid.activeParticleCount );
			// Over 36 frames, default gravity carries every particle beyond that distance.
			HostLoop.RunFrames( 30 );
			Assert.Equal( 0, emitter.fluid.activeParticleCount );
		}

		[Fact]
		public void PauseStopsEmissionAndMotionAndPlayResumes()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 200, 0.1f );
			// 500 per second adds 10 particles per 0.02 frame.
			emitter.emissionRate = 500f;
			HostLoop.RunFrames( 5 );
			emitter.fluid.Pause();
			List<FluidParticle> before = Active( emitter.fluid );

			HostLoop.RunFrames( 5 );
			// Positions are compared in slot order, so the pause must leave the motion, the order
			// and the count unchanged.
			Assert.Equal( before.Select( p => p.position ), Active( emitter.fluid ).Select( p => p.position ) );

			emitter.fluid.Play();
			HostLoop.RunFrame();
			List<FluidParticle> after = Active( emitter.fluid );
			// One frame after Play, the emitter adds exactly 10 particles again.
			Assert.Equal( before.Count + 10, after.Count );
			Assert.NotEqual( before[ 0 ].position, after[ 0 ].position );
		}

		[Fact]
		public void EmitterDetachedFromItsFluidStaysDetachedWhenEnabledAgain()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 200, 0.1f );
			emitter.emissionRate = 500f;
			HostLoop.RunFrame();
			Fluid fluid = emitter.fluid;
			emitter.fluid = null;
			emitter.enabled = false;
			emitter.enabled = true;
			HostLoop.RunFrame();

			Assert.Null( emitter.fluid );
			// The first frame gave 10 particles. Had the emitter still been attached, the second
			// frame would have added 10 more.
			Assert.Equal( 10, fluid.activeParticleCount );
		}

		[Fact]
		public void SpeedsFarAboveTheLimitAreDampedWithoutTurningBack()
		{
			Physics.gravity = Vector3.zero;
			Fluid fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = 1; f.maxInteractions = 0; f.damping = 0f; f.velocityLimit = 0.01f; } );
			// The force of 10 along x gives a start velocity of 10 * 0.02 = 0.2, twenty times the
			// limit of 0.01.
			Add<FluidCubeEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = 50f; e.dimensions = Vector3.zero; e.force = Vector3.right * 10f; } );
			HostLoop.RunFrame();

			// The damped speed must land inside the limit and keep its positive sign.
			Assert.InRange( fluid._particles[ 0 ].velocity.x, 0f, 0.01f );
		}

		[Fact]
		public void ViscosityKernelGradientIsTheSlopeOfTheKernel()
		{
			Solvers.ViscosityKernel kernel = new Solvers.ViscosityKernel( 1f );
			Vector3 at = new Vector3( 0.3f, 0f, 0f ), before = at * 0.999f, after = at * 1.001f;
			// A central difference between x = 0.2997 and x = 0.3003, whose distance apart is
			// 0.002 * 0.3 = 0.0006.
			float slope = ( kernel.Calculate( ref after ) - kernel.Calculate( ref before ) ) / ( 0.002f * 0.3f );

			// The gradient's x part must match that slope to within 0.05.
			Assert.Equal( slope, kernel.CalculateGradient( ref at ).x, 0.05 );
		}

		[Fact]
		public void ResetObjectRemovesEveryParticle()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 100, 0.1f );
			HostLoop.RunFrame();
			ObjectModel.IResettable reset = null;
			emitter.fluid.OnResetObject += o => reset = o;

			emitter.fluid.ResetObject();
			Assert.Equal( 0, emitter.fluid.activeParticleCount );
			// The OnResetObject handler receives the reset fluid itself.
			Assert.Same( emitter.fluid, reset );
		}

		[Fact]
		public void DespawnWithDelayRemovesTheParticleAfterTheDelay()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 10, 0.1f );
			HostLoop.RunFrame();
			emitter.fluid.DespawnParticle( emitter.fluid._particles[ 3 ], 0.05f );

			// A delay of 0.05 spans 2.5 frames: after 2 frames (0.04) the particle is still there,
			// and after 3 (0.06) it is gone.
			HostLoop.RunFrames( 2 );
			Assert.True( emitter.fluid._particles[ 3 ].enabled );
			HostLoop.RunFrame();
			Assert.False( emitter.fluid._particles[ 3 ].enabled );
			Assert.Equal( 9, emitter.fluid.activeParticleCount );
		}

		[Fact]
		public void ChangingMaxParticlesReallocatesThePool()
		{
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 100, 0.1f );
			List<string> allocations = new List<string>();
			// The handler is subscribed before the first frame, so the pool's first allocation is
			// recorded too. Each entry reads old size > new size.
			emitter.fluid.OnAllocation += ( a, b ) => allocations.Add( a + ">" + b );
			HostLoop.RunFrame();

			emitter.fluid.maxParticles = 40;
			// The setter resizes the pool at once, without waiting for a frame.
			Assert.Equal( 40, emitter.fluid.particleCount );
			// All 100 slots were full, so shrinking to 40 leaves 40 active.
			Assert.Equal( 40, emitter.fluid.activeParticleCount );
			emitter.fluid.maxParticles = 60;
			Assert.Equal( 60, emitter.fluid.particleCount );
			Assert.Equal( new[] { "0>100", "100>40", "40>60" }, allocations );
		}

		[Fact]
		public void NeighborSearchWithoutBroadPhaseLeavesNoStaleEntries()
		{
			// A radius of 0 puts all 8 particles on one point, so each is a neighbor of every
			// other.
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 8, 0f );
			HostLoop.RunFrame();
			Fluid fluid = emitter.fluid;
			fluid._solver.FindNeighbors();
			// Particle 0 lists the other 7 and ends the list with -1.
			Assert.Equal( new[] { 1, 2, 3, 4, 5, 6, 7, -1 }, fluid._particles[ 0 ]._neighbors.Take( 8 ) );

			// Particle 0 keeps only 2 and 3 close.
			for ( int i = 1; i < 8; ++i )
			{
				FluidParticle particle = fluid._particles[ i ];
				particle._position = ( i == 2 ) || ( i == 3 ) ? Vector3.zero : Vector3.right * 10f * i;
				// Writes the changed position back into slot i of the fluid.
				fluid.SetParticle_INTERNAL( ref particle, i );
			}
			fluid._solver.FindNeighbors();
			// The whole neighbor list is compared: after 2 and 3 every slot holds -1, so no entry
			// from the earlier search remains.
			Assert.Equal( new[] { 2, 3 }.Concat( Enumerable.Repeat( -1, fluid.maxInteractions - 2 ) ), fluid._particles[ 0 ]._neighbors );
		}

		[Fact]
		public void DenseBlobWithoutGravitySpreadsAndComesToRest()
		{
			Physics.gravity = Vector3.zero;
			FluidEllipsoidEmitter emitter = Emitter( Vector3.zero, 200, 0.2f );
			// Two frames fill the 200 slots at 100 per frame, all within 0.2 of the origin.
			HostLoop.RunFrames( 2 );
			emitter.emissionRate = 0f;
			HostLoop.RunFrames( 100 );
			// The fastest speed after 100 frames of pushing apart serves as the yardstick for
			// coming to rest.
			float speed = Active( emitter.fluid ).Max( p => p.velocity.magnitude );

			HostLoop.RunFrames( 200 );
			List<FluidParticle> active = Active( emitter.fluid );
			Assert.True( active.Max( p => p.position.magnitude ) > 2f );
			// 200 frames later, the fastest particle must move at under a quarter of that speed.
			Assert.True( active.Max( p => p.velocity.magnitude ) < speed * 0.25f );
			Vector3 centre = active.Aggregate( Vector3.zero, ( sum, p ) => sum + p.position ) / active.Count;
			// The blob started around the origin, and its mean position must stay within 0.1 of it
			// while it spreads.
			Assert.True( centre.magnitude < 0.1f );
		}
	}
}
