/*
 * Declares class-level attributes that describe a module. ModuleInfo.LoadTypeInfo reads the name,
 * description, icon, symbols, GUID and supported-platform attributes. Each attribute keeps its
 * constructor argument, with two exceptions. KoModuleGuid parses its string into a Guid, and
 * KoModuleSupportedPlatforms turns an empty list into "*".
 */
using System;
using Chimera.Core;

namespace Chimera.Unity
{
	/// <summary>
	/// Abstract with a protected constructor, so only its subclasses are ever applied.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public abstract class KoModuleAttribute : Attribute
	{
		protected KoModuleAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleGuid : KoModuleAttribute
	{
		public Guid guid
		{
			get;
			set;
		}

		/// <summary>
		/// new Guid throws FormatException for an invalid string. The exception surfaces when
		/// reflection instantiates the attribute, such as in GetCustomAttributes.
		/// </summary>
		public KoModuleGuid(string value)
		{
			guid = new Guid(value);
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleName : KoModuleAttribute
	{
		public string name
		{
			get;
			set;
		}

		public KoModuleName(string value)
		{
			name = value;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleDescription : KoModuleAttribute
	{
		public string description
		{
			get;
			set;
		}

		public KoModuleDescription(string value)
		{
			description = value;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleIcon : KoModuleAttribute
	{
		public string icon
		{
			get;
			set;
		}

		public KoModuleIcon(string value)
		{
			icon = value;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleSymbols : KoModuleAttribute
	{
		/// <summary>
		/// One string of ';'-separated entries, which LoadTypeInfo splits into a list.
		/// </summary>
		public string symbols
		{
			get;
			set;
		}

		public KoModuleSymbols(string value)
		{
			symbols = value;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModulePriority : KoModuleAttribute
	{
		public int priority
		{
			get;
			set;
		}

		public KoModulePriority(int value)
		{
			priority = value;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleEnabledByDefault : KoModuleAttribute
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class KoModuleSupportedPlatforms : KoModuleAttribute
	{
		public readonly string[] platforms;

		/// <summary>
		/// With no arguments the list becomes { "*" }, the same wildcard ModuleInfo looks for in
		/// enabledPlatforms.
		/// </summary>
		public KoModuleSupportedPlatforms(params string[] platforms)
		{
			if (platforms.Length == 0)
			{
				this.platforms = new[] { "*" };
			}
			else
			{
				this.platforms = platforms;
			}
		}
	}
}
