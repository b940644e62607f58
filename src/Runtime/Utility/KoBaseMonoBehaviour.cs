/*
 * Base component that caches its Transform and GameObject on first access and hides them after
 * destruction. In play mode, OnDestroy clears both caches and sets the destroyed flag, after which
 * the two properties return null; listener cleanup runs in every mode.
 */
using Chimera.Core;
using UnityEngine;

namespace Chimera.Unity
{
    public abstract class KoBaseMonoBehaviour : MonoBehaviour
    {
        Transform m_transform;
        GameObject m_gameObject;

        public bool destroyed { get; private set; }

        public new Transform transform
        {
            get
            {
                // Checked before the cache so a destroyed instance yields null even if a reference
                // is still cached.
                if (destroyed) { return null; }

                if (m_transform == null)
                {
                    m_transform = base.transform;
                }

                return m_transform;
            }
        }
        public new GameObject gameObject
        {
            get
            {
                if (destroyed) { return null; }

                if (m_gameObject == null)
                {
                    m_gameObject = base.gameObject;
                }

                return m_gameObject;
            }
        }

        protected virtual void OnDestroy()
        {
            if (Application.isPlaying)
            {
                m_gameObject = null;
                m_transform = null;

                if (!this.destroyed)
                {
                    Destroy(this);
                }

                destroyed = true;
            }

            // Outside the play-mode branch, so destruction in edit mode also unregisters the
            // listener.
            if (this is IEventListener)
            {
                KoEvents.RemoveListener(this as IEventListener);
            }
        }
    }
}
