using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Chimera.Core;
using Chimera.Core.LiveOps;
using Chimera.Core.Math;
using Chimera.Core.Store;
using Chimera.Core.Analytics;
using Chimera.Core.Serialization;
using Debug = UnityEngine.Debug;

namespace Chimera.Unity
{
    /// <summary>
    /// The module loader for all modules. Use KoProjectSettings to define which modules are enabled and their associated priorities
    /// </summary>
    public class ChimeraLoader : KoSingletonBehaviour<ChimeraLoader>
    {
        /// <summary>
        /// The event dispatched when the loader has completed
        /// </summary>
        public const string LOADING_COMPLETE = "loader|LOADING_COMPLETE";

        [Tooltip("When enabled the debug GUI will be rendered to show the current state of the loader")]
        public bool showDebugGUI = true;
        [Tooltip("The maximum number of ILoadableModules that can be loading at once")]
        public int maxParallelLoadables = 25;
        [Tooltip("When enabled verbose logs will be created for each ILoadable including it's name, time to date, and executing time")]
        public bool verboseLogging;

        #region runtime
        // the current loadables that have been registered
        private Dictionary<int, List<ILoadableModule>> m_modules = new Dictionary<int, List<ILoadableModule>>();

        // the loaders that have completed
        private List<HashedString> m_completedLoaders = new List<HashedString>();

        // the loaders that are in progress
        private LinkedList<ActiveLoaderContext> inProgressLoaders = new LinkedList<ActiveLoaderContext>();

        // the loaders that are waiting to be loaded
        private Queue<ILoadableModule> pendingLoaders = new Queue<ILoadableModule>();
        #endregion        

        /// <summary>
        /// True if the loading system is currently loading up
        /// </summary>
        public bool isLoading { get; protected set; }
        /// <summary>
        /// True if the loading system has run the initial load phase
        /// </summary>
        public bool hasCompletedPrimaryLoad { get; protected set; }

        /// <summary>
        /// The number of ILoadableModules that succeeded their loading phase
        /// </summary>
        public int loadablesSucceeded { get; protected set; }
        /// <summary>
        /// The number of ILoadableModules that failed their loading phase
        /// </summary>
        public int loadablesFailed { get; protected set; }

        /// <summary>
        /// A list of loader names that have completed their loading phase
        /// </summary>
        public IList<HashedString> completedLoadables
        {
            get
            {
                return m_completedLoaders.AsReadOnly();
            }
        }


        /// <summary>
        /// The total number of loadables that are currently attached to the Loader
        /// </summary>
        public int TotalManagers
        {
            // Counts every registered entry, including loaded and null ones. It is used here as a
            // capacity hint for the pending queue.
            get
            {
                int total = 0;
                foreach (var item in m_modules.Values)
                {
                    total += item.Count;
                }

                return total;
            }
        }


        #region MonoBehaviour
        IEnumerator Start()
        {
            // Base Awake keeps the first loader as the instance, so a duplicate stops here before
            // it can register the modules a second time.
            if (KoSingletonBehaviour<ChimeraLoader>.GetAsIs != this)
            {
                KoLogger.LogWarning("[ChimeraLoader] There is already another ChimeraLoader in the scene.");
                yield break;
            }

            // Anything registered before this point is already in m_modules, so it loads in the
            // same primary pass.
            RegisterStandaloneModules();
            yield return new WaitForFixedUpdate();

            loadablesSucceeded = 0;
            loadablesFailed = 0;

            // LOADING_COMPLETE is dispatched only after this primary pass, never after later
            // passes started by Register.
            yield return StartCoroutine(LoadModules());

            KoEvents.DispatchEvent(LOADING_COMPLETE);
        }

        void OnGUI()
        {
            if (isLoading && showDebugGUI)
            {
                GUILayout.BeginHorizontal();

                {
                    GUILayout.BeginVertical("box", GUILayout.MinWidth(200));
                    {
                        GUILayout.Label("Details".UnityBold());
                        GUILayout.Label("In Progress: " + inProgressLoaders.Count);
                        GUILayout.Label("Enqueued: " + pendingLoaders.Count);
                        GUILayout.Label("Completed: " + loadablesSucceeded.ToString().UnityGreen().UnityBold());
                        GUILayout.Label("Failed: " + loadablesFailed.ToString().UnityRed().UnityBold());
                    }
                    GUILayout.EndVertical();

                    GUILayout.BeginVertical("box", GUILayout.MinWidth(200));
                    {
                        GUILayout.Label("Completed loaders".UnityBold());

                        // Drawn newest first.
                        for (int i = completedLoadables.Count - 1; i >= 0 ; i--)
                        {
                            GUILayout.Label(completedLoadables[i].ToString());
                        }
                    }
                    GUILayout.EndVertical();

                    GUILayout.BeginVertical("box", GUILayout.MinWidth(200));
                    {
                        GUILayout.Label("Active loaders".UnityBold());

                        foreach (var loader in inProgressLoaders)
                        {
                            GUILayout.Label(loader.loadable.GetType().Name);
                        }
                    }
                    GUILayout.EndVertical();
                }

                GUILayout.EndHorizontal();

                GUI.matrix = Matrix4x4.identity;
            }
        }
        #endregion

        /// <summary>
        /// Determines if a given loadable has completed it's loading phase
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public bool IsLoaded(ILoadableModule module)
        {
            if (module == null) { return false; }

            // Matches by short type name, so two module types with the same Name count as one once
            // either finishes.
            return m_completedLoaders.Contains(module.GetType().Name);
        }

        /// <summary>
        /// Registers a module of a given priority to be loaded. 
        /// </summary>
        /// <remarks>
        /// 
        /// Lower priority modules are loaded first
        /// 
        /// In the event the priority system is running when a module is attached it'll enter a pending state. 
        /// Once the current loading queue completes, it's checked for any other pending tasks so another loading phase may run
        /// </remarks>
        /// <param name="module"></param>
        /// <param name="priorty"></param>
        public void Register(ILoadableModule module, int priorty)
        {
            if (!m_modules.ContainsKey(priorty))
            {
                m_modules[priorty] = new List<ILoadableModule>();
            }

            m_modules[priorty].Add(module);

            // During a pass the module joins the live queue. After the primary pass, a new pass
            // starts and skips every completed module. Before the primary pass, the module just
            // waits in m_modules for Start.
            if (isLoading)
            {
                pendingLoaders.Enqueue(module);
            }
            else if (hasCompletedPrimaryLoad)
            {
                StartCoroutine(LoadModules());
            }
        }
               
        /// <summary>
        /// The main load loop for the loading system
        /// </summary>
        IEnumerator LoadModules()
        {
            // As an iterator, this throws on the coroutine's first step, not at the call.
            // isLoading is set before the first yield so an overlapping pass is refused.
            if (isLoading)
            {
                throw new Exception("ChimeraLoader is already loading");
            }
            isLoading = true;

            yield return new WaitForFixedUpdate();

            // loads all the ILoadablesa
            List<int> keys = new List<int>(m_modules.Keys);
            // Lower priority values queue first; within one priority, registration order is kept.
            keys.Sort();
            pendingLoaders = new Queue<ILoadableModule>(TotalManagers);

            // find all of the unloaded loadable
            for (int i = 0; i < keys.Count; i++)
            {
                List<ILoadableModule> list = m_modules[keys[i]];

                for (int j = 0; j < list.Count; j++)
                {
                    ILoadableModule item = list[j];

                    if (item != null)
                    {
                        // A module that failed is also in m_completedLoaders, so later passes skip
                        // it too.
                        if (!IsLoaded(item))
                        {
                            pendingLoaders.Enqueue(item);
                        }
                        else if (verboseLogging)
                        {
                            KoLogger.Log($"Skipping the loader \"{item.GetType().FullName}\" because it has already been loaded");
                        }
                    }
                }
            }

            // loop until there's none left pending or active
            while (pendingLoaders.Count > 0 || inProgressLoaders.Count > 0)
            {
                bool allowUnblockedLoaders = true;

                if (inProgressLoaders.Count > 0)
                {
                    // Finished loaders are collected first. Next is saved before Remove, because a
                    // removed node loses its links.
                    var inProgressLinkedListNode = inProgressLoaders.First;
                    while (inProgressLinkedListNode != null)
                    {
                        var loader = inProgressLinkedListNode.Value;
                        var loadableWithSettings = loader.loadable as ILoadableModuleWithSettings;
                        var nextLinkedListNode = inProgressLinkedListNode.Next;

                        if (loader.isRunning)
                        {
                            // A running module with blockNewModulesUntilDone stops any new start,
                            // while modules already running carry on.
                            if (loadableWithSettings != null && loadableWithSettings.blockNewModulesUntilDone)
                            {
                                // block other modules from loading while this is done
                                allowUnblockedLoaders = false;
                            }
                        }
                        else
                        {
                            // Recorded as completed whether it succeeded or failed.
                            m_completedLoaders.Add(loader.loadable.GetType().Name);
                            inProgressLoaders.Remove(inProgressLinkedListNode);

                            // isSuccessful defaults to false, so a module that never sets it is
                            // counted as failed.
                            if (loader.context.isSuccessful)
                            {
                                ++loadablesSucceeded;

                                if (!string.IsNullOrEmpty(loader.context.errorMessage))
                                {
                                    KoLogger.LogWarning($"Module `{loader.loadable.GetType().Name}` completed successfully but reported an error:\n{loader.context.errorMessage}");
                                }
                            }
                            else
                            {
                                ++loadablesFailed;

                                if (!string.IsNullOrEmpty(loader.context.errorMessage))
                                {
                                    KoLogger.LogError($"Module `{loader.loadable.GetType().Name}` failed and reported an error:\n{loader.context.errorMessage}");
                                }
                                else
                                {
                                    KoLogger.LogError($"Module `{loader.loadable.GetType().Name}` failed but did not report an error");
                                }
                            }
                        }

                        inProgressLinkedListNode = nextLinkedListNode;
                    }
                }

                // At most one module starts per frame, up to maxParallelLoadables. For example, 30
                // queued modules with a cap of 25 take 25 frames to fill the cap.
                if (allowUnblockedLoaders && inProgressLoaders.Count < maxParallelLoadables && pendingLoaders.Count > 0)
                {
                    ILoadableModuleWithSettings pendingLoadableWithSettings = pendingLoaders.Peek() as ILoadableModuleWithSettings;

                    // A head module with waitForNoModulesBeforeStarting waits until nothing is in
                    // progress. Since only the head is peeked, every module behind it waits as
                    // well.
                    if (!(pendingLoadableWithSettings is {waitForNoModulesBeforeStarting: true} && inProgressLoaders.Count > 0))
                    {
                        var activeLoader = new ActiveLoaderContext()
                        {
                            context = new LoadModuleContext(),
                            loadable = pendingLoaders.Dequeue(),
                            isRunning = true,
                            startTime = DateTime.Now
                        };

                        // StartCoroutine runs the first step at once, so a module may already be
                        // finished when it is added; it is collected next frame.
                        try
                        {
                            activeLoader.enumerator = activeLoader.loadable.LoadModule(activeLoader.context);
                            StartCoroutine(ProcessLoadableAsync(activeLoader));
                            inProgressLoaders.AddLast(activeLoader);
                        }
                        catch (Exception e)
                        {
                            // A module whose LoadModule throws is dequeued but neither tracked nor
                            // counted, and it is not marked loaded.
                            LogError(e, null);
                        }
                    }
                }

                // One loop iteration per frame.
                yield return null;
            }


            // Modules registered during the pass were queued live and have finished before the
            // loop exits.
            isLoading = false;
            hasCompletedPrimaryLoad = true;
        }

        class ActiveLoaderContext
        {
            public bool isRunning;
            public ILoadableModule loadable;
            public IEnumerator enumerator;
            public LoadModuleContext context;
            public DateTime startTime;
            public DateTime endTime;
        }
        /// <summary>
        /// Executes the coroutine of a given loader
        /// </summary>
        /// <param name="loadable"></param>
        IEnumerator ProcessLoadableAsync(ActiveLoaderContext activeLoader)
        {
            // MoveNext is stepped by hand because C# allows no yield return inside a try that has
            // a catch. This lets a module's exception be caught and the module marked failed.
            try
            {
                while (activeLoader.isRunning)
                {
                    try
                    {
                        activeLoader.isRunning = activeLoader.enumerator.MoveNext();
                    }
                    catch (Exception e)
                    {
                        // since we yield within the try-catch block we don't know
                        // which enumerator caused the error. gotta tell the user
                        // where the error occurred.

                        LogError(e, activeLoader.enumerator);
                        activeLoader.context.isSuccessful = false;
                        activeLoader.isRunning = false;
                    }

                    // Current is passed through, so Unity yield instructions the module returns,
                    // such as WaitForSeconds, still take effect.
                    if (activeLoader.isRunning)
                        yield return activeLoader.enumerator.Current;
                }
            }
            finally
            {
                // Clears isRunning on any exit, so LoadModules always collects this loader.
                activeLoader.isRunning = false;
                activeLoader.endTime = DateTime.Now;

                if (verboseLogging)
                {
                    // For example, 1.234 seconds prints as 1.23.
                    TimeSpan delta = activeLoader.endTime - activeLoader.startTime;

                    KoLogger.Log($"[ChimeraLoader] Module `{activeLoader.loadable.GetType().Name.UnityBold(true)}` finished within {delta.TotalSeconds.ToString("0.00").UnityBold(true)} seconds");
                }
            }
        }

        /// <summary>
        /// Inspects the project settings to register all of the modules with the loading system
        /// </summary>
        void RegisterStandaloneModules()
        {
            KoProjectSettings project = KoProjectSettings.Current;

            if (project && project.modules != null)
            {
                for (int i = 0; i < project.modules.Count; i++)
                {
                    KoProjectSettings.ModuleInfo moduleInfo = project.modules[i];

                    // Uses the platform filter, unlike KoNonBehaviourSingletonModule.Get in the
                    // editor, which checks only isEnabled.
                    if (moduleInfo.IsEnabledForCurrentPlatform())
                    {
                        Type moduleType = KoReflectionTools.GetTypeByName(moduleInfo.fullyQualifiedName);

                        if (moduleType != null)
                        {
                            // MonoBehaviours must be added to a GameObject, so Activator cannot
                            // build them.
                            if (!typeof(MonoBehaviour).IsAssignableFrom(moduleType))
                            {
                                // A type that is not an ILoadableModule comes back null and is
                                // reported. For KoNonBehaviourSingletonModule types, the
                                // constructor also sets their static instance.
                                ILoadableModule loadable = Activator.CreateInstance(moduleType) as ILoadableModule;

                                if (loadable != null)
                                {
                                    Register(loadable, moduleInfo.priority);
                                }
                                else
                                {
                                    KoLogger.LogError($"[ChimeraLoader] Unable to load module `{moduleInfo.fullyQualifiedName}`");
                                }
                            }
                            else
                            {
                                KoLogger.LogError($"[ChimeraLoader] Skipping module `{moduleInfo.fullyQualifiedName}` because it is a MonoBehaviour");
                            }
                        }
                        else
                        {
                            KoLogger.LogError($"[ChimeraLoader] Unable to load module `{moduleInfo.fullyQualifiedName}`");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs an exception that occurs during the loading phase
        /// </summary>
        /// <param name="e"></param>
        /// <param name="loadable"></param>
        void LogError(Exception e, IEnumerator loadable)
        {
            if (e == null && loadable != null)
            {
                Debug.LogError("Exception null, loadable: " + loadable);
                return;
            }

            if (e != null && loadable == null)
            {
                Debug.LogError("Exception " + e.Message + ", loadable null");
                return;
            }

            if (e == null && loadable == null)
            {
                Debug.LogError("Exception null, loadable null");
                return;
            }

            // error messages
            var errorMsg = new System.Text.StringBuilder();
            errorMsg.AppendFormat("[ChimeraLoader] Failed in loader <b>{0}</b>\n", loadable);
            errorMsg.AppendFormat("Reason: <i>{0}</i>\n\n<b>Stack</b>:\n", e != null ? e.Message : "unknown");

            if (e != null)
            {
                var s = new StackTrace(e, true);
                for (var i = 0; i < s.FrameCount; i ++)
                {
                    string fileName = s.GetFrame(i).GetFileName();
                    // Frames without file information are left out.
                    if (fileName != null)
                    {
                        // Strips the project's data path so frames show shorter paths.
                        fileName = fileName.Replace(Application.dataPath, "");

                        errorMsg.Append("<i>");
                        errorMsg.Append(s.GetFrame(i).GetMethod().Name);
                        errorMsg.Append("</i> => ");
                        errorMsg.Append(fileName);
                        errorMsg.Append(":");
                        errorMsg.Append(s.GetFrame(i).GetFileLineNumber().ToString());
                        errorMsg.Append("\n");
                    }
                }
            }
            else
            {
                errorMsg.AppendLine("A stack trace could not be found because the exception was null");
            }

            Debug.LogError(errorMsg.ToString());
        }

        #region Necessary Hacks
        protected override void Awake()
        {
            // Runs whether or not this loader became the instance, so engine setup repeats for a
            // duplicate.
            base.Awake();
            InitializeEngineWithUnity();
        }
        protected override void OnDestroy()
        {
            // Base runs first, so the singleton reference is already cleared when saving.
            base.OnDestroy();

            // If the user wants to handle this themselves, they will have to do it within the same script execution
            if (KoSingletonBase<KoSaveSystem>.instance != null && KoProjectSettings.Current.automaticallySaveOnDestroy)
            {
                KoSingletonBase<KoSaveSystem>.instance.Save();
            }
        }
        /// <summary>
        /// Unity passes false when the application loses focus, so saving happens on focus loss.
        /// </summary>
        void OnApplicationFocus(bool wasPaused)
        {
            if (!wasPaused && KoSingletonBase<KoSaveSystem>.instance != null && KoProjectSettings.Current.automaticallySaveOnFocusLost)
            {
                KoSingletonBase<KoSaveSystem>.instance.Save();
            }
        }

        #endregion
        /// <summary>
        /// Sets global engine hooks. It is called from Awake, so they are in place before Start
        /// loads any module, and each call overwrites them.
        /// </summary>
        public static void InitializeEngineWithUnity()
        {
            // Version Hacks
            {
                ChimeraConstants.gameVersion = new Chimera.Core.Version(Application.version);
            }

            // Debug Lines
            {
                KoLogger.useStackTraces = Application.isEditor;
                KoUnityLogger.Install();
            }

            // Importer
            {
                KoInstanceImporter.defaultActivator = new KoUnityImporter();
            }

            // Project Settings
            {
                if (KoProjectSettings.Current)
                {
                    ChimeraConstants.isProductionBuild = KoProjectSettings.Current.isProductionBuild;

                    // Event history is kept only outside production builds, and only when
                    // debugEvents is on.
                    KoEvents.supportsEventHistory = !ChimeraConstants.isProductionBuild && KoProjectSettings.Current.debugEvents;

                    KoProjectSettings.Current.SetupRijndael();

                    KoAnalytics.debugFlags = KoProjectSettings.Current.analyticDebugFlags;
                }
            }

            // random number generator
            {
                KoRandomizer.activeRandomizer = new KoUnityRandomizer();
            }

            // json serializer
            {
                // Looked up by name. If the type is missing or is not an IJsonSerializer, only an
                // error is logged and jsonSerializer keeps its previous value.
                Type serializerType = KoReflectionTools.GetTypeByName("Chimera.Unity.KoUnityJsonSerializer");

                if (serializerType != null)
                {
                    IJsonSerializer serializer = Activator.CreateInstance(serializerType) as IJsonSerializer;

                    if (serializer != null)
                    {
                        KoTextTools.jsonSerializer = serializer;
                    }
                    else
                    {
                        KoLogger.LogError("Could not instantiate KoUnityJsonSerializer or it is not an IJsonSerializer");
                    }
                }
                else
                {
                    KoLogger.LogError("Unable to find type KoUnityJsonSerializer");
                }
            }

            // platform store
            {
                // Other platforms leave currentStoreName unchanged.
                switch (KoProjectSettings.GetCurrentPlatform())
                {
                    case KoPlatformConstants.IOS:
                        {
                            KoStoreUtility.currentStoreName = "iOS:AppStore";
                            break;
                        }
                    case KoPlatformConstants.ANDROID:
                        {
                            KoStoreUtility.currentStoreName = "Android:GooglePlay";
                            break;
                        }
                }
            }

            // last liveops statement hack
            {
                LiveOpsStatement.last = null;
            }
        }
    }
}
