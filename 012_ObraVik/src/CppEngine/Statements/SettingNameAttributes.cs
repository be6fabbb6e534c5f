using System;

namespace CppEngine.Statements
{
	/// <summary>
	/// Name and help text shown for a formatting field in the options pages. A null name keeps
	/// the field name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class UserFriendlyNameAttribute : Attribute
	{
		public readonly string Name;
		public readonly string Description;

		public UserFriendlyNameAttribute(string name, string description = null)
		{
			Name = name;
			Description = description;
		}
	}

	/// <summary>
	/// Name of the Visual Studio C/C++ formatting option that holds the same setting.
	/// SettingsSynchronizer copies that option's value into the field.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class VisualStudioSettingNameAttribute : Attribute
	{
		public readonly string Name;

		public VisualStudioSettingNameAttribute(string name)
		{
			Name = name;
		}
	}
}
