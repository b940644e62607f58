/*
 * Maps Unity's platform identifiers to the SDK's platform names used in module platform lists.
 * RuntimePlatformToChimeraConstant serves built players. BuildTargetToChimeraConstant serves the
 * editor's build target, which arrives as an untyped Enum because BuildTarget is reached only
 * through reflection. Both return null for anything unmapped.
 */
using System;
using UnityEngine;

namespace Chimera.Unity
{
	public static class KoPlatformConstants
	{
		#region Platform Constants

		public const string IOS = "iOS";
		public const string ANDROID = "Android";

		public const string WINDOWS = "Windows";
		public const string MACOS = "macOS";
		public const string LINUX = "Linux";

		public const string WEBPLAYER = "WebPlayer";
		public const string WEBGL = "WebGL";
		public const string HTML5 = "HTML5";

		public const string EDITOR = "Editor";
		#endregion

		/// <summary>
		/// All three editor platforms collapse to EDITOR, so RuntimePlatform.WindowsEditor gives
		/// "Editor".
		/// </summary>
		public static string RuntimePlatformToChimeraConstant(UnityEngine.RuntimePlatform runtimePlatform)
		{
			string platform = null;
			switch (runtimePlatform)
			{
			case RuntimePlatform.IPhonePlayer:
				platform = KoPlatformConstants.IOS;
				break;
			case RuntimePlatform.Android:
				platform = KoPlatformConstants.ANDROID;
				break;
			case RuntimePlatform.WindowsPlayer:
				platform = KoPlatformConstants.WINDOWS;
				break;
			case RuntimePlatform.OSXPlayer:
				platform = KoPlatformConstants.MACOS;
				break;
			case RuntimePlatform.LinuxPlayer:
				platform = KoPlatformConstants.LINUX;
				break;
			case RuntimePlatform.WebGLPlayer:
				platform = KoPlatformConstants.WEBGL;
				break;
			case RuntimePlatform.OSXEditor:
			case RuntimePlatform.WindowsEditor:
			case RuntimePlatform.LinuxEditor:
				platform = KoPlatformConstants.EDITOR;
				break;
			}
			return platform;
		}

		/// <summary>
		/// Matches on the enum member's name, so the caller needs no BuildTarget type. The IOS,
		/// ANDROID and WEBGL constants serve as case labels because they equal the member names.
		/// For example, StandaloneWindows64 gives "Windows", and an unlisted target gives null.
		/// </summary>
		public static string BuildTargetToChimeraConstant (System.Enum buildTarget)
		{
			string platform = null;
			switch (buildTarget.ToString())
			{
			case KoPlatformConstants.IOS:
				platform = KoPlatformConstants.IOS;
				break;
			case KoPlatformConstants.ANDROID:
				platform = KoPlatformConstants.ANDROID;
				break;
			case "StandaloneLinux":
			case "StandaloneLinux64":
			case "StandaloneLinuxUniversal":
				platform = KoPlatformConstants.LINUX;
				break;
			case "StandaloneWindows":
			case "StandaloneWindows64":
			case "StandaloneWindowsUniversal":
				platform = KoPlatformConstants.WINDOWS;
				break;
			case "StandaloneOSX":
			case "StandaloneOSXIntel":
			case "StandaloneOSXIntel64":
			case "StandaloneOSXUniversal":
				platform = KoPlatformConstants.MACOS;
				break;
			case KoPlatformConstants.WEBGL:
				platform = KoPlatformConstants.WEBGL;
				break;
			}
			return platform;
		}
	}
}
