/*
 * Checks how FluidEffect picks a replacement shader for its fluid's material from
 * Shader.globalMaximumLOD, and how it keeps one hidden camera. The tests set up the effect and its
 * fluid on layer 9, run a frame, and read the enabled flag, the material's shader, the culling
 * masks and the global shader floats. The last test moves a reference point to check how those
 * floats are blended by distance.
 */
using UnityEngine;
using BrireTix.Fluvio.Plugins;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class FluidEffectTests : SceneTest
	{
		/// <summary>
		/// The material's own shader, which the effect must give back when no quality level fits.
		/// </summary>
		private const string k_HighQuality = "Fluvio/Legacy/Fluid Shader (High Quality)";

		/// <summary>
		/// Set by Effect so a test can read the fluid's material after rendering.
		/// </summary>
		private Fluid m_Fluid;

		/// <summary>
		/// A camera with the effect, not casting shadows, so its fluid's material takes the
		/// replacement shader on each render.
		/// </summary>
		private FluidEffect Effect( System.Action<FluidEffect> setup = null )
		{
			// Layer 9 is the layer the culling masks are checked against below.
			Fluid fluid = m_Fluid = Add<Fluid>( Vector3.zero, f => { f.gameObject.layer = 9; f.sharedMaterial = new Material( Shader.Find( k_HighQuality ) ); } );
			return Add<FluidEffect>( Vector3.zero, e =>
			{
				e.fluid = fluid;
				e.castShadows = false;
				if ( setup != null )
				{
					setup( e );
				}
			} );
		}

		/// <summary>
		/// The levels 600, 400 and 200 pick the high, medium and low shaders, and 199 lies below
		/// the lowest.
		/// </summary>
		[Theory]
		[InlineData( 600, "Fluvio/Legacy/Fluid Shader (High Quality)" )]
		[InlineData( 400, "Fluvio/Legacy/Fluid Shader (Medium Quality)" )]
		[InlineData( 200, "Fluvio/Legacy/Fluid Shader (Low Quality)" )]
		[InlineData( 199, null )]
		public void TheReplacementShaderFollowsTheMaximumLOD( int lod, string shader )
		{
			Shader.globalMaximumLOD = lod;
			FluidEffect effect = Effect();
			HostLoop.RunFrame();

			// Below every level the effect disables itself and gives the material its shader back.
			Assert.Equal( shader != null, effect.enabled );
			Assert.Equal( shader ?? k_HighQuality, m_Fluid.sharedMaterial.shader.name );
		}

		[Fact]
		public void TheHiddenFluidCameraIsMadeOnce()
		{
			FluidEffect effect = Effect();
			Camera fluidCamera = effect.GetFluidCamera();
			// Two resets in a row must keep the same hidden camera.
			effect.ResetFluidEffect();
			effect.ResetFluidEffect();

			Assert.Same( fluidCamera, effect.GetFluidCamera() );
			Assert.Equal( "_Fluvio-FluidCamera", fluidCamera.name );
			Assert.False( fluidCamera.enabled );
			// The true argument also counts inactive children, so a second hidden camera could not
			// escape the check.
			Assert.Single( effect.GetComponentsInChildren<Camera>( true ), c => c.name == "_Fluvio-FluidCamera" );
		}

		[Fact]
		public void RenderingSetsTheGlobalValuesBlendedByTheReferencePoint()
		{
			FluidEffect effect = Effect( e =>
			{
				e.threshold = 0.2f;
				e.edgePower = 2f;
				e.skinWidth = 0.4f;
				e.opacity = 0.3f;
				e.distanceThreshold = 0.1f;
				e.distanceEdgePower = 1f;
				e.distanceSkinWidth = 0.2f;
			} );
			HostLoop.RunFrame();

			// The effect's own camera leaves out layer 9, and the hidden camera draws only that
			// layer.
			Assert.Equal( 0, effect.camera.cullingMask & ( 1 << 9 ) );
			Assert.Equal( 1 << 9, effect.GetFluidCamera().cullingMask );
			Assert.Equal( 0.2f, Shader.GetGlobalFloat( "_FluidThreshold" ), 5 );
			Assert.Equal( 2f, Shader.GetGlobalFloat( "_FluidEdgePower" ), 5 );
			Assert.Equal( 0.4f, Shader.GetGlobalFloat( "_SkinWidth" ), 5 );
			Assert.Equal( 0.3f, Shader.GetGlobalFloat( "_FluidOpacity" ), 5 );

			// The blend runs over squared distances: 250 lies halfway between 10 * 10 and 20 * 20.
			effect.referencePoint = new GameObject( "Reference" ).transform;
			effect.referencePoint.position = new Vector3( 0f, 0f, Mathf.Sqrt( 250f ) );
			HostLoop.RunFrame();
			// Each value moves halfway from its near setting to its distance setting: 0.2 and 0.1
			// give 0.15, 2 and 1 give 1.5, and 0.4 and 0.2 give 0.3.
			Assert.Equal( 0.15f, Shader.GetGlobalFloat( "_FluidThreshold" ), 4 );
			Assert.Equal( 1.5f, Shader.GetGlobalFloat( "_FluidEdgePower" ), 4 );
			Assert.Equal( 0.3f, Shader.GetGlobalFloat( "_SkinWidth" ), 4 );
		}
	}
}
