// Stand-in for Unity's engine (not Unity's source): a ParticleSystem that keeps its particles
// (emit, read, replace, clear) and its play state. It does not simulate them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class ParticleSystem : Component
	{
		public struct Particle
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
			public float size { get; set; }
			public float startLifetime { get; set; }
			public float remainingLifetime { get; set; }
			public Color color { get; set; }
		}

		readonly List<Particle> m_Particles = new List<Particle>();

		public bool isPlaying { get; private set; } = true;
		public int particleCount { get { return m_Particles.Count; } }
		public int maxParticles { get; set; } = 1000;
		public float startSize { get; set; } = 1f;
		public float startSpeed { get; set; } = 5f;
		public float startLifetime { get; set; } = 5f;
		public Color startColor { get; set; } = Color.white;

		/// <summary>
		/// The withChildren argument of Play, Pause and Clear is ignored in this stub, while Unity
		/// also plays, pauses or clears the child particle systems.
		/// </summary>
		public void Play(bool withChildren = true) { isPlaying = true; }
		public void Pause(bool withChildren = true) { isPlaying = false; }
		public void Clear(bool withChildren = true) { m_Particles.Clear(); }

		// New particles sit at the system's origin, at rest, with the start values.
		public void Emit(int count)
		{
			for (int i = 0; i < count; i++)
				Emit(Vector3.zero, Vector3.zero, startSize, startLifetime, startColor);
		}

		public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color color)
		{
			if (m_Particles.Count >= maxParticles)
				return;
			m_Particles.Add(new Particle
			{
				position = position,
				velocity = velocity,
				size = size,
				startLifetime = lifetime,
				remainingLifetime = lifetime,
				color = color
			});
		}

		public int GetParticles(Particle[] particles)
		{
			if (particles == null)
				throw new ArgumentNullException("particles");
			int n = Math.Min(particles.Length, m_Particles.Count);
			m_Particles.CopyTo(0, particles, 0, n);
			return n;
		}

		public void SetParticles(Particle[] particles, int size)
		{
			if (particles == null)
				throw new ArgumentNullException("particles");
			m_Particles.Clear();
			int n = Math.Min(Math.Min(size, particles.Length), maxParticles);
			for (int i = 0; i < n; i++)
				m_Particles.Add(particles[i]);
		}
	}
}
