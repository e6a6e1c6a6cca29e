/*
 * The host's part for one scene: builds a fluid with a stream emitter, a particle renderer, a
 * destructor, a trigger sound and a debug camera from the project's classes, runs the player loop
 * of the UnityEngine stand-in and prints, per second of simulated time, what the scene does.
 * Usage: dotnet run --project examples -- [frames]   (default 500 frames, 10 seconds)
 */
using System;
using UnityEngine;
using BrireTix.Fluvio;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.Plugins;

internal static class Program
{
	private static int Main( string[] args )
	{
		int frames = args.Length > 0 ? int.Parse( args[ 0 ] ) : 500;
		UnityEngine.Random.InitState( 1 );

		Fluid fluid = new GameObject( "Fluid" ).AddComponent<Fluid>();

		// Components on children of the fluid's object find it through the parent chain.
		FluidStreamEmitter emitter = Child<FluidStreamEmitter>( fluid, "Stream", new Vector3( 0f, 1f, 0f ) );
		emitter.endPosition = new Vector3( 0.5f, 0f, 0f );
		emitter.radius = 0.1f;
		emitter.emissionRate = 50f;

		ParticleSystem system = Child<FluidParticleRenderer>( fluid, "Renderer", Vector3.zero ).GetComponent<ParticleSystem>();
		system.maxParticles = fluid.maxParticles;

		FluidDestructor destructor = Child<FluidDestructor>( fluid, "Destructor", new Vector3( 0f, -4f, 0f ) );
		destructor.bounds = new Bounds( Vector3.zero, new Vector3( 20f, 2f, 20f ) );

		GameObject soundObject = new GameObject( "Trigger Sound" );
		soundObject.transform.parent = fluid.transform;
		soundObject.transform.position = new Vector3( 0f, -2f, 0f );
		AudioSource source = soundObject.AddComponent<AudioSource>();
		source.clip = AudioClip.Create( "splash", 44100, 1, 44100, false );
		source.loop = true;
		FluidTriggerSound trigger = soundObject.AddComponent<FluidTriggerSound>();
		trigger.bounds = new Bounds( Vector3.zero, new Vector3( 20f, 2f, 20f ) );

		FluidDebug debug = Child<FluidDebug>( fluid, "Debug Camera", new Vector3( 0f, 0f, -10f ) );

		int emitted = 0;
		fluid.OnFluidEmission += ( e, count ) => emitted += count;

		int framesPerSecond = Mathf.RoundToInt( 1f / Time.fixedDeltaTime );
		for ( int frame = 1; frame <= frames; ++frame )
		{
			HostLoop.RunFrame();
			if ( ( frame % framesPerSecond == 0 ) || ( frame == frames ) )
			{
				int active = fluid.activeParticleCount;
				Console.WriteLine( "t={0:0.00}s active={1} removed={2} triggerSound={3} debug=\"{4}\"",
					Time.time, active, emitted - active, source.isPlaying ? "playing" : "silent",
					debug.GetDebugText().text );
			}
		}
		return 0;
	}

	private static T Child<T>( Fluid fluid, string name, Vector3 position ) where T : Component
	{
		GameObject go = new GameObject( name );
		go.transform.parent = fluid.transform;
		go.transform.position = position;
		return go.AddComponent<T>();
	}
}
