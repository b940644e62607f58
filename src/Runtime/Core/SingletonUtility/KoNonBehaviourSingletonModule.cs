using System;
using System.Collections;
using System.Reflection;
using Chimera.Core;
using UnityEngine;

namespace Chimera.Unity
{
    /// <summary>
    /// Creates a singleton ILoadableModule. These singletons are initialized during the ChimeraLoader primary loading phase
    /// </summary>
    public abstract class KoNonBehaviourSingletonModule<T> : ILoadableModule, IDisposable where T : class
    {
        static T m_instance;

        public static bool Exists { get { return m_instance != null; } }
        public static T Get
        {
            get
            {
                // Only in the editor outside play mode is the instance built from the project's
                // enabled modules. If several enabled modules match T, the last one listed wins.
                // With no match, an error is logged on every access and null is returned.
                if (m_instance == null && Application.isEditor && !Application.isPlaying)
                {
                    System.Type type = null;

                    for (int i = 0; i < KoProjectSettings.Current.modules.Count; i++)
                    {
                        KoProjectSettings.ModuleInfo module = KoProjectSettings.Current.modules[i];

                        if (module.isEnabled)
                        {
                            var moduleType = KoReflectionTools.GetTypeByName(module.fullyQualifiedName);

                            if (moduleType != null && typeof(T).IsAssignableFrom(moduleType))
                            {
                                type = moduleType;
                            }
                        }
                    }

                    if (type != null)
                    {
                        // The constructor already sets m_instance; this assignment repeats it.
                        m_instance = Activator.CreateInstance(type) as T;
                        InvokeFunction(m_instance, "OnEditorAwake");
                    }
                    else
                    {
                        Core.KoLogger.LogError($"Unable to create singleton instance of module type `{typeof(T).FullName}`. Make sure the module is enabled");
                    }
                }

                return m_instance;
            }
        }
        /// <summary>
        /// Never creates anything, so it may return null.
        /// </summary>
        public static T GetAsIs { get { return m_instance; } }

        /// <summary>
        /// IaC, but here for backwards compatibility
        /// </summary>
        /// <returns></returns>
        public abstract IEnumerator LoadModule(LoadModuleContext context);

        /// <summary>
        /// Dumps the static instance for hotsswapping the singleton or resetting any pertinent data
        /// </summary>
        public static void Dump()
        {
            if (m_instance != null)
            {
                InvokeFunction(m_instance, "ResetData");
            }

            m_instance = default(T);
        }

        /// <summary>
        /// Invokes a given function via reflection. If the function doesn't exist nothing happens
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="funcName"></param>
        public static void InvokeFunction(T instance, string funcName)
        {
            // Methods with parameters cannot be called this way, since no arguments are passed.
            var method = instance.GetType().GetMethod(funcName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
            if (method != null)
            {
                method.Invoke(instance, null);
            }
        }

        /// <summary>
        /// Convenience method for inheriting types to begin a coroutine
        /// </summary>
        /// <param name="routine"></param>
        /// <returns></returns>
        protected UnityEngine.Coroutine StartCoroutine(IEnumerator routine)
        {
            // With no loader the routine is never started and null is returned.
            if (ChimeraLoader.GetAsIs)
            {
                return ChimeraLoader.Get.StartCoroutine(routine);
            }

            return null;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public KoNonBehaviourSingletonModule()
        {
            // Every construction replaces the static instance, so the newest wins. If T is not
            // this object's type, the instance becomes null.
            m_instance = this as T;

            KoSingletonUtility.RegisterSingleton(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~KoNonBehaviourSingletonModule()
        {
            // Runs on the finalizer thread, at a time the garbage collector chooses.
            if (this is IEventListener)
            {
                KoEvents.RemoveListener(this as IEventListener);
            }
        }

        /// <summary>
        /// Dumps the static instance of the singleton
        /// </summary>
        public virtual void Dispose()
        {
            // Clears whichever instance is current, not necessarily this one.
            Dump();
        }
    }
}
