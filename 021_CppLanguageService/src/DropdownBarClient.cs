/*
 * Feeds the editor's dropdown navigation bar with two or three combo boxes: an optional
 * translation-unit list, a scope list, and the leaves of the active scope. The host asks for
 * counts, texts and images through the IVsDropdownBarClient callbacks, which read m_ScopeList and
 * m_ActiveScope. SetScopeList and UpdateActiveScope fill that state from outside, and selection
 * callbacks update it and raise ScopeChanged or LeafChanged. IndexToCombo turns host combo ids
 * into ComboKind and RefreshCombo turns them back, each shifting by one when the file-scope combo
 * exists. RefreshCombo does nothing until SetDropdownBar has supplied the bar.
 */
using System;
using GalleRio.GUI;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

internal class DropdownBarClient : IVsDropdownBarClient, IBaseNavigationBar, IDisposable
{
	IVsDropdownBar m_DropDownBar;
	/// <summary>
	/// True only when a file-scope list was passed in, which adds a leading combo and shifts every
	/// other combo id by one.
	/// </summary>
	bool m_FileScopeEnabled;
	/// <summary>
	/// Index into m_ScopeList of the scope whose leaves fill the method combo; -1 means none, and
	/// the method combo then reports no entries.
	/// </summary>
	int m_ActiveScope = -1;
	KeyValuePair<SourceFile, ParseCacheEntry>[] m_FileScopeList;
	ScopeItem[] m_ScopeList;
	readonly IntPtr m_ImageList;
	/// <summary>
	/// Entry to select in the file-scope combo once the bar is attached in SetDropdownBar.
	/// </summary>
	int m_FileScopeIndex;

	public event ScopeChangedEventHandler ScopeChanged;

	event ScopeChangedEventHandler IBaseNavigationBar.SelectedScopeChanged
	{
		add { ScopeChanged += value; }
		remove { ScopeChanged -= value; }
	}

	enum ComboKind
	{
		FileScope,
		Scope,
		Method,
	};

	/// <summary>
	/// Maps a host combo id to its kind. With file scope enabled, 0 is FileScope, 1 is Scope and 2
	/// or above is Method; without it, 0 is Scope and anything else is Method.
	/// </summary>
	ComboKind IndexToCombo(int id)
	{
		if (m_FileScopeEnabled)
		{
			if (id == 0)
				return ComboKind.FileScope;
			id--;
		}
		if (id == 0)
			return ComboKind.Scope;
		return ComboKind.Method;
	}

	public DropdownBarClient(ParseContext plugin, KeyValuePair<SourceFile, ParseCacheEntry> [] fileScopeList, int fileScopeIndex, IntPtr imageList)
	{
		m_FileScopeEnabled = fileScopeList != null;
		m_FileScopeList = fileScopeList;
		m_ActiveScope = -1;
		m_ImageList = imageList;
		m_FileScopeIndex = fileScopeIndex;
	}
	public int GetComboAttributes(int iCombo, out uint pcEntries, out uint puEntryType, out IntPtr phImageList)
	{
		puEntryType = (uint)(DROPDOWNENTRYTYPE.ENTRY_TEXT | DROPDOWNENTRYTYPE.ENTRY_IMAGE);
		pcEntries = 0;

		// Reads the fields once into locals so the bounds check and the indexing below use the
		// same array and index.
		ScopeItem[] scopeList = m_ScopeList;
		int activeScope = m_ActiveScope;
		switch(IndexToCombo(iCombo))
		{
		case ComboKind.Scope:
			pcEntries = (scopeList == null) ? (uint)0 : (uint)scopeList.Length;
			break;
		case ComboKind.Method:
			// The method combo's count is the active scope's leaf count, or 0 when no valid scope
			// is active or it has no leaves.
			if (activeScope < 0 || activeScope >= (scopeList == null ? 0 : scopeList.Length) ||
				scopeList[activeScope].Leaves == null)
			{
				pcEntries = 0;
				break;
			}
			pcEntries = (uint)scopeList[activeScope].Leaves.Length;
			break;
		case ComboKind.FileScope:
			// File-scope entries are text only, so no image is requested for them.
			puEntryType = (uint)DROPDOWNENTRYTYPE.ENTRY_TEXT;
			if (m_FileScopeList != null)
				pcEntries = (uint)m_FileScopeList.Length;
			break;
		}
		phImageList = m_ImageList;
		return VSConstants.S_OK;
	}

	public int GetComboTipText(int iCombo, out string pbstrText)
	{
		switch(IndexToCombo(iCombo))
		{
		case ComboKind.FileScope: pbstrText = "Translation Unit"; break;
		case ComboKind.Scope: pbstrText = "Scope"; break;
		case ComboKind.Method: pbstrText = "Method"; break;
		default: pbstrText = null; return VSConstants.E_INVALIDARG;
		}
		return VSConstants.S_OK;
	}

	public int GetEntryAttributes(int iCombo, int iIndex, out uint pAttr)
	{
		pAttr = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int GetEntryImage(int iCombo, int iIndex, out int piImageIndex)
	{
		switch(IndexToCombo(iCombo))
		{
		case ComboKind.Scope:
			piImageIndex = GetScopeByIndex(iIndex)?.ImageIndex ?? -1;
			break;
		case ComboKind.Method:
			ScopeItem scope = GetScopeByIndex();
			if (scope == null || scope.Leaves == null || iIndex < 0 || iIndex >= scope.Leaves.Length)
			{
				piImageIndex = -1;
				break;
			}
			piImageIndex = scope.Leaves[iIndex].ImageIndex;
			break;
		default:
			piImageIndex = -1;
			return VSConstants.E_FAIL;
		}
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Returns the scope at id, or the active scope when id is negative. It also returns null for a
	/// scope whose Leaves is null, so such a scope shows no text or image in the scope combo.
	/// </summary>
	ScopeItem GetScopeByIndex(int id = -1)
	{
		if (id < 0) id = m_ActiveScope;
		ScopeItem[] scopes = m_ScopeList;
		if (scopes == null || id < 0 || id >= scopes.Length || scopes[id].Leaves == null)
			return null;

		return scopes[id];
	}


	public int GetEntryText(int iCombo, int iIndex, out string pbstrText)
	{
		switch(IndexToCombo(iCombo))
		{
		case ComboKind.Scope: pbstrText = GetScopeByIndex(iIndex)?.Text; break;
		case ComboKind.Method:
			ScopeItem scope = GetScopeByIndex();
			if (scope == null || scope.Leaves == null || iIndex < 0 || iIndex >= scope.Leaves.Length)
				pbstrText = null;
			else
				pbstrText = scope.Leaves[iIndex].Text;
			break;
		case ComboKind.FileScope:
			// Entries show the source file's Name(true) result for that index.
			if (m_FileScopeList != null  && iIndex >= 0 && iIndex < m_FileScopeList.Length)
				pbstrText = m_FileScopeList[iIndex].Key.Name(true);
			else
				pbstrText = null;
			break;
		default:
			pbstrText = null;
			return VSConstants.E_FAIL;
		}
		return VSConstants.S_OK;
	}

	public int OnComboGetFocus(int iCombo)
	{
		return VSConstants.S_OK;
	}

	public int OnItemChosen(int iCombo, int iIndex)
	{
		return VSConstants.S_OK;
	}

	public int OnItemSelected(int iCombo, int iIndex)
	{
		switch(IndexToCombo(iCombo))
		{
		case ComboKind.Scope:
			// Choosing a scope makes it active and resets the method combo to its first entry
			// before listeners hear of the change.
			m_ActiveScope = iIndex;
			RefreshCombo(ComboKind.Method, 0);
			if (ScopeChanged != null)
				ScopeChanged(this, GetScopeByIndex());
			break;
		case ComboKind.Method:
			ScopeItem activeScope = GetScopeByIndex();
			// LeafChanged is raised only for an index inside the active scope's leaves.
			if (activeScope != null && activeScope.Leaves != null && iIndex >= 0 && iIndex < activeScope.Leaves.Length && LeafChanged != null)
				LeafChanged(this, activeScope, iIndex);
			break;
		case ComboKind.FileScope:
			break;
		}
		return VSConstants.S_OK;
	}

	public int SetDropdownBar(IVsDropdownBar pDDBar)
	{
		m_DropDownBar = pDDBar;

		// Once the bar is attached, the starting file-scope entry is selected if its index is in
		// range.
		if (m_FileScopeEnabled && m_FileScopeList != null && m_FileScopeIndex >= 0 && m_FileScopeIndex < m_FileScopeList.Length)
			RefreshCombo(ComboKind.FileScope, m_FileScopeIndex);

		return VSConstants.S_OK;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Turns a ComboKind back into the host's combo id: FileScope is 0, Scope is 0 and Method is 1,
	/// with one added to the last two when file scope is enabled. For example, Method with file
	/// scope enabled refreshes combo 2.
	/// </summary>
	void RefreshCombo(ComboKind combo, int index)
	{
		int index2 = 0;
		IVsDropdownBar localDropDown = m_DropDownBar;
		if (localDropDown == null)
			return;

		switch(combo)
		{
		case ComboKind.Scope:
			index2 = 0;
			break;
		case ComboKind.Method:
			index2 = 1;
			break;
		}
		if (combo != ComboKind.FileScope && m_FileScopeEnabled)
			index2++;
		localDropDown.RefreshCombo(index2, index);
	}

	public void SetScopeList(IEnumerable<ScopeItem> scopes)
	{
		m_ScopeList = scopes.ToArray();
	}

	/// <summary>
	/// The two combos are refreshed to the new selection, and afterwards the method combo's
	/// contents follow the newly stored scope.
	/// </summary>
	public void UpdateActiveScope(int newScope, int newProctype)
	{
		RefreshCombo(ComboKind.Scope, newScope);
		RefreshCombo(ComboKind.Method, newProctype);
		m_ActiveScope = newScope;
	}

	public event LeafChangedEventHandler LeafChanged;

	event LeafChangedEventHandler IBaseNavigationBar.SelectedLeafChanged
	{
		add { LeafChanged += value; }
		remove { LeafChanged -= value; }
	}

	public event QuickButtonPressedHandler QuickButtonPressed;
}
