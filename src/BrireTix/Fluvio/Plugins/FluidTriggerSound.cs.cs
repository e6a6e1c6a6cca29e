using UnityEngine;
using System;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins {
    /// <summary>
    /// A plugin for automating Fluid sound effects.
    /// </summary>
    [AddComponentMenu("Fluvio/Plugins/Fluid Trigger Sound")]
    [FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidTriggerSound")]
    public sealed class FluidTriggerSound : FluidPlugin {
        [SerializeField]
        private AudioSource m_AudioSource;

        [SerializeField]
        private bool m_ScalePitchWithTime = true;

        [SerializeField]
        private int m_MinTriggerCount = 3;

        [SerializeField]
        private float m_FadeTime = 2.0f;

        [SerializeField]
        private UnityEngine.Bounds m_Bounds = new UnityEngine.Bounds(Vector3.zero, Vector3.one);

        /// <summary>
        /// The AudioSource component for this Fluid.
        /// </summary>
        public AudioSource audioSource {
            get {
                return m_AudioSource;
            }

            set {
                m_AudioSource = value;
            }
        }

        /// <summary>
        /// Whether or not to shift the pitch of the AudioSource in response to Time.timeScale.
        /// </summary>
        public bool scalePitchWithTime {
            get {
                return m_ScalePitchWithTime;
            }

            set {
                m_ScalePitchWithTime = value;
            }
        }

        /// <summary>
        /// The minimum number of particles needed in the Bounds in a frame for the AudioSource to play.
        /// </summary>
        public int minTriggerCount {
            get {
                return m_MinTriggerCount;
            }

            set {
                m_MinTriggerCount = value;
            }
        }

        /// <summary>
        /// The fade time for the AudioSource.
        /// </summary>
        public float fadeTime {
            get {
                return m_FadeTime;
            }

            set {
                m_FadeTime = value;
            }
        }

        /// <summary>
        /// The Bounds of the FluidPlugin. Local space.
        /// </summary>
        public UnityEngine.Bounds bounds {
            get {
                return m_Bounds;
            }

            set {
                m_Bounds = value;
            }
        }

        private int m_TriggerCount;

        private float m_FadeTimer;

        private float m_StartVolume = 1.0f;

        private float m_StartPitch = 1.0f;

        private void OnDrawGizmosSelected() {
            Gizmos.matrix = this.transform.localToWorldMatrix;

            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(m_Bounds.center, m_Bounds.size);
        }

        private void OnPostSolve(FluvioTimeStep timeStep) {
            m_TriggerCount = 0;

            for(int i = 0; i < fluid._particles.Count; i++) {

                FluidParticle particle = fluid._particles[i];

                if(!particle.enabled) {
                    continue;
                }

                /*
                 * If the particle position is inside the boounds we will add it to the count. We could make the test a bit
                 * more 'physically authentic' by extending the bounding box by the particle smoothing distance, but this 
                 * will work fine enough.
                 */
                if(this.bounds.Contains(this.cachedTransform.InverseTransformPoint(particle._position))) {
                    m_TriggerCount++;
                }
            }
        }

        protected override void Initialize() {
            /*
             * If no audiosource is assigned, attempt to use the attached one.
             */
            if(!m_AudioSource) {
                m_AudioSource = this.audio;
            }

            /*
             * Set initial defaults for manipulated audio parameters.
             */
            if(m_AudioSource) {
                m_StartVolume = m_AudioSource.volume;
                m_StartPitch = m_AudioSource.pitch;
            }

            /*
             * Set the fade timer to its maximum.
             */
            m_FadeTimer = m_FadeTime;

            fluid.OnPostSolve += OnPostSolve;
        }

        protected override void OnDestroy() {
            fluid.OnPostSolve -= OnPostSolve;

            base.OnDestroy();
        }


        private void Update() {
            if(!m_AudioSource) {
                return;
            }

            if(m_TriggerCount >= m_MinTriggerCount) {
                m_FadeTimer -= Time.deltaTime;
                if(m_FadeTimer < 0.0f) {
                    m_FadeTimer = 0.0f;
                }
                m_AudioSource.volume = Mathf.Lerp(m_StartVolume, 0.0f, m_FadeTimer / m_FadeTime);
                if(m_ScalePitchWithTime) {
                    m_AudioSource.pitch = m_StartPitch * Time.timeScale;
                }
                if(!m_AudioSource.isPlaying) {
                    m_AudioSource.Play();
                }
            }
            else {
                m_FadeTimer += Time.deltaTime;
                m_AudioSource.volume = Mathf.Lerp(m_StartVolume, 0.0f, m_FadeTimer / m_FadeTime);
                if(m_ScalePitchWithTime) {
                    m_AudioSource.pitch = m_StartPitch * Time.timeScale;
                }
                if(m_FadeTimer >= m_FadeTime) {
                    m_FadeTimer = m_FadeTime;
                    if(m_AudioSource.isPlaying) {
                        m_AudioSource.volume = 0.0f;
                        m_AudioSource.Stop();
                    }
                }
            }
        }
    }
}
