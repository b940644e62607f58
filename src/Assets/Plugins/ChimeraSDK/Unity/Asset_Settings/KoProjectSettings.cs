/*
 * Holds the SDK's project-wide settings as a ScriptableObject loaded from Resources, together with
 * one record per module that says which module types are enabled on which platforms.
 * GetCurrentPlatform produces the platform name. In the editor it reads the active build target
 * through reflection, and in a player it maps Application.platform.
 * ModuleInfo.IsEnabledForCurrentPlatform checks a record's enabled platform list against that
 * name. ModuleInfo.LoadTypeInfo resolves each record to a loaded Type, first by name and then
 * through a static GUID table, and copies display data from the type's module attributes.
 * SetupRijndael installs one cipher, built from the keychain's base64 Key and IV, as both
 * KoCryptography's encryptor and decryptor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using Chimera.Core.Security;
using Chimera.Unity.Security;
using Chimera.Core.Analytics;
using System.Linq;

namespace Chimera.Unity
{
	public class KoProjectSettings : ScriptableObject
	{
		/// <summary>
		/// Path inside a Resources folder, without file extension, as Resources.Load expects.
		/// </summary>
		public const string RESOURCE_PATH = "Chimera SDK/ProjectSettings";

		static KoProjectSettings _current;
		/// <summary>
		/// The asset is cached after the first successful load. If no asset exists at
		/// RESOURCE_PATH, this returns null and every later access tries the load again.
		/// </summary>
		public static KoProjectSettings Current
		{
			get
			{
				if (_current == null)
				{
					_current = Resources.Load<KoProjectSettings>(RESOURCE_PATH);
				}
				return _current;
			}
		}

		[SerializeField]
		internal string lastEngineVersion = string.Empty;
		public List<ModuleInfo> modules = new List<ModuleInfo>();
		public List<KoCurrencyMetaData> currencyMetaData = new List<KoCurrencyMetaData>();

		public bool isProductionBuild;
		public bool automaticallySaveOnDestroy;
		public bool automaticallySaveOnFocusLost;
		public KoAnalytics.DebugFlags analyticDebugFlags;
		public bool debugEvents;
		public KoUnityKeychain cryptographyKeychain;

		[System.Obsolete("Deprecated. Use GetcurrentPlatform(allowEditorAsResult: false) instead")]
		[Chimera.Core.ObsoleteInSdkVersion("3.0.0")]
		public static string devicePlatform
		{
			get { return GetCurrentPlatform(allowEditorAsResult: false); }
		}
		/// <summary>
		/// Looked up by name from EditorUserBuildSettings, which needs no compile-time reference to
		/// the UnityEditor assembly.
		/// </summary>
		static PropertyInfo _unityGetBuildTargetProperty;

		/// <summary>
		/// Returns a KoPlatformConstants name. In the editor with allowEditorAsResult false, the
		/// active build target decides, so an editor targeting Android reports "Android". If the
		/// property is not found the result stays "Unknown", and an unmapped target or runtime
		/// platform yields null from the mapping methods.
		/// </summary>
		public static string GetCurrentPlatform(bool allowEditorAsResult = false)
		{
			string currentPlatform = "Unknown";
			if (Application.isEditor)
			{
				if (allowEditorAsResult)
				{
					currentPlatform = KoPlatformConstants.EDITOR;
				}
				else
				{
					// Only a found property is cached, so the lookup is repeated on each call
					// until it succeeds.
					if (_unityGetBuildTargetProperty == null)
					{
						var editorUserBuildSettings = Chimera.Core.KoReflectionTools.GetTypeByName("UnityEditor.EditorUserBuildSettings");
						if (editorUserBuildSettings != null)
							_unityGetBuildTargetProperty = editorUserBuildSettings.GetProperty("activeBuildTarget", BindingFlags.Static | BindingFlags.Public);
					}
					if (_unityGetBuildTargetProperty != null)
					{
						var unityBuildTarget = (Enum)_unityGetBuildTargetProperty.GetValue(null, null);
						currentPlatform = KoPlatformConstants.BuildTargetToChimeraConstant(unityBuildTarget);
					}
				}
			}
			else
			{
				currentPlatform = KoPlatformConstants.RuntimePlatformToChimeraConstant(Application.platform);
			}
			return currentPlatform;
		}

		public void SetupRijndael()
		{
			if (cryptographyKeychain)
			{
				var Key = cryptographyKeychain.GetKey("Key");
				var IV = cryptographyKeychain.GetKey("IV");
				// If either value is missing or empty, nothing is installed or logged, and
				// KoCryptography keeps whatever it had.
				if (!string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(IV))
				{
					// Convert.FromBase64String throws FormatException on malformed input. Any
					// exception here is logged and skips both assignments, so the previous
					// encryptor and decryptor stay in place.
					try
					{
						var cipher = new KoRijndael() {
							Key = Convert.FromBase64String(Key),
							IV = Convert.FromBase64String(IV),
						};
						// One instance serves both directions, so encryption and decryption share
						// the same Key/IV pair.
						KoCryptography.encryptor = cipher;
						KoCryptography.decryptor = cipher;
					}
					catch (Exception ex)
					{
						Chimera.Core.KoLogger.LogException(ex);
						Chimera.Core.KoLogger.LogError("Could not initialize KoRijndael with provided Key/IV");
					}
				}
			}
			else
			{
				Chimera.Core.KoLogger.LogError("Unable to setup Rijndael as no keychain was provided");
			}
		}

		/// <summary>
		/// The name, guid, enabled flag, priority and platform lists are serialized with the asset.
		/// moduleType and the attribute-derived properties are auto-properties, so they are filled
		/// only by LoadTypeInfo.
		/// </summary>
		[Serializable]
		public class ModuleInfo
		{
			public string fullyQualifiedName;
			public string guid;

			public List<string> enabledPlatforms = new List<string>();
			public List<string> supportedPlatforms = new List<string>();

			public bool isEnabled;
			public int priority;

			[System.Obsolete("Deprecated. Use supportedPlatforms instead")]
			[Chimera.Core.ObsoleteInSdkVersion("3.0.0")]
			public bool platformIOS;
			[System.Obsolete("Deprecated. Use supportedPlatforms instead")]
			[Chimera.Core.ObsoleteInSdkVersion("3.0.0")]
			public bool platformAndroid;
			[System.Obsolete("Deprecated. Use supportedPlatforms instead")]
			[Chimera.Core.ObsoleteInSdkVersion("3.0.0")]
			public bool platformEditor;

			public Type moduleType { get; private set; }
			public string readableName { get; private set; }
			public string description { get; private set; }
			public string iconPath { get; private set; }
			public IList<string> symbols { get; private set; }

			/// <summary>
			/// A "*" entry enables the module everywhere. Because the name comes from
			/// GetCurrentPlatform(true), inside the editor only an "Editor" entry or "*" matches.
			/// </summary>
			public bool IsEnabledForCurrentPlatform()
			{
				return isEnabled && (enabledPlatforms.Contains(GetCurrentPlatform(true)) || enabledPlatforms.Contains("*"));
			}

			/// <summary>
			/// Shared by every ModuleInfo and built only once, so types loaded after it is built
			/// are not indexed.
			/// </summary>
			static Dictionary<System.Guid, Type> guidLookupTable;

			/// <summary>
			/// The name and guid seen at the last resolve. LoadTypeInfo skips all work while both
			/// still match and moduleType is set.
			/// </summary>
			private string m_lastKnownType;
			private string m_lastKnownGUID;

			/// <summary>
			/// Returns true only when fullyQualifiedName or supportedPlatforms was rewritten from
			/// the resolved type. A guid rewritten from KoModuleGuid does not set the flag.
			/// </summary>
			public bool LoadTypeInfo()
			{
				var changed = false;
				BuildGuidLookupTable();
				if (moduleType == null || m_lastKnownGUID != guid || m_lastKnownType != fullyQualifiedName)
				{
					// Display fields are reset first, so that attributes absent on the newly
					// resolved type leave no stale values.
					readableName = fullyQualifiedName ?? "Unknown";
					description = null;
					iconPath = null;
					this.symbols = new List<string>().AsReadOnly();
					moduleType = Chimera.Core.KoReflectionTools.GetTypeByName(fullyQualifiedName);
					// Falls back to the stored guid when the name no longer resolves. new Guid
					// throws FormatException if guid is not a valid GUID string.
					if (moduleType == null && guidLookupTable != null && !string.IsNullOrEmpty(guid))
					{
						var moduleGuid = new Guid(this.guid);
						Type guidMatchedType;
						// On a miss, TryGetValue leaves guidMatchedType null, so moduleType stays
						// null.
						guidLookupTable.TryGetValue(moduleGuid, out guidMatchedType);
						moduleType = guidMatchedType;
					}
					if (moduleType != null)
					{
						var attributes = moduleType.GetCustomAttributes(inherit: false);
						foreach (var attribute in attributes)
						{
							// This check runs inside the attribute loop, so the name is updated
							// only if the type declares at least one attribute. For example, a
							// guid match on a type now named B.Mod rewrites "A.Mod" to "B.Mod" and
							// sets changed.
							if (this.fullyQualifiedName != moduleType.FullName)
							{
								Chimera.Core.KoLogger.LogWarning(string.Format("Updating module `{0}` to new fully qualified name `{1}`",
									this.fullyQualifiedName, moduleType.FullName));
								this.fullyQualifiedName = moduleType.FullName;
								changed = true;
							}
							if (attribute is KoModuleName)
							{
								readableName = (attribute as KoModuleName).name;
							}
							else if (attribute is KoModuleDescription)
							{
								description = (attribute as KoModuleDescription).description;
							}
							else if (attribute is KoModuleIcon)
							{
								iconPath = (attribute as KoModuleIcon).icon;
							}
							else if (attribute is KoModuleSymbols)
							{
								var symbolsString = (attribute as KoModuleSymbols).symbols;
								if (!string.IsNullOrEmpty(symbolsString))
								{
									// "A;B" becomes ["A","B"]. Empty segments, as from ";;", are
									// kept.
									this.symbols = new List<string>(symbolsString.Split(new[] { ';' })).AsReadOnly();
								}
							}
							else if (attribute is KoModuleGuid)
							{
								guid = (attribute as KoModuleGuid).guid.ToString();
							}
							else if (attribute is KoModuleSupportedPlatforms)
							{
								var platforms = (attribute as KoModuleSupportedPlatforms).platforms;
								// The comparison depends on order, so the same platforms in a
								// different order count as a change.
								if (!platforms.SequenceEqual(supportedPlatforms))
								{
									Chimera.Core.KoLogger.LogWarning(string.Format("Updating module `{0}` supported platform list", fullyQualifiedName));
									this.supportedPlatforms = new List<string>(platforms);
									changed = true;
								}
							}
						}
					}
					// Recorded after any rename, so the next call finds a match and skips
					// re-resolving.
					m_lastKnownGUID = guid;
					m_lastKnownType = this.fullyQualifiedName;
				}
				return changed;
			}

			/// <summary>
			/// The lists are copied, so editing the clone leaves this record untouched. The
			/// last-known name and guid are copied too, so LoadTypeInfo on the clone keeps the
			/// cached data.
			/// </summary>
			public ModuleInfo Clone()
			{
				return new ModuleInfo() {
					m_lastKnownGUID = m_lastKnownGUID,
					m_lastKnownType = m_lastKnownType,
					fullyQualifiedName = fullyQualifiedName,
					guid = guid,
					isEnabled = isEnabled,
					priority = priority,
					platformIOS = platformIOS,
					platformEditor = platformEditor,
					platformAndroid = platformAndroid,
					enabledPlatforms = new List<string>(enabledPlatforms),
					supportedPlatforms = new List<string>(supportedPlatforms),
					moduleType = moduleType,
					readableName = readableName,
					description = description,
					iconPath = iconPath,
					symbols = symbols != null ? new List<string>(symbols).AsReadOnly() : null,
				};
			}

			/// <summary>
			/// Indexes every loaded non-abstract type by its KoModuleGuid. An inherited attribute
			/// counts only when the type declares none itself. The first type found for a guid
			/// wins, and later ones are logged as errors.
			/// </summary>
			void BuildGuidLookupTable()
			{
				if (guidLookupTable == null)
				{
					guidLookupTable = new Dictionary<Guid, Type>();
					var allLoadedTypes = Chimera.Core.KoReflectionTools.GetAllLoadedTypes();
					foreach (Type type in allLoadedTypes)
					{
						if (!type.IsAbstract)
						{
							var attributes = type.GetCustomAttributes(typeof(KoModuleGuid), inherit: false);
							if (attributes.Length == 0)
							{
								attributes = type.GetCustomAttributes(typeof(KoModuleGuid), inherit: true);
							}
							if (attributes.Length > 0)
							{
								var guidAttr = attributes[0] as KoModuleGuid;
								if (!guidLookupTable.ContainsKey(guidAttr.guid))
								{
									guidLookupTable.Add(guidAttr.guid, type);
								}
								else
								{
									Chimera.Core.KoLogger.LogError(string.Format("The type `{0}` is reusing the GUID `{1}`",
										type.FullName, guidAttr.guid.ToString()));
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Linear search by full type name that skips null entries and returns the first match, or
		/// null.
		/// </summary>
		public ModuleInfo FindModuleInfo(Type moduleType)
		{
			ModuleInfo info = null;
			for (int i = 0; i < modules.Count; ++i)
			{
				var moduleInfo = modules[i];
				if (moduleInfo != null && moduleInfo.fullyQualifiedName == moduleType.FullName)
				{
					info = moduleInfo;
					break;
				}
			}
			return info;
		}

		/// <summary>
		/// Both the name and the guid must match. Returns the first such record, or null.
		/// </summary>
		public ModuleInfo FindModuleInfo(Chimera.Core.HashedString fullyQualifiedName, Chimera.Core.HashedString guid)
		{
			ModuleInfo info = null;
			for (int i = 0; i < modules.Count; ++i)
			{
				var moduleInfo = modules[i];
				if (moduleInfo != null && moduleInfo.fullyQualifiedName == fullyQualifiedName && moduleInfo.guid == guid)
				{
					info = moduleInfo;
					break;
				}
			}
			return info;
		}
	}
}
