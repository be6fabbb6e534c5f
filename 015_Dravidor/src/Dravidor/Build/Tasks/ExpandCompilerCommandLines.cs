/*
 * Sets ExpandedCommandLine metadata on each source item to its command line, built from the
 * ClCompile switch definitions with ';' separators and absolute local paths, plus any extra
 * options. A per-item failure is only a warning; any other failure logs an error and fails the
 * task.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Linq;

namespace Dravidor.Build.Tasks
{
	public class ExpandCompilerCommandLines : SmartSwitchTask
	{
		/// <summary>
		/// Required. Specifies one or more inputs. Multiple inputs are separated by semicolons.
		/// </summary>
		[Required]
		public ITaskItem[] Sources
		{
			get;
			set;
		}

		/// <summary>
		/// The output path of this task.
		/// </summary>
		[Output]
		public ITaskItem[] ExpandedItems
		{
			get;
			set;
		}

		public string[] ExtraClangSenseOptions
		{
			get;
			set;
		}

		protected override string ToolName => "";

		public override bool Execute()
		{
			try
			{
				var switches = ParseSwitchDefinitions("ClCompile", null);

				// The outputs are the same item objects, so metadata set below shows up on
				// ExpandedItems.
				ExpandedItems = Sources;

				string extraOptions = "";
				// E.g. {"-a","-b"} gives ";-a;-b", whose leading ';' joins it to the item's line.
				if (ExtraClangSenseOptions != null && ExtraClangSenseOptions.Length != 0)
					extraOptions = ";" + string.Join(";", ExtraClangSenseOptions);

				foreach (var item in Sources)
				{
					try
					{
						item.SetMetadata("ExpandedCommandLine", BuildCommandLineForItem(switches, item, null, new FlagFormattingContext
						{
							BaseDirectory = Environment.CurrentDirectory,
							Separator = ";",
							MakeAbsoluteLocalPaths = true
						}) + extraOptions);
					}
					catch (Exception ex)
					{
						Log.LogWarningFromException(ex);
					}
				}
				
				return true;
			}
			catch(Exception ex)
			{
				LogErrorFromExceptionEx(Log, ex);
				return false;
			}
		}
	}
}
