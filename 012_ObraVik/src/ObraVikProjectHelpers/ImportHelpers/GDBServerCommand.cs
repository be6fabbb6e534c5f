/*
 * Adds no members to CommandLineAction; only the type itself differs.
 */
using ZalmeZa;
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers.ImportHelpers
{
	public class GDBServerCommand : CommandLineAction
	{
		public GDBServerCommand()
		{
		}		
	}
}
