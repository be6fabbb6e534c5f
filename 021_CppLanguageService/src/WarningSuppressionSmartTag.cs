/*
 * Offers to silence one named warning group, either globally or for the current file's project.
 * The global path appends the warning to the ';'-separated IgnoredWarningGroups setting and saves
 * the settings. The project path appends a -Wno- flag to the project's C and C++ IntelliSense
 * flags and refreshes the project. Either path ends by raising TagRemoved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.CppEngine;
using Dravidor.LanguageServices.Interfaces;

class WarningSuppressionSmartTag : IStaticSmartTag, IUniversalSmartTag, IDisposable
{
	#region IStaticSmartTag Members

	private FileSpan _Span;
	private DiagnosticsFile.FixItEntry _Entry;
	private IVsTextLines _Lines;
	private IVsTextStream _textStream;
	private string _warning;
	private SourceFileManager _FileManager;

	/// <summary>
	/// Computed as in the fix-it tag: start is the start line's offset plus iStartIndex, and size
	/// counts both end columns.
	/// </summary>
	int _StartPosition, _Size;

	public int InitialOffset
	{
		get { return _StartPosition; }
	}

	public int InitialLength
	{
		get { return _Size; }
	}

	public event EventHandler TagRemoved;

	#endregion

	public WarningSuppressionSmartTag(FileSpan set, DiagnosticsFile.FixItEntry entry, IVsTextLines lines, IVsTextStream textStream, string warning, SourceFileManager fileManager)
	{
		_Span = set;
		_Entry = entry;
		_Lines = lines;
		_textStream = textStream;
		_warning = warning;
		_FileManager = fileManager;
		ErrorHandler.ThrowOnFailure(lines.GetPositionOfLine(set.Span.iStartLine, out _StartPosition));
		_StartPosition += set.Span.iStartIndex;
		if (set.Span.iEndLine == set.Span.iStartLine)
			_Size = set.Span.iEndIndex - set.Span.iStartIndex + 1;
		else
		{
			int end;
			ErrorHandler.ThrowOnFailure(lines.GetPositionOfLine(set.Span.iEndLine, out end));
			end += set.Span.iEndIndex;
			_Size = end - _StartPosition + 1;
		}
	}

	#region IUniversalSmartTag Members

	public bool IsEphemeral => false;

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			// The per-project action appears, listed first, only when IsExcludedProject is true;
			// the global action is always offered.
			if (_FileManager.IsExcludedProject)
				return new IUniversalSmartTagAction[] { new WarningSuppressionAction(this, false), new WarningSuppressionAction(this, true) };
			else
				return new IUniversalSmartTagAction[] { new WarningSuppressionAction(this, true) };
		}
	}

	public void Dispose()
	{
	}

	#endregion

	internal void ApplySuppression(bool makeGlobal)
	{
		if (makeGlobal)
		{
			// Padding the list and the warning with ';' matches whole entries only. Example: with
			// 'unused-variable;shadow', warning 'shadow' is found as ';shadow;' and not added
			// again, while 'unused' would not match.
			if (string.IsNullOrEmpty(_FileManager.Backend.Settings.ErrorReporting.IgnoredWarningGroups))
				_FileManager.Backend.Settings.ErrorReporting.IgnoredWarningGroups = _warning;
			else if (!(";" + _FileManager.Backend.Settings.ErrorReporting.IgnoredWarningGroups + ";").Contains(";" + _warning + ";"))
				_FileManager.Backend.Settings.ErrorReporting.IgnoredWarningGroups += ";" + _warning;
			_FileManager.Backend.Settings.Save();
			MessageBox.Show("Settings updated. Please re-open your solution for the changes to take effect.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		else
		{
			try
			{
				using (IProjectSettingsAccessor ac = _FileManager.Backend.projectManager.GetSettingsAccessor(_FileManager.FilePath))
				{
					if (ac == null)
						throw new Exception("Cannot access CodeSense settings for " + _FileManager.FilePath);
					// The same flag is added at most once to each of CFLAGS and CXXFLAGS, then the
					// project is refreshed by path.
					ac.EditIntelliSenseCflags(e =>
					{
						string disable = "-Wno-" + _warning;
						if (string.IsNullOrEmpty(e.CFLAGS))
							e.CFLAGS = disable;
						else if (!e.CFLAGS.Contains(disable))
							e.CFLAGS += " " + disable;

						if (string.IsNullOrEmpty(e.CXXFLAGS))
							e.CXXFLAGS = disable;
						else if (!e.CXXFLAGS.Contains(disable))
							e.CXXFLAGS += " " + disable;
					});
					_FileManager.Backend.projectManager.RefreshProjectByPath(_FileManager.FilePath);
				}
			}
			catch (Exception ex)
			{
				// A failure here is reported, but TagRemoved is still raised below.
				CppEngine2.ReportException(ex, true);
			}
		}

		if (TagRemoved != null)
			TagRemoved(this, EventArgs.Empty);
	}

	class WarningSuppressionAction : IUniversalSmartTagAction
	{
		WarningSuppressionSmartTag owner;
		bool globalFlag;

		public WarningSuppressionAction(WarningSuppressionSmartTag tag, bool isGlobalRequest)
		{
			owner = tag;
			globalFlag = isGlobalRequest;
		}

		public void Invoke()
		{
			owner.ApplySuppression(globalFlag);
		}

		public bool Enabled => true;

		public string Text
		{
			get
			{
				// The per-project text names the project by the file name of FilePath without
				// extension.
				if (globalFlag)
					return string.Format("Ignore this issue globally (-Wno-{0})", owner._warning);
				return string.Format("Ignore this issue for '{0}' project (-Wno-{1})", Path.GetFileNameWithoutExtension(owner._FileManager.FilePath), owner._warning);
			}
		}

		public System.Drawing.Image Image => CppLanguageService.Properties.Resources.bulb16;
	}
}
