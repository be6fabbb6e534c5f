/*
 * Wraps one diagnostic's fix-it entry as a smart tag over a text span. The constructor turns the
 * span's line and column bounds into an absolute offset and inclusive length. Actions offers one
 * action per item in the entry's Deletions list, plus one per link of the CreateFromUseAction
 * follow-up chain. A fix-it action resolves its stored positions through the DiagnosticsFile
 * against the current text, edits the buffer and raises TagRemoved. A chain action raises
 * TagRemoved only when Execute returns true, and exceptions from either action go to
 * CppEngine2.ReportException.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

class FixItSmartTag : IStaticSmartTag, IUniversalSmartTag, IDisposable
{
	#region IStaticSmartTag Members

	int _StartPosition, _Size;

	public int InitialOffset
	{
		get { return _StartPosition; }
	}

	public int InitialLength
	{
		get { return _Size; }
	}

	private readonly DiagnosticsFile.FixItEntry _entry;
	private readonly IVsTextStream _textStream;
	private readonly CreateFromUseAction _createAction;
	/// <summary>
	/// Set from the entry's Deletions; each item becomes one FixItAction in Actions.
	/// </summary>
	private List<DiagnosticsFile.FixItAction> _fixIts;
	private List<DiagnosticsFile.FixItAction> _additions;
	private IVsTextLines _lines;
	private DiagnosticsFile _lexerSet;

	public event EventHandler TagRemoved;

	#endregion

	public FixItSmartTag(FileSpan span, DiagnosticsFile.FixItEntry entry, IVsTextLines lines, IVsTextStream textStream, DiagnosticsFile file, CreateFromUseAction createAction)
	{
		_entry = entry;
		_textStream = textStream;
		_lexerSet = file;
		_createAction = createAction;
		ErrorHandler.ThrowOnFailure(lines.GetPositionOfLine(span.Span.iStartLine, out _StartPosition));
		_StartPosition += span.Span.iStartIndex;
		if (span.Span.iEndLine == span.Span.iStartLine)
			_Size = span.Span.iEndIndex - span.Span.iStartIndex + 1;
		else
		{
			// For a multi-line span the end offset is the end line's start plus iEndIndex, so with
			// start 104 and an end line at 150, column 2, size is 152 - 104 + 1 = 49.
			int end;
			ErrorHandler.ThrowOnFailure(lines.GetPositionOfLine(span.Span.iEndLine, out end));
			end += span.Span.iEndIndex;
			_Size = end - _StartPosition + 1;
		}
		_fixIts = entry.Deletions;
		_additions = entry.Additions;
		_lines = lines;
	}

	public bool IsEphemeral
	{
		get { return false; }
	}

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			List<IUniversalSmartTagAction> result = new List<IUniversalSmartTagAction>();
			if (_fixIts != null)
			{
				foreach (DiagnosticsFile.FixItAction fixIt in _fixIts)
					result.Add(new FixItAction(fixIt, this));
			}
			// Follows FollowUpAction links until null, so a chain of three create actions adds
			// three entries after the fix-its.
			for (CreateFromUseAction action = _createAction; action != null; action = action.FollowUpAction)
				result.Add(new FixItChainAction(action, this));
			return result;
		}
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// If either end of the stored span cannot be mapped onto the current text, the edit is refused
	/// with an exception, which Invoke reports. Fix-it kinds other than replace and move make no
	/// edit.
	/// </summary>
	private void ApplyFixIt(DiagnosticsFile.FixItAction fixIt)
	{
		TextPoint start = _lexerSet.ResolvePosition(fixIt.Span.Start, TextChangeTracker.MatchMode.Any);
		TextPoint end = _lexerSet.ResolvePosition(fixIt.Span.End, TextChangeTracker.MatchMode.Any);
		if (!start.IsValid || !end.IsValid)
			throw new Exception("The edits made to the source file conflict with FixIt actions");

		if (fixIt is DiagnosticsFile.FixItAction.TextReplaceFixIt replace)
		{
			EditApplier.ReplaceText(_lines, start, end, replace.newText);
			return;
		}

		if (fixIt is DiagnosticsFile.FixItAction.MoveFixIt move)
		{
			TextPoint fromStart = _lexerSet.ResolvePosition(move.fromSpan.Start, TextChangeTracker.MatchMode.Any);
			TextPoint fromEnd = _lexerSet.ResolvePosition(move.fromSpan.End, TextChangeTracker.MatchMode.Any);
			if (!fromStart.IsValid || !fromEnd.IsValid)
				throw new Exception("The edits made to the source file conflict with FixIt actions");

			string movedText;
			ErrorHandler.ThrowOnFailure(_lines.GetLineText(fromStart.Line, fromStart.Column, fromEnd.Line, fromEnd.Column, out movedText));

			// The later region is edited first so the other region's line and column positions
			// stay valid. If the source lies after the destination it is deleted before the text
			// is inserted; otherwise the insertion comes first and the source is deleted
			// afterwards.
			if (TextPoint.IsAfter(fromStart, start))
			{
				EditApplier.ReplaceText(_lines, fromStart, fromEnd, "");
				EditApplier.ReplaceText(_lines, start, end, movedText);
				return;
			}

			EditApplier.ReplaceText(_lines, start, end, movedText);
			EditApplier.ReplaceText(_lines, fromStart, fromEnd, "");
		}
	}

	internal void RaiseChanged()
	{
		if (TagRemoved != null)
			TagRemoved(this, EventArgs.Empty);
	}

	class FixItAction : IUniversalSmartTagAction
	{
		DiagnosticsFile.FixItAction fixIt;
		FixItSmartTag owner;

		public FixItAction(DiagnosticsFile.FixItAction fixIt, FixItSmartTag tag)
		{
			this.fixIt = fixIt;
			owner = tag;
		}

		public void Invoke()
		{
			try
			{
				// RaiseChanged runs only if ApplyFixIt returned normally; an exception skips it.
				owner.ApplyFixIt(fixIt);
				owner.RaiseChanged();
			}
			catch (Exception ex)
			{
				CppEngine2.ReportException(ex, true);
			}
		}

		public bool Enabled { get { return true; } }

		public string Text
		{
			get
			{
				return fixIt.ToString();
			}
		}

		public System.Drawing.Image Image => CppLanguageService.Properties.Resources.bulb16;
	}

	class FixItChainAction : IUniversalSmartTagAction
	{
		CreateFromUseAction action;
		FixItSmartTag owner;

		public FixItChainAction(CreateFromUseAction action, FixItSmartTag tag)
		{
			this.action = action;
			owner = tag;
		}

		public void Invoke()
		{
			try
			{
				// TagRemoved is raised only when the action reports that it edited something.
				if (action.Execute(owner._lexerSet))
					owner.RaiseChanged();
			}
			catch (Exception ex)
			{
				CppEngine2.ReportException(ex, true);
			}
		}

		public bool Enabled { get { return true; } }

		public string Text
		{
			get
			{
				return action.ToString();
			}
		}

		public System.Drawing.Image Image => CppLanguageService.Properties.Resources.bulb16;
	}
}
