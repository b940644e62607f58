using System.Collections;
using Chimera.Core;
using Chimera.Core.Analytics;
using Chimera.Core.LiveOps;
using Chimera.Core.Security;
using Chimera.Core.Store;
using Chimera.Unity;
using UnityEngine;
using Xunit;

namespace Chimera.Unity.Tests
{
    public class LoaderTests : EngineTest
    {
        [Fact]
        public void StartUpSetsUpTheEngine()
        {
            EngineHost.SetApplication(platform: RuntimePlatform.Android, version: "2.3.1b4", persistentDataPath: dataPath);
            var settings = CreateSettings();
            settings.analyticDebugFlags = KoAnalytics.DebugFlags.LogRevenue;
            KoUnityLogger.Uninstall();
            LiveOpsStatement.last = new LiveOpsStatement();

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
            ChimeraLoader.InitializeEngineWithUnity();
            Assert.True(ChimeraConstants.isProductionBuild);
            Assert.False(KoEvents.supportsEventHistory);
            Assert.Equal("iOS:AppStore", KoStoreUtility.currentStoreName);
        }
    }
}
