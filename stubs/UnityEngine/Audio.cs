// Stand-in for Unity's engine (not Unity's source): AudioClip and an AudioSource that keeps its
// play state against Time.time. No sound is made.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		public float length { get; private set; }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, length = frequency > 0 ? lengthSamples / (float)frequency : 0f };
		}
	}

	public sealed class AudioSource : Behaviour
	{
		bool m_Playing;
		float m_StartTime;
		readonly List<float> m_OneShotEnds = new List<float>();

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public bool playOnAwake { get; set; } = true;
		public int priority { get; set; } = 128;

		// A source that does not loop stops being played once its clip's length has passed.
		public bool isPlaying
		{
			get
			{
				if (m_Playing && (clip == null || (!loop && Time.time >= m_StartTime + clip.length)))
					m_Playing = false;
				m_OneShotEnds.RemoveAll(end => Time.time >= end);
				return m_Playing || m_OneShotEnds.Count > 0;
			}
		}

		public void Play()
		{
			m_Playing = clip != null;
			m_StartTime = Time.time;
		}

		public void Pause()
		{
			m_Playing = false;
			m_OneShotEnds.Clear();
		}

		public void Stop()
		{
			m_Playing = false;
			m_OneShotEnds.Clear();
		}

		public void PlayOneShot(AudioClip clip)
		{
			if (clip != null)
				m_OneShotEnds.Add(Time.time + clip.length);
		}
	}
}
