/*
 * Provides runtime feature probes and a base class for singleton MonoBehaviour modules.
 * UnityCapabilities checks once whether a Unity type exists by name and caches the answer.
 * KoBehaviourSingletonModule registers itself with ChimeraLoader, at its loadPriority, the first
 * time it is enabled or started while a loader exists.
 */
using UnityEngine;

namespace Chimera.Unity
{
	/// <summary>
	/// Unity capabilities tester. This is temporary, and will eventually be removed
	/// when Unity has finished rolling out the platform features.
	/// </summary>
	public static class UnityCapabilities
	{
		/// <summary>
		/// Maps each type name to whether it was found. A type missing at the first check stays
		/// recorded as missing.
		/// </summary>
		static System.Collections.Generic.Dictionary<Chimera.Core.HashedString, bool> checkedTypes = new System.Collections.Generic.Dictionary<Core.HashedString, bool>();
		static bool DoesTypeExist(Chimera.Core.HashedString fullyQualifiedName)
		{
			bool typeExists = false;
			if (!checkedTypes.TryGetValue(fullyQualifiedName, out typeExists))
			{
				typeExists = checkedTypes[fullyQualifiedName] = Core.KoReflectionTools.GetTypeByName(fullyQualifiedName.ToString()) != null;
			}
			return typeExists;
		}

		public static bool supportsSpriteAtlases
		{
			get
			{
				return DoesTypeExist("UnityEngine.U2D.SpriteAtlas");
			}
		}
	}

	public abstract class KoBehaviourSingletonModule<T> : KoSingletonBehaviour<T>, ILoadableModule
		where T : KoBaseMonoBehaviour
	{
		private bool hasRegisteredLoader;

		public virtual int loadPriority
		{
			get { return 0; }
		}

		/// <summary>
		/// Start and OnEnable share one guard flag, so each instance registers at most once. Unity
		/// calls OnEnable before Start, so if no loader existed then, Start tries again.
		/// </summary>
		protected virtual void Start()
		{
			if (!hasRegisteredLoader && ChimeraLoader.Exists)
			{
				ChimeraLoader.Get.Register(this, loadPriority);
				hasRegisteredLoader = true;
			}
		}

		protected virtual void OnEnable()
		{
			if (!hasRegisteredLoader && ChimeraLoader.Exists)
			{
				ChimeraLoader.Get.Register(this, loadPriority);
				hasRegisteredLoader = true;
			}
		}

		public abstract System.Collections.IEnumerator LoadModule(LoadModuleContext context);
	}
}
