/*
 * Draws the document's lines as a grid of fixed-width character cells and turns mouse, key and
 * text input into changes to the cursor, selection and edits. Every run's starting column is the
 * sum of the earlier runs' text lengths plus their right padding, and drawing, hit testing and
 * copying all use this same layout. Input becomes abstract cursor positions through CaretManager,
 * and those positions go to the selection manager. The manager's CursorMoved event then redraws
 * every editor that shares it. Typed characters pass one at a time through the document's
 * HandleTypedChar, and while an edit is active its text is drawn in place of the run it edits.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalleRio;

namespace AlviVia
{
	/// <summary>
	/// Draws a BlockDocument in a fixed-width font and lets the user move a caret, select and type
	/// over its runs. Caret positions come from CaretManager, typed keys go to EditManager through the
	/// document; several editors can share one SharedSelectionManager.
	/// </summary>
	public class FastBlockEditor : Control
	{
		/// <summary>
		/// The document is never null, because the Document setter replaces null with an empty
		/// document.
		/// </summary>
		BlockDocument _Document = new BlockDocument();
		SharedSelectionManager _SelectionManager;

		public FastBlockEditor()
		{
			Focusable = true;
			FontFamily = new FontFamily("Consolas");
			Background = Brushes.White;
			Foreground = Brushes.Black;
			// A private manager lets the editor work on its own; assigning a shared one through
			// the setter replaces it.
			SelectionManager = new SharedSelectionManager();
		}

		public IBlockEditorCaretManager CaretManager { get; set; }
		public IBlockEditorEditManager EditManager { get; set; }

		public SharedSelectionManager SelectionManager
		{
			get { return _SelectionManager; }
			// The handler is removed from the old manager before the new one is subscribed, so the
			// old manager's cursor moves no longer redraw this editor.
			set
			{
				if (_SelectionManager != null)
					_SelectionManager.CursorMoved -= OnCursorMoved;
				_SelectionManager = value;
				if (_SelectionManager != null)
					_SelectionManager.CursorMoved += OnCursorMoved;
			}
		}

		public BlockDocument Document
		{
			get { return _Document; }
			set
			{
				_Document = value ?? new BlockDocument();
				InvalidateVisual();
			}
		}

		/// <summary>
		/// The annotated region of the run under the mouse, if any.
		/// </summary>
		public AnnotatedMemoryRegion ActiveAnnotatedRegion { get; private set; }

		/// <summary>
		/// A new Typeface is built on every access, so changes to the font properties take effect
		/// on the next render.
		/// </summary>
		Typeface Typeface => new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

		FormattedText MakeText(string text, Brush brush)
		{
			return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, FontSize, brush, 1.0);
		}

		public Size CharSize
		{
			get
			{
				var text = MakeText("0", Foreground);
				return new Size(text.WidthIncludingTrailingWhitespace, text.Height);
			}
		}

		public void ResetSelection()
		{
			EditManager?.CancelEdit();
			_SelectionManager?.ResetSelection();
			InvalidateVisual();
		}

		void OnCursorMoved(object sender, EventArgs e)
		{
			InvalidateVisual();
		}

		/// <summary>
		/// Gives null when there is no position or no caret manager, or when the caret manager
		/// cannot cast a position that another kind of editor produced.
		/// </summary>
		BlockDocument.Coordinates? Translate(IAbstractCursorPosition pos)
		{
			if (pos == null || CaretManager == null)
				return null;
			try
			{
				return CaretManager.TranslateCursorPosition(pos);
			}
			catch (InvalidCastException)
			{
				// A position made by another kind of editor sharing the selection.
				return null;
			}
		}

		protected override void OnRender(DrawingContext dc)
		{
			dc.DrawRectangle(Background, null, new Rect(RenderSize));
			var size = CharSize;
			var selection = _SelectionManager?.SelectedRange;
			var selStart = Translate(selection?.Start);
			var selEnd = Translate(selection?.End);
			var edit = EditManager?.ActiveEdit;

			for (int lineIndex = 0; lineIndex < _Document.Lines.Count; lineIndex++)
			{
				double y = Padding.Top + lineIndex * size.Height;
				// Lines are placed from the top with no scroll offset, so drawing stops at the
				// first line whose top is below the visible height.
				if (y > ActualHeight)
					break;
				int column = 0;
				foreach (var run in _Document.Lines[lineIndex].Runs)
				{
					// The active edit's text is used for both drawing and width, so the runs after
					// it move with the edited length.
					string text = (edit != null && edit.RunAddress == run.Address) ? edit.AlignedText : run.Text;
					var rect = new Rect(Padding.Left + column * size.Width, y, text.Length * size.Width, size.Height);
					// Only a run's starting cell is tested against the half-open range [selStart,
					// selEnd). With runs at columns 0, 4 and 8 and a selection from (0,4) to
					// (0,8), only the middle run is highlighted.
					bool selected = selStart.HasValue && selEnd.HasValue &&
						new BlockDocument.Coordinates(lineIndex, column).CompareTo(selStart.Value) >= 0 &&
						new BlockDocument.Coordinates(lineIndex, column).CompareTo(selEnd.Value) < 0;
					// A Background that is not a Brush gives null, and no rectangle is drawn for
					// it.
					var background = selected ? SystemColors.HighlightBrush : run.Background as Brush;
					if (background != null)
						dc.DrawRectangle(background, null, rect);
					var foreground = selected ? SystemColors.HighlightTextBrush : (run.Foreground as Brush ?? Foreground);
					dc.DrawText(MakeText(text, foreground), rect.TopLeft);
					column += text.Length + (int)run.RightPadding;
				}
			}

			// The caret is a bar 1 pixel wide, drawn only while keyboard focus is inside the
			// editor.
			var caret = IsKeyboardFocusWithin ? Translate(_SelectionManager?.CursorLocation) : null;
			if (caret.HasValue)
			{
				double x = Padding.Left + caret.Value.Column * size.Width;
				double y = Padding.Top + caret.Value.Line * size.Height;
				dc.DrawRectangle(Foreground, null, new Rect(x, y, 1, size.Height));
			}
		}

		/// <summary>
		/// With a 7x15 cell and a padding of 2, the point (30,40) maps to line floor(38/15)=2 and
		/// column floor(28/7)=4. Negative results are clamped to 0, but a point past the last line
		/// or column is passed on as it is.
		/// </summary>
		BlockDocument.Coordinates HitTest(Point point)
		{
			var size = CharSize;
			int line = (int)Math.Floor((point.Y - Padding.Top) / size.Height);
			int column = (int)Math.Floor((point.X - Padding.Left) / size.Width);
			return new BlockDocument.Coordinates(Math.Max(line, 0), Math.Max(column, 0));
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Focus is taken before any early return, so a right click or a click without managers
			// still gives the editor the keyboard.
			Focus();
			if (CaretManager == null || _SelectionManager == null || e.ChangedButton != MouseButton.Left)
				return;

			var coords = HitTest(e.GetPosition(this));
			var pos = CaretManager.ParseCursorPosition(coords.Line, coords.Column);
			// When HandleDoubleClick gives null, the click falls through and is handled as a
			// single click.
			if (e.ClickCount == 2)
			{
				var range = CaretManager.HandleDoubleClick(pos);
				if (range != null)
				{
					_SelectionManager.SetSelection(range);
					e.Handled = true;
					return;
				}
			}

			bool extend = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
			// Shift extends the selection from its anchor. Otherwise BeforeEdit is used when an
			// edit manager exists and Click when none does, and any pending edit is cancelled
			// before the cursor moves.
			var kind = extend ? MouseCursorActionKind.BeginSelecting : (EditManager != null ? MouseCursorActionKind.BeforeEdit : MouseCursorActionKind.Click);
			EditManager?.CancelEdit();
			_SelectionManager.SetCursor(pos.AdjustPositionFromMouseAction(kind), extend);
			// Capture keeps move events coming while the user drags outside the control, and
			// OnMouseUp releases it.
			CaptureMouse();
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var coords = HitTest(e.GetPosition(this));
			int offset, start;
			// The annotation under the mouse is updated on every move, whether or not a drag is in
			// progress.
			ActiveAnnotatedRegion = _Document.FindRun(coords, out offset, out start)?.Annotation;

			if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed && CaretManager != null && _SelectionManager?.CursorLocation != null)
			{
				var pos = CaretManager.ParseCursorPosition(coords.Line, coords.Column);
				// The direction is measured from the selection's anchor, or from the cursor when
				// there is no anchor. A position at the anchor or after it counts as forward.
				var kind = pos.CompareTo(_SelectionManager.Selection.StartLocation ?? _SelectionManager.CursorLocation) >= 0 ? MouseCursorActionKind.SelectForward : MouseCursorActionKind.SelectBackward;
				_SelectionManager.SetCursor(pos.AdjustPositionFromMouseAction(kind), true);
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			ActiveAnnotatedRegion = null;
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (IsMouseCaptured)
				ReleaseMouseCapture();
		}

		/// <summary>
		/// Keys outside this switch are left unhandled, so printable keys still arrive as text
		/// input.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (_SelectionManager == null)
				return;

			CursorMoveKind kind;
			switch (e.Key)
			{
				case Key.Left: kind = CursorMoveKind.Left; break;
				case Key.Right: kind = CursorMoveKind.Right; break;
				case Key.Up: kind = CursorMoveKind.Up; break;
				case Key.Down: kind = CursorMoveKind.Down; break;
				case Key.PageUp: kind = CursorMoveKind.PageUp; break;
				case Key.PageDown: kind = CursorMoveKind.PageDown; break;
				case Key.Home: kind = CursorMoveKind.Home; break;
				case Key.End: kind = CursorMoveKind.End; break;
				case Key.Escape:
					EditManager?.CancelEdit();
					InvalidateVisual();
					e.Handled = true;
					return;
				case Key.C:
					if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
					{
						CopySelection();
						e.Handled = true;
					}
					return;
				default:
					return;
			}

			// Moving the cursor abandons any edit in progress, and Shift extends the selection.
			EditManager?.CancelEdit();
			_SelectionManager.MoveCursor(kind, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
			if (_SelectionManager.CursorLocation != null)
				CaretManager?.EnsureLocationVisible(_SelectionManager.CursorLocation);
			e.Handled = true;
		}

		/// <summary>
		/// CaretManager gets the first chance to copy, and a true result from it ends the copy. The
		/// fallback joins the stored text of each run whose start lies in the selection. It puts no
		/// line breaks between lines, and it adds spaces only when the caret manager asks for them.
		/// </summary>
		void CopySelection()
		{
			var range = _SelectionManager?.SelectedRange;
			if (range == null || CaretManager == null || CaretManager.CopyToClipboard(_Document, range))
				return;

			var start = Translate(range.Start);
			var end = Translate(range.End);
			if (!start.HasValue || !end.HasValue)
				return;

			var sb = new System.Text.StringBuilder();
			for (int line = start.Value.Line; line <= end.Value.Line && line < _Document.Lines.Count; line++)
			{
				int column = 0;
				foreach (var run in _Document.Lines[line].Runs)
				{
					var pos = new BlockDocument.Coordinates(line, column);
					if (pos.CompareTo(start.Value) >= 0 && pos.CompareTo(end.Value) < 0)
					{
						if (sb.Length > 0 && CaretManager.InsertSpacesBetweenCopiedRuns)
							sb.Append(' ');
						sb.Append(run.Text);
					}
					// This column step must match OnRender's so that the coordinates from
					// Translate refer to the same runs.
					column += run.Text.Length + (int)run.RightPadding;
				}
			}
			Clipboard.SetText(sb.ToString());
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			if (string.IsNullOrEmpty(e.Text) || _SelectionManager?.CursorLocation == null)
				return;

			// A selection handler that accepts the text takes it over entirely, and no
			// per-character typing follows.
			var range = _SelectionManager.SelectedRange;
			if (range != null && CaretManager != null && CaretManager.TryHandleTextWithActiveSelection(range, e.Text))
			{
				e.Handled = true;
				return;
			}

			if (EditManager == null)
				return;

			var caret = _SelectionManager.CursorLocation;
			// Each character starts at the caret that the previous one returned. For "ab", 'b' is
			// placed wherever the handling of 'a' left the caret. The caret is then set without
			// extending the selection.
			foreach (char ch in e.Text)
				caret = _Document.HandleTypedChar(ch, caret, CaretManager, EditManager);
			_SelectionManager.SetCursor(caret, false);
			InvalidateVisual();
			e.Handled = true;
		}
	}
}
