using System;

/// <summary>
/// Name and help text shown for a C/C++ engine setting in the options pages. A null name keeps
/// the field name.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class SettingDescriptionAttribute : Attribute
{
	public readonly string Name;
	public readonly string Description;

	public SettingDescriptionAttribute(string name, string description = null)
	{
		Name = name;
		Description = description;
	}
}
