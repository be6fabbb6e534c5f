/*
 * Navigation bar contracts: the bar shows a list of scopes, each with leaves. Selection changes
 * are reported through events that carry the bar and the new scope, plus the leaf index for leaf
 * changes. The smart variant adds a list of target items and a quick button that reports the
 * selected target.
 */
using System;
using System.Collections.Generic;

namespace VSVersionAdapter.WpfGui
{
	public delegate void ScopeChangedEventHandler(IBaseNavigationBar bar, ScopeItem newScope);
	public delegate void LeafChangedEventHandler(IBaseNavigationBar bar, ScopeItem newScope, int newLeaf);

	public delegate void QuickButtonPressedHandler(IBaseNavigationBar bar, QuickButtonType type, LeafItem selectedTargetItem);

	public enum QuickButtonType
	{
		Go = 0,
	}
	public interface IBaseNavigationBar : IDisposable
	{
		void SetScopeList(IEnumerable<ScopeItem> scopes);
		/// <summary>
		/// Both arguments are integer indexes into the scope list set by SetScopeList and that
		/// scope's leaves.
		/// </summary>
		void UpdateActiveScope(int scope, int leaf);

		event ScopeChangedEventHandler SelectedScopeChanged;
		event LeafChangedEventHandler SelectedLeafChanged;

	}

	public interface ISmartNavigationBar : IBaseNavigationBar
	{
		event QuickButtonPressedHandler QuickButtonPressed;
		void SetTargetList(IEnumerable<LeafItem> targetItems);
	}
}
