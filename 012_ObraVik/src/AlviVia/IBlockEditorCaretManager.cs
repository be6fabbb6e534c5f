/*
 * Caret services for a block editor: line and column become an abstract position, then
 * BlockDocument coordinates; positions scroll into view, double-clicks widen to ranges, and
 * selected ranges can be copied or typed over.
 */
using System.Windows.Controls;
using System.Drawing.Imaging;
using ObraVikExtensibility;

namespace AlviVia
{
	public interface IBlockEditorCaretManager
	{
		void EnsureLocationVisible(IAbstractCursorPosition coord);
		IAbstractCursorPosition ParseCursorPosition(int line, int col);
		BlockDocument.Coordinates TranslateCursorPosition(IAbstractCursorPosition pos);
		AbstractCursorRange HandleDoubleClick(IAbstractCursorPosition coord);
		bool CopyToClipboard(BlockDocument doc, AbstractCursorRange range);
		bool InsertSpacesBetweenCopiedRuns { get; }
		bool TryHandleTextWithActiveSelection(AbstractCursorRange range, string text);
	}
}
