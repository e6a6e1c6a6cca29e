/*
 * Checks where each emitter type places its particles and how fast it starts them. Every scene
 * uses Still, so after one frame Spawn recovers a particle's spawn point as its position minus its
 * velocity. That velocity is the emitter's force times the 0.02 step, turned by the emitter's
 * rotation. The tests turn, scale and move the emitters, compare spawn points with the shape in
 * local space, check the order of uniform and mesh-based emission, and read the point tables of
 * voxel emitters. Cube builds the closed test mesh that the attractor tests also use.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrireTix.Fluvio.Emitters;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class EmitterTests : SceneTest
	{
		/// <summary>
		/// A fluid without gravity, damping or particle interactions, so after the first frame a
		/// particle sits at its spawn point plus its start velocity (per step = force * 0.02).
		/// </summary>
		private static Fluid Still( int maxParticles )
		{
			Physics.gravity = Vector3.zero;
			return Add<Fluid>( Vector3.zero, f => { f.maxParticles = maxParticles; f.maxInteractions = 0; f.damping = 0f; } );
		}

		/// <summary>
		/// Valid only for particles emitted in the last frame of a Still fluid, because only then
		/// has a single undisturbed step been added to the spawn point.
		/// </summary>
		private static Vector3 Spawn( FluidParticle p )
		{
			return p.position - p.velocity;
		}

		/// <summary>
		/// The default tolerance of 1e-4 absorbs float rounding in the transforms.
		/// </summary>
		private static void Near( Vector3 expected, Vector3 actual, float tolerance = 1e-4f )
		{
			Assert.True( ( expected - actual ).magnitude < tolerance, "expected " + expected.ToString() + ", got " + actual.ToString() );
		}

		/// <summary>
		/// A closed unit cube centred at the origin, its triangles facing out.
		/// </summary>
		internal static Mesh Cube()
		{
			Mesh mesh = new Mesh();
			List<Vector3> v = new List<Vector3>();
			for ( int i = 0; i < 8; ++i )
			{
				// The three low bits of i pick the corner: bit 0 for x, bit 1 for y and bit 2 for
				// z. For example, i = 6 gives (-0.5, 0.5, 0.5).
				v.Add( new Vector3( ( i & 1 ) - 0.5f, ( ( i >> 1 ) & 1 ) - 0.5f, ( ( i >> 2 ) & 1 ) - 0.5f ) );
			}
			mesh.vertices = v.ToArray();
			// Each face as a quad a-b-c-d, wound so that Cross( b - a, c - a ) points out.
			int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
			// Each quad a-b-c-d becomes triangles a-b-c and a-c-d, which keep the same winding,
			// giving 12 triangles and 36 indices. For face 0-2-3-1 on z = -0.5, Cross( (0,1,0),
			// (1,1,0) ) = (0,0,-1), which points out.
			mesh.triangles = faces.SelectMany( f => new[] { f[ 0 ], f[ 1 ], f[ 2 ], f[ 0 ], f[ 2 ], f[ 3 ] } ).ToArray();
			return mesh;
		}

		[Fact]
		public void CubeEmitterFillsItsTurnedBoxAndPushesAlongItsForce()
		{
			Fluid fluid = Still( 200 );
			FluidCubeEmitter emitter = Add<FluidCubeEmitter>( new Vector3( 5f, 0f, 0f ), e => { e.fluid = fluid; e.emissionRate = 5000f; e.dimensions = new Vector3( 2f, 0.5f, 0.5f ); e.force = Vector3.right; e.transform.rotation = Quaternion.Euler( 0f, 90f, 0f ); } );
			HostLoop.RunFrame();

			List<FluidParticle> particles = Active( fluid );
			// 5000 per second over one 0.02 frame emits about 100 particles, and the bound of 90
			// leaves room for rounding.
			Assert.True( particles.Count >= 90 );
			foreach ( FluidParticle p in particles )
			{
				Vector3 local = emitter.transform.InverseTransformPoint( Spawn( p ) );
				// Half the dimensions give the local bounds 1, 0.25 and 0.25, each with a little
				// slack.
				Assert.True( System.Math.Abs( local.x ) <= 1.001f && System.Math.Abs( local.y ) <= 0.251f && System.Math.Abs( local.z ) <= 0.251f, local.ToString() );
				// A turn of 90 degrees about y takes the force (1, 0, 0) to (0, 0, -1), so one
				// step of 0.02 gives this velocity.
				Near( new Vector3( 0f, 0f, -0.02f ), p.velocity );
			}
			// The long side lies along world z.
			Assert.True( particles.Max( p => p.position.z ) - particles.Min( p => p.position.z ) > 1.5f );
		}

		[Fact]
		public void UniformCubeEmitterWalksItsGridXFirstThenStartsOver()
		{
			Fluid fluid = Still( 64 );
			Add<FluidCubeEmitter>( new Vector3( 1f, 2f, 3f ), e => { e.fluid = fluid; e.emissionRate = 5000f; e.uniform = true; e.dimensions = new Vector3( 2f, 1f, 1f ); e.spacing = 0.25f; } );
			HostLoop.RunFrame();

			List<FluidParticle> particles = Active( fluid );
			// The expected lattice in world space has 7 points along x from -0.75 to 0.75 and 3
			// each along y and z from -0.25 to 0.25. The points are 0.25 apart around (1, 2, 3),
			// with x changing fastest.
			List<Vector3> grid = new List<Vector3>();
			for ( int z = -1; z <= 1; ++z )
			{
				for ( int y = -1; y <= 1; ++y )
				{
					for ( int x = -3; x <= 3; ++x )
					{
						grid.Add( new Vector3( 1f + 0.25f * x, 2f + 0.25f * y, 3f + 0.25f * z ) );
					}
				}
			}
			// The lattice holds 7 * 3 * 3 = 63 points, so the 64th particle starts over at the
			// first one.
			grid.Add( grid[ 0 ] );
			Assert.Equal( 64, particles.Count );
			for ( int i = 0; i < grid.Count; ++i )
			{
				// Positions, not spawn points, are compared here, in emission order.
				Near( grid[ i ], particles[ i ].position );
			}
		}

		[Fact]
		public void EllipsoidEmitterSpawnsInsideItsEllipsoidAroundWorldPosition()
		{
			Fluid fluid = Still( 200 );
			Vector3 dimensions = new Vector3( 1f, 0.5f, 0.25f );
			FluidEllipsoidEmitter emitter = Add<FluidEllipsoidEmitter>( new Vector3( 10f, 0f, 0f ), e =>
			{
				e.fluid = fluid; e.emissionRate = 5000f; e.position = Vector3.up; e.dimensions = dimensions; e.force = Vector3.up;
				e.transform.rotation = Quaternion.Euler( 0f, 0f, 90f ); e.transform.localScale = new Vector3( 2f, 3f, 1f );
			} );
			HostLoop.RunFrame();

			List<FluidParticle> particles = Active( fluid );
			// The local position up, scaled by (2, 3, 1), is (0, 3, 0). Turning it 90 degrees
			// about z gives (-3, 0, 0), and adding the emitter at (10, 0, 0) gives (7, 0, 0).
			Near( new Vector3( 7f, 0f, 0f ), emitter.worldPosition );
			foreach ( FluidParticle p in particles )
			{
				Vector3 local = emitter.transform.InverseTransformPoint( Spawn( p ) ) - emitter.position;
				// Dividing the local offset by the radii maps the ellipsoid onto the unit ball, so
				// any point inside has length at most 1.
				Assert.True( Vector3.Scale( local, new Vector3( 1f / dimensions.x, 1f / dimensions.y, 1f / dimensions.z ) ).magnitude <= 1.001f, local.ToString() );
				// The same turn about z takes the force up to (-1, 0, 0), and the scale does not
				// stretch the velocity.
				Near( new Vector3( -0.02f, 0f, 0f ), p.velocity );
			}
			Vector3 mean = particles.Aggregate( Vector3.zero, ( sum, p ) => sum + Spawn( p ) ) / particles.Count;
			// The mean spawn point lies close to the centre, so the particles surround it rather
			// than gathering on one side.
			Near( emitter.worldPosition, mean, 0.3f );
		}

		[Fact]
		public void LineEmitterSpawnsAlongItsTurnedSegment()
		{
			Fluid fluid = Still( 200 );
			Add<FluidLineEmitter>( new Vector3( 0f, 3f, 0f ), e => { e.fluid = fluid; e.emissionRate = 5000f; e.force = Vector3.right; e.transform.rotation = Quaternion.Euler( 0f, 0f, 90f ); } );
			HostLoop.RunFrame();

			List<FluidParticle> particles = Active( fluid );
			foreach ( FluidParticle p in particles )
			{
				Vector3 spawn = Spawn( p );
				// The segment ends lie 1 either side of the emitter along its local x. The turn
				// about z lays that axis along world y, from y = 2 to y = 4.
				Assert.True( System.Math.Abs( spawn.x ) < 1e-4f && System.Math.Abs( spawn.z ) < 1e-4f && spawn.y >= 2f - 1e-4f && spawn.y <= 4f + 1e-4f, spawn.ToString() );
				Near( new Vector3( 0f, 0.02f, 0f ), p.velocity );
			}
			// The extremes show the particles cover the whole segment, not just its middle.
			Assert.True( particles.Min( p => Spawn( p ).y ) < 2.2f && particles.Max( p => Spawn( p ).y ) > 3.8f );
		}

		[Fact]
		public void UniformLineEmitterWalksBackAndForth()
		{
			Fluid fluid = Still( 10 );
			Add<FluidLineEmitter>( Vector3.zero, e => { e.fluid = fluid; e.emissionRate = 5000f; e.uniform = true; e.spacing = 0.25f; } );
			HostLoop.RunFrame();

			// The expected x positions run from -1 to 1 and back, 0.5 apart, without repeating an
			// end point at a turn.
			float[] xs = { -1f, -0.5f, 0f, 0.5f, 1f, 0.5f, 0f, -0.5f, -1f, -0.5f };
			List<FluidParticle> particles = Active( fluid );
			Assert.Equal( xs.Length, particles.Count );
			for ( int i = 0; i < xs.Length; ++i )
			{
				Near( new Vector3( xs[ i ], 0f, 0f ), particles[ i ].position );
			}
		}

		[Fact]
		public void MeshEmitterTakesItsVerticesInTurn()
		{
			Fluid fluid = Still( 5 );
			Mesh mesh = new Mesh();
			mesh.vertices = new[] { new Vector3( 1f, 0f, 0f ), new Vector3( 0f, 1f, 0f ), new Vector3( 0f, 0f, 1f ) };
			mesh.triangles = new[] { 0, 1, 2 };
			Add<FluidMeshEmitter>( new Vector3( 0f, 0f, 5f ), e =>
			{
				e.fluid = fluid; e.emissionRate = 5000f; e.sharedMesh = mesh; e.force = Vector3.forward;
				e.transform.rotation = Quaternion.Euler( 90f, 0f, 0f ); e.transform.localScale = Vector3.one * 2f;
			} );
			HostLoop.RunFrame();

			// Each vertex is scaled by 2, turned 90 degrees about x (which takes y to z and z to
			// -y), then moved by (0, 0, 5). For example, (0, 1, 0) becomes (0, 0, 7).
			Vector3[] expected = { new Vector3( 2f, 0f, 5f ), new Vector3( 0f, 0f, 7f ), new Vector3( 0f, -2f, 5f ) };
			List<FluidParticle> particles = Active( fluid );
			Assert.Equal( 5, particles.Count );
			for ( int i = 0; i < 5; ++i )
			{
				// With 5 particles and 3 vertices, the fourth and fifth particles go back to
				// vertices 0 and 1.
				Near( expected[ i % 3 ], Spawn( particles[ i ] ) );
				// The same turn takes the force forward to (0, -1, 0).
				Near( new Vector3( 0f, -0.02f, 0f ), particles[ i ].velocity );
			}
		}

		[Fact]
		public void StreamEmitterSpreadsABallOrADiscAtItsEndAndPushesFromStartToEnd()
		{
			Fluid fluid = Still( 400 );
			System.Action<FluidStreamEmitter> setup = e =>
			{
				e.fluid = fluid; e.emissionRate = 5000f; e.position = Vector3.zero; e.endPosition = Vector3.up * 2f; e.radius = 0.5f;
				e.transform.rotation = Quaternion.Euler( 0f, 0f, -90f );
			};
			FluidStreamEmitter ball = Add<FluidStreamEmitter>( new Vector3( 0f, 5f, 0f ), setup );
			// Same set-up, but with emitterAxes XZ, which should spread a flat disc instead of a
			// ball.
			Add<FluidStreamEmitter>( new Vector3( 0f, 5f, 0f ), e => { setup( e ); e.emitterAxes = FluidAxes.XZ; } );
			HostLoop.RunFrame();

			// Turning the local end (0, 2, 0) by -90 degrees about z gives (2, 0, 0), and adding
			// the emitter at (0, 5, 0) gives this end point.
			Vector3 end = new Vector3( 2f, 5f, 0f );
			List<FluidParticle> particles = Active( fluid );
			foreach ( FluidParticle p in particles )
			{
				Vector3 offset = Spawn( p ) - end;
				Assert.True( offset.magnitude <= 0.501f, offset.ToString() );
				// The velocity points from start to end, and 0.04 is the 2-unit distance between
				// them times the 0.02 step.
				Near( new Vector3( 0.04f, 0f, 0f ), p.velocity );
			}
			Assert.Contains( particles, p => p.emitter == ball && System.Math.Abs( Spawn( p ).y - 5f ) > 0.2f );
			// The disc lies in the XZ plane through the end point, so its spawn points keep y = 5.
			// At least one ball point must leave that plane by more than 0.2.
			Assert.All( particles.Where( p => p.emitter != ball ), p => Assert.Equal( 5f, Spawn( p ).y, 4 ) );
			Assert.True( particles.Count( p => p.emitter != ball ) >= 90 );
		}

		[Fact]
		public void VoxelEmitterSpawnsAtItsVoxelsAndPushesInTheWorldDirection()
		{
			Fluid fluid = Still( 20 );
			FluidVoxelEmitter emitter = Add<FluidVoxelEmitter>( new Vector3( 3f, 0f, 0f ), e =>
			{
				e.fluid = fluid; e.emissionRate = 5000f; e.sharedMesh = Cube(); e.voxelSize = 0.25f; e.force = Vector3.right;
				e.transform.rotation = Quaternion.Euler( 0f, 0f, 90f );
			} );
			HostLoop.RunFrame();

			Vector3[] table = emitter.GetPointTable();
			List<FluidParticle> particles = Active( fluid );
			// 5000 per second emits about 100 particles in the frame, so all 20 slots fill, and
			// the table must hold at least as many points.
			Assert.True( table.Length >= particles.Count && particles.Count == 20 );
			for ( int i = 0; i < particles.Count; ++i )
			{
				// Points are taken from the table in order, each moved from local to world space
				// by the emitter's transform.
				Near( emitter.transform.TransformPoint( table[ i ] ), Spawn( particles[ i ] ) );
				// The turn about z takes the force (1, 0, 0) to (0, 1, 0).
				Near( new Vector3( 0f, 0.02f, 0f ), particles[ i ].velocity );
			}
		}

		[Fact]
		public void VoxelShellKeepsTheSurfaceWhileSolidFillsTheInside()
		{
			// At 0.25 the bottom face lies where one cell's cast ends and the next begins, so it
			// must flip the solid toggle once, not twice.
			Fluid fluid = Still( 10 );
			Vector3[] shell = Add<FluidVoxelEmitter>( Vector3.zero, e => { e.fluid = fluid; e.sharedMesh = Cube(); e.voxelSize = 0.25f; } ).GetPointTable();
			Vector3[] solid = Add<FluidVoxelEmitter>( Vector3.zero, e => { e.fluid = fluid; e.sharedMesh = Cube(); e.voxelSize = 0.25f; e.voxelShell = false; } ).GetPointTable();

			// depth is 0.5 minus the largest absolute coordinate: positive inside the unit cube, 0
			// on its surface and negative outside. For (0, 0.25, 0) it is 0.25.
			System.Func<Vector3, float> depth = v => 0.5f - System.Math.Max( System.Math.Abs( v.x ), System.Math.Max( System.Math.Abs( v.y ), System.Math.Abs( v.z ) ) );
			Assert.NotEmpty( shell );
			// Shell points lie within one voxel of the surface, on either side.
			Assert.All( shell, v => Assert.True( System.Math.Abs( depth( v ) ) <= 0.2501f, v.ToString() ) );
			Assert.All( solid, v => Assert.True( depth( v ) >= -0.2501f, v.ToString() ) );
			foreach ( float y in new[] { -0.25f, 0f, 0.25f } )
			{
				// In each of the three layers, the solid table must reach a point at least one
				// voxel deep.
				Assert.Contains( solid, v => System.Math.Abs( v.y - y ) < 1e-4f && depth( v ) >= 0.2499f );
			}
		}

		[Fact]
		public void MeshAndVoxelEmittersWithoutAMeshLogAndEmitAtTheirPosition()
		{
			Fluid fluid = Still( 10 );
			string log = Logged( () =>
			{
				Add<FluidMeshEmitter>( new Vector3( 1f, 2f, 3f ), e => { e.fluid = fluid; e.emissionRate = 50f; } );
				Add<FluidVoxelEmitter>( new Vector3( -1f, 0f, 0f ), e => { e.fluid = fluid; e.emissionRate = 50f; } );
				HostLoop.RunFrames( 2 );
			} );

			// The "Error: " prefix is what Debug.LogError adds to its message.
			Assert.Contains( "Error: FluidMeshEmitter : No mesh specified", log );
			Assert.Contains( "Error: FluidVoxelEmitter : No mesh specified", log );
			List<FluidParticle> particles = Active( fluid );
			Assert.Contains( particles, p => p.emitter is FluidMeshEmitter );
			Assert.Contains( particles, p => p.emitter is FluidVoxelEmitter );
			// Without a mesh, each emitter places its particles at its own transform position. At
			// 50 per second, each adds one particle per 0.02 frame.
			Assert.All( particles, p => Near( p.emitter.transform.position, p.position ) );
		}
	}
}
