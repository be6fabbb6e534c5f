/*
 * Typed keys go to the edit manager along with the BlockDocument run they land in. The active
 * pending edit then takes further keys and can move the caret through its by-ref offset within
 * that run.
 */
using System.Windows.Controls;
using System.Drawing.Imaging;
using ObraVikExtensibility;

namespace AlviVia
{
	public interface IBlockEditorEditManager
	{
		void HandleKey(char key, BlockDocument.Run run);
		IPendingBlockEdit ActiveEdit { get; }
		void CancelEdit();
	}

	public interface IPendingBlockEdit
	{
		string AlignedText { get; }
		void HandleKey(char key, ref int offsetInRun);
		ulong RunAddress { get; } 
	}

	public enum MouseCursorActionKind { Click, BeginSelecting, SelectForward, SelectBackward, BeforeEdit, AfterEdit }
}
