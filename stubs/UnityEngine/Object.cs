// Stand-in for the Unity engine: objects, game objects and components, with Unity's lifetime rules
// (a destroyed object equals null, messages are found by name). It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; }

        public Object()
        {
            EngineHost.objects.Add(this);
        }

        public static implicit operator bool(Object obj)
        {
            return !(obj is null) && !obj.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (!a || !b)
            {
                return !a && !b;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroys the object at once (Unity waits for the end of the frame). Null and repeats are harmless
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }

            obj.m_destroyed = true;
            EngineHost.objects.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        /// <summary>
        /// The stand-in loads no scenes, so every object already outlives scene loads
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return EngineHost.objects.OfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineHost.objects.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Adds a component; while playing a MonoBehaviour gets Awake and OnEnable now and Start before the next frame
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            component.gameObject = this;
            m_components.Add(component);

            if (component is MonoBehaviour behaviour && Application.isPlaying)
            {
                behaviour.m_awakened = true;
                EngineHost.SendMessage(behaviour, "Awake");
                EngineHost.SendMessage(behaviour, "OnEnable");
                EngineHost.pendingStarts.Add(behaviour);
            }

            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (var component in m_components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Transform : Component
    {
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awakened;

        /// <summary>
        /// Runs the routine up to its first yield now, then a step each frame
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineHost.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }

        internal override void OnDestroyed()
        {
            if (m_awakened)
            {
                EngineHost.SendMessage(this, "OnDestroy");
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    /// <summary>
    /// Image data is not held: the stand-in renders nothing
    /// </summary>
    public class Sprite : Object
    {
    }
}
