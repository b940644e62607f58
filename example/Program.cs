// The start: does the host's part (Unity's, here the stand-in's) for a game that uses the Chimera SDK,
// then prints what the module loader reports.
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using Chimera.Core;
using Chimera.Unity;
using Chimera.Unity.Security;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's module, listed in its project settings
    /// </summary>
    public class GreetingModule : ILoadableModule
    {
        /// <summary>
        /// Yields null once, then marks the context as successful.
        /// </summary>
        public IEnumerator LoadModule(LoadModuleContext context)
        {
            KoLogger.Log("Game", "[GreetingModule] Loading...");
            yield return null;
            context.isSuccessful = true;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Watches every dispatched event for the loader's completion event so that Main knows when
        /// to stop running frames.
        /// </summary>
        class LoadingListener : IEventListener
        {
            public bool isComplete;

            public void OnEvent(KoEvent koEvent)
            {
                if (koEvent.name == ChimeraLoader.LOADING_COMPLETE)
                {
                    Console.WriteLine($"Event: {koEvent.name}");
                    isComplete = true;
                }
            }
        }

        public static int Main()
        {
            // The platform, version and data path are set first, so they are in place before the
            // loader component is created below.
            EngineHost.SetApplication(platform: RuntimePlatform.LinuxPlayer, version: "1.4.2",
                persistentDataPath: Path.Combine(Path.GetTempPath(), "chimera-example"));

            var keychain = ScriptableObject.CreateInstance<KoUnityKeychain>();
            // Fresh random 32-byte key and 16-byte IV, stored base64-encoded; these sizes fit the
            // limits KoRijndael documents for the AES key and IV.
            keychain.SetKey("Key", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            keychain.SetKey("IV", Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));

            var settings = ScriptableObject.CreateInstance<KoProjectSettings>();
            settings.cryptographyKeychain = keychain;
            // Registers GreetingModule by its full type name, enabled for the "*" platform entry.
            settings.modules.Add(new KoProjectSettings.ModuleInfo()
            {
                fullyQualifiedName = typeof(GreetingModule).FullName,
                isEnabled = true,
                enabledPlatforms = { "*" },
            });
            EngineHost.AddResource(KoProjectSettings.RESOURCE_PATH, settings);

            var listener = new LoadingListener();
            // The listener is added before the loader is created, so the completion event cannot
            // be dispatched before anything listens.
            KoEvents.AddListener(listener);

            var loader = new GameObject("Chimera").AddComponent<ChimeraLoader>();
            // A false result means the completion event never arrived, so Main exits with code 1.
            if (!EngineHost.RunFramesUntil(() => listener.isComplete))
            {
                Console.WriteLine("The loader did not complete");
                return 1;
            }

            // Printed after loading, because the engine layer sets gameVersion at start-up.
            Console.WriteLine($"Game version: {ChimeraConstants.gameVersion}");
            Console.WriteLine($"Modules succeeded: {loader.loadablesSucceeded}, failed: {loader.loadablesFailed}");
            Console.WriteLine($"Completed modules: {string.Join(", ", loader.completedLoadables)}");
            return 0;
        }
    }
}
