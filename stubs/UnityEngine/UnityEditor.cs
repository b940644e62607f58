// Stand-in for the Unity editor's build settings: the build target the editor is set to (EngineHost.SetApplication).
namespace UnityEditor
{
    public enum BuildTarget
    {
        StandaloneOSX,
        StandaloneOSXIntel,
        StandaloneOSXIntel64,
        StandaloneOSXUniversal,
        StandaloneWindows,
        StandaloneWindows64,
        StandaloneWindowsUniversal,
        StandaloneLinux,
        StandaloneLinux64,
        StandaloneLinuxUniversal,
        iOS,
        Android,
        WebGL,
    }

    public static class EditorUserBuildSettings
    {
        public static BuildTarget activeBuildTarget { get; internal set; }
    }
}
