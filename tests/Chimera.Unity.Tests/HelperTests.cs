/*
 * Tests of helpers the SDK offers around the engine: singletons with and without a game object,
 * the keychain, the category logger, the randomizer, the scene-aware importer, rich-text strings,
 * currency metadata, file checks, serializable date and time span wrappers, and capability
 * detection. Each test starts from the reset engine that EngineTest provides, so objects,
 * resources and Application's values do not carry over. The IThing types feed the importer test,
 * and the SpriteAtlas type is what the capability test expects to be found. Static state that
 * ResetEngine does not clear, such as event listeners and KoLogger.useStackTraces, is put back by
 * the tests themselves.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Chimera.Core;
using Chimera.Unity.Security;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace UnityEngine.U2D
{
    /// <summary>
    /// Unity's sprite atlas type, present as in an engine that supports it
    /// </summary>
    public class SpriteAtlas
    {
    }
}

namespace Chimera.Unity.Tests
{
    /// <summary>
    /// The type the importer test asks for; its implementations differ only in their
    /// ImportPermissions attribute and in whether they are MonoBehaviours.
    /// </summary>
    public interface IThing
    {
    }

    /// <summary>
    /// Carries no attribute, yet the importer test expects it first in the results.
    /// </summary>
    public class PlainThing : IThing
    {
    }

    /// <summary>
    /// Permits import only for string, so the import made with typeof(HelperTests) is expected to
    /// leave it out.
    /// </summary>
    [ImportPermissions(ImportFlags.Import, typeof(string))]
    public class OtherSystemsThing : IThing
    {
    }

    /// <summary>
    /// The importer test expects the instance already in the scene to be handed back, not a new
    /// one.
    /// </summary>
    [ImportPermissions(ImportFlags.DelegateExport)]
    public class SceneThing : MonoBehaviour, IThing
    {
    }

    /// <summary>
    /// Present in the scene, but expected to be missing from the results.
    /// </summary>
    [ImportPermissions(ImportFlags.None)]
    public class HiddenThing : MonoBehaviour, IThing
    {
    }

    public class HelperTests : EngineTest
    {
        /// <summary>
        /// The counters record how often the singleton base invokes each private hook; nothing in
        /// this document calls them directly.
        /// </summary>
        public class Manager : KoSingletonBehaviour<Manager>, IEventListener
        {
            public int editorAwakes, resets, events;
            void OnEditorAwake() => editorAwakes++;
            void ResetData() => resets++;
            public void OnEvent(KoEvent koEvent) => events++;
        }

        /// <summary>
        /// The same counters on a module without a game object; Run exposes StartCoroutine so the
        /// test can watch it before and after the loader has finished.
        /// </summary>
        public class Service : KoNonBehaviourSingletonModule<Service>, IEventListener
        {
            public int editorAwakes, resets, events;
            void OnEditorAwake() => editorAwakes++;
            void ResetData() => resets++;
            public void OnEvent(KoEvent koEvent) => events++;
            public Coroutine Run(IEnumerator routine) => StartCoroutine(routine);

            public override IEnumerator LoadModule(LoadModuleContext context)
            {
                yield break;
            }
        }

        [Fact]
        public void SingletonBehaviourKeepsOneInstance()
        {
            // Not playing, so AddComponent sends no Awake; the single OnEditorAwake the test
            // expects therefore comes from the singleton code.
            EngineHost.SetApplication(isPlaying: false);
            var inScene = new GameObject("Scene").AddComponent<Manager>();
            Assert.Same(inScene, Manager.Get);
            Assert.Equal(1, inScene.editorAwakes);

            // The reset marks the scene instance destroyed, so GetOrConstruct has to build a new
            // game object, named as asserted below.
            ResetEngine();
            var manager = Manager.GetOrConstruct();
            Assert.Equal("Singleton - Manager", manager.name);
            Assert.Same(manager, Manager.Get);
            // A second Manager added while playing; the first is expected to stay, with a warning
            // naming both game objects.
            new GameObject("Second").AddComponent<Manager>();
            Assert.Same(manager, Manager.GetOrConstruct());
            Assert.Contains("Appears to be two instances of Manager (Singleton - Manager and Second)", console);

            Manager.Dump();
            Assert.Equal(1, manager.resets);
            var given = new GameObject("Given");
            Assert.Same(given, Manager.GetOrConstruct(given).gameObject);
            // Destroy marks the component destroyed, and afterwards Exists is expected to be
            // false.
            Object.Destroy(Manager.Get);
            Assert.False(Manager.Exists);
        }

        [Fact]
        public void BaseMonoBehaviourLetsGoOnDestroy()
        {
            var manager = new GameObject("Listener").AddComponent<Manager>();
            var gameObject = manager.gameObject;
            KoEvents.AddListener(manager);
            Object.Destroy(manager);
            KoEvents.DispatchEvent("after");

            // Destroy sent OnDestroy because the component had been awakened; transform is
            // expected to read null although the game object still equals true, and the event
            // dispatched after it reaches no counter.
            Assert.True(manager.destroyed);
            Assert.Null(manager.transform);
            Assert.True(gameObject);
            Assert.Equal(0, manager.events);
        }

        [Fact]
        public void NonBehaviourSingletonModule()
        {
            var settings = CreateSettings();
            var service = new Service();
            Assert.Same(service, Service.Get);
            KoEvents.DispatchEvent("registered");
            Assert.Equal(1, service.events);
            // Before the loader has run, the module's StartCoroutine is expected to return null.
            Assert.Null(service.Run(Enumerable.Empty<object>().GetEnumerator()));
            StartLoader();
            bool ran = false;
            // StartCoroutine steps the routine at once, and that first MoveNext runs the Select
            // lambda, so ran is true without any frame.
            service.Run(new[] { 1 }.Select(_ => ran = true).GetEnumerator());
            Assert.True(ran);
            service.Dispose();
            // ResetEngine does not clear event listeners, so the test removes the module itself.
            KoEvents.RemoveListener(service);
            Assert.Equal(1, service.resets);
            Assert.False(Service.Exists);

            // In the editor and not playing, with Service absent from the settings' modules, Get
            // is expected to fail and log; once the module is listed, Get creates one and runs
            // OnEditorAwake once.
            EngineHost.SetApplication(isEditor: true, isPlaying: false);
            Assert.Null(Service.Get);
            Assert.Contains($"Unable to create singleton instance of module type `{typeof(Service).FullName}`", console);
            settings.modules.Add(new KoProjectSettings.ModuleInfo() { fullyQualifiedName = typeof(Service).FullName, isEnabled = true });
            var created = Service.Get;
            KoEvents.RemoveListener(created);
            Assert.Equal(1, created.editorAwakes);
        }

        [Fact]
        public void KeychainGetsAndSetsKeys()
        {
            var keychain = ScriptableObject.CreateInstance<KoUnityKeychain>();
            keychain.SetKey("Key", "a");
            keychain.SetKey("IV", "b");
            keychain.SetKey("Key", "c");
            // Setting Key again replaces "a" with "c"; a name never set yields null.
            Assert.Equal(new[] { "c", "b", null }, new[] { keychain.GetKey("Key"), keychain.GetKey("IV"), keychain.GetKey("Salt") });
        }

        [Fact]
        public void UnityLoggerFilesLogsByCategory()
        {
            KoLogger.Log("Net", "connected");
            KoLogger.LogWarning("slow");
            KoLogger.LogError("Net", "lost");

            // A warning without a category is filed under Uncategorized; ALL keeps every entry in
            // logging order, so removing Net's logs leaves its count at 3.
            Assert.Equal(new[] { "All", "Uncategorized", "Net" }, KoUnityLogger.GetCategories());
            Assert.Equal(new[] { "connected", "lost" }, KoUnityLogger.GetLogList("Net").Select(entry => entry.message));
            Assert.Equal(new[] { "connected", "slow", "lost" }, KoUnityLogger.GetLogList(KoUnityLogger.ALL).Select(entry => entry.message));
            Assert.Contains("Warning: slow", console);
            KoUnityLogger.RemoveLogsFromCategory("Net");
            Assert.Empty(KoUnityLogger.GetLogList("Net"));
            Assert.Equal(3, KoUnityLogger.GetLogList(KoUnityLogger.ALL).Count);

            KoLogger.useStackTraces = true;
            KoLogger.Log("traced");
            // The flag is turned off before asserting, since ResetEngine does not restore it.
            KoLogger.useStackTraces = false;
            Assert.Contains(nameof(UnityLoggerFilesLogsByCategory), KoUnityLogger.GetLogList(KoUnityLogger.UNCATEGORIZED).Last.Value.stackTrace);
        }

        [Fact]
        public void RandomizerStaysInRange()
        {
            var randomizer = new KoUnityRandomizer();
            for (int i = 0; i < 200; i++)
            {
                // The int overload excludes its upper bound (3 to 5), while the float and double
                // ranges are checked inclusively.
                Assert.InRange(randomizer.Range(3, 6), 3, 5);
                Assert.InRange(randomizer.Range(-1.5f, 1.5f), -1.5f, 1.5f);
                Assert.InRange(randomizer.Range(10.0, 20.0), 10.0, 20.0);
                Assert.InRange(randomizer.NextDouble(), 0.0, 1.0);
            }
            Assert.Equal(200, Enumerable.Range(0, 200).Select(_ => randomizer.NextLong()).Distinct().Count());
        }

        [Fact]
        public void UnityImporterAddsPermittedSceneComponents()
        {
            var sceneThing = new GameObject("Scene").AddComponent<SceneThing>();
            sceneThing.gameObject.AddComponent<HiddenThing>();

            var imported = new KoUnityImporter().ImportAll<IThing>(typeof(HelperTests));

            Assert.Equal(new[] { typeof(PlainThing), typeof(SceneThing) }, imported.Select(thing => thing.GetType()));
            Assert.Same(sceneThing, imported[1]);
        }

        [Fact]
        public void StringExtensionsAddRichText()
        {
            // The colour, bold, italic and size tags nest in the order the calls are made.
            Assert.Equal("<color=\"#18608C\">a</color><b>b</b><i>c</i><size=12>d</size>", "a".UnityBlue() + "b".UnityBold() + "c".UnityItalics() + "d".UnitySize(12));
            Assert.Equal("plain", "plain".UnityGreen(true).UnityBold(true).UnityItalics(true).UnitySize(3, true));
            EngineHost.SetApplication(isEditor: true);
            Assert.Equal("<b><color=\"#F2FF00\">x</color></b>", "x".UnityYellow(true).UnityBold(true));
        }

        [Fact]
        public void CurrencyMetaDataFromTheSettings()
        {
            CreateSettings().currencyMetaData.Add(new KoCurrencyMetaData() { currency = "gems", nameLocalizationKey = "currency.gems" });
            Assert.Equal("currency.gems", new KoRewardManager().GetCurrencyMetaData("gems").nameLocalizationKey);
            // An unknown currency yields an entry whose currency is null rather than a null entry.
            Assert.Null(new KoRewardManager().GetCurrencyMetaData("gold").currency);
        }

        [Fact]
        public void FileToolsFindFiles()
        {
            string path = Path.Combine(dataPath, "present.txt");
            File.WriteAllText(path, "");
            Assert.Equal(new[] { true, true, false, false }, new[] { path, "file://" + path, path + ".missing", null }.Select(KoFileTools.DoesFileExist));
            EngineHost.SetApplication(platform: RuntimePlatform.Android);
            // On Android the check is expected to report true even for a missing file.
            Assert.True(KoFileTools.DoesFileExist(path + ".missing"));
        }

        /// <summary>
        /// Serializes as Unity does: the [SerializeField] fields, around the serialization callbacks
        /// </summary>
        static T UnitySerializeRoundTrip<T>(T value, out string previewLabel) where T : struct, ISerializationCallbackReceiver
        {
            ((ISerializationCallbackReceiver)value).OnBeforeSerialize();
            // Boxed once so that FieldInfo.SetValue changes this single copy; setting fields on an
            // unboxed struct would change a temporary copy.
            object restored = default(T);
            foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(field => field.IsDefined(typeof(SerializeField))))
            {
                // Only fields whose name contains Encoded carry over and every other serialized
                // field gets null, so OnAfterDeserialize has to rebuild the value from the encoded
                // fields alone.
                field.SetValue(restored, field.Name.Contains("Encoded") ? field.GetValue(value) : null);
            }
            ((ISerializationCallbackReceiver)restored).OnAfterDeserialize();
            previewLabel = (string)typeof(T).GetField("m_previewLabel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(restored);
            return (T)restored;
        }

        [Fact]
        public void DateAndTimeSpanSurviveSerialization()
        {
            // The Kind is checked along with the value, and the label must match the full date and
            // time pattern "F".
            var date = new DateTime(2026, 12, 11, 8, 30, 15, 250, DateTimeKind.Utc);
            DateTime restoredDate = UnitySerializeRoundTrip((UnityDateTime)date, out string dateLabel);
            Assert.Equal((date, date.Kind), (restoredDate, restoredDate.Kind));
            Assert.Equal(date.ToString("F"), dateLabel);

            // One day, 2 h, 3 min, 4 s and 5 ms become "1d 2h 3m 4.005s"; for 2.5 s the zero units
            // are left out, giving "2.500s".
            var span = new TimeSpan(1, 2, 3, 4, 5);
            Assert.Equal(span, (TimeSpan)UnitySerializeRoundTrip((UnityTimeSpan)span, out string spanLabel));
            Assert.Equal("1d 2h 3m 4.005s", spanLabel);
            UnitySerializeRoundTrip((UnityTimeSpan)TimeSpan.FromSeconds(2.5), out spanLabel);
            Assert.Equal("2.500s", spanLabel);
        }

        [Fact]
        public void CapabilitiesFindSpriteAtlases()
        {
            // The SpriteAtlas type declared at the top of this file is what detection is expected
            // to find.
            Assert.True(UnityCapabilities.supportsSpriteAtlases);
        }
    }
}
