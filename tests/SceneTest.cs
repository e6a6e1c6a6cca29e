using System.Linq;
using UnityEngine;
using BrireTix.Fluvio;
using Xunit;

// The stand-in's scene is static, so the tests run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace BrireTix.Fluvio.Tests
{
	/// <summary>
	/// Starts every test on an empty scene with a fixed random seed.
	/// </summary>
	public abstract class SceneTest
	{
		protected SceneTest()
		{
			HostLoop.ResetScene();
			UnityEngine.Random.InitState( 7 );
		}

		/// <summary>
		/// A component on a new object that is given its fields by <paramref name="setup"/>
		/// before it is activated, as Unity sets serialized fields before OnEnable.
		/// </summary>
		protected static T Add<T>( Vector3 position, System.Action<T> setup = null ) where T : Component
		{
			GameObject go = new GameObject( typeof( T ).Name );
			go.SetActive( false );
			go.transform.position = position;
			T component = go.AddComponent<T>();
			if ( setup != null )
			{
				setup( component );
			}
			go.SetActive( true );
			return component;
		}

		/// <summary>
		/// What the host logs while <paramref name="run"/> runs.
		/// </summary>
		protected static string Logged( System.Action run )
		{
			System.IO.TextWriter console = System.Console.Out;
			System.IO.StringWriter log = new System.IO.StringWriter();
			System.Console.SetOut( log );
			try
			{
				run();
			}
			finally
			{
				System.Console.SetOut( console );
			}
			return log.ToString();
		}

		/// <summary>
		/// The enabled particles of the fluid.
		/// </summary>
		protected static System.Collections.Generic.List<FluidParticle> Active( Fluid fluid )
		{
			FluidParticle[] particles = null;
			fluid.GetParticles( ref particles );
			return System.Array.FindAll( particles, p => p.enabled ).ToList();
		}
	}
}
