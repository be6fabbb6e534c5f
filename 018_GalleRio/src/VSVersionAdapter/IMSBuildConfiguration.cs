/*
 * Extends a configuration with MSBuild include, macro, library and debug-directory properties;
 * SetBasicSettings applies baseline values chosen by isDebug.
 */
namespace VSVersionAdapter
{
	public interface IMSBuildConfiguration : IVCConfiguration
	{
		string IncludeDirectories { get; set; }
		string PreprocessorMacros { get; set; }
		string AdditionalDependencies { get; set; }
		string AdditionalLibraryDirectories { get; set; }
		string DebugDirectory { get; set; }

		void SetBasicSettings(bool isDebug);
	}
}
