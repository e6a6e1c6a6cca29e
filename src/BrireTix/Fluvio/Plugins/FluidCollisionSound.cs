/*
 * Plays a continuous collision sound while enough fluid contacts move fast enough, fading it out
 * once they stop, and an impact sound when an entering contact is fast enough. Three counters,
 * shared by the collision callbacks, drive this: m_CollisionCount follows enters minus exits,
 * m_CollisionEnterCount gates the impact sound, and m_CollisionStayCount rises with each fast stay
 * event and falls, down to zero, with slow ones and with exits. Update reads these counters every frame to fade
 * the collision source, and it keeps the pitch of both sources in step with Time.timeScale.
 */
using UnityEngine;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
    /// <summary>
    /// Plugin to play sounds as the fluid collides with other colliders.
    /// </summary>
    [AddComponentMenu("Fluvio/Plugins/Fluid Collision Sound")]
    [FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidCollisionSound")]
    public sealed class FluidCollisionSound : FluidCollisionPlugin
    {
        [SerializeField] AudioSource m_CollisionSource;
        [SerializeField] private float m_CollisionVelocity = 1f;
        [SerializeField] private int m_MinCollisions = 4;
        [SerializeField] private float m_CollisionFadeTime = 2f;
        [SerializeField] AudioSource m_HighImpactSource;
        [SerializeField] private float m_ImpactVelocity = 7f;
        [SerializeField] private int m_MinHighImpactCollisions = 1;
        [SerializeField] private bool m_ScalePitchWithTime = true;
        private int m_CollisionCount;
        private int m_CollisionEnterCount;
        private int m_CollisionStayCount;
        private float m_FadeTimer;
        /// <summary>
        /// Volume and pitches are read once in Initialize, and fades and pitch scaling always start
        /// from them, so repeated scaling does not compound.
        /// </summary>
        private float m_StartVolume;
        private float m_StartPitch;
        private float m_StartPitchImpact;

        protected override void Initialize()
        {
            if (m_CollisionSource)
            {
                m_StartVolume = m_CollisionSource.volume;
                m_StartPitch = m_CollisionSource.pitch;
            }
            if (m_HighImpactSource)
            {
                m_StartPitchImpact = m_HighImpactSource.pitch;
            }
        }

        protected override void OnFluidCollisionEnter(Collision other)
        {
            m_CollisionCount++;
            m_CollisionEnterCount++;

            if (m_HighImpactSource)
            {
                if (m_CollisionEnterCount >= m_MinHighImpactCollisions)
                {
                    // Comparing squared speeds avoids a square root: an impact velocity of 7 needs
                    // a squared relative speed above 49.
                    if (other.relativeVelocity.sqrMagnitude > m_ImpactVelocity * m_ImpactVelocity)
                    {
                        // Resetting the count means the next impact sound needs
                        // minHighImpactCollisions new enter events.
                        m_CollisionEnterCount = 0;
                        // A sound that is already playing is left running rather than restarted.
                        if (!m_HighImpactSource.isPlaying)
                        {
                            m_HighImpactSource.Play();
                        }
                        if (m_ScalePitchWithTime)
                        {
                            m_HighImpactSource.pitch = m_StartPitchImpact * Time.timeScale;
                        }
                    }
                }
            }
        }

        protected override void OnFluidCollisionStay(Collision other)
        {
            if (m_CollisionSource)
            {
                if (other.relativeVelocity.sqrMagnitude > m_CollisionVelocity * m_CollisionVelocity)
                {
                    m_CollisionStayCount++;
                    // The sound needs both a long enough run of fast stay events and at least one
                    // contact that has not exited.
                    if (m_CollisionStayCount >= m_MinCollisions && m_CollisionCount > 0)
                    {
                        // Resets the fade, so the volume stays at its starting level for as long
                        // as the condition holds.
                        m_FadeTimer = 0f;
                        m_CollisionSource.volume = m_StartVolume;
                        if (!m_CollisionSource.isPlaying)
                        {
                            m_CollisionSource.Play();
                        }
                    }
                }
                else if (m_CollisionStayCount > 0)
                {
                    // Slow contacts lower the counter, but never below zero, as exits do.
                    m_CollisionStayCount--;
                }
            }
        }

        protected override void OnFluidCollisionExit(Collision other)
        {
            // Exits clamp every counter at zero.
            if (m_CollisionCount > 0)
            {
                m_CollisionCount--;
            }
            if (m_CollisionEnterCount > 0)
            {
                m_CollisionEnterCount--;
            }
            if (m_CollisionStayCount > 0)
            {
                m_CollisionStayCount--;
            }
        }

        void Update()
        {
            if (m_CollisionSource)
            {
                if (m_ScalePitchWithTime)
                {
                    m_CollisionSource.pitch = m_StartPitch * Time.timeScale;
                }
                // The fade runs whenever the play condition from OnFluidCollisionStay fails. Lerp
                // clamps its fraction, so with a fade time of 2 the volume is at half after 1
                // second and reaches zero at 2 seconds, when the source is stopped.
                if (m_CollisionStayCount < m_MinCollisions || m_CollisionCount == 0)
                {
                    m_FadeTimer += Time.deltaTime;
                    m_CollisionSource.volume = Mathf.Lerp(m_StartVolume, 0f, m_FadeTimer / m_CollisionFadeTime);
                    if (m_FadeTimer >= m_CollisionFadeTime && m_CollisionSource.isPlaying)
                    {
                        m_CollisionSource.volume = 0f;
                        m_CollisionSource.Stop();
                    }
                }
            }
            // The impact source's pitch keeps following the time scale for as long as it plays.
            if (m_HighImpactSource && m_HighImpactSource.isPlaying && m_ScalePitchWithTime)
            {
                m_HighImpactSource.pitch = m_StartPitchImpact * Time.timeScale;
            }
        }

        /// <summary>The source to be played on fluid collision.</summary>
        public AudioSource collisionSource { get { return m_CollisionSource; } set { m_CollisionSource = value; } }
        /// <summary>The minimum velocity required to play collision sounds.</summary>
        public float collisionVelocity { get { return m_CollisionVelocity; } set { m_CollisionVelocity = value; } }
        /// <summary>The minimum amount of particle collisions per frame to start playing collision sounds.</summary>
        public int minCollisions { get { return m_MinCollisions; } set { m_MinCollisions = value; } }
        /// <summary>The amount of time to fade the collision sound source out.</summary>
        public float collisionFadeTime { get { return m_CollisionFadeTime; } set { m_CollisionFadeTime = value; } }
        /// <summary>The source to be played when fluid hits a fast enough on another collider.</summary>
        public AudioSource highImpactSource { get { return m_HighImpactSource; } set { m_HighImpactSource = value; } }
        /// <summary>The minimum velocity required to play for a high impact sound.</summary>
        public float impactVelocity { get { return m_ImpactVelocity; } set { m_ImpactVelocity = value; } }
        /// <summary>The minimum amount of collisions per frame required to play a high impact sound.</summary>
        public int minHighImpactCollisions { get { return m_MinHighImpactCollisions; } set { m_MinHighImpactCollisions = value; } }
        /// <summary>Whether or not to scale the pitch of the audio sources with the time scale.</summary>
        public bool scalePitchWithTime { get { return m_ScalePitchWithTime; } set { m_ScalePitchWithTime = value; } }
    }
}
