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
	public sealed partial class FluidEmitterSound : FluidPlugin
	{
		[SerializeField] private bool                          m_OnlyPlayIfFluidIsPlaying = true;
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
				// One shared fade timer, advanced once per frame for every fading source.
				this.m_FadeTimer += Time.deltaTime;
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
					GameObject sourceObject = new GameObject();
					sourceObject.name = "Emitter Audio";
					// Parenting the object to the emitter and placing it at the emission centre
					// makes the sound follow the emitter.
					sourceObject.transform.parent = current.transform;
					sourceObject.transform.position = current.emissionCenter;
					AudioSource audioSource = sourceObject.AddComponent<AudioSource>();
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
	}
}
