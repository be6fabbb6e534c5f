/*
 * Adds no members to CommandLineAction; only the type itself differs.
 */
using System.Xml.Serialization;
using ZalmeZa;
using ZalmeZa.Commands;
using System.Management;

namespace ObraVikProjectHelpers.ImportHelpers
{
    public class LaunchGDBCommand : CommandLineAction
    {
		public LaunchGDBCommand()
		{
		}	
    }
}
