/*
 * Cursor positions that move by a kind, adjust to mouse actions, and compare with one another.
 */
namespace AlviVia
{
	public interface IAbstractCursorPosition
	{
		IAbstractCursorPosition Move(CursorMoveKind kind);
		IAbstractCursorPosition AdjustPositionFromMouseAction(MouseCursorActionKind kind);
		int CompareTo(IAbstractCursorPosition right);
	}
}
