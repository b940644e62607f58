using UnityEngine;

namespace Chimera.Unity
{
	/// <summary>
	/// ScriptableObject used to store information about the current Chimera SDK release when exporting
	/// 
	/// NOTE: KoUnityPackageSignature must be manually added to the Resources folder of the current project
	/// in order for this to be serialized in your Unity build.
	/// </summary>
	[CreateAssetMenu(menuName = "Chimera SDK/Package Signature", fileName = "Signature")]
	public class KoUnityPackageSignature : ScriptableObject
	{
		/// <summary>
		/// Release version string. It only reaches a build if the asset sits in a Resources folder.
		/// </summary>
		public string version;
	}
}
