using UnityEngine;
using Chimera.Core;
using System.IO;

namespace Chimera.Unity
{
	public class EnumMask : PropertyAttribute
	{
	}

	public static class KoFileTools
	{
		public static bool DoesFileExist(string path)
		{
			var exists = false;
			if (!string.IsNullOrEmpty(path))
			{
				var currentPlatform = KoProjectSettings.GetCurrentPlatform(true);
				// Null or empty paths return false.
				if (currentPlatform == KoPlatformConstants.ANDROID)
				{
					// NOTE: hack to handle the fact that we can't access APK files from Unity's File class
					return true;
				}
				path = path.Replace("file://", null);
				var fileInfo = new System.IO.FileInfo(path);
				exists = fileInfo != null && fileInfo.Exists;
			}
			return exists;
		}
	}
}
