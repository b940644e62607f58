using System.Reflection;
using UnityEngine;

namespace Chimera.Unity
{
    /// <summary>
    /// Creates a singleton MonoBehaviour. You're encouraged to inherit from this type as it provides some flexibility
    /// </summary>
    public abstract class KoSingletonBehaviour<T> : KoBaseMonoBehaviour where T : KoBaseMonoBehaviour
    {
        static T m_instance;

        public static bool Exists { get { return null != m_instance; } }
        public static T Get
        {
            get
            {
                // Outside play mode Awake does not assign the instance, so it is found in the
                // scene on demand and OnEditorAwake is called on the object found.
                if(m_instance == null && !Application.isPlaying)
                {
                    m_instance = FindObjectOfType<T>();
                    if(m_instance != null)
                    {
                        InvokeFunction(m_instance, "OnEditorAwake");
                    }
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Never searches or creates anything, so it may return null.
        /// </summary>
        public static T GetAsIs { get { return m_instance; } }

        /// <summary>
        /// Makes sure this singleton exists in the scene by either sourcing an existing one or automatically creating a new instance of this singleton
        /// </summary>
        /// <param name="gameObject">In the case a new instance needs creating it's placed on this gameobject instead of creating a new one</param>
        /// <returns></returns>
        public static T GetOrConstruct(GameObject gameObject = null)
        {
            // Unity's bool check also treats a destroyed instance as missing, so a new one is
            // built in that case.
            if(!m_instance)
            {
                if(!gameObject)
                {
                    gameObject = new GameObject($"Singleton - {typeof(T).Name}");
                }

                // AddComponent runs Awake at once, which registers the instance as well.
                m_instance = gameObject.AddComponent<T>();
            }

            return m_instance;
        }

        /// <summary>
        /// Dumps the static instance for hotsswapping the singleton or resetting any pertinent data
        /// </summary>
        public static void Dump()
        {
            if (m_instance != null)
            {
                InvokeFunction(m_instance, "ResetData");
            }

            // Only the static reference is cleared; the object itself is not destroyed.
            m_instance = default(T);
        }


        /// <summary>
        /// Invokes a given function vua reflection. If the function doesn't exist nothing happens
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="funcName"></param>
        public static void InvokeFunction(T instance, string funcName)
        {
            // Only parameterless methods work, since Invoke passes no arguments.
            var method = instance.GetType().GetMethod(funcName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
            if (method != null)
            {
                method.Invoke(instance, null);
            }
        }

        /// <summary>
        /// Makes sure the singleton is setup properly
        /// </summary>
        protected virtual void Awake()
        {
            // A second instance only logs; it stays in the scene but never becomes the instance.
            if (m_instance != null)
            {
                Core.KoLogger.LogError($"Appears to be two instances of {typeof(T).Name} ({m_instance.name} and {name}). Only one is allowed and the first one will be used");
                return;
            }

            m_instance = this as T;
        }

        /// <summary>
        /// Cleans up the singleton instance
        /// </summary>
        protected override void OnDestroy()
        {
            // Only the registered instance clears the reference, so destroying a duplicate keeps
            // the first one.
            if (m_instance == this)
            {
                m_instance = default(T);
            }

            base.OnDestroy();
        }
    }
}
