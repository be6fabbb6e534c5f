/*
 * Declares the navigation bar contracts: a list of scopes with leaf entries, plus events raised
 * when the selected scope or leaf changes. ISmartNavigationBar adds a target list with a quick
 * button, go-to-line requests and an inclusion stack built from code quotes. IWpfToolWindow lists
 * lifecycle hooks for activation, disabling from any thread, showing via a menu command and load
 * status.
 */
using System;
using System.Collections.Generic;

namespace GalleRio.GUI
{
	public struct CodeQuote
	{
		public string FileName;
		public int LineNumber;
		public string LineContent;
	}

	public delegate void GoToLineRequestedHandler(object sender, string file, int line, int col);

	public enum QuickButtonType { Go };
	public delegate void QuickButtonPressedHandler(IBaseNavigationBar bar, QuickButtonType type, LeafItem selectedTargetItem);
	public delegate void ScopeChangedEventHandler(IBaseNavigationBar bar, ScopeItem newScope);
	public delegate void LeafChangedEventHandler(IBaseNavigationBar bar, ScopeItem newScope, int newLeaf);

	public interface IBaseNavigationBar : IDisposable
	{
		void SetScopeList(IEnumerable<ScopeItem> scopes);
		/// <summary>
		/// Takes scope and leaf as integer positions, while the change events report a ScopeItem
		/// and, for leaves, an int.
		/// </summary>
		void UpdateActiveScope(int scope, int leaf);
		event ScopeChangedEventHandler SelectedScopeChanged;
		event LeafChangedEventHandler SelectedLeafChanged;
	}

	public interface ISmartNavigationBar : IBaseNavigationBar
	{
		event QuickButtonPressedHandler QuickButtonPressed;
		event GoToLineRequestedHandler GoToLineRequested;
		void SetTargetList(IEnumerable<LeafItem> targetItems);
		/// <summary>
		/// Each CodeQuote names a file, a line number and that line's text.
		/// </summary>
		void SetInclusionStack(string mainSourceFile, CodeQuote[] inclusionStack);
	}

	public interface IWpfToolWindow
	{
		void OnToolWindowActivating();
		void OnWindowDisablingFromArbitraryThread();
		void OnShownViaMenuCommand();
		void SetLoadInProgressStatus(bool loadInProgress);
	}
}
