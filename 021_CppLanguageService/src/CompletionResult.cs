using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A plain completion list over fixed items, shown in the editor's own completion window.
/// </summary>
public class CompletionResult : ICompletionProvider
{
	private readonly List<CompletionItem> items;

	public CompletionResult(List<CompletionItem> items)
	{
		this.items = items;
	}

	public int ItemCount
	{
		get { return this.items.Count; }
	}

	public string GetItemText(int index)
	{
		return this.items[index].DisplayText;
	}

	public string GetItemSortKey(int index)
	{
		return this.items[index].FilterText;
	}

	public string GetItemDescription(int index)
	{
		return this.items[index].Description;
	}

	public int GetItemImageIndex(int index)
	{
		return this.items[index].ImageIndex;
	}

	/// <summary>
	/// Every item is shown, none is hidden by the list.
	/// </summary>
	public bool IsHidden
	{
		get { return true; }
	}

	/// <summary>
	/// Finds the first item whose filter text starts with the text, ignoring case; unique when no
	/// other item does.
	/// </summary>
	public bool TryResolveSymbol(string text, out int index, out bool isUnique)
	{
		index = -1;
		isUnique = false;
		for (int i = 0; i < this.items.Count; i++)
		{
			string filter = this.items[i].FilterText ?? this.items[i].DisplayText;
			if (filter == null || !filter.StartsWith(text, StringComparison.OrdinalIgnoreCase))
				continue;
			if (index >= 0)
			{
				isUnique = false;
				return true;
			}
			index = i;
			isUnique = true;
		}
		return index >= 0;
	}

	/// <summary>
	/// The list has no window of its own, so the editor's completion window shows it.
	/// </summary>
	public CompletionSessionBase BeginCompletion(IVsTextView view, IVsCompletionSet completionSet, Point location, int exactPos, ImageList images, bool forceToSelectWord)
	{
		return null;
	}

	public bool? TryCommitItem(string text, int index, char ch)
	{
		return null;
	}

	public bool ShouldCommitOnChar(IVsTextView view, string line, int col, int caretIndex, char c, out string instance)
	{
		instance = null;
		return false;
	}

	public void ResetCompletion(IVsTextView view)
	{
	}

	public void Dispose()
	{
	}
}
