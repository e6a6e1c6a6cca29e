/*
 * Gives derived components a MonoBehaviour base whose transform lookup is kept in a serialized
 * field, plus two inspector-hidden flags for editor code.
 */
using UnityEngine;

namespace BrireTix.Fluvio
{
    public abstract class FluvioBase : MonoBehaviour
    {
        #region Fields
        [SerializeField]
        [HideInInspector]
        private Transform m_CachedTransform;

        [HideInInspector]
        public bool _EDITOR_foldout = true;

        [HideInInspector]
        public bool _EDITOR_supportsSaveAndLoad = true;
        #endregion fields

        #region Properties
        public Transform cachedTransform
        {
            get
            {
                // Unity's object truth test is false for a null or destroyed reference, so an
                // empty or stale cache is refilled from transform.
                if (!m_CachedTransform)
                {
                    m_CachedTransform = transform;
                }
                return m_CachedTransform;
            }
        }
        #endregion properties
    }
}
