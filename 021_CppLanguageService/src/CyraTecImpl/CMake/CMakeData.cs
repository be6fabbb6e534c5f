/*
 * Holds built-in command and variable names deserialized from XML, each entry carrying only a
 * name.
 */
namespace CyraTecImpl.CMake
{
	public class CMakeData
	{
		public class Command
		{
			public string Name;
		}
		public Command[] Commands;
		public class Variable
		{
			public string Name;
		}
		public Variable[] BuiltInVariables;
	}
}
