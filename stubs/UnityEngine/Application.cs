// Stand-in for the Unity engine: the application's values (set by the host through EngineHost),
// Resources, Debug (to the console) and Random.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        IPhonePlayer,
        Android,
        LinuxPlayer,
        LinuxEditor,
        WebGLPlayer,
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
        public static bool isEditor { get; internal set; }
        public static RuntimePlatform platform { get; internal set; }
        public static string version { get; internal set; }
        public static string persistentDataPath { get; internal set; }
        public static string dataPath { get; internal set; }

        /// <summary>
        /// Destroys every object, game objects first, then stops playing
        /// </summary>
        public static void Quit()
        {
            foreach (var gameObject in EngineHost.objects.OfType<GameObject>().ToArray())
            {
                Object.Destroy(gameObject);
            }

            foreach (var obj in EngineHost.objects.ToArray())
            {
                Object.Destroy(obj);
            }

            isPlaying = false;
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            assets.TryGetValue(path, out Object asset);
            return asset as T;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public static class Random
    {
        static readonly System.Random m_random = new System.Random();

        /// <summary>
        /// A value from 0 to 1
        /// </summary>
        public static float value
        {
            get { return (float)m_random.NextDouble(); }
        }

        /// <summary>
        /// A value from min to max, max excluded; min when max is not above it
        /// </summary>
        public static int Range(int min, int max)
        {
            return max > min ? m_random.Next(min, max) : min;
        }

        /// <summary>
        /// A value from min to max
        /// </summary>
        public static float Range(float min, float max)
        {
            return min + (float)m_random.NextDouble() * (max - min);
        }
    }
}
