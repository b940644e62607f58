/*
 * Tests of the loader component, which reads its module list from the project settings and runs
 * each module's LoadModule as a coroutine, one step per frame. The modules here write "start" and
 * "end" into a shared static list and count how many are running at once, so the tests can assert
 * start order, priority, the parallel cap, blocking settings, failure reporting, late registration
 * and the debug panel. Each test begins from a reset engine and cleared static counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Chimera.Core;
using Chimera.Core.Analytics;
using Chimera.Core.LiveOps;
using Chimera.Core.Security;
using Chimera.Core.Store;
using UnityEngine;
using Xunit;

namespace Chimera.Unity.Tests
{
    public class LoaderTests : EngineTest
    {
        /// <summary>
        /// Static because the loader builds the module instances from their type names, so the
        /// modules can report only through static fields.
        /// </summary>
        static readonly List<string> m_events = new List<string>();
        static int m_running;
        static int m_maxRunning;

        /// <summary>
        /// xUnit builds a new instance for each test, and test parallelization is turned off, so
        /// clearing the statics here gives every test a fresh record.
        /// </summary>
        public LoaderTests()
        {
            m_events.Clear();
            m_running = m_maxRunning = 0;
        }

        public class Succeeds : ILoadableModule
        {
            protected virtual bool isSuccessful => true;
            protected virtual string errorMessage => null;

            /// <summary>
            /// The first step runs in StartCoroutine up to the first yield; three further steps
            /// pass before "end" is written and the outcome is set on the context.
            /// </summary>
            public IEnumerator LoadModule(LoadModuleContext context)
            {
                m_events.Add("start " + GetType().Name);
                m_maxRunning = Math.Max(m_maxRunning, ++m_running);
                for (int frame = 0; frame < 3; frame++)
                {
                    yield return null;
                }
                m_running--;
                m_events.Add("end " + GetType().Name);
                context.isSuccessful = isSuccessful;
                context.errorMessage = errorMessage;
            }
        }
        public class Second : Succeeds { }
        public class Third : Succeeds { }
        public class Fails : Succeeds { protected override bool isSuccessful => false; protected override string errorMessage => "bad data"; }
        public class FailsSilently : Succeeds { protected override bool isSuccessful => false; }
        public class SucceedsWithError : Succeeds { protected override string errorMessage => "minor problem"; }
        /// <summary>
        /// Holds back modules that would start after it until it has finished.
        /// </summary>
        public class Blocking : Succeeds, ILoadableModuleWithSettings
        {
            public bool blockNewModulesUntilDone => true;
            public bool waitForNoModulesBeforeStarting => false;
        }
        /// <summary>
        /// Starts only once no other module is running.
        /// </summary>
        public class Waiting : Succeeds, ILoadableModuleWithSettings
        {
            public bool blockNewModulesUntilDone => false;
            public bool waitForNoModulesBeforeStarting => true;
        }
        public class Throws : ILoadableModule
        {
            public IEnumerator LoadModule(LoadModuleContext context)
            {
                yield return null;
                // Throws on its second step; the test expects "broken module" in the console and a
                // failed count.
                throw new InvalidOperationException("broken module");
            }
        }
        public class SceneModule : KoBehaviourSingletonModule<SceneModule>
        {
            public override IEnumerator LoadModule(LoadModuleContext context)
            {
                context.isSuccessful = true;
                yield break;
            }
        }

        [Fact]
        public void StartUpSetsUpTheEngine()
        {
            // The version "2.3.1b4" is expected to come out of ChimeraConstants.gameVersion as
            // "2.3.1".
            EngineHost.SetApplication(platform: RuntimePlatform.Android, version: "2.3.1b4", persistentDataPath: dataPath);
            var settings = CreateSettings();
            settings.analyticDebugFlags = KoAnalytics.DebugFlags.LogRevenue;
            // The logger is uninstalled and LiveOpsStatement.last is set beforehand, so the
            // assertions show that the loader installs the logger again and clears the statement.
            KoUnityLogger.Uninstall();
            LiveOpsStatement.last = new LiveOpsStatement();

            // AddComponent sends Awake and OnEnable while playing, so everything checked below is
            // set up before any frame runs.
            new GameObject("Chimera").AddComponent<ChimeraLoader>();

            Assert.Equal("2.3.1", ChimeraConstants.gameVersion.ToString());
            KoLogger.Log("installed");
            Assert.Equal("installed", KoUnityLogger.GetLogList("Uncategorized").Last.Value.message);
            Assert.IsType<KoUnityImporter>(KoInstanceImporter.defaultActivator);
            Assert.False(ChimeraConstants.isProductionBuild);
            Assert.True(KoEvents.supportsEventHistory);
            Assert.Equal("secret", KoCryptography.decryptor.Decrypt(KoCryptography.encryptor.Encrypt("secret")));
            Assert.Equal(KoAnalytics.DebugFlags.LogRevenue, KoAnalytics.debugFlags);
            Assert.IsType<KoUnityRandomizer>(KoRandomizer.activeRandomizer);
            Assert.IsType<KoUnityJsonSerializer>(KoTextTools.jsonSerializer);
            Assert.Equal("Android:GooglePlay", KoStoreUtility.currentStoreName);
            Assert.Null(LiveOpsStatement.last);
            Assert.DoesNotContain("Error", console);

            settings.isProductionBuild = true;
            EngineHost.SetApplication(platform: RuntimePlatform.IPhonePlayer, persistentDataPath: dataPath);
            // Running it again with a production build on iOS is expected to turn event history
            // off.
            ChimeraLoader.InitializeEngineWithUnity();
            Assert.True(ChimeraConstants.isProductionBuild);
            Assert.False(KoEvents.supportsEventHistory);
            Assert.Equal("iOS:AppStore", KoStoreUtility.currentStoreName);
        }

        [Fact]
        public void LoadsTheModulesOfTheSettings()
        {
            var settings = CreateSettings((typeof(Fails), 1), (typeof(Throws), 1), (typeof(Succeeds), 0), (typeof(SceneModule), 0));
            settings.modules.Add(new KoProjectSettings.ModuleInfo() { fullyQualifiedName = "No.Such.Module", isEnabled = true, enabledPlatforms = { "*" } });
            // Enabled only for iOS while the platform is Linux, so it is never loaded.
            settings.modules.Add(new KoProjectSettings.ModuleInfo() { fullyQualifiedName = typeof(Second).FullName, isEnabled = true, enabledPlatforms = { "iOS" } });

            var loader = StartLoader();
            // Ten more frames show that LOADING_COMPLETE is not sent a second time.
            EngineHost.RunFramesUntil(() => false, 10);

            Assert.Equal(1, loader.loadablesSucceeded);
            Assert.Equal(2, loader.loadablesFailed);
            Assert.Equal(new[] { "start Succeeds", "start Fails" }, m_events.GetRange(0, 2));
            // A fresh instance counts as loaded and completedLoadables holds the class name, so
            // loading is tracked by name, not by instance.
            Assert.True(loader.IsLoaded(new Succeeds()));
            Assert.Contains((HashedString)"Succeeds", loader.completedLoadables);
            Assert.Contains("Module `Fails` failed and reported an error:\nbad data", console);
            Assert.Contains("[ChimeraLoader] Failed in loader", console);
            Assert.Contains("broken module", console);
            Assert.Contains("Unable to load module `No.Such.Module`", console);
            Assert.Contains($"Skipping module `{typeof(SceneModule).FullName}` because it is a MonoBehaviour", console);
            Assert.Equal(1, EventCount(ChimeraLoader.LOADING_COMPLETE));
        }

        [Fact]
        public void LogsEachOutcome()
        {
            CreateSettings((typeof(SucceedsWithError), 0), (typeof(FailsSilently), 0));

            var loader = StartLoader();

            Assert.Equal(1, loader.loadablesSucceeded);
            Assert.Equal(1, loader.loadablesFailed);
            Assert.Contains("Warning: Module `SucceedsWithError` completed successfully but reported an error:\nminor problem", console);
            Assert.Contains("Error: Module `FailsSilently` failed but did not report an error", console);
        }

        [Fact]
        public void LowerPriorityLoadsFirstWithinTheParallelCap()
        {
            CreateSettings((typeof(Third), 2), (typeof(Second), 1), (typeof(Succeeds), 0));

            StartLoader(maxParallelLoadables: 2);

            // With a cap of 2, Third waits until Succeeds ends; no more than two run at once.
            Assert.Equal(new[] { "start Succeeds", "start Second", "end Succeeds", "start Third", "end Second", "end Third" }, m_events);
            Assert.Equal(2, m_maxRunning);
        }

        [Fact]
        public void BlockingModulesHoldTheOthersBack()
        {
            CreateSettings((typeof(Succeeds), 0), (typeof(Blocking), 0), (typeof(Second), 0), (typeof(Waiting), 1), (typeof(Third), 1));

            StartLoader();

            // Blocking keeps Second waiting until both priority-0 modules have ended; Waiting
            // starts only after Second has ended, and Third, which is not held back by Waiting,
            // starts with it.
            Assert.Equal(new[] { "start Succeeds", "start Blocking", "end Succeeds", "end Blocking", "start Second",
                "end Second", "start Waiting", "start Third", "end Waiting", "end Third" }, m_events);
        }

        [Fact]
        public void BehaviourModulesRegisterThemselvesAndLoadLate()
        {
            CreateSettings((typeof(Succeeds), 0));
            var loader = new GameObject("Chimera").AddComponent<ChimeraLoader>();
            // Added in the scene while playing; the test expects it to register with the loader
            // itself, giving two managers.
            var early = new GameObject("Early").AddComponent<SceneModule>();
            EngineHost.RunFramesUntil(() => EventCount(ChimeraLoader.LOADING_COMPLETE) > 0);

            Assert.Equal(2, loader.TotalManagers);
            Assert.True(loader.IsLoaded(early));
            Assert.True(loader.hasCompletedPrimaryLoad);

            var late = new Second();
            // Registered after the primary load; it still loads, and LOADING_COMPLETE stays at
            // one.
            loader.Register(late, 5);
            EngineHost.RunFramesUntil(() => loader.IsLoaded(late));
            Assert.Equal(3, loader.loadablesSucceeded);
            Assert.Equal(1, EventCount(ChimeraLoader.LOADING_COMPLETE));
        }

        [Fact]
        public void DebugPanelShowsTheLoadingState()
        {
            CreateSettings((typeof(Succeeds), 0), (typeof(Fails), 1), (typeof(Second), 2));
            var loader = new GameObject("Chimera").AddComponent<ChimeraLoader>();
            loader.maxParallelLoadables = 1;

            EngineHost.RunFramesUntil(() => m_events.Contains("start Second"));
            // Second still needs three further steps, so it is still active when this frame's
            // OnGUI draws the panel.
            EngineHost.RunFrame();

            // Fails appears among the completed loaders, and it is listed before Succeeds even
            // though Succeeds finished first.
            Assert.Equal(new[] { "<b>Details</b>", "In Progress: 1", "Enqueued: 0", "Completed: <b><color=\"#35753C\">1</color></b>",
                "Failed: <b><color=\"#C92E36\">1</color></b>", "<b>Completed loaders</b>", "Fails", "Succeeds", "<b>Active loaders</b>", "Second" },
                EngineHost.lastFrameLabels);
        }
    }
}
