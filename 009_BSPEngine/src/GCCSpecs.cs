/*
 * Holds GCC include directories and preprocessor macros, plus a string path-mapping delegate.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
namespace BSPEngine
{
	public class GCCSpecs
	{
		public List<string> RelativeIncludeDirs;
		public List<PreprocessorMacro> PreprocessorMacros;
		/// <summary>
		/// Leaves both lists null until a caller assigns them.
		/// </summary>
		public GCCSpecs()
		{
			
		}
	}
	public delegate string PathMapper(string path);
}
