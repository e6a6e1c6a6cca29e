using UnityEngine;

using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// Plugin that adds a trigger sound when fluid particles are detected within a specified bounding volume.
	/// Good way to tie a sound to a volume of Fluid.
	/// </summary>
	[FluvioDocumentationName( "BrireTix.Fluvio.Plugins.FluidTriggerSound" )]
	[AddComponentMenu( "Fluvio/Plugins/Fluid Trigger Sound" )]
	public sealed class FluidTriggerSound : FluidPlugin
	{
		[SerializeField] private AudioSource m_AudioSource;
		[SerializeField] private bool m_ScalePitchWithTime = true;
		[SerializeField] private bool m_OnlyPlayIfFluidIsPlaying = true;
		[SerializeField] private int m_MinTriggerCount = 3;
		[SerializeField] private float m_FadeTime = 2.0f;
		[SerializeField] private Bounds m_Bounds = new Bounds( Vector3.zero, Vector3.one );

		private float m_StartVolume = 1.0f;
		private float m_StartPitch = 1.0f;

		private int m_TriggerCount;
		private float m_FadeTimer;
		private bool m_Paused;

		private void OnDrawGizmosSelected()
		{
			// Draw a red wire cube around the trigger bounds.
			Gizmos.matrix = transform.localToWorldMatrix;
			Gizmos.color = Color.red;
			Gizmos.DrawWireCube( m_Bounds.center, m_Bounds.size );
		}

		/// <summary>
		/// Check how many particles exist in the sound's defined bounding volume.
		/// Update the trigger count.
		/// </summary>
		private void OnPostSolve( FluvioTimeStep timeStep  )
		{
			m_TriggerCount = 0;

			FluidParticle particle;
			for ( int i = 0; i < fluid.particleCount; ++i )
			{
				particle = fluid.GetParticle_INTERNAL( i );

				// Skip inactive points.
				if ( !particle.enabled )
				{
					continue;
				}

				if ( bounds.Contains( cachedTransform.InverseTransformPoint( particle._position ) ) )
				{
					++m_TriggerCount;
				}
			}
		}

		/// <summary>
		/// Initialize the trigger sound, if it has not already been assigned,
		/// find the first Audio Source attached to the Sound object.
		/// </summary>
		protected override void Initialize()
		{
			if ( !m_AudioSource )
			{
				m_AudioSource = GetComponent<AudioSource>();
			}

			if ( m_AudioSource )
			{
				m_StartVolume = m_AudioSource.volume;
				m_StartPitch = m_AudioSource.pitch;
			}

			m_FadeTimer = m_FadeTime;

			fluid.OnPostSolve += OnPostSolve;
		}

		/// <summary>
		/// Deregister sound from the solver.
		/// </summary>
		protected override void OnDestroy()
		{
			if ( fluid )
			{
				fluid.OnPostSolve -= OnPostSolve;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// Doesn't play the sound unless something is sensed in the bounding volume.
		/// The sound is then faded in until it is at max volume and fades out after nothing is detected.
		/// </summary>
		private void Update()
		{
			if ( !m_AudioSource )
			{
				return;
			}

			// Play or pause the trigger sound.
			if ( m_OnlyPlayIfFluidIsPlaying )
			{
				if ( !fluid.isPlaying )
				{
					if ( m_AudioSource && m_AudioSource.isPlaying )
					{
						m_AudioSource.Pause();
						m_Paused = true;
					}
					return;
				}
				else
				{
					if ( m_Paused )
					{
						m_AudioSource.Play();
						m_Paused = false;
					}
				}
			}

			// Start fading in the sound.
			if ( m_TriggerCount >= m_MinTriggerCount )
			{
				m_FadeTimer -= Time.deltaTime;
				if ( m_FadeTimer < 0.0f )
				{
					m_FadeTimer = 0.0f;
				}
				m_AudioSource.volume = Mathf.Lerp( m_StartVolume, 0.0f, m_FadeTimer / m_FadeTime );
				if ( m_ScalePitchWithTime )
				{
					m_AudioSource.pitch = m_StartPitch * Time.timeScale;
				}

				if ( !m_AudioSource.isPlaying )
				{
					m_AudioSource.Play();
				}
			}
			// Start fading out the sound.
			else
			{
				m_FadeTimer += Time.deltaTime;
				m_AudioSource.volume = Mathf.Lerp( m_StartVolume, 0.0f, m_FadeTimer / m_FadeTime );
				if ( m_ScalePitchWithTime )
				{
					m_AudioSource.pitch = m_StartPitch * ( fluid.isPlaying ? Time.timeScale : 0.0f );
				}

				// Stop playing the sound if it has faded back out to zero.
				if ( m_FadeTimer >= m_FadeTime )
				{
					m_FadeTimer = m_FadeTime;

					if ( m_AudioSource.isPlaying )
					{
						m_AudioSource.volume = 0.0f;
						m_AudioSource.Stop();
					}
				}
			}
		}

		/// <summary>
		/// Get/Set the Audio Source object that will be attached (not played) to the Trigger Sound.
		/// If a new Audio Source is assigned after initialization, then you must update the StartVolume
		/// and StartPitch manually.
		/// </summary>
		public AudioSource audioSource
		{
			get{ return m_AudioSource; }
			set{ m_AudioSource = value; }
		}

		/// <summary>
		/// Scale the pitch of the sound by the time scale.
		/// </summary>
		public bool scalePitchWithTime
		{
			get{ return m_ScalePitchWithTime; }
			set{ m_ScalePitchWithTime = value; }
		}

		/// <summary>
		/// Get/Set whether the Trigger Sound only plays when the Fluid container is playing.
		/// Other wise the bounding volume can still be detected while the game is paused.
		/// </summary>
		public bool onlyPlayIfFluidIsPlaying
		{
			get{ return m_OnlyPlayIfFluidIsPlaying; }
			set{ m_OnlyPlayIfFluidIsPlaying = value; }
		}

		/// <summary>
		/// Get/Set the minimum amount of Fluid particles that must intersect the trigger volume to
		/// initiate the playing of the Trigger Sound.
		/// </summary>
		public int minTriggerCount
		{
			get{ return m_MinTriggerCount; }
			set{ m_MinTriggerCount = value; }
		}

		/// <summary>
		/// Get/Set the minimum amount of time (in seconds) for the Trigger Sound to Fade In/Out.
		/// This represents the time it takes for the Trigger Sound to go between 0 volume and
		/// its maximum volume.
		/// </summary>
		public float fadeTime
		{
			get{ return m_FadeTime; }
			set{ m_FadeTime = value; }
		}

		/// <summary>
		/// Get/Set the Bounding Volume that determines the area in which the Fluid particles
		/// can intersect to start the playing of the Trigger Sound.
		/// </summary>
		public Bounds bounds
		{
			get{ return m_Bounds; }
			set{ m_Bounds = value; }
		}
	}
}
