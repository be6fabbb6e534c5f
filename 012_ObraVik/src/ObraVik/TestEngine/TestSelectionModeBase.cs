/*
 * Test selection settings read from the framework XML. XmlInclude lets XmlSerializer create any of
 * the three listed kinds, and the subclasses carry only expression strings, argument templates and
 * a regex.
 */
using System.Xml.Serialization;
using MeldeTia;
using ObraVik.Backend;

namespace ObraVik.TestEngine
{
	[XmlInclude(typeof(HookBasedTestSelection)), XmlInclude(typeof(ArgumentBasedTestSelection)), XmlInclude(typeof(HookBasedTestSelectionViaNames))]
	public abstract class TestSelectionModeBase
	{
		public class HookBasedTestSelection : TestSelectionModeBase
		{
			public string HookedEntry;
			public string TestCountExpression;
			public string AddressOfTestArrayExpression;
		}

		/// <summary>
		/// Keeps all the hook fields and adds a name expression.
		/// </summary>
		public class HookBasedTestSelectionViaNames : HookBasedTestSelection
		{
			public string TestNameExpression;
		}

		public class ArgumentBasedTestSelection : TestSelectionModeBase
		{
			public string GlobalArgumentTemplate;
			public string PerTestArgumentTemplate, PerTestArgumentSeparator;
			public SerializableRegex TestIDRegex;
		}
	}

}
