/*
 * Declares how a symbol search result view and its host exchange colors, images and content.
 * Results form a tree of ISymbolFindResultsNode items, each with colored text runs and an image
 * index. The host supplies a themed image list, highlight colors and memory view settings.
 */
using System;
using System.Drawing;
using System.Windows.Media.Imaging;
using GalleRio.CppEngine;

namespace LanguageServiceInterfaces
{
    [System.Reflection.Obfuscation(Exclude = true)]
	public class ColoredTextBlock
	{
		public string Text { get; set; }
		public System.Windows.Media.Brush Background { get; set; }
		public System.Windows.Media.Brush Foreground { get; set; }
	}

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum HighlightBrushType
    {
        None = 0,
        Normal,
        Write,
        Macro,
        MacroWrite,
    }

	public interface IImageListHolder : IDisposable
	{
		BitmapImage GetImage(int index);
	}

	public interface IAdvancedControlHost
	{
		IImageListHolder GetThemedImageList();
		/// <summary>
		/// Returns System.Drawing colors through out parameters, whereas
		/// ISymbolFindResultsControl.GetHighlightBrush returns WPF brushes for the same
		/// HighlightBrushType values.
		/// </summary>
		void GetSymbolResultHighlightColors(HighlightBrushType type, out Color backColor, out Color foreColor);
		MemoryVisualSettings GetMemoryVisualSettings();
	}

	public interface IEditorBarManager
	{
		/// <summary>
		/// Inserts a new WPF bar into the window layout. Use IDisposable to remove it.
		/// </summary>
		IDisposable AttachWpfBar(System.Windows.FrameworkElement bar, bool toBack);
	}


    [System.Reflection.Obfuscation(Exclude = true)]
    public interface ISymbolFindResultsNode
    {
        ColoredTextBlock[] Text { get; }
        int ImageIndex { get; }
        /// <summary>
        /// ChildNodes makes each node the root of a subtree, so AddSingleEntityRefs receives a
        /// whole tree through one root node.
        /// </summary>
        ISymbolFindResultsNode[] ChildNodes { get; }
        void OnDoubleClick();
        void TriggerTextUpdate();
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public interface ISymbolFindResultsControl
    {
        bool ShowFullFilePaths { get; set; }
        void HideProgressGUI();
        void AddSingleEntityRefs(ISymbolFindResultsNode rootNode);
        void ResetContent();

        System.Windows.Media.Brush GetHighlightBrush(HighlightBrushType type, bool returnTextBrush);
        void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText);

        event EventHandler Cancel;
        event EventHandler UnroutedDoubleClick;
    }
}
