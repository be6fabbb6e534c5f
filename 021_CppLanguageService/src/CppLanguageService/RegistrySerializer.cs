using System;
using System.Reflection;
using Microsoft.Win32;

/// <summary>
/// Keeps the public fields of a settings object under a registry key: a field of a settings
/// struct (declared in the settings object's assembly or in the extra assembly given) becomes a
/// subkey named after the field, any other field a value named after it. Enums are stored by
/// name, bools and integers as DWORDs, everything else as invariant strings.
/// </summary>
public static class RegistrySerializer
{
	public static void SaveToRegistry(object settings, RegistryKey key, Assembly extraAssembly)
	{
		SaveFields(settings, key, settings.GetType().Assembly, extraAssembly);
	}

	/// <summary>
	/// Fields without a stored value, or whose stored value cannot be converted, keep their
	/// current values (the defaults set by the constructor).
	/// </summary>
	public static void LoadFromRegistry(object settings, RegistryKey key, Assembly extraAssembly)
	{
		LoadFields(settings, key, settings.GetType().Assembly, extraAssembly);
	}

	internal static bool IsSettingsGroup(Type type, Assembly ownAssembly, Assembly extraAssembly)
	{
		return type.IsValueType && !type.IsEnum && !type.IsPrimitive && (type.Assembly == ownAssembly || type.Assembly == extraAssembly);
	}

	static void SaveFields(object obj, RegistryKey key, Assembly ownAssembly, Assembly extraAssembly)
	{
		foreach (FieldInfo fi in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
		{
			if (fi.IsInitOnly)
				continue;
			object value = fi.GetValue(obj);
			if (IsSettingsGroup(fi.FieldType, ownAssembly, extraAssembly))
			{
				using (RegistryKey subkey = key.CreateSubKey(fi.Name))
					SaveFields(value, subkey, ownAssembly, extraAssembly);
			}
			else if (value == null)
				key.DeleteValue(fi.Name, false);
			else if (fi.FieldType.IsEnum)
				key.SetValue(fi.Name, value.ToString(), RegistryValueKind.String);
			else if (value is bool)
				key.SetValue(fi.Name, (bool)value ? 1 : 0, RegistryValueKind.DWord);
			else if (value is int)
				key.SetValue(fi.Name, value, RegistryValueKind.DWord);
			else if (value is string || value is IConvertible)
				key.SetValue(fi.Name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
		}
	}

	static void LoadFields(object obj, RegistryKey key, Assembly ownAssembly, Assembly extraAssembly)
	{
		foreach (FieldInfo fi in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
		{
			if (fi.IsInitOnly)
				continue;
			try
			{
				if (IsSettingsGroup(fi.FieldType, ownAssembly, extraAssembly))
				{
					using (RegistryKey subkey = key.OpenSubKey(fi.Name))
					{
						if (subkey == null)
							continue;
						// The struct is loaded in its boxed copy, which is then stored back.
						object boxed = fi.GetValue(obj);
						LoadFields(boxed, subkey, ownAssembly, extraAssembly);
						fi.SetValue(obj, boxed);
					}
				}
				else
				{
					object stored = key.GetValue(fi.Name);
					if (stored != null)
						fi.SetValue(obj, ConvertStoredValue(stored, fi.FieldType));
				}
			}
			catch (FormatException)
			{
			}
			catch (InvalidCastException)
			{
			}
			catch (OverflowException)
			{
			}
			catch (ArgumentException)
			{
			}
		}
	}

	/// <summary>
	/// Converts a value read from the registry (a number or a string) to the type of the field it
	/// belongs to. Enums accept both member names and numbers; bools accept numbers and
	/// "True"/"False".
	/// </summary>
	internal static object ConvertStoredValue(object stored, Type fieldType)
	{
		if (fieldType.IsEnum)
		{
			if (stored is string)
				return Enum.Parse(fieldType, (string)stored);
			return Enum.ToObject(fieldType, Convert.ToInt64(stored));
		}
		if (fieldType == typeof(bool))
		{
			if (stored is string)
			{
				int number;
				if (int.TryParse((string)stored, out number))
					return number != 0;
				return bool.Parse((string)stored);
			}
			return Convert.ToInt64(stored) != 0;
		}
		return Convert.ChangeType(stored, fieldType, System.Globalization.CultureInfo.InvariantCulture);
	}
}
