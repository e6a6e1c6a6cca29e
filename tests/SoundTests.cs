/*
 * Tests the destructor plugin and the three sound plugins on fluids with zero gravity and no
 * neighbour interactions. Particles therefore keep the position and velocity they were emitted
 * with. Each Fill stores the fluid and emitter for the test that calls it; its 5000-a-second rate
 * fills small fluids within the first frame. In the sound tests, fade times of 0.1 s move the
 * volume by 0.2 a frame, so a fade in or out takes five frames.
 */
using System.Linq;
using UnityEngine;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.Plugins;
using Xunit;

namespace BrireTix.Fluvio.Tests
{
	public class DestructorTests : SceneTest
	{
		private Fluid m_Fluid;
		private FluidEllipsoidEmitter m_Emitter;

		private void Fill( Vector3 at, int maxParticles )
		{
			Physics.gravity = Vector3.zero;
			// Without neighbours the particles do not push each other: they stay where they are emitted.
			Fluid fluid = m_Fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = maxParticles; f.maxInteractions = 0; } );
			// The 1 × 0.2 × 0.2 ellipsoid spreads particles along x, from -1 to 1 around the
			// emitter.
			m_Emitter = Add<FluidEllipsoidEmitter>( at, e => { e.fluid = fluid; e.emissionRate = 5000f; e.dimensions = new Vector3( 1f, 0.2f, 0.2f ); } );
		}

		[Fact]
		public void ParticlesInsideTheBoxAreRemovedAfterTheJitteredTime()
		{
			// The box spans x 0..1 around the emitter's x -1..1, so about half the particles are inside.
			Fill( new Vector3( 0f, 5f, 0f ), 40 );
			Add<FluidDestructor>( new Vector3( 0.5f, 5f, 0f ), d => { d.fluid = m_Fluid; d.destructionTime = 0.1f; d.destructionTimeJitter = 0.05f; } );
			HostLoop.RunFrame();
			// Stopping emission after the first frame fixes the set of particles that later counts
			// measure.
			m_Emitter.emissionRate = 0f;
			int inside = Active( m_Fluid ).Count( p => p.position.x > 0f && p.position.x < 1f );
			// The wide range allows for random emission, but it guarantees at least one particle
			// inside and one outside.
			Assert.InRange( inside, 5, 35 );

			// Delays of 0.05 to 0.15 seconds: none removed by the third frame, some by the sixth, all by the ninth.
			HostLoop.RunFrames( 2 );
			Assert.Equal( 40, Active( m_Fluid ).Count );
			HostLoop.RunFrames( 3 );
			// The upper bound 39 means at least one particle has been removed. The lower bound 41
			// − inside means at least one inside particle still remains.
			Assert.InRange( Active( m_Fluid ).Count, 41 - inside, 39 );
			HostLoop.RunFrames( 3 );
			// Every inside particle is gone, and no outside particle has been removed.
			Assert.Equal( 40 - inside, Active( m_Fluid ).Count );
		}

		[Fact]
		public void SplashesStartAtTheRemovedParticleOfADestructorAwayFromTheOrigin()
		{
			Fill( new Vector3( 0f, 5f, 0f ), 4 );
			ParticleSystem splashes = Add<ParticleSystem>( Vector3.zero );
			// Two splashes per removed particle for 4 particles gives the 8 that Check expects.
			// The 3-unit bounds around the destructor cover the whole ellipsoid.
			FluidDestructor destructor = Add<FluidDestructor>( new Vector3( 0f, 5f, 0f ), d => { d.fluid = m_Fluid; d.splashParticleSystem = splashes; d.splashEmissionCount = 2; d.bounds = new Bounds( Vector3.zero, Vector3.one * 3f ); } );
			// A 90° turn about z maps local x onto world y and leaves z unchanged.
			destructor.transform.rotation = Quaternion.Euler( 0f, 0f, 90f );
			HostLoop.RunFrame();
			// With no offset and no ellipsoid, each splash starts exactly at its particle, at
			// rest.
			Check( splashes, Vector3.zero, 0f );

			// Offset and ellipsoid are turned with the destructor: local x is world y.
			splashes.Clear();
			destructor.splashEmissionOffset = new Vector3( 1f, 0f, 0f );
			destructor.splashEmissionEllipsoid = new Vector3( 0f, 0f, 0.5f );
			HostLoop.RunFrame();
			Check( splashes, new Vector3( 0f, 1f, 0f ), 0.5f );
		}

		private void Check( ParticleSystem splashes, Vector3 offset, float spread )
		{
			ParticleSystem.Particle[] emitted = new ParticleSystem.Particle[ 8 ];
			Assert.Equal( 8, splashes.particleCount );
			splashes.GetParticles( emitted );
			for ( int i = 0; i < emitted.Length; ++i )
			{
				// Splashes come in slot order, two per particle, so splash i belongs to slot i /
				// 2. What remains after removing the offset is the ellipsoid spread.
				Vector3 away = emitted[ i ].position - m_Fluid._particles[ i / 2 ].position - offset;
				Vector3 velocity = emitted[ i ].velocity;
				Assert.True( new Vector3( away.x, away.y, 0f ).magnitude < 1e-4f && System.Math.Abs( away.z ) <= spread + 1e-4f, "splash off by " + away );
				// The velocity is the ellipsoid displacement scaled by startSpeed, so splashes
				// with no spread start at rest.
				Assert.True( ( velocity - new Vector3( 0f, 0f, away.z * splashes.startSpeed ) ).magnitude < 1e-3f, "splash moving at " + velocity );
			}
		}
	}

	public class SoundTests : SceneTest
	{
		private Fluid m_Fluid;
		private FluidEllipsoidEmitter m_Emitter;

		/// <summary>
		/// A fluid on layer 8 filled around ( 0, 1, 0 ) + <paramref name="at"/>, the emitter's emission centre.
		/// </summary>
		private void Fill( Vector3 at, int maxParticles, Vector3 force = default( Vector3 ) )
		{
			Physics.gravity = Vector3.zero;
			// Without neighbours the particles keep their emitted velocity.
			Fluid fluid = m_Fluid = Add<Fluid>( Vector3.zero, f => { f.maxParticles = maxParticles; f.damping = 0f; f.maxInteractions = 0; f.gameObject.layer = 8; } );
			m_Emitter = Add<FluidEllipsoidEmitter>( at, e => { e.fluid = fluid; e.emissionRate = 5000f; e.force = force; e.position = Vector3.up; e.dimensions = Vector3.one * 0.5f; } );
		}

		private static AudioSource Source( Component owner, bool loop )
		{
			AudioSource source = owner.gameObject.AddComponent<AudioSource>();
			// 44100 samples at 44100 Hz on one channel make a one-second clip.
			source.clip = AudioClip.Create( "clip", 44100, 1, 44100, false );
			source.loop = loop;
			return source;
		}

		private FluidTriggerSound Trigger()
		{
			Fill( Vector3.zero, 10 );
			// The trigger sits at the emission centre (0, 1, 0), and its 2-unit box covers the
			// whole 0.5 ellipsoid of particles.
			return Add<FluidTriggerSound>( Vector3.up, t => { Source( t, true ); t.fluid = m_Fluid; t.fadeTime = 0.1f; t.bounds = new Bounds( Vector3.zero, Vector3.one * 2f ); } );
		}

		[Fact]
		public void TriggerSoundFadesInWhileEnoughParticlesAreInsideAndOutAfter()
		{
			FluidTriggerSound trigger = Trigger();
			AudioSource source = trigger.audioSource;
			Time.timeScale = 0.5f;
			HostLoop.RunFrame();
			Assert.True( source.isPlaying );
			// One frame raises the volume to 0.2, while the pitch follows timeScale.
			Assert.Equal( 0.2f, source.volume, 4 );
			Assert.Equal( 0.5f, source.pitch, 4 );
			HostLoop.RunFrames( 5 );
			Assert.Equal( 1f, source.volume, 4 );

			trigger.transform.position = new Vector3( 10f, 0f, 0f );
			HostLoop.RunFrame();
			Assert.True( source.isPlaying );
			// Once the box is moved away, the volume falls by 0.2 a frame. The source stops when
			// the volume reaches zero.
			Assert.Equal( 0.8f, source.volume, 4 );
			HostLoop.RunFrames( 5 );
			Assert.False( source.isPlaying );
		}

		[Fact]
		public void TriggerSoundPausesWithTheFluidAndResumesFading()
		{
			FluidTriggerSound trigger = Trigger();
			HostLoop.RunFrames( 5 );
			trigger.transform.position = new Vector3( 10f, 0f, 0f );
			HostLoop.RunFrame();

			m_Fluid.Pause();
			HostLoop.RunFrames( 3 );
			Assert.False( trigger.audioSource.isPlaying );
			m_Fluid.Play();
			HostLoop.RunFrame();
			Assert.True( trigger.audioSource.isPlaying );
			// The fade froze at 0.8 during the pause and continues to 0.6 after Play.
			Assert.Equal( 0.6f, trigger.audioSource.volume, 4 );
		}

		private AudioSource EmitterSound( bool loop )
		{
			// 1000 slots keep the emitter from running out of slots while it emits.
			Fill( new Vector3( 2f, 0f, 0f ), 1000 );
			Add<FluidEmitterSound>( Vector3.zero, s => { s.fluid = m_Fluid; s.loop = loop; s.fadeTime = 0.1f; s.emissionClip = AudioClip.Create( "clip", 44100, 1, 44100, false ); } );
			HostLoop.RunFrame();
			// The sound adds exactly one source under the emitter, found even if inactive.
			return Assert.Single( m_Emitter.GetComponentsInChildren<AudioSource>( true ) );
		}

		[Theory]
		[InlineData( true )]
		[InlineData( false )]
		public void EmitterSoundPlaysWhileEmittingAndFadesAfter( bool loop )
		{
			AudioSource source = EmitterSound( loop );
			// The source sits at the emission centre, the emitter's position plus its offset (0,
			// 1, 0).
			Assert.Equal( new Vector3( 2f, 1f, 0f ), source.transform.position );
			Assert.True( source.isPlaying );

			m_Emitter.emissionRate = 0f;
			HostLoop.RunFrame();
			Assert.True( source.isPlaying );
			// Both the looping and the one-shot case fade, by 0.2 a frame, once emission stops.
			Assert.Equal( 0.8f, source.volume, 4 );
			HostLoop.RunFrames( 5 );
			Assert.False( source.isPlaying );
		}

		[Fact]
		public void EmitterSoundsThatFadeTogetherFadeAtTheSameRate()
		{
			Fill( new Vector3( 2f, 0f, 0f ), 1000 );
			FluidEllipsoidEmitter other = Add<FluidEllipsoidEmitter>( new Vector3( -2f, 0f, 0f ), e => { e.fluid = m_Fluid; e.emissionRate = 5000f; } );
			Add<FluidEmitterSound>( Vector3.zero, s => { s.fluid = m_Fluid; s.loop = false; s.fadeTime = 0.1f; s.emissionClip = AudioClip.Create( "clip", 44100, 1, 44100, false ); } );
			HostLoop.RunFrame();

			// The first source plays; the second starts once the first emitter stops.
			m_Emitter.emissionRate = 0f;
			HostLoop.RunFrame();
			other.emissionRate = 0f;
			HostLoop.RunFrame();
			// Although the two emitters stopped a frame apart, each ends with one playing source
			// at 0.8.
			Assert.All( new[] { m_Emitter, other }, e =>
			{
				AudioSource source = Assert.Single( e.GetComponentsInChildren<AudioSource>( true ) );
				Assert.True( source.isPlaying );
				Assert.Equal( 0.8f, source.volume, 4 );
			} );
		}

		[Fact]
		public void EmitterSoundPausesAndResumesWithTheFluid()
		{
			AudioSource source = EmitterSound( true );
			m_Fluid.Pause();
			HostLoop.RunFrame();
			Assert.False( source.isPlaying );
			m_Fluid.Play();
			HostLoop.RunFrame();
			Assert.True( source.isPlaying );
		}

		/// <summary>
		/// A sphere of radius 1 at the origin with a collision sound; the fluid's particles are rigidbodies.
		/// </summary>
		private FluidCollisionSound Collider( Vector3 at, Vector3 force, int particles = 10 )
		{
			// With `at` at (0, -1, 0) the emission centre lands on the sphere's centre.
			Fill( at, particles, force );
			Add<FluidRigidbodyParticles>( Vector3.zero, p => p.fluid = m_Fluid );
			return Add<FluidCollisionSound>( Vector3.zero, s =>
			{
				s.gameObject.AddComponent<SphereCollider>().radius = 1f;
				s.collisionSource = Source( s, true );
				s.highImpactSource = Source( s, false );
				s.collisionFadeTime = 0.1f;
				// An impactVelocity of 3 lies between the speeds 2 and 4 used below, so only the
				// faster entry plays the impact source.
				s.impactVelocity = 3f;
				s.fluid = m_Fluid;
			} );
		}

		[Fact]
		public void FastParticleContactsPlayTheCollisionSoundThatFadesAfterThem()
		{
			// Particles cross the sphere upwards at 2 units per second.
			FluidCollisionSound sound = Collider( Vector3.down, new Vector3( 0f, 2f, 0f ) );
			HostLoop.RunFrames( 2 );
			Assert.True( sound.collisionSource.isPlaying );
			Assert.Equal( 1f, sound.collisionSource.volume );

			// At 2 units a second the particles leave the radius-1 sphere well within 60 frames,
			// after which the collision sound fades out.
			HostLoop.RunFrames( 60 );
			Assert.False( sound.collisionSource.isPlaying );
		}

		[Theory]
		[InlineData( 2f, false )]
		[InlineData( 4f, true )]
		public void EnteringContactsFasterThanImpactVelocityPlayTheImpactSound( float speed, bool plays )
		{
			FluidCollisionSound sound = Collider( Vector3.down, new Vector3( 0f, speed, 0f ) );
			HostLoop.RunFrame();
			Assert.Equal( plays, sound.highImpactSource.isPlaying );
		}

		[Fact]
		public void ContactsOfObjectsThatAreNotParticlesAreIgnored()
		{
			// The particles rest 10 units away, so any contact comes from the added body. That
			// body shares layer 8, so the layer alone does not exclude it.
			FluidCollisionSound sound = Collider( new Vector3( 10f, 0f, 0f ), Vector3.zero );
			Rigidbody body = Add<Rigidbody>( new Vector3( 0.5f, 0f, 0f ), b => { b.gameObject.layer = 8; b.gameObject.AddComponent<SphereCollider>(); } );
			body.velocity = new Vector3( 10f, 0f, 0f );
			HostLoop.RunFrames( 10 );
			Assert.False( sound.collisionSource.isPlaying );
			Assert.False( sound.highImpactSource.isPlaying );
		}

		[Fact]
		public void SlowContactsDoNotMuteLaterFastOnes()
		{
			// Resting particles inside the sphere make slow stays for 30 frames.
			FluidCollisionSound sound = Collider( Vector3.down, Vector3.zero, 4 );
			HostLoop.RunFrames( 30 );
			Assert.False( sound.collisionSource.isPlaying );

			Rigidbody[] bodies = m_Fluid.GetPlugin<FluidRigidbodyParticles>().rigidbodies;
			foreach ( Rigidbody body in bodies )
			{
				// Setting the velocity directly on each body moves the resting particles, as shown
				// in the rigidbody coupling test.
				body.velocity = new Vector3( 2f, 0f, 0f );
			}
			HostLoop.RunFrames( 2 );
			Assert.True( sound.collisionSource.isPlaying );
		}
	}
}
