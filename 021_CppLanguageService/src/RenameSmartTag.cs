/*
 * Tracks an identifier the user is retyping in the editor and offers to rename its symbol
 * everywhere. The constructor and ResolveSmartTags keep the tracked start, length and text aligned
 * with each buffer edit. They hide the tag while the name matches the original and remove it once
 * an edit leaves the name. Apply, reached through the two RenameAction items, checks the new name,
 * puts the original text back, runs a ReferenceSearch, and then either opens a preview or renames
 * every reference directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

internal class RenameSmartTag : ISmartTagResolver, ISmartTagSource, IUniversalSmartTag, IDisposable
{
	TextPoint _CurrentCoordinates;
	int _CurrentLength;
	CompletionContext _Document;
	readonly ShortParsedExpression _OriginalExpression;
	string _CurrentText;
	ParseContext _Context;

	public RenameSmartTag(ShortParsedExpression item, CompletionContext document, ParseContext context, TextPoint coordinates, int length)
	{
		_CurrentCoordinates = coordinates;
		_CurrentLength = length;
		_OriginalExpression = item;
		_Document = document;
		_Context = context;

		IVsTextLines lines = document.GetTextLines();
		if (lines == null)
			throw new Exception("Cannot retrieve IVsTextLines");

		// A cutoff of 0 skips the backward scan, so this only cuts the captured text at its first
		// non-identifier character.
		TrimCurrentOffsets(lines, 0);
	}

	public FlatSpan Span
	{
		get { return EditApplier.GetFlatSpan(_CurrentCoordinates, _CurrentLength, _Document); }
	}

	public EntityInfo Symbol
	{
		get { return _OriginalExpression.Entity; }
	}

	public bool IsNameUnchanged
	{
		get { return _CurrentText == _OriginalExpression.Text || string.IsNullOrEmpty(_CurrentText); }
	}

	/// <summary>
	/// Rereads the tracked span from the buffer. The last non-identifier character within the first
	/// cutoff characters moves the start just past it. With text "x=foo" and cutoff 2, the '=' at
	/// index 1 shifts the column by 2, cuts the length by 2 and leaves "foo". The text is then cut
	/// at its first non-identifier character, leaving _CurrentLength as is. Returns false if the
	/// read fails.
	/// </summary>
	bool TrimCurrentOffsets(IVsTextLines lines, int cutoff)
	{
		if (lines == null)
			return false;

		if (ErrorHandler.Failed(lines.GetLineText(_CurrentCoordinates.Line, _CurrentCoordinates.Column, _CurrentCoordinates.Line, _CurrentCoordinates.Column + _CurrentLength, out _CurrentText)) || _CurrentText == null)
			return false;

		for (int i = cutoff - 1; i >= 0; i--)
		{
			if (!CompletionMode.IsIdentifierChar(_CurrentText[i]))
			{
				int BaseIndex = _CurrentCoordinates.Column + i + 1;
				_CurrentCoordinates = new TextPoint(_CurrentCoordinates.Line, BaseIndex);
				_CurrentLength -= i + 1;
				_CurrentText = _CurrentText.Substring(i + 1);
				break;
			}
		}

		for (int i = 0; i < _CurrentText.Length; i++)
		{
			if (!CompletionMode.IsIdentifierChar(_CurrentText[i]))
			{
				_CurrentText = _CurrentText.Substring(0, i);
				break;
			}
		}

		return true;
	}

	public ApplyResult ResolveSmartTags(EditContext edit, out ApplyOutcome outcome, out bool spanChanged)
	{
		ReferenceQuery range = new ReferenceQuery(_CurrentCoordinates, _CurrentCoordinates + new TextOffset { Columns = _CurrentLength });
		EditApplier.RemapResult remap = EditApplier.Remap(range, edit);
		int cutoff = 0;
		bool editTouchesName = false;

		switch (remap)
		{
			case EditApplier.RemapResult.EditBefore:
				// A pure insertion exactly at the span start does not move the start, so the typed
				// text joins the name and cutoff holds its column count. A negative count, as from
				// an insertion that spans lines, removes the tag. Other edits before the span only
				// shift it.
				if (TextPoint.AreEqual(edit.Start, range.Start) && TextPoint.AreEqual(edit.Start, edit.OldEnd))
				{
					cutoff = edit.NewEnd.Column - edit.OldEnd.Column;
					if (cutoff < 0)
					{
						spanChanged = true;
						outcome = default(ApplyOutcome);
						return ApplyResult.Remove;
					}
					editTouchesName = true;
					break;
				}

				_CurrentCoordinates = EditApplier.Remap(_CurrentCoordinates, edit);
				outcome = new ApplyOutcome { NewSpan = EditApplier.GetFlatSpan(_CurrentCoordinates, _CurrentLength, _Document) };
				spanChanged = false;
				if (IsNameUnchanged)
					return ApplyResult.KeepHidden;
				return ApplyResult.Keep;

			case EditApplier.RemapResult.EditAfter:
				// Only an edit ending exactly at the span end, such as typing right after the
				// name, touches it. Later edits leave the tag alone.
				if (TextPoint.AreEqual(edit.OldEnd, range.End))
				{
					editTouchesName = true;
					break;
				}
				outcome = default(ApplyOutcome);
				spanChanged = false;
				return ApplyResult.Unaffected;

			case EditApplier.RemapResult.EditInside:
				editTouchesName = true;
				break;
		}

		if (editTouchesName && edit.IsSingleLine && TextPoint.IsAtOrAfter(edit.OldEnd, range.Start) && TextPoint.IsAtOrBefore(edit.Start, range.End))
		{
			// The length grows by the columns between the edit start and its new end. Inserting
			// "ab" at column 10 gives NewEnd column 12 and a delta of 2.
			int delta = edit.NewEnd.Column - edit.Start.Column;
			_CurrentLength += delta;
			outcome = new ApplyOutcome { NewSpan = EditApplier.GetFlatSpan(_CurrentCoordinates, _CurrentLength, _Document) };
			spanChanged = true;
			if (_CurrentLength == 0)
				return ApplyResult.Remove;
			if (!TrimCurrentOffsets(_Document.GetTextLines(), cutoff))
				return ApplyResult.Remove;
			if (IsNameUnchanged)
				return ApplyResult.KeepHidden;
			return ApplyResult.Keep;
		}

		// Multi-line edits, edits that do not touch the span, and remap results not handled above
		// drop the tag.
		outcome = default(ApplyOutcome);
		spanChanged = false;
		return ApplyResult.Remove;
	}

	public bool IsEphemeral
	{
		get { return true; }
	}

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			yield return new RenameAction(this, showPreview: true);
			yield return new RenameAction(this, showPreview: false);
		}
	}

	public void Dispose()
	{
	}

	public string OriginalName
	{
		get { return _OriginalExpression.Text; }
	}

	internal void Apply(bool showPreview)
	{
		IVsTextLines lines = _Document.GetTextLines();
		if (lines == null)
			throw new Exception("Cannot get IVsTextLines object");

		string newName;
		ErrorHandler.ThrowOnFailure(lines.GetLineText(_CurrentCoordinates.Line, _CurrentCoordinates.Column, _CurrentCoordinates.Line, _CurrentCoordinates.Column + _CurrentLength, out newName));
		// The buffer must still hold exactly the tracked text, and any difference aborts before
		// anything changes.
		if (newName != _CurrentText)
			throw new Exception(string.Format("Entity name mismatch: '{0}' != '{1}'", newName, _CurrentText));

		// A valid name is non-empty, does not start with a digit, and has only identifier
		// characters.
		if (string.IsNullOrEmpty(newName) || (newName[0] >= '0' && newName[0] <= '9'))
			throw new Exception(string.Format("'{0}' is not a valid C/C++ identifier", newName));

		foreach (char ch in newName)
		{
			if (!CompletionMode.IsIdentifierChar(ch))
				throw new Exception(string.Format("'{0}' is not a valid C/C++ identifier", newName));
		}

		// Writes the original name back so the search runs against the old code. The new name is
		// applied later through the ReferenceSet.
		EditApplier.ReplaceText(lines, _CurrentCoordinates, _CurrentCoordinates + new TextOffset { Lines = 0, Columns = _CurrentLength }, OriginalName);

		try
		{
			// When the buffer now matches the file on disk, its in-memory copy is dropped.
			// Failures such as an unreadable file are ignored.
			if (File.ReadAllText(_Context.FileName) == _Document.GetText())
				_Context.FileManager.RemoveTextBuffer(_Context.FileName);
		}
		catch
		{
		}

		_Context.FileManager.SnapshotTextBuffers();

		ReferenceSearch.SearchResult data = default(ReferenceSearch.SearchResult);
		// There are at most two passes. The first does not force all files, so a function in a
		// source file is searched locally. If that finds references in several files or in another
		// file, the second pass searches all files.
		for (int i = 0; i < 2; i++)
		{
			bool localOnly;
			ReferenceSearch op = ReferenceSearch.CreateSearch(_Context, _OriginalExpression, _CurrentCoordinates, i != 0, out localOnly);
			if (op == null)
				throw new Exception("Cannot initiate refactoring search operation");

			op.Start(true);
			data = op.Wait(_Context.Engine.Settings.Indexing.Search.GoToDefinitionTimeout);
			if (!data.found)
				SearchStatusDialog.ShowSearch(op, _OriginalExpression.Entity.GetDisplayName());

			// After the first timeout the status dialog is shown and a second wait follows. If the
			// search is still not found, it is reported as the stored error, if any, or as
			// cancellation.
			data = op.Wait(_Context.Engine.Settings.Indexing.Search.GoToDefinitionTimeout);
			if (!data.found)
			{
				if (data.error != null)
					throw new TargetInvocationException("Search for references failed", data.error);
				else
					throw new OperationCanceledException();
			}

			if (!localOnly)
				break;
			if (data.result?.Variables == null)
				break;

			bool SearchSpanMatches = false;
			foreach (ReferenceSet.ReferencedEntity entity in data.result.Variables)
			{
				if (entity.References.Count == 0)
					continue;
				if (entity.References.Count != 1)
				{
					SearchSpanMatches = true;
					break;
				}

				foreach (string s in entity.References.Keys)
				{
					if (!SymbolUtilities.PathsEqual(s, _Context.FileName))
					{
						SearchSpanMatches = true;
						break;
					}
				}
				if (SearchSpanMatches)
					break;
			}
			if (!SearchSpanMatches)
				break;

			_Context.Logger.Info2(string.Format("Found references for static {0} outside {1}. Will look for references in all source files.", _OriginalExpression.Entity.GetDisplayName(), _Context.FileName));
		}

		ReferenceSet references = data.result;
		if (references == null)
			throw new Exception("Refactor search failed");

		if (references.Variables.Count == 0 || references.AllReferences.Count == 0)
			throw new Exception("No references to " + _OriginalExpression.Entity.GetDisplayName() + " found.");

		// Unidentified references force the preview even when the direct action was chosen. The
		// tag is removed only if the preview applied its changes.
		if (showPreview || references.UnidentifiedReferenceCount > 0)
		{
			IVsPreviewChangesService PreviewChangesSvc = _Context.FileManager.GetService<SVsPreviewChangesService, IVsPreviewChangesService>();
			PreviewChangesSvc.PreviewChanges(new RenamePreviewEngine(references, _OriginalExpression.Entity.GetDisplayName(), _OriginalExpression.Text, newName, _Context, _CurrentCoordinates));

			if (references.ChangesApplied)
			{
				_Context.TagHost.RemoveDynamicTag(this);
				return;
			}
		}
		else
		{
			try
			{
				// Revision is raised while ApplyRename runs and lowered in finally, even if the
				// rename throws.
				Interlocked.Increment(ref _Context.Engine.Revision);
				references.ApplyRename(_Context.FileManager, newName);
				_Context.TagHost.RemoveDynamicTag(this);
			}
			finally
			{
				Interlocked.Decrement(ref _Context.Engine.Revision);
			}
		}
	}

	public event EventHandler Changed;

	class RenameAction : IUniversalSmartTagAction
	{
		RenameSmartTag _Owner;
		public readonly bool preview;

		public RenameAction(RenameSmartTag owner, bool showPreview)
		{
			this._Owner = owner;
			this.preview = showPreview;
		}

		public void Invoke()
		{
			// Exceptions from Apply, such as invalid names or failed searches, are reported here
			// instead of reaching the caller.
			try
			{
				_Owner.Apply(preview);
			}
			catch (Exception ex)
			{
				CppEngine2.ReportException(ex, true);
			}
		}

		public bool Enabled
		{
			get
			{
				return true;
			}
		}

		public string Text
		{
			get
			{
				// The label uses the currently tracked text, so it follows the user's typing.
				if (preview)
					return string.Format("Rename '{0}' to '{1}' with preview", _Owner._OriginalExpression.Text, _Owner._CurrentText);
				return string.Format("Rename '{0}' to '{1}'", _Owner._OriginalExpression.Text, _Owner._CurrentText);
			}
		}

		public System.Drawing.Image Image
		{
			get { return CppLanguageService.Properties.Resources.bulb16; }
		}
	}
}
