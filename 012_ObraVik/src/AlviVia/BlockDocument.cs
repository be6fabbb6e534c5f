using System;
using System.Collections.Generic;
using System.Text;
using GalleRio;

namespace AlviVia
{
	public enum CursorMoveKind { Left, Right, Up, Down, PageUp, PageDown, Home, End }

	/// <summary>
	/// A selection between two caret positions of a FastBlockEditor; Start may lie after End until
	/// Normalize orders them.
	/// </summary>
	public class AbstractCursorRange
	{
		public IAbstractCursorPosition Start { get; set; }
		public IAbstractCursorPosition End { get; set; }

		public AbstractCursorRange Normalize()
		{
			if (Start == null || End == null || Start.CompareTo(End) <= 0)
				return this;
			return new AbstractCursorRange { Start = End, End = Start };
		}

		/// <summary>
		/// End is exclusive.
		/// </summary>
		public bool Contains(IAbstractCursorPosition pos)
		{
			var range = Normalize();
			return range.Start.CompareTo(pos) <= 0 && pos.CompareTo(range.End) < 0;
		}
	}

	/// <summary>
	/// The text that a FastBlockEditor shows: lines of runs, each run being one item of memory (its
	/// address, its text and colours). A run's RightPadding is the number of blank columns after it.
	/// </summary>
	public class BlockDocument
	{
		public List<Line> Lines { get; set; } = new List<Line>();

		public class Line
		{
			public List<Run> Runs { get; set; } = new List<Run>();
		}

		public class Run
		{
			public ulong Address { get; set; }
			public string Text { get; set; } = "";
			public double RightPadding { get; set; }
			/// <summary>
			/// WPF brushes (System.Windows.Media.Brush); null keeps the editor's own colours.
			/// </summary>
			public object Foreground { get; set; }
			public object Background { get; set; }
			public AnnotatedMemoryRegion Annotation { get; set; }
		}

		public struct Coordinates : IComparable<Coordinates>
		{
			public readonly int Line, Column;

			public Coordinates(int line, int column)
			{
				Line = line;
				Column = column;
			}

			public int CompareTo(Coordinates other)
			{
				if (Line != other.Line)
					return Line.CompareTo(other.Line);
				return Column.CompareTo(other.Column);
			}
		}

		/// <summary>
		/// The text of a line as shown; the run that activeEdit edits shows the edit's text instead
		/// of its own.
		/// </summary>
		public string GetLineText(int line, IPendingBlockEdit activeEdit = null)
		{
			if (line < 0 || line >= Lines.Count)
				return "";

			StringBuilder sb = new StringBuilder();
			foreach (var run in Lines[line].Runs)
			{
				if (activeEdit != null && activeEdit.RunAddress == run.Address)
					sb.Append(activeEdit.AlignedText);
				else
					sb.Append(run.Text);
				sb.Append(' ', (int)run.RightPadding);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Finds the run that covers a column, with the caret's offset inside it and the column the run
		/// starts at. A column in a run's padding belongs to no run.
		/// </summary>
		public Run FindRun(Coordinates pos, out int offsetInRun, out int runStartColumn)
		{
			offsetInRun = runStartColumn = 0;
			if (pos.Line < 0 || pos.Line >= Lines.Count)
				return null;

			int column = 0;
			foreach (var run in Lines[pos.Line].Runs)
			{
				int length = run.Text?.Length ?? 0;
				if (pos.Column >= column && pos.Column < column + length)
				{
					offsetInRun = pos.Column - column;
					runStartColumn = column;
					return run;
				}
				column += length + (int)run.RightPadding;
			}
			return null;
		}

		/// <summary>
		/// Routes a typed character into the edit of the run under the caret (starting one through the
		/// edit manager when none is active there) and returns the caret's next position: inside the
		/// run while the edit goes on, after the item once the edit is committed.
		/// </summary>
		public IAbstractCursorPosition HandleTypedChar(char key, IAbstractCursorPosition caret, IBlockEditorCaretManager caretManager, IBlockEditorEditManager editManager)
		{
			if (caret == null || caretManager == null || editManager == null)
				return caret;

			var coords = caretManager.TranslateCursorPosition(caret);
			int offset, runStart;
			Run run = FindRun(coords, out offset, out runStart);
			if (run == null)
				return caret;

			var edit = editManager.ActiveEdit;
			if (edit == null || edit.RunAddress != run.Address)
			{
				editManager.CancelEdit();
				editManager.HandleKey(key, run);
				edit = editManager.ActiveEdit;
				if (edit == null)
					return caret;
			}

			edit.HandleKey(key, ref offset);
			if (editManager.ActiveEdit == null)
				return caret.AdjustPositionFromMouseAction(MouseCursorActionKind.AfterEdit);

			return caretManager.ParseCursorPosition(coords.Line, runStart + offset);
		}
	}

	/// <summary>
	/// The caret and selection that the hex and text editors of one memory view share, so a
	/// selection made in one shows in the other. The caret positions come from the editors' caret
	/// managers.
	/// </summary>
	public class SharedSelectionManager
	{
		public class SelectionState
		{
			public bool Active { get; internal set; }
			public IAbstractCursorPosition StartLocation { get; internal set; }
		}

		public IAbstractCursorPosition CursorLocation { get; private set; }
		public SelectionState Selection { get; } = new SelectionState();

		public event EventHandler CursorMoved;

		public AbstractCursorRange SelectedRange
		{
			get
			{
				if (!Selection.Active || CursorLocation == null)
					return null;
				return new AbstractCursorRange { Start = Selection.StartLocation, End = CursorLocation }.Normalize();
			}
		}

		/// <summary>
		/// Puts the caret at pos; with extendSelection the selection runs from where the caret was (or
		/// from the selection's start) to pos, otherwise it is dropped.
		/// </summary>
		public void SetCursor(IAbstractCursorPosition pos, bool extendSelection)
		{
			if (pos == null)
				return;

			if (extendSelection && CursorLocation != null)
			{
				if (!Selection.Active)
					Selection.StartLocation = CursorLocation;
				Selection.Active = Selection.StartLocation.CompareTo(pos) != 0;
			}
			else
			{
				Selection.Active = false;
				Selection.StartLocation = null;
			}

			CursorLocation = pos;
			CursorMoved?.Invoke(this, EventArgs.Empty);
		}

		public void SetSelection(AbstractCursorRange range)
		{
			if (range?.Start == null || range.End == null)
				return;
			Selection.Active = false;
			CursorLocation = range.Start;
			SetCursor(range.End, true);
		}

		public void MoveCursor(CursorMoveKind kind, bool extendSelection)
		{
			var pos = CursorLocation?.Move(kind);
			if (pos != null)
				SetCursor(pos, extendSelection);
		}

		public void ResetSelection()
		{
			Selection.Active = false;
			Selection.StartLocation = null;
			CursorLocation = null;
		}
	}
}
