using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Chimera.Core;
using Chimera.Core.Analytics;
using Chimera.Core.Security;
using Chimera.Core.Serialization;
using Chimera.Unity.Security;
using Chimera.Unity.Serialization;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chimera.Unity.Tests
{
    /// <summary>
    /// Starts each test on a fresh stand-in with its own data folder; the console (where every log ends) is captured
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, and Dispose deletes it with everything
        /// the test saved.
        /// </summary>
        protected readonly string dataPath = Directory.CreateTempSubdirectory("chimera-tests-").FullName;
        readonly StringWriter m_console = new StringWriter();
        /// <summary>
        /// This is taken before SetOut so that Dispose can put the real console back.
        /// </summary>
        readonly TextWriter m_originalConsole = Console.Out;

        protected EngineTest()
        {
            // Console is process-wide, which is why the assembly turns off parallel test runs.
            Console.SetOut(m_console);
            ResetEngine();
        }

        /// <summary>
        /// A new start of the game: the engine and the SDK's static state begin again, the data folder stays
        /// </summary>
        protected void ResetEngine()
        {
            EngineHost.Reset();
            EngineHost.SetApplication(persistentDataPath: dataPath);
            KoUnityLogger.Clear();
            // Everything cleared here is static and would otherwise carry one test's state into
            // the next.
            KoSingletonBase<KoSaveSystem>.instance = null;
            KoCryptography.encryptor = KoCryptography.decryptor = null;
            KoEvents.supportsEventHistory = false;
            KoEvents.eventHistory.Clear();
            KoAnalytics.pendingRevenueTransactions.Clear();
            // The disk destination keeps snapshots in a private static field, which only
            // reflection can clear.
            typeof(KoDiskSaveDestination).GetField("snapshots", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            Console.SetOut(m_originalConsole);
            Directory.Delete(dataPath, true);
        }

        protected string console
        {
            get { return m_console.ToString(); }
        }

        /// <summary>
        /// Project settings handed to Resources, with a keychain and the given modules enabled on every platform
        /// </summary>
        protected static KoProjectSettings CreateSettings(params (Type type, int priority)[] modules)
        {
            var keychain = ScriptableObject.CreateInstance<KoUnityKeychain>();
            // The keychain holds base64 text: a 32-byte Key and a 16-byte IV.
            keychain.SetKey("Key", Convert.ToBase64String(new byte[32]));
            keychain.SetKey("IV", Convert.ToBase64String(new byte[16]));

            var settings = ScriptableObject.CreateInstance<KoProjectSettings>();
            settings.cryptographyKeychain = keychain;
            settings.debugEvents = true;
            foreach (var module in modules)
            {
                // A "*" platform enables the module everywhere, so the loader does not skip it on
                // the current platform.
                settings.modules.Add(new KoProjectSettings.ModuleInfo() { fullyQualifiedName = module.type.FullName, priority = module.priority, isEnabled = true, enabledPlatforms = { "*" } });
            }
            EngineHost.AddResource(KoProjectSettings.RESOURCE_PATH, settings);
            return settings;
        }

        protected static int EventCount(string eventName)
        {
            return KoEvents.eventHistory.Count(koEvent => koEvent.name == eventName);
        }

        /// <summary>
        /// Adds the loader as a game's scene holds it and runs frames until LOADING_COMPLETE
        /// </summary>
        protected static ChimeraLoader StartLoader(int maxParallelLoadables = 25)
        {
            var loader = new GameObject("Chimera").AddComponent<ChimeraLoader>();
            loader.maxParallelLoadables = maxParallelLoadables;
            // The test fails if RunFramesUntil gives up before loading completes.
            Assert.True(EngineHost.RunFramesUntil(() => EventCount(ChimeraLoader.LOADING_COMPLETE) > 0));
            return loader;
        }
    }
}
