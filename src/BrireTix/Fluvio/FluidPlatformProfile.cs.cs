/*
 * Stores a set of settings as a Unity asset: a target runtime platform, optional checks on iPhone
 * generation and on screen DPI with a comparison mode, two flags, and an array of prefabs. Each
 * private serialized field is exposed through a public property that reads and writes it directly,
 * with no validation, so values set through the properties are the same ones Unity serializes.
 */
using BrireTix.Fluvio.Plugins;
using BrireTix.FluvioInternal;
using UnityEngine;

namespace BrireTix.Fluvio {
    public sealed class FluidPlatformProfile : ScriptableObject {
        /// <summary>
        /// Defaults to true, so a newly created asset starts enabled while every other flag starts
        /// false.
        /// </summary>
        [SerializeField]
        private bool m_EnableProfile = true;

        [SerializeField]
        private bool m_AlwaysApplyProfile;

        [SerializeField]
        private RuntimePlatform m_Platform;

        [SerializeField]
        private bool m_CheckIphoneGeneration;

        /// <summary>
        /// Stored independently of m_CheckIphoneGeneration; setting one never changes the other.
        /// </summary>
        [SerializeField]
        private iPhoneGeneration m_iPhoneGeneration;

        [SerializeField]
        private bool m_CheckDpi;

        /// <summary>
        /// Like the generation check, the comparison mode and m_Dpi are kept independently of
        /// m_CheckDpi, and m_Dpi starts at 0.
        /// </summary>
        [SerializeField]
        private ResolutionComparison m_ResolutionComparison;

        [SerializeField]
        private float m_Dpi;

        [SerializeField]
        private GameObject[] m_Prefabs;

        public bool enableProfile {
            get {
                return m_EnableProfile;
            }

            set {
                m_EnableProfile = value;
            }
        }

        public bool alwaysApplyProfile {
            get {
                return m_AlwaysApplyProfile;
            }

            set {
                m_AlwaysApplyProfile = value;
            }
        }

        public RuntimePlatform platform {
            get {
                return m_Platform;
            }

            set {
                m_Platform = value;
            }
        }

        public bool checkIphoneGeneration {
            get {
                return m_CheckIphoneGeneration;
            }

            set {
                m_CheckIphoneGeneration = value;
            }
        }

        public iPhoneGeneration iPhoneGeneration {
            get {
                return m_iPhoneGeneration;
            }

            set {
                m_iPhoneGeneration = value;
            }
        }

        public bool checkDpi {
            get {
                return m_CheckDpi;
            }

            set {
                m_CheckDpi = value;
            }
        }

        public ResolutionComparison resolutionComparison {
            get {
                return m_ResolutionComparison;
            }

            set {
                m_ResolutionComparison = value;
            }
        }

        public float dpi {
            get {
                return m_Dpi;
            }

            set {
                m_Dpi = value;
            }
        }

        public GameObject[] prefabs {
            get {
                return m_Prefabs;
            }

            // Stores the caller's array reference rather than a copy, so later edits to that array
            // show through this property.
            set {
                m_Prefabs = value;
            }
        }
    }
}
