/*
 * Lets settings be reflected field by field, with per-field skipping, saving and default values.
 */
using System.Reflection;

namespace GalleRio.Settings
{
	public interface IReflectableSettings
	{
		bool ShouldSkipReflectingField(FieldInfo fld);
		void Save();
		object GetDefaultSettings();
	}
}
