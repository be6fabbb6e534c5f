/*
 * Command-line actions run before the build, after the NDK step, after the build, and after a
 * clean.
 */
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
	public struct AndroidCustomActions
	{
		public CommandLineAction PreBuildAction;
		public CommandLineAction PostNDKAction;
		public CommandLineAction PostBuildAction;
		public CommandLineAction PostCleanAction;
	}
}
