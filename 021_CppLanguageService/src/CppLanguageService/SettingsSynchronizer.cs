using System;
using System.Collections.Generic;
using System.Reflection;
using CppEngine.Statements;
using Microsoft.Win32;

/// <summary>
/// Takes the values of the settings that Visual Studio's own C/C++ formatting options also hold
/// (fields marked with VisualStudioSettingName) from Visual Studio's registry key. Those fields
/// are then left out of the ObraVik options pages: Visual Studio's pages edit them.
/// Visual Studio 2015 and later (newFormat) keep each option as a "version*type*value" string
/// under ApplicationPrivateSettings; older versions keep it as a number.
/// </summary>
internal class SettingsSynchronizer
{
	readonly string _RegistryPath;
	readonly bool _NewFormat;

	/// <summary>Path of fields, from the settings object down to each marked field</summary>
	readonly List<FieldInfo[]> _MarkedFields = new List<FieldInfo[]>();
	readonly HashSet<FieldInfo> _SynchronizedFields = new HashSet<FieldInfo>();

	public SettingsSynchronizer(string regKeyPath, object settings, bool newFormat)
	{
		_RegistryPath = regKeyPath;
		_NewFormat = newFormat;
		FindMarkedFields(settings.GetType(), new List<FieldInfo>());
		SaveVsPropertiesData(settings);
	}

	void FindMarkedFields(Type type, List<FieldInfo> path)
	{
		foreach (FieldInfo fi in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
		{
			path.Add(fi);
			if (fi.GetCustomAttributes(typeof(VisualStudioSettingNameAttribute), false).Length > 0)
				_MarkedFields.Add(path.ToArray());
			else if (fi.FieldType.IsValueType && !fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum && fi.FieldType != type)
				FindMarkedFields(fi.FieldType, path);
			path.RemoveAt(path.Count - 1);
		}
	}

	/// <summary>
	/// Stores the current Visual Studio option values into the marked fields of the settings
	/// object. Options that Visual Studio has not stored leave their fields as they are.
	/// </summary>
	public void SaveVsPropertiesData(object settings)
	{
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_RegistryPath))
		{
			if (key == null)
				return;

			foreach (FieldInfo[] path in _MarkedFields)
			{
				FieldInfo field = path[path.Length - 1];
				var attr = (VisualStudioSettingNameAttribute)field.GetCustomAttributes(typeof(VisualStudioSettingNameAttribute), false)[0];
				object stored = key.GetValue(attr.Name);
				if (stored == null)
					continue;

				if (_NewFormat && stored is string)
				{
					string text = (string)stored;
					stored = text.Substring(text.LastIndexOf('*') + 1);
				}

				object value;
				try
				{
					value = RegistrySerializer.ConvertStoredValue(stored, field.FieldType);
				}
				catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
				{
					continue;
				}

				SetValue(settings, path, 0, value);
				_SynchronizedFields.Add(field);
			}
		}
	}

	/// <summary>
	/// The settings groups are structs: each one on the path is changed in a boxed copy that is
	/// then stored back into its parent.
	/// </summary>
	static void SetValue(object parent, FieldInfo[] path, int index, object value)
	{
		if (index == path.Length - 1)
		{
			path[index].SetValue(parent, value);
			return;
		}
		object boxed = path[index].GetValue(parent);
		SetValue(boxed, path, index + 1, value);
		path[index].SetValue(parent, boxed);
	}

	/// <summary>
	/// True for the fields whose values come from Visual Studio.
	/// </summary>
	public bool ShouldSkipField(FieldInfo fld)
	{
		return _SynchronizedFields.Contains(fld);
	}
}
