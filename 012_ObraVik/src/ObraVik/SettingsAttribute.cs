using System;
using Microsoft.Win32;

namespace ObraVik
{
	/// <summary>
	/// Base of the attributes that describe a settings field (name and help text in the options
	/// pages), and the registry persistence of the settings objects that use them.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public abstract class SettingsAttribute : Attribute
	{
		public readonly string Name;
		public readonly string Description;

		protected SettingsAttribute(string name, string description)
		{
			Name = name;
			Description = description;
		}

		/// <summary>Stores every public field of the object (nested groups as subkeys) under the key</summary>
		public static void SaveToRegistry(object settings, RegistryKey key)
		{
			RegistrySerializer.SaveToRegistry(settings, key, null);
		}

		/// <summary>Reads back what SaveToRegistry stored; fields without a stored value keep their values</summary>
		public static void LoadFromRegistry(object settings, RegistryKey key)
		{
			RegistrySerializer.LoadFromRegistry(settings, key, null);
		}
	}

	public class ReflectableSettingAttribute : SettingsAttribute
	{
		public ReflectableSettingAttribute(string name, string description)
			: base(name, description)
		{
		}
	}

	/// <summary>
	/// Names the class that also shows or applies the setting outside the options pages.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class HighLevelSettingAttribute : Attribute
	{
		public readonly Type PropertyType;

		public HighLevelSettingAttribute(Type propertyType)
		{
			PropertyType = propertyType;
		}
	}
}
