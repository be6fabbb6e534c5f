/*
 * Extends a configuration with makefile build, clean and rebuild commands, a main executable, and
 * include paths, forced includes and definitions as strings.
 */
namespace VSVersionAdapter
{
	public interface IMakeConfiguration : IVCConfiguration
	{
		string BuildCommand { get; set; }
		string CleanCommand { get; set; }
		string MainExecutable { get; set; }
		string RebuildCommandLine { get; set; }
		string IncludePaths {get; set;}
		string ForcedIncludes { get; set; }
		string PreprocessorDefinitions { get; set; }		
	}
}
