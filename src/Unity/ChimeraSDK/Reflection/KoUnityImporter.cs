/*
 * Extends the base activator import with every active MonoBehaviour in loaded scenes that is
 * assignable to T. Each one is added only if ImportPermissionsAttribute allows the calling type to
 * import or delegate-export it.
 */
using System;
using System.Collections.Generic;
using Chimera.Core;

namespace Chimera.Unity
{
	public class KoUnityImporter : Chimera.Core.KoActivatorImporter
	{
		public override List<T> ImportAll<T>(Type callingType)
		{
			var components = base.ImportAll<T>(callingType);

			var monoBehaviours = UnityEngine.GameObject.FindObjectsOfType<UnityEngine.MonoBehaviour>();
			foreach (var monoBehaviour in monoBehaviours)
			{
				var type = monoBehaviour.GetType();
				if (typeof(T).IsAssignableFrom(type))
				{
					if (Chimera.Core.ImportPermissionsAttribute.CanSystemImportClass(callingType, type, ImportFlags.Import | ImportFlags.DelegateExport))
					{
						components.Add((T)(object)monoBehaviour);
					}
				}
			}
			return components;
		}
	}
}
