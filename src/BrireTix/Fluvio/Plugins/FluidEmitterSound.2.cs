/*
 * Gives each fluid emitter its own AudioSource, plays a clip while the emitter emits, and fades
 * the clip out afterwards. The fluid's allocation event creates or refreshes one child AudioSource
 * per emitter in m_EmissionSources. Update pauses and resumes those sources along with the fluid,
 * starts playback when an emitter emits, and fades the sound over m_FadeTime once emission stops.
 * The emission and reset events clear the shared m_Played flag so a later Update starts the clip
 * again. Every source must also have an entry in m_PausedStatus, because the resume pass reads it
 * with the indexer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	[AddComponentMenu("Fluvio/Plugins/Fluid Emitter Sound")]
	[FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidEmitterSound")]
	public sealed class FluidEmitterSound : FluidPlugin
	{
		[SerializeField] private AudioClip                     m_EmissionClip;
		[SerializeField] private float                         m_Volume = 1f;
		[SerializeField] private float                         m_Pitch = 1f;
		[SerializeField] private float                         m_AudioRangeMin = 1f;
		[SerializeField] private float                         m_AudioRangeMax = 500f;
		[SerializeField] private int                           m_AudioPriority = 128;
		[SerializeField] private float                         m_FadeTime = 2f;
		[SerializeField] private bool                          m_Loop = true;
		[SerializeField] private bool                          m_ScalePitchWithTime = true;
		[SerializeField] private bool                          m_OnlyPlayIfFluidIsPlaying = true;
		/// <summary>
		/// Maps each emitter to its audio source; only OnAllocation adds entries.
		/// </summary>
		private                  Dictionary<FluidEmitter, AudioSource>	m_EmissionSources = new Dictionary<FluidEmitter, AudioSource>();
		/// <summary>
		/// Records whether this component paused each source, so resuming restarts only those
		/// sources and not ones that had stopped by themselves.
		/// </summary>
		private 		 Dictionary<AudioSource, bool>       	m_PausedStatus = new Dictionary<AudioSource, bool>();

		/// <summary>
		/// Set while the fluid is stopped, so the resume pass runs once when the fluid plays again.
		/// </summary>
		private bool  	m_Paused;
		/// <summary>
		/// Seconds since fading began; reset to zero whenever an emitter is emitting.
		/// </summary>
		private float	m_FadeTimer;
		/// <summary>
		/// Set once playback has started so the clip is not restarted every frame; a single flag is
		/// shared by all emitters.
		/// </summary>
		private bool	m_Played;

		/// <summary>
		/// Gets or sets the emission clip.
		/// </summary>
		/// <value>The emission clip.</value>
		public AudioClip emissionClip
		{
			get
			{
				return m_EmissionClip;
			}
			set
			{
				m_EmissionClip = value;
			}
		}

		/// <summary>
		/// Gets or sets the volume.
		/// </summary>
		/// <value>The volume.</value>
		public float volume
		{
			get
			{
				return m_Volume;
			}
			set
			{
				m_Volume = value;
			}
		}

		/// <summary>
		/// Gets or sets the pitch.
		/// </summary>
		/// <value>The pitch.</value>
		public float pitch
		{
			get
			{
				return m_Pitch;
			}
			set
			{
				m_Pitch = value;
			}
		}

		/// <summary>
		/// Gets or sets the minimum range the sound can be heard at.
		/// </summary>
		/// <value>The minimum range the sound can be heard at.</value>
		public float audioRangeMin
		{
			get
			{
				return m_AudioRangeMin;
			}
			set
			{
				m_AudioRangeMin = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum range the sound can be heard at.
		/// </summary>
		/// <value>The maximum range the sound can be heard at.</value>
		public float audioRangeMax
		{
			get
			{
				return m_AudioRangeMax;
			}
			set
			{
				m_AudioRangeMax = value;
			}
		}

		/// <summary>
		/// Gets or sets the audio priority.
		/// </summary>
		/// <value>The audio priority.</value>
		public int audioPriority
		{
			get
			{
				return m_AudioPriority;
			}
			set
			{
				m_AudioPriority = value;
			}
		}

		/// <summary>
		/// Gets or sets the time it takes to fade out the emission sound after emission has stopped.
		/// </summary>
		/// <value>The time it takes to fade out the emission sound after emission has stopped.</value>
		public float fadeTime
		{
			get
			{
				return m_FadeTime;
			}
			set
			{
				m_FadeTime = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="BrireTix.Fluvio.Plugins.FluidEmitterSound"/> should loop the emission sound.
		/// </summary>
		/// <value><c>true</c> if loop; otherwise, <c>false</c>.</value>
		public bool loop
		{
			get
			{
				return m_Loop;
			}
			set
			{
				m_Loop = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the pitch of the emission sound is scaled with <see cref="Time.timeScale"/>.
		/// </summary>
		/// <value><c>true</c> if scale pitch with time; otherwise, <c>false</c>.</value>
		public bool scalePitchWithTime
		{
			get
			{
				return m_ScalePitchWithTime;
			}
			set
			{
				m_ScalePitchWithTime = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="BrireTix.Fluvio.Plugins.FluidEmitterSound"/> only plays the emission sound while the Fluid is simulating.
		/// </summary>
		/// <value><c>true</c> if the emission sound is paused while the Fluid is not simulating; otherwise, <c>false</c>.</value>
		public bool onlyPlayIfFluidIsPlaying
		{
			get
			{
				return m_OnlyPlayIfFluidIsPlaying;
			}
			set
			{
				m_OnlyPlayIfFluidIsPlaying = value;
			}
		}

		private void Update()
		{
			if (this.m_OnlyPlayIfFluidIsPlaying)
			{
				// While the fluid is not simulating, playing sources are paused and recorded, and
				// the rest of Update is skipped, so nothing starts or fades.
				if (!this.fluid.isPlaying)
				{
					Dictionary<FluidEmitter, AudioSource>.Enumerator pauseEnumerator = this.m_EmissionSources.GetEnumerator();
					while (pauseEnumerator.MoveNext())
					{
						AudioSource source = pauseEnumerator.Current.Value;
						if (source && source.isPlaying)
						{
							source.Pause();
							this.m_PausedStatus[source] = true;
						}
					}
					this.m_Paused = true;
					return;
				}
				// On the first frame after the fluid plays again, Play is called only on the
				// sources paused above.
				if (this.m_Paused)
				{
					Dictionary<FluidEmitter, AudioSource>.Enumerator resumeEnumerator = this.m_EmissionSources.GetEnumerator();
					while (resumeEnumerator.MoveNext())
					{
						AudioSource audioSource = resumeEnumerator.Current.Value;
						if (audioSource && this.m_PausedStatus[audioSource])
						{
							audioSource.Play();
							this.m_PausedStatus[audioSource] = false;
						}
					}
					this.m_Paused = false;
				}
			}
			// Nothing happens without a clip or before any source exists.
			if (this.m_EmissionClip && this.m_EmissionSources.Count > 0)
			{
				float targetVolume = this.m_Volume;
				Dictionary<FluidEmitter, AudioSource>.Enumerator sourceEnumerator = this.m_EmissionSources.GetEnumerator();
				while (sourceEnumerator.MoveNext())
				{
					KeyValuePair<FluidEmitter, AudioSource> current = sourceEnumerator.Current;
					if (current.Key.isEmitting)
					{
						if (!this.m_Played)
						{
							// Non-looping clips use PlayOneShot with m_EmissionClip; looping ones
							// play the source's own clip with loop on.
							if (!this.m_Loop)
							{
								current.Value.PlayOneShot(this.m_EmissionClip);
							}
							else
							{
								current.Value.loop = true;
								current.Value.Play();
							}
							this.m_Played = true;
						}
						// While emitting, loop, volume and pitch follow the current settings every
						// frame, so changed values take effect at once.
						current.Value.loop = this.m_Loop;
						this.m_FadeTimer = 0f;
						current.Value.volume = targetVolume;
						if (!this.m_ScalePitchWithTime)
						{
							current.Value.pitch = this.m_Pitch;
						}
						else
						{
							// With time scaling on, a pitch of 1 at a time scale of 0.5 plays at
							// pitch 0.5.
							current.Value.pitch = this.m_Pitch * Time.timeScale;
						}
					}
					else if (!current.Value.isPlaying)
					{
						// Emission has stopped and the sound ended by itself, so the next emission
						// may start it again.
						this.m_Played = false;
					}
					else
					{
						this.m_FadeTimer += Time.deltaTime;
						// The fade is linear: with volume 1 and a fade time of 2, the volume is
						// 0.75 after 0.5 seconds. Mathf.Lerp clamps, so the volume stays at 0 past
						// the end.
						current.Value.volume = Mathf.Lerp(targetVolume, 0f, this.m_FadeTimer / this.m_FadeTime);
						// At the end the source is stopped, and the not-playing branch then treats
						// it as finished.
						if (this.m_FadeTimer >= this.m_FadeTime)
						{
							current.Value.volume = 0f;
							current.Value.Stop();
							this.m_Played = false;
						}
					}
				}
			}
		}

		private void OnFluidEmission(FluidEmitter emitter, int count)
		{
			// For one-shot clips, each emission event allows another PlayOneShot in the next
			// Update; looping clips ignore it.
			if (!this.m_Loop)
			{
				this.m_Played = false;
			}
		}

		private void OnResetObject(IResettable obj)
		{
			// After a reset, playback can start again on the next emission.
			this.m_Played = false;
		}

		/// <summary>
		/// Runs when the fluid reallocates. It walks every emitter and makes sure each one has a
		/// live, configured source.
		/// </summary>
		private void OnAllocation(int oldCount, int newCount)
		{
			IEnumerator<FluidEmitter> enumerator = base.fluid.emitters.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					FluidEmitter current = enumerator.Current;
					bool createSource = true;
					if (this.m_EmissionSources.ContainsKey(current))
					{
						// Unity's test is false for a destroyed source, so the stale entry is
						// dropped from both maps and createSource stays true to build a
						// replacement.
						if (!this.m_EmissionSources[current])
						{
							AudioSource staleSource = this.m_EmissionSources[current];
							this.m_EmissionSources.Remove(current);
							this.m_PausedStatus.Remove(staleSource);
						}
						else
						{
							this.m_EmissionSources[current].clip = this.m_EmissionClip;
							this.m_EmissionSources[current].volume = this.m_Volume;
							if (!this.m_ScalePitchWithTime)
							{
								this.m_EmissionSources[current].pitch = this.m_Pitch;
							}
							else
							{
								this.m_EmissionSources[current].pitch = this.m_Pitch * Time.timeScale;
							}
							// minDistance is kept at 1 or more.
							this.m_EmissionSources[current].minDistance = Mathf.Max(1f, this.m_AudioRangeMin);
							this.m_EmissionSources[current].maxDistance = this.m_AudioRangeMax;
							this.m_EmissionSources[current].playOnAwake = false;
							this.m_EmissionSources[current].priority = this.m_AudioPriority;
							createSource = false;
						}
					}
					if (!createSource)
					{
						continue;
					}
					GameObject gameObject = new GameObject();
					gameObject.name = "Emitter Audio";
					// Parenting the object to the emitter and placing it at the emission centre
					// makes the sound follow the emitter.
					gameObject.transform.parent = current.transform;
					gameObject.transform.position = current.emissionCenter;
					AudioSource audioSource = gameObject.AddComponent<AudioSource>();
					this.m_EmissionSources.Add(current, audioSource);
					// Added together with the source so the resume pass always finds its key.
					this.m_PausedStatus.Add(audioSource, false);
					audioSource.clip = this.m_EmissionClip;
					audioSource.volume = this.m_Volume;
					if (!this.m_ScalePitchWithTime)
					{
						audioSource.pitch = this.m_Pitch;
					}
					else
					{
						audioSource.pitch = this.m_Pitch * Time.timeScale;
					}
					audioSource.minDistance = Mathf.Max(1f, this.m_AudioRangeMin);
					audioSource.maxDistance = this.m_AudioRangeMax;
					// playOnAwake is off, so the source stays silent until Update starts it.
					audioSource.playOnAwake = false;
					audioSource.priority = this.m_AudioPriority;
				}
			}
			finally
			{
				if (enumerator != null)
				{
					enumerator.Dispose();
				}
			}
		}

		protected override void Initialize()
		{
			base.fluid.OnAllocation += new AllocationDelegate(this.OnAllocation);
			base.fluid.OnResetObject += new ResetDelegate(this.OnResetObject);
			base.fluid.OnFluidEmission += new FluidEmissionCallback(this.OnFluidEmission);
		}

		protected override void OnDestroy()
		{
			// Delegate equality by target and method lets these new delegates remove the earlier
			// subscriptions.
			base.fluid.OnAllocation -= new AllocationDelegate(this.OnAllocation);
			base.fluid.OnResetObject -= new ResetDelegate(this.OnResetObject);
			base.fluid.OnFluidEmission -= new FluidEmissionCallback(this.OnFluidEmission);
			base.OnDestroy();
		}
	}
}
