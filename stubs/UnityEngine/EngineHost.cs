// Stand-in for the Unity engine: the host's part. Runs frames (pending Starts, coroutines, OnGUI),
// sends application focus, hands assets to Resources, sets Application's values and resets everything.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEditor;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// The time one frame takes on the stand-in's clock
        /// </summary>
        public const double FRAME_SECONDS = 1.0 / 30.0;

        internal static double realtime;
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        static EngineHost()
        {
            SetApplication();
        }

        /// <summary>
        /// The labels drawn by OnGUI in the last frame
        /// </summary>
        public static IList<string> lastFrameLabels
        {
            get { return GUILayout.labels.AsReadOnly(); }
        }

        /// <summary>
        /// Runs one frame while playing: pending Starts, a step of every coroutine started before it, then OnGUI
        /// </summary>
        public static void RunFrame()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            var running = coroutines.ToArray();

            while (pendingStarts.Count > 0)
            {
                var behaviour = pendingStarts[0];
                pendingStarts.RemoveAt(0);
                if (behaviour && SendMessage(behaviour, "Start") is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }

            foreach (var coroutine in running)
            {
                coroutine.Step();
            }
            coroutines.RemoveAll(coroutine => coroutine.isDone);

            GUILayout.labels.Clear();
            Broadcast("OnGUI");

            realtime += FRAME_SECONDS;
        }

        /// <summary>
        /// Runs frames until the condition holds; false if it still does not after maxFrames
        /// </summary>
        public static bool RunFramesUntil(Func<bool> condition, int maxFrames = 10000)
        {
            for (int frame = 0; frame < maxFrames && !condition(); frame++)
            {
                RunFrame();
            }
            return condition();
        }

        /// <summary>
        /// Sends OnApplicationFocus to every behaviour
        /// </summary>
        public static void SendApplicationFocus(bool hasFocus)
        {
            Broadcast("OnApplicationFocus", hasFocus);
        }

        public static void AddResource(string path, Object asset)
        {
            Resources.assets[path] = asset;
        }

        /// <summary>
        /// Sets Application's values and the editor's build target. The data folders are created when missing
        /// </summary>
        public static void SetApplication(bool isPlaying = true, bool isEditor = false, RuntimePlatform platform = RuntimePlatform.LinuxPlayer,
            string version = "1.0.0", string persistentDataPath = null, string dataPath = null, BuildTarget activeBuildTarget = BuildTarget.StandaloneLinux64)
        {
            Application.isPlaying = isPlaying;
            Application.isEditor = isEditor;
            Application.platform = platform;
            Application.version = version;
            Application.persistentDataPath = persistentDataPath ?? Path.Combine(Path.GetTempPath(), "UnityEngineStandIn");
            Application.dataPath = dataPath ?? AppContext.BaseDirectory;
            Directory.CreateDirectory(Application.persistentDataPath);
            EditorUserBuildSettings.activeBuildTarget = activeBuildTarget;
        }

        /// <summary>
        /// Forgets every object (each now equals null, without OnDestroy), resource, coroutine and label, and sets Application's values back
        /// </summary>
        public static void Reset()
        {
            foreach (var obj in objects)
            {
                obj.m_destroyed = true;
            }
            objects.Clear();
            pendingStarts.Clear();
            coroutines.Clear();
            Resources.assets.Clear();
            GUILayout.labels.Clear();
            realtime = 0;
            SetApplication();
        }

        static void Broadcast(string methodName, params object[] args)
        {
            foreach (var behaviour in objects.OfType<MonoBehaviour>().ToArray())
            {
                SendMessage(behaviour, methodName, args);
            }
        }

        /// <summary>
        /// Calls the behaviour's method of that name, as Unity finds its messages; an exception is logged
        /// </summary>
        internal static object SendMessage(MonoBehaviour behaviour, string methodName, params object[] args)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    try
                    {
                        return method.Invoke(behaviour, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException);
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
