/*
 * Checks the index-grid broad phase and the debug drawer against a scene that HostLoop advances
 * one frame at a time. Filled and Positions build fluids through SceneTest.Add. Results are read
 * back from the GL vertex and colour lists, from captured console output and from the fluid's
 * particle slots. The position comparison depends on Positions resetting the scene and the seed on
 * every call, so that repeated runs differ only in their broad phase.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrireTix.Fluvio;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.Plugins;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class IndexGridAndDebugTests : SceneTest
	{
		/// <summary>
		/// A fluid with an emitter that fills its <paramref name="max"/> slots at once, then stops.
		/// </summary>
		private static Fluid Filled( int max, FluidBroadPhaseType broadPhase )
		{
			// The emitter asks for 50 × max particles a second. At the 0.02 s frame that the
			// renderer and rigidbody tests imply, that is max particles per frame, so the slots
			// fill in the first frame.
			Fluid fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = max; f.broadPhaseType = broadPhase; } );
			Add<FluidEllipsoidEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = 50f * max; } );
			return fluid;
		}

		/// <summary>
		/// Slot positions after 60 frames of particles that live 0.3 s in a small box, with the
		/// broad phase switched after 30 frames.
		/// </summary>
		private static List<Vector3> Positions( FluidBroadPhaseType first, FluidBroadPhaseType then )
		{
			// Positions is called several times within one test, so each call starts from an empty
			// scene and seed 3. This makes the emitted positions identical across runs.
			HostLoop.ResetScene();
			UnityEngine.Random.InitState( 3 );
			Physics.gravity = Vector3.zero;
			Fluid fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = 100; f.broadPhaseType = first; } );
			// Particles live 0.3 s, about 15 frames, so slots are freed and reused during the 60
			// frames. This exercises removal while the grid is active.
			Add<FluidCubeEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = 250f; e.particleLife = 0.3f; e.dimensions = Vector3.one * 0.2f; } );
			string log = Logged( () =>
			{
				HostLoop.RunFrames( 30 );
				fluid.broadPhaseType = then;
				HostLoop.RunFrames( 30 );
			} );
			Assert.DoesNotContain( "Error", log );
			// Every slot is returned, disabled ones included, so the caller compares slot by slot.
			return fluid._particles.Select( p => p.position ).ToList();
		}

		[Fact]
		public void IndexGridGivesTheSamePositionsAsNoBroadPhaseWithRemovedParticlesAndASwitch()
		{
			List<Vector3> none = Positions( FluidBroadPhaseType.None, FluidBroadPhaseType.None );
			// The runs use the grid throughout, switch the grid on at frame 30, and switch it off
			// at frame 30.
			foreach ( var run in new[] { ( FluidBroadPhaseType.IndexGrid, FluidBroadPhaseType.IndexGrid ), ( FluidBroadPhaseType.None, FluidBroadPhaseType.IndexGrid ), ( FluidBroadPhaseType.IndexGrid, FluidBroadPhaseType.None ) } )
			{
				List<Vector3> other = Positions( run.Item1, run.Item2 );
				// The 1e-4 tolerance allows for float differences rather than requiring exact
				// equality.
				Assert.All( Enumerable.Range( 0, none.Count ), i => Assert.True( ( none[ i ] - other[ i ] ).magnitude < 1e-4f, run + ": " + none[ i ] + " " + other[ i ] ) );
			}
		}

		[Fact]
		public void DestroyingAFluidWithAnIndexGridAndLiveParticlesLogsNoError()
		{
			Fluid fluid = Filled( 20, FluidBroadPhaseType.IndexGrid );
			HostLoop.RunFrames( 2 );
			Assert.NotEmpty( Active( fluid ) );
			// Logged captures console output during the destroy and the following frame. Any line
			// containing "Error" fails the test.
			Assert.DoesNotContain( "Error", Logged( () =>
			{
				Object.Destroy( fluid.gameObject );
				HostLoop.RunFrame();
			} ) );
		}

		[Fact]
		public void DebugDrawsLinesForEachParticleAndTheBroadPhaseCells()
		{
			Fluid fluid = Filled( 1, FluidBroadPhaseType.IndexGrid );
			FluidDebug debug = Add<FluidDebug>( new Vector3( 0f, 0f, -10f ), d => d.fluid = fluid );

			// A velocity line and a density circle of three eight-segment rings.
			HostLoop.RunFrame();
			FluidParticle particle = fluid._particles[ 0 ];
			// The velocity line gives 2 vertices. The density circle is 3 rings × 8 segments × 2
			// vertices = 48.
			Assert.Equal( 2 + 48, GL.vertices.Count );
			Assert.Equal( particle.position, GL.vertices[ 0 ] );
			Assert.Equal( particle.position + particle.velocity, GL.vertices[ 1 ] );
			// The density circle has half the smoothing distance as its radius.
			Assert.Equal( fluid.smoothingDistance * 0.5f, ( GL.vertices[ 2 ] - particle.position ).magnitude, 4 );

			debug.drawSmoothingDistances = true;
			HostLoop.RunFrame();
			// Drawing smoothing distances adds another 48-vertex circle.
			Assert.Equal( 2 + 48 + 48, GL.vertices.Count );

			// Twelve edges of the one occupied cell.
			debug.drawBroadPhase = true;
			HostLoop.RunFrame();
			// With one particle only one cell is occupied, so the grid adds 12 edges × 2 = 24
			// vertices, all green.
			Assert.Equal( 24 + 2 + 48 + 48, GL.vertices.Count );
			Assert.Equal( 24, GL.colors.Count( c => c == Color.green ) );
		}

		[Fact]
		public void DebugTextShowsActiveAndAllocatedParticles()
		{
			Fluid fluid = Add<Fluid>( Vector3.zero, f => f.maxParticles = 10 );
			Add<FluidEllipsoidEmitter>( Vector3.zero, e => e.fluid = fluid );
			FluidDebug debug = Add<FluidDebug>( Vector3.zero, d => d.fluid = fluid );

			HostLoop.RunFrames( 2 );
			// The text reports enabled particles and allocated slots; the allocated count is
			// maxParticles.
			Assert.Equal( "Fluid - Particles: 4 | Allocated: 10", debug.GetDebugText().text );
		}

		[Fact]
		public void DrawOnKeyPressTogglesDrawingOnTheKey()
		{
			Fluid fluid = Filled( 5, FluidBroadPhaseType.None );
			// With initialState false, nothing is drawn until the first press.
			FluidDebug debug = Add<FluidDebug>( Vector3.zero, d => { d.fluid = fluid; d.drawOnKeyPress = true; d.initialState = false; d.key = KeyCode.Space; } );

			HostLoop.RunFrame();
			Assert.Empty( GL.vertices );
			HostLoop.PressKey( KeyCode.Space );
			HostLoop.RunFrame();
			Assert.NotEmpty( GL.vertices );
			// Drawing stays on without another press, so the key toggles drawing rather than
			// holding it on.
			HostLoop.RunFrame();
			Assert.NotEmpty( GL.vertices );
			HostLoop.PressKey( KeyCode.Space );
			HostLoop.RunFrame();
			Assert.Empty( GL.vertices );

			// Without key toggling it draws every frame, key or not.
			debug.drawOnKeyPress = false;
			HostLoop.PressKey( KeyCode.Space );
			HostLoop.RunFrame();
			Assert.NotEmpty( GL.vertices );
		}
	}
}
