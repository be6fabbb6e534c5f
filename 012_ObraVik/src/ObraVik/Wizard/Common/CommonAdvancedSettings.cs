/*
 * Advanced settings the wizard collects: imported include directories, whether to refetch them,
 * GDB startup and GDB settings, and source directory mapping.
 */
using System.Collections.Generic;

namespace ObraVik.Wizard.Common
{
	public struct CommonAdvancedSettings
	{
		public List<string> ImportedIncludeDirectories;
		public bool RefetchIncludeDirs;
		public ObraVikProjectHelpers.GDBStartup GDBStartup;
		public ObraVikProjectHelpers.GDBSettings AdvancedGDBSettings;
		public ObraVikProjectHelpers.SourceDirMapping AlternativeSourceDirMapping;
	}
}
