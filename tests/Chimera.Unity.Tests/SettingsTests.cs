/*
 * Checks project settings lookup, platform naming, Rijndael setup from the keychain and module
 * metadata read from attributes. DescribedModule carries every module attribute so a ModuleInfo
 * can be filled from it. The tests switch the simulated platform or editor state through
 * EngineHost between assertions, and the platform names produced by the mapping functions are the
 * strings that module platform lists are compared against.
 */
using System;
using System.Collections;
using System.Linq;
using Chimera.Core.Security;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace Chimera.Unity.Tests
{
    public class SettingsTests : EngineTest
    {
        /// <summary>
        /// Fixed GUID shared by the module attribute and the ModuleInfo instances, so lookup by
        /// name and GUID can match the test module.
        /// </summary>
        const string GUID = "6f1c2a3b-4d5e-6f70-8192-a3b4c5d6e7f8";

        /// <summary>
        /// Symbols are given as one semicolon-separated string, which ModuleInfo splits into
        /// separate entries.
        /// </summary>
        [KoModuleName("Analytics"), KoModuleDescription("Sends events"), KoModuleIcon("Icons/analytics.png"), KoModuleSymbols("ANALYTICS;DEBUG"),
            KoModuleGuid(GUID), KoModuleSupportedPlatforms("iOS", "Android")]
        public class DescribedModule : ILoadableModule
        {
            /// <summary>
            /// Ends at once without yielding anything, since the tests only need the type and its
            /// attributes.
            /// </summary>
            public IEnumerator LoadModule(LoadModuleContext context)
            {
                yield break;
            }
        }

        [Fact]
        public void ProjectSettingsComeFromResources()
        {
            // Current stays null until CreateSettings runs, which then makes the new settings
            // object the current one.
            Assert.Null(KoProjectSettings.Current);
            var settings = CreateSettings((typeof(DescribedModule), 3));
            Assert.Same(settings, KoProjectSettings.Current);
            Assert.Same(settings.modules[0], settings.FindModuleInfo(typeof(DescribedModule)));
            Assert.Null(settings.FindModuleInfo(typeof(SettingsTests)));

            // Lookup by name and GUID needs the stored guid to match; the same name with the empty
            // GUID string finds nothing.
            settings.modules[0].guid = GUID;
            Assert.Same(settings.modules[0], settings.FindModuleInfo(typeof(DescribedModule).FullName, GUID));
            Assert.Null(settings.FindModuleInfo(typeof(DescribedModule).FullName, Guid.Empty.ToString()));
        }

        [Fact]
        public void CurrentPlatformInPlayerAndEditor()
        {
            // In a player the current platform is the runtime platform's name; in the editor,
            // passing true gives Editor while the default argument reports the active build
            // target.
            EngineHost.SetApplication(platform: RuntimePlatform.Android);
            Assert.Equal("Android", KoProjectSettings.GetCurrentPlatform(true));

            EngineHost.SetApplication(isEditor: true, platform: RuntimePlatform.LinuxEditor, activeBuildTarget: BuildTarget.iOS);
            Assert.Equal("Editor", KoProjectSettings.GetCurrentPlatform(true));
            Assert.Equal("iOS", KoProjectSettings.GetCurrentPlatform());
        }

        [Fact]
        public void RijndaelIsSetUpFromTheKeychain()
        {
            var settings = CreateSettings();
            // With the default keychain, setup installs a matching encryptor and decryptor, so a
            // round trip returns the input.
            settings.SetupRijndael();
            Assert.Equal("coins", KoCryptography.decryptor.Decrypt(KoCryptography.encryptor.Encrypt("coins")));

            KoCryptography.encryptor = KoCryptography.decryptor = null;
            // A five-byte key is rejected: setup logs the failure and leaves the encryptor null
            // instead of throwing.
            settings.cryptographyKeychain.SetKey("Key", Convert.ToBase64String(new byte[5]));
            settings.SetupRijndael();
            Assert.Null(KoCryptography.encryptor);
            Assert.Contains("Could not initialize KoRijndael with provided Key/IV", console);

            // A missing keychain is reported with its own message, separate from the invalid key
            // case.
            settings.cryptographyKeychain = null;
            settings.SetupRijndael();
            Assert.Contains("Unable to setup Rijndael as no keychain was provided", console);
        }

        [Fact]
        public void ModuleInfoReadsTheModuleAttributes()
        {
            // The stored name is outdated but the GUID matches DescribedModule, so LoadTypeInfo
            // finds the type by GUID and rewrites the name.
            var info = new KoProjectSettings.ModuleInfo() { fullyQualifiedName = "Game.RenamedModule", guid = GUID, isEnabled = true, enabledPlatforms = { "Linux" } };

            // Returns true here and false on the repeat call, once the name is already current and
            // the attributes are loaded.
            Assert.True(info.LoadTypeInfo());
            Assert.Equal(typeof(DescribedModule), info.moduleType);
            Assert.Equal(typeof(DescribedModule).FullName, info.fullyQualifiedName);
            Assert.Contains("Updating module `Game.RenamedModule` to new fully qualified name", console);
            Assert.Equal(new[] { "Analytics", "Sends events", "Icons/analytics.png" }, new[] { info.readableName, info.description, info.iconPath });
            Assert.Equal(new[] { "ANALYTICS", "DEBUG" }, info.symbols);
            Assert.Equal(new[] { "iOS", "Android" }, info.supportedPlatforms);
            Assert.False(info.LoadTypeInfo());

            // Clone copies the fields but gives the copy its own enabledPlatforms list, so adding
            // iOS to it leaves the original with only Linux.
            var clone = info.Clone();
            clone.enabledPlatforms.Add("iOS");
            Assert.Equal(new object[] { info.fullyQualifiedName, info.guid, info.moduleType, info.readableName, info.symbols },
                new object[] { clone.fullyQualifiedName, clone.guid, clone.moduleType, clone.readableName, clone.symbols });
            Assert.Equal(new[] { "Linux" }, info.enabledPlatforms);

            // The original, enabled for Linux, passes under the starting platform and fails on
            // iPhone; the clone passes through its added iOS, and setting isEnabled false
            // overrides its platform list.
            Assert.True(info.IsEnabledForCurrentPlatform());
            EngineHost.SetApplication(platform: RuntimePlatform.IPhonePlayer);
            Assert.False(info.IsEnabledForCurrentPlatform());
            Assert.True(clone.IsEnabledForCurrentPlatform());
            clone.isEnabled = false;
            Assert.False(clone.IsEnabledForCurrentPlatform());
            EngineHost.SetApplication(isEditor: true);
            // A wildcard entry enables the module on any platform, checked here in the editor.
            Assert.True(new KoProjectSettings.ModuleInfo() { isEnabled = true, enabledPlatforms = { "*" } }.IsEnabledForCurrentPlatform());
        }

        [Fact]
        public void PlatformConstantsNameEachPlatform()
        {
            // All three editor platforms map to Editor, players to their system names, and an
            // unknown value such as 99 maps to null.
            Assert.Equal(new[] { "Editor", "macOS", "Windows", "Editor", "iOS", "Android", "Linux", "Editor", "WebGL", null },
                new[] { RuntimePlatform.OSXEditor, RuntimePlatform.OSXPlayer, RuntimePlatform.WindowsPlayer, RuntimePlatform.WindowsEditor,
                    RuntimePlatform.IPhonePlayer, RuntimePlatform.Android, RuntimePlatform.LinuxPlayer, RuntimePlatform.LinuxEditor,
                    RuntimePlatform.WebGLPlayer, (RuntimePlatform)99 }.Select(KoPlatformConstants.RuntimePlatformToChimeraConstant));
            // Every BuildTarget value maps to a platform name in declaration order, with several
            // targets sharing one name, and an out-of-range value maps to null.
            Assert.Equal(new[] { "macOS", "macOS", "macOS", "macOS", "Windows", "Windows", "Windows", "Linux", "Linux", "Linux", "iOS", "Android", "WebGL", null },
                Enum.GetValues<BuildTarget>().Append((BuildTarget)99).Select(target => KoPlatformConstants.BuildTargetToChimeraConstant(target)));
        }
    }
}
