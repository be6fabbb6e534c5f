/*
 * Keeps a navigation bar for a code window in step with the parsed outline of the current file and
 * turns the bar's selections into editor navigation. HandleContextChanged builds the outline from
 * the location's RdbInfo and caches it with the location. SetScopesForCurrentLocation then pushes
 * scopes and their functions into the bar, and SetSelectedScopeAndItem picks the scope and
 * function under the caret. The bar is either a DropdownBarClient added by ToggleDropdownBar or a
 * smart bar from ShowSmartBar, which replaces the dropdown once; both raise the scope and leaf
 * events handled here. Each item's Tag carries the outline object it was built from, so handlers
 * can recover offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio.GUI;

internal class NavigationBarController
{
	IBaseNavigationBar m_Bar;
	readonly ParseContext m_Plugin;
	/// <summary>
	/// Set once a smart bar has been created, so ShowSmartBar makes no second one.
	/// </summary>
	bool m_UseSmartNavigationBar;
	System.Windows.Forms.ImageList m_ImageList;
	/// <summary>
	/// Function target found by the last caret update, exposed through CurrentTarget.
	/// </summary>
	NavigationTarget m_FileScopeSource;
	FileOutline.Outline m_ParsedScopes;
	DiagnosticsFile m_ParsedLocation;
	IVsDropdownBarManager m_Manager;
	public NavigationBarController(ParseContext plugin)
	{
		m_Plugin = plugin;
	}

	internal void ToggleDropdownBar(IVsCodeWindow window, bool enableBar, SourceFile project, KeyValuePair<SourceFile, ParseCacheEntry> [] projects)
	{
		if (enableBar)
		{
			IVsDropdownBarManager barMgr = window as IVsDropdownBarManager;

			bool haveProjects = false;
			int projectIndex = 0;
			if (projects != null)
			{
				projectIndex = FunctionalHelpers.FindFirstElement(projects, (p) => p.Key.Equals(project));
				haveProjects = true;
			}
			if (m_ImageList == null)
				m_ImageList = m_Plugin.Engine.HostServices.GetImageList();
			if (m_Bar == null)
			{
				DropdownBarClient bar = new DropdownBarClient(m_Plugin, projects, projectIndex, m_ImageList.Handle);
				// Three combos when a project list exists and two otherwise, matching
				// DropdownBarClient, which enables its file-scope combo exactly when the list is
				// non-null.
				barMgr.AddDropdownBar(haveProjects ? 3 : 2, bar);
				m_Manager = barMgr;
				m_Bar = bar;
				m_Bar.SelectedScopeChanged += OnScopeChanged;
				m_Bar.SelectedLeafChanged += OnLeafDoubleClicked;
			}
		}
		else
		{
			// Swaps the bar out atomically, so only one caller gets it to dispose.
			IBaseNavigationBar bar = System.Threading.Interlocked.Exchange(ref m_Bar, null);
			if (bar != null)
				((IDisposable)bar).Dispose();
		}
	}

	void OnLeafDoubleClicked(IBaseNavigationBar bar, ScopeItem scope, int index)
	{
		FileOutline.Outline.Scope sd = (scope as LeafItem).Tag as FileOutline.Outline.Scope;
		// The leaf index is checked against the scope's Functions because leaves were built one
		// per function in the same order.
		if (sd != null && index >= 0 && sd.Functions != null && index < sd.Functions.Count)
			m_Plugin.NavigateToOffset(sd.Functions[index].Entity.StartOffset, m_ParsedLocation);
	}

	void OnScopeChanged(IBaseNavigationBar bar, ScopeItem scope)
	{
		FileOutline.Outline.Scope sd = (scope as LeafItem).Tag as FileOutline.Outline.Scope;
		if ((sd != null && sd.StartOffset != 0) || sd.EndOffset != 0)
			m_Plugin.NavigateToOffset(sd.StartOffset, m_ParsedLocation);
	}

	public NavigationTarget CurrentTarget
	{
		get { return m_FileScopeSource; }
	}
	internal void HandleContextChanged(IVsTextView pView, CompletionContext context, DiagnosticsFile location, string currentLineText)
	{
		IBaseNavigationBar bar = m_Bar;
		// The outline is rebuilt only when the location carries project, file and outline data;
		// otherwise the bar keeps its previous scopes.
		if (bar != null && location.RdbInfo != null && location.RdbInfo.Project != null && location.RdbInfo.File != null && location.RdbInfo.Outline != null)
		{
			FileOutline rootScope = new FileOutline(location.RdbInfo);
			var projScopes = rootScope.Build();

			m_ParsedScopes = projScopes;
			m_ParsedLocation = location;
			// Errors while filling the bar are swallowed so a context change never fails because
			// of navigation-bar updates.
			try
			{
				SetScopesForCurrentLocation(pView);
			}
			catch
			{
			}
		}

		// The smart bar's inclusion stack is updated even when no new outline was built.
		if (bar is ISmartNavigationBar)
			(bar as ISmartNavigationBar).SetInclusionStack(currentLineText, location?.CodeQuotes);
	}

	void SetScopesForCurrentLocation(IVsTextView view)
	{
		FileOutline.Outline scopes = m_ParsedScopes;
		IBaseNavigationBar bar = m_Bar;
		if (scopes == null || bar == null || view == null)
			return;

		int caretLine, caretCol; view.GetCaretPos(out caretLine, out caretCol);
		// Each outline scope becomes a ScopeItem and each of its functions a LeafItem, in the same
		// order, with the outline object kept in Tag.
		bar.SetScopeList(scopes.Scopes.Select((s) => new ScopeItem() { Text = s.Text, ImageIndex = s.GetImageIndex(), Tag = s, Leaves = s.Functions.Select((f) => new LeafItem() {Text = f.Text, ImageIndex = f.GetImageIndex(), Tag = f }).ToArray() }).ToArray());
		m_FileScopeSource = SetSelectedScopeAndItem(new TextPoint(caretLine, caretCol), view, true, true);
	}

	internal void UpdateLeafTargets(IVsTextView view, CompletionContext context, TextPoint position)
	{
		m_FileScopeSource = SetSelectedScopeAndItem(position, view, true, false);
		try
		{
			// The target list is cleared first, so it stays empty unless the caret is on an
			// include file name.
			if (m_Bar is ISmartNavigationBar)
				(m_Bar as ISmartNavigationBar).SetTargetList(null);
			if (CppCompletionSource.GetTokenKind(context.GetTokenAt(position.Line, position.Column).State) == CompletionMode.TokenKind.IncludeFile)
			{
				string expandedText = CppParseController.ResolveIncludeDirective(m_Plugin, view, position.Line, position.Column);
				if (m_Bar is ISmartNavigationBar)
					(m_Bar as ISmartNavigationBar).SetTargetList(new LeafItem[] {new LeafItem() { Text = expandedText, ImageIndex = m_Plugin.Engine.GetImageIndex(CppEngine2.ImageIndex.File), Tag = expandedText }});
			}
		}
		catch { }
	}

	/// <summary>
	/// Finds the scope and function around position, updates the bar's selection, and returns a
	/// target for the function found, or null. It returns null early when no outline is cached or
	/// the position has no exact offset.
	/// </summary>
	NavigationTarget SetSelectedScopeAndItem(TextPoint position, IVsTextView view, bool setImmediately, bool parseAndRetry)
	{
		DiagnosticsFile loc = m_ParsedLocation;
		FileOutline.Outline scopes = m_ParsedScopes;
		if (loc == null || scopes == null)
			return null;
		int lineOffset = loc.GetOffsetOf(position, TextChangeTracker.MatchMode.Exact);
		if (lineOffset == -1)
			return null;

		int bestScope = -1;
		for (int i = 0; i < scopes.Scopes.Length; i++)
		{
			FileOutline.Outline.Scope scope = scopes.Scopes[i];
			// Among scopes containing the offset, the one starting latest wins. For example, with
			// scopes spanning 0..500 and 100..200 and offset 150, both match and the second is
			// chosen.
			if (scope.StartOffset <= lineOffset && scope.EndOffset >= lineOffset)
				if (bestScope == -1 || scopes.Scopes[bestScope].StartOffset < scopes.Scopes[i].StartOffset)		//Pick innermost scope in case of nested
					bestScope = i;
		}

		int bestScope2 = -1, bestScope2Proc = -1;
	
		FileOutline.Entity retFuncPointer = null;

		// At most two passes: the first function whose span contains the offset wins, scanning
		// scopes and functions in order. If the first pass finds none, a second pass may run with
		// an adjusted offset.
		for (int i = 0; i < 2; i++)
		{
			for (int s = 0; s < scopes.Scopes.Length; s++)
			{
				FileOutline.Outline.Scope scope = scopes.Scopes[s];
				for (int p = 0; p < scope.Functions.Count; p++)
				{
					FileOutline.Outline.Function func = scope.Functions[p];
					if (func.Entity.StartOffset <= lineOffset && func.Entity.EndOffset >= lineOffset)
					{
						bestScope2 = s;
						bestScope2Proc = p;
						retFuncPointer = func.Entity;
						break;
					}
				}
				if (bestScope2Proc != -1)
					break;
			}
			if (bestScope2Proc != -1)
				break;
			if (i == 0 & setImmediately)
			{
				int proposedCaretIndex = -1;
				string text;
				// If the text before the caret ends in a semicolon followed only by whitespace,
				// the retry uses the offset at the line's indentation. For "    foo();" that is
				// column 4; otherwise the search stops.
				if (ErrorHandler.Succeeded(view.GetTextStream(position.Line, 0, position.Line, position.Column, out text)) && text != null)
				{
					int semi = text.IndexOf(';');
					if (semi != -1 && text.Substring(semi + 1).Trim().Length == 0)
					{
						int length2 = IndentationHelper.GetIndentation(text).Length;
						proposedCaretIndex = loc.GetOffsetOf(new TextPoint(position.Line, length2), TextChangeTracker.MatchMode.Exact);
					}
				}

				if (proposedCaretIndex == -1)
					break;
				lineOffset = proposedCaretIndex;
			}
		}

		// With no function found, the scope falls back to the innermost containing scope, else the
		// last scope, and the method index stays -1.
		if (bestScope2 == -1)
			bestScope2 = bestScope != -1 ? bestScope : scopes.Scopes.Length - 1;

		IBaseNavigationBar bar = m_Bar;
		if (bar != null)
		{
			// When not updating immediately, the bar update is posted to the UI thread and
			// captures the chosen indices.
			if (setImmediately)
				bar.UpdateActiveScope(bestScope2, bestScope2Proc);
			else
				m_Plugin.FileManager.Backend.PostToUiThread(() => bar.UpdateActiveScope(bestScope2, bestScope2Proc));
		}

		// A target is returned only when a function was found and its Id is in the outline's
		// entity table.
		if (retFuncPointer != null && scopes.Entities != null)
		{
			EntityInfo.Entity entities;
			if (scopes.Entities.TryGetValue(retFuncPointer.Id, out entities))
			{
				return new NavigationTarget() { scopeItem = retFuncPointer, leafSet = entities, view = loc };
			}
			else
				return null;
		}
		else
			return null;
	}

	internal void ShowSmartBar(IVsTextView view)
	{
		if (m_UseSmartNavigationBar || !m_Plugin.Engine.Settings.Other.ShowSmartNavigationBar)
			return;

		try
		{
			ISmartNavigationBar bar = m_Plugin.Engine.HostServices.CreateNavigationBar(view);
			if (bar != null)
			{
				m_UseSmartNavigationBar = true;
				// The dropdown bar is disposed and removed from the window before the smart bar
				// takes its place. A removal failure is ignored.
				if (m_Bar != null)
				{
					((IDisposable)m_Bar).Dispose();
					try
					{
						if (m_Manager != null)
							m_Manager.RemoveDropdownBar();
					}
					catch
					{
					}
				}

				m_Bar = bar;
				m_Bar.SelectedScopeChanged += OnScopeChanged;
				m_Bar.SelectedLeafChanged += OnLeafDoubleClicked;
				bar.QuickButtonPressed += OnQuickButtonPressed;
				bar.GoToLineRequested += OnGoToLineRequested;
				// Fills the new bar from the cached outline right away instead of waiting for the
				// next context change.
				SetScopesForCurrentLocation(view);
			}
		}
		catch { }
	}

	void OnGoToLineRequested(object sender, string file, int line, int column)
	{
		m_Plugin.Engine.NavigateTo(file, line, column);
	}

	void OnQuickButtonPressed(IBaseNavigationBar bar, QuickButtonType button, LeafItem item)
	{
		// A symbol entry Tag navigates to the symbol's definition, and a string Tag is opened as a
		// file with no line or column.
		SourceFileManager.SymbolEntry entry = item?.Tag as SourceFileManager.SymbolEntry;

		if (entry != null)
		{
			m_Plugin.Navigate(entry.Info, ParseResult.NavigationKind.Definition);
			return;
		}
		string file = (item?.Tag as string);
		if (file != null)
			m_Plugin.Engine.NavigateTo(file, -1, -1);
	}

	public void SetLeafItems(SourceFileManager.SymbolEntry[] entries)
	{
		// Posted to the UI thread because the bar is updated from there.
		m_Plugin.Engine.PostToUiThread(() => SetLeafItems_impl(entries));
	}

	void SetLeafItems_impl(SourceFileManager.SymbolEntry[] entries)
	{
		(m_Bar as ISmartNavigationBar)?.SetTargetList(entries.Select((e) => new LeafItem() { Text = e.DisplayName, ImageIndex = (int)CppCompletionSet.MapGlyphKind(e.Info.Kind) * 6, Tag = e }).ToArray());
	}

	/// <summary>
	/// Result of SetSelectedScopeAndItem: the function entity under the caret, its entry from the
	/// outline's entity table, and the file it was found in.
	/// </summary>
	public class NavigationTarget
	{
		public FileOutline.Entity scopeItem;
		public EntityInfo.Entity leafSet;
		public DiagnosticsFile view;
	}
}
