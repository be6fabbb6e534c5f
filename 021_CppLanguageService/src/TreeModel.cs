using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// What the tree browser shows: a provider gives the root loader, the icons and the categories
/// (the directions a node can be expanded in, e.g. callers and callees); every node hands out a
/// loader for its children in one direction. Loaders may block (they run off the UI thread) and
/// report their progress while they do.
/// </summary>
public static class TreeModel
{
	public interface ITreeProvider
	{
		/// <summary>One entry per expansion direction; null when a node has one plain list of children.</summary>
		ITreeAction[] Categories { get; }

		IChildLoader GetRootNode();

		ImageList ImageList { get; }
	}

	/// <summary>One expansion direction: a toolbar button (Icon, Label) and the caption of its group under a node.</summary>
	public interface ITreeAction
	{
		Image Icon { get; }

		string Label { get; }

		string FormatText(ITreeNode node);
	}

	public interface ITreeNode
	{
		IChildLoader GetChildNodes(int direction);

		int ImageIndex { get; }

		string Name { get; }

		ContextMenuStrip ContextMenu { get; }

		void Activate();
	}

	public interface IChildLoader
	{
		/// <summary>Loads the children; force asks for a fresh load. May block; null means no children.</summary>
		ITreeNode[] GetChildren(bool force);

		/// <summary>Text shown in place of the children while they load.</summary>
		string Label { get; }

		/// <summary>Completed fraction 0..1, or -1 when unknown.</summary>
		double Progress { get; }

		/// <summary>True when the children returned so far are not all there are; the next expansion loads them again.</summary>
		bool IsPartial { get; }

		void Cancel();
	}
}
