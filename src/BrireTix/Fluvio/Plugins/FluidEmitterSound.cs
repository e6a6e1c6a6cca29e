using System.Collections.Generic;
using UnityEngine;
using BrireTix.FluvioInternal;
using BrireTix.Fluvio.Emitters;
using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// Allows Fluvio intances to emit sound when emissions occur.
	/// </summary>
	[AddComponentMenu("Fluvio/Plugins/Fluid Emitter Sound")]
	[FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidEmitterSound")]
	public sealed partial class FluidEmitterSound : FluidPlugin
	{
		#region Public
		/// <summary>
		/// The audio clip that should be played if an emission occurs.
		/// </summary>
		public AudioClip emissionClip
		{
			get {
				return m_EmissionClip;
			}
			set {
				m_EmissionClip = value;
			}
		}
		
		/// <summary>
		/// The volume of the audio emission clip, where 1 is full volume and 0 is silence.
		/// </summary>
		public float volume
		{
			get {
				return m_Volume;
			}
			set {
				m_Volume = value;
			}
		}

		/// <summary>
		/// The pitch of the audio emission clip, where 1 is normal pitch and 0.5 is half pitch.
		/// </summary>
		public float pitch
		{
			get {
				return m_Pitch;
			}
			set {
				m_Pitch = value;
			}
		}

		/// <summary>
		/// The minimum range the sound will be heard. Values below 1 are treated as 1.
		/// </summary>
		public float audioRangeMin
		{
			get {
				return m_AudioRangeMin;
			}
			set {
				m_AudioRangeMin = value;
			}
		}
		
		/// <summary>
		/// The maximum range the sound will be heard.
		/// </summary>
		public float audioRangeMax
		{
			get {
				return m_AudioRangeMax;
			}
			set {
				m_AudioRangeMax = value;
			}
		}
		
		/// <summary>
		/// The priority of the audio emission. See the Unity documentation for more details.
		/// </summary>
		public int audioPriority
		{
			get {
				return m_AudioPriority;
			}
			set {
				m_AudioPriority = value;
			}
		}

		/// <summary>
		/// The amount of time to fade the sound out after emission stops.
		/// </summary>
		public float fadeTime
		{
			get {
				return m_FadeTime;
			}
			set {
				m_FadeTime = value;
			}
		}
		
		/// <summary>
		/// Whether the audio emission should loop, or be played as a one-shot for each emission.
		/// </summary>
		public bool loop
		{
			get {
				return m_Loop;
			}
			set {
				m_Loop = value;
			}
		}

		/// <summary>
		/// Whether the pitch should be scaled depending on the current Time.timeScale.
		/// </summary>
		public bool scalePitchWithTime
		{
			get {
				return m_ScalePitchWithTime;
			}
			set {
				m_ScalePitchWithTime = value;
			}
		}
		
		#endregion
		
		#region Private
		
		void OnFluidEmission(FluidEmitter emitter, int count)
		{
			if(!m_Loop)
			{
				m_Played = false;
			}
		}
		
		void OnResetObject(IResettable obj)
		{
			m_Played = false;
		}
		
		protected override void Initialize()
		{
			fluid.OnAllocation += OnAllocation;
			fluid.OnResetObject += OnResetObject;
			fluid.OnFluidEmission += OnFluidEmission;
		}
		
		protected override void OnDestroy()
		{
			fluid.OnAllocation -= OnAllocation;
			fluid.OnResetObject -= OnResetObject;
			fluid.OnFluidEmission -= OnFluidEmission;
			
			base.OnDestroy();
		}
		
		[SerializeField]
		AudioClip m_EmissionClip;
		[SerializeField]
		float m_Volume = 1;
		[SerializeField]
		float m_Pitch = 1;
		[SerializeField]
		float m_AudioRangeMin = 1;
		[SerializeField]
		float m_AudioRangeMax = 500;
		[SerializeField]
		int m_AudioPriority = 128;
		[SerializeField]
		float m_FadeTime = 2;
		[SerializeField]
		bool m_Loop = true;
		[SerializeField]
		bool m_ScalePitchWithTime = true;
		float m_FadeTimer = 0;
		Dictionary<FluidEmitter, AudioSource> m_EmissionSources = new Dictionary<FluidEmitter, AudioSource>();
		bool m_Played = false;
		
		#endregion
	}

}
