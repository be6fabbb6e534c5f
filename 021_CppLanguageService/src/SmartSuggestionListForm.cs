/*
 * Shows a borderless code-completion popup for a text view and routes the user's typing,
 * navigation keys and commits into the view's command chain. ShowCompletion creates a
 * CompletionSession, which installs itself as a command filter. RefreshList then reads the typed
 * text, re-searches and filters the completion list, rebuilds the per-kind toolbar buttons, and
 * resizes and places the form below or above the caret. The current session is shared through the
 * session field, and every handler copies that field to a local before using it. A background
 * thread fetches item descriptions and marshals them back to the UI thread for the side popup.
 * Hiding the form clears the session, saves the toolbar preferences and dismisses the completion
 * set.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;


/// <summary>
/// The form is reused across completions: each ShowCompletion call replaces the session field, and
/// hiding the form sets that field back to null.
/// </summary>
internal class SmartSuggestionListForm : CompletionWindowBase
{
	/// <summary>
	/// Converts a point from a window's client coordinates to screen coordinates, updating the
	/// point in place.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern bool ClientToScreen(IntPtr m_hMenu, ref System.Drawing.Point uItem);

	/// <summary>
	/// Attaches a named property to a window handle; used in OnHandleCreated to set the scrollbar
	/// theme property on this form.
	/// </summary>
	[DllImport("User32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern IntPtr SetProp(IntPtr handle, string lpString, IntPtr value);

	/// <summary>
	/// Asks the view for the caret's line and column, converts them to a client-area pixel point,
	/// then converts that to screen coordinates. Either view call throws if it returns a failure
	/// HRESULT.
	/// </summary>
	public static System.Drawing.Point GetCaretScreenLocation(IVsTextView view)
	{
		int l, c;

		ErrorHandler.ThrowOnFailure(view.GetCaretPos(out l, out c));
		Microsoft.VisualStudio.OLE.Interop.POINT[] p = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
		ErrorHandler.ThrowOnFailure(view.GetPointOfLineColumn(l, c, p));

		var hwnd = view.GetWindowHandle();
		var CompletionPoint = new System.Drawing.Point(p[0].x, p[0].y);
		ClientToScreen(hwnd, ref CompletionPoint);
		return CompletionPoint;
	}

	/// <summary>
	/// Wraps a CaretOverlayForm so callers can show it at a screen point with a given height, hide
	/// it, and dispose it once.
	/// </summary>
	class PopupPositioner : IDisposable
	{
		CaretOverlayForm overlay;
		public PopupPositioner()
		{
			overlay = new CaretOverlayForm(1);
		}
		public void Show(int x, int y, int height)
		{
			var location = new Point(x, y);
			this.overlay.Height = height;
			this.overlay.ShowAt(location.X, location.Y, height);
		}
		public void Hide()
		{
			overlay.HideCaret();
		}
		public void Dispose()
		{
			if (overlay != null)
			{
				overlay.Dispose();
				overlay = null;
			}
		}
	}



	DescriptionPopup descriptionPopup;

	/// <summary>
	/// Slot i is toggled by F(i+1) in ProcessDialogKey; AssignFunctionKey fills the slots and
	/// clears a slot when its button is disposed.
	/// </summary>
	private ToolStripButton[] functionKeyButtons = new ToolStripButton[12];
	/// <summary>
	/// The last width set by UpdatePlacement, reapplied in OnShown.
	/// </summary>
	int formWidth;
	PopupPositioner caretPositioner = new PopupPositioner();

	/// <summary>
	/// Holds the state of one completion: the view, the start of the typed span, the current
	/// filtered result and the next command target. All commands are sent through the next target,
	/// so they go past this filter rather than back into it.
	/// </summary>
	class CompletionSession : CompletionSessionBase, IDisposable, IOleCommandTarget
	{
		IVsTextView view;
		CompletionListBase completionList;
		int startLine;
		int startColumn;
		IOleCommandTarget nextTarget;
		IVsCompletionSet completionSet;
		Point location;

		public IVsTextView ViewHandle
		{
			get
			{
				return view;
			}
		}
		ImageList images;

		public ImageList Images
		{
			get
			{
				return images;
			}
		}

		int lineHeight;
		public int AnchorOffset
		{
			get
			{
				return lineHeight;
			}
		}
		/// <summary>
		/// Used as a bit mask of completion kinds: bit k is set when the kind-k toolbar button is
		/// checked. It starts from completionList.SelectedIndex and is written back there in
		/// SavePreferences.
		/// </summary>
		public int savedSelection;

		public Logger.ILogContext Options
		{
			get
			{
				return completionList.Logger;
			}
		}
		bool committed;
		CompletionListBase.CompletionResult currentResult;
		CompletionListBase.CompletionResult previousResult;

		/// <summary>
		/// Keyed by underlying item index; guarded by a lock because the description thread and the
		/// UI thread both use it.
		/// </summary>
		Dictionary<int, CompletionItemInfo> itemInfoCache = new Dictionary<int, CompletionItemInfo>();
		const int MaxMeasuredItems = 250;
		const int ToggleOvertypeCommandId = 1222;
		/// <summary>
		/// Shared by Dispose and SavePreferences so that the completion set is dismissed, and
		/// notified of a commit, at most once.
		/// </summary>
		bool dismissed;

		public CompletionSession(IVsTextView view, IVsCompletionSet completionSet, Point location, int lineHeight, CompletionListBase completionList, ImageList images, CompletionListBase.CompletionResult result, int startLine, int startColumn)
		{
			this.startLine = startLine;
			this.startColumn = startColumn;
			this.view = view;
			this.completionSet = completionSet;
			this.completionList = completionList;
			this.images = images;
			this.location = location;
			currentResult = result;
			this.lineHeight = lineHeight;
			savedSelection = completionList.SelectedIndex;
			// Inserts this session into the view's command chain; nextTarget receives the filter
			// that follows it, and Dispose removes it.
			view.AddCommandFilter(this, out nextTarget);
		}

		public void Dispose()
		{
			view.RemoveCommandFilter(this);
			if (!dismissed)
			{
				dismissed = true;
				if (committed && completionSet is IVsCompletionSetEx)
					(completionSet as IVsCompletionSetEx).OnCommitComplete();
				completionSet.Dismiss();
			}
		}
		/// <summary>
		/// Converts a position in the filtered list to the underlying item index. Passes -1 through
		/// unchanged, returns the position itself when no filtered items exist, and throws for any
		/// other out-of-range position.
		/// </summary>
		public int MapIndex(int index)
		{
			if (currentResult.Items == null || index == -1)
				return index;
			if (index < 0 || index >= currentResult.Items.Count)
				throw new ArgumentException("Unexpected index " + index + " for a sorted index collection of " + currentResult.Items.Count + " elements.");
			return currentResult.Items[index].ItemIndex;
		}
		/// <summary>
		/// Returns the pixel size of the widest and tallest item text, starting from 1x1. Own items
		/// are measured in the bold font and inherited items in the normal font.
		/// </summary>
		public System.Drawing.Size ComputeItemSize(Font boldFont, Font normalFont)
		{
			int count = completionList.ItemCount;
			if (currentResult.Items != null)
				count = currentResult.Items.Count;

			int width = 1;
			int height = 1;

			using (completionList.Logger.BeginOperation("Computing maximum text length for {0} items", new object[] { count }))
			{
				// Above 250 items, only the longest texts by character count are measured. Items
				// go into length buckets, split by font, and at most about 250 per group are
				// measured.
				if (count > MaxMeasuredItems)
				{
					//Computing the longest string among a few thousand could take quite a while.
					LengthBuckets inheritedItems = new LengthBuckets(); //Non-bold
					LengthBuckets ownItems = new LengthBuckets(); //Bold

					for (var i = 0; i < count; i++)
					{
						var index = MapIndex(i);

						var inherited = completionList.IsInherited(index);
						var length = completionList.GetTextLength(index);
						if (inherited)
							inheritedItems.Add(index, length);
						else
							ownItems.Add(index, length);
					}

					completionList.Logger.InfoFormat("Computing completion view width based on ~{0} longest items", new object[] { MaxMeasuredItems });

					int widestIndex = -1;
					int checkedCount = 0;

					using (Graphics graphics = Graphics.FromHwnd(view.GetWindowHandle()))
					{
						int maxLength = 0;
						// Also records the longest inherited text length, which sets the cutoff
						// for the bold group below.
						foreach (var node in inheritedItems.Enumerate(MaxMeasuredItems))
						{
							var index = node.Index;
							maxLength = Math.Max(maxLength, node.Length);
							var text = completionList.GetItemDescription(index);
							SizeF size = graphics.MeasureString(text, normalFont, new PointF(0.0f, 0.0f), StringFormat.GenericTypographic);
							// Adds 1 because the cast truncates; for example, a measured width of
							// 87.6 becomes 88.
							int itemWidth = (int)size.Width + 1;
							if (itemWidth > width)
							{
								width = itemWidth;
								widestIndex = index;
							}
							height = Math.Max((int)size.Height + 1, height);
							checkedCount++;
						}

						foreach (var node in ownItems.Enumerate(MaxMeasuredItems))
						{
							// Skips own items shorter than a fifth of the longest inherited
							// length. For example, if the longest inherited length is 60, own
							// items under 12 characters are not measured.
							if (node.Length < maxLength / 5)
								continue;

							var index = node.Index;
							var text = completionList.GetItemDescription(index);
							SizeF size = graphics.MeasureString(text, boldFont, new PointF(0.0f, 0.0f), StringFormat.GenericTypographic);
							int itemWidth = (int)size.Width + 1;
							if (itemWidth > width)
							{
								width = itemWidth;
								widestIndex = index;
							}
							height = Math.Max((int)size.Height + 1, height);
							checkedCount++;
						}

						if (widestIndex != -1 && !completionList.Logger.IsEnabled)
						{
							completionList.Logger.InfoFormat("The most wide completion string: {0} ({1}x{2} pixels) based on checking {3} items",
								new object[] { completionList.GetItemDescription(widestIndex), width, height, checkedCount });
						}
					}
				}
				else
				{
					//Just check for the longest item as expensive MeasureString is the only operation we have.

					using (Graphics graphics = Graphics.FromHwnd(view.GetWindowHandle()))
					{
						// Measures every item. Positions are mapped through MapIndex so that only
						// the filtered items count.
						for (int i = 0; i < count; i++)
						{
							int index = MapIndex(i);
							var text = completionList.GetItemDescription(index);
							var bold = !completionList.IsInherited(index);
							SizeF size = graphics.MeasureString(text, bold ? boldFont : normalFont, new PointF(0, 0), StringFormat.GenericTypographic);
							width = Math.Max((int)size.Width + 1, width);
							height = Math.Max((int)size.Height + 1, height);
						}
					}
				}


				return new Size(width, height);
			}
		}

		/// <summary>
		/// Forwards every command unchanged. The GUID is copied to a local so the next target
		/// cannot change the caller's value through the ref.
		/// </summary>
		public int Exec(ref Guid commandGroup, uint commandId, uint options, IntPtr input, IntPtr output)
		{
			Guid group = commandGroup;
			return nextTarget.Exec(ref group, commandId, options, input, output);
		}

		public int QueryStatus(ref Guid commandGroup, uint commandCount, OLECMD[] commands, IntPtr commandText)
		{
			Guid group = commandGroup;
			return nextTarget.QueryStatus(ref group, commandCount, commands, commandText);
		}

		/// <summary>
		/// Computes the smart suggestion list form rectangle. The resulting dimensions may be different from what is computed by ComputeItemSize()
		/// to adjust for the actual scrollbars on the form. 
		/// </summary>
		/// <param name="bounds">The rectangle bounds of the text area.</param>
		/// <param name="list">The suggestion list control.</param>
		/// <param name="minWidth">The desired width of the suggestion form.</param>
		/// <param name="toolbarHeight">The height of the tool bar to accommodate.</param>
		/// <returns>The rectangle to show the suggestion form in.</returns>
		public Rectangle ComputePlacement(Rectangle bounds, SuggestionListControl list, int minWidth, int toolbarHeight)
		{
			// The item size feeds the list's own size computation; the list count is the filtered
			// count when filtered items exist.
			var itemSize = ComputeItemSize(list.BoldFont, list.Font);
			Size listSize = list.ComputeSize(itemSize, currentResult.Items == null ? completionList.ItemCount : currentResult.Items.Count, 10, images);

			//allocate for 'item list' borders and image and 'toolbar' height
			Size size = new Size(Math.Max(listSize.Width, minWidth) + SystemInformation.BorderSize.Width * 2,
				listSize.Height + SystemInformation.BorderSize.Height * 2);
			size.Height += toolbarHeight;

			// If any step throws, bounds keeps the incoming X and Y, and only the size below is
			// applied.
			try
			{
				Screen screen = Screen.FromPoint(location);
				if (screen != null)
				{
					// by default, we'll try to lay out the window below the cursor
					var bottom = location.Y + lineHeight + size.Height;
					// Places the form below the caret line when it fits above the working area's
					// bottom; otherwise its bottom edge sits at the caret's top.
					if (bottom < screen.WorkingArea.Bottom)
					{
						bounds.Y = location.Y + lineHeight;
					}
					else
					{
						// we're overlapping edge of screen. move the window above the cursor.
						bounds.Y = location.Y - size.Height;
					}
					// Shifts left by the image width and border so the item text lines up with the
					// caret, then clamps to the left edge of the screen.
					int x = location.X - images.ImageSize.Width - SystemInformation.BorderSize.Width;
					if (x < screen.WorkingArea.Left)
						x = screen.WorkingArea.Left;
					int attempts = 0;
					// Makes at most two corrections. In the right half of the screen the form
					// moves left: with a working area of 0..1920, x 1700 and width 400, x becomes
					// 1520. In the left half the width shrinks: with x 500 and width 1600, the
					// width becomes 1420.
					while (x + size.Width > screen.WorkingArea.Right)
					{
						if (attempts++ >= 2) break;
						if (x >= (screen.WorkingArea.Left + screen.WorkingArea.Right) / 2)
						{
							x = Math.Max(screen.WorkingArea.Left, screen.WorkingArea.Right - size.Width);
						}
						else
						{
							size.Width = screen.WorkingArea.Right - x;
						}
					}
					bounds.X = x;
				}
			}
			catch { }
			// The computed size is applied even when screen placement failed.
			bounds.Width = size.Width;
			bounds.Height = size.Height;
			return bounds;
		}

		/// <summary>
		/// Replays a key into the view past this filter. Backspace and 0x7F send BACKSPACE and
		/// return, setting close when the caret leaves the start line, moves before the start
		/// column, or cannot be read.
		/// </summary>
		public void SendSynthesizedChar(char ch, ref bool close)
		{
			Guid commandGroup = VsMenus.guidStandardCommandSet2K;

			switch (ch)
			{
				case '\b':
				case '\x007f':
					nextTarget.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0,
						IntPtr.Zero, IntPtr.Zero);

					int line, column;
					if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)) || line != startLine || column < startColumn)
						close = true;
					return;
				case '\n':
				case '\r':
					nextTarget.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.RETURN, 0,
					  IntPtr.Zero, IntPtr.Zero);
					break;
			}

			// CR and LF also reach this point after sending RETURN and stop here, so they are
			// never sent again as TYPECHAR. Other control characters are only logged.
			if (ch < ' ')
			{
				completionList.Logger.WarningFormat("Ignoring invalid synthesized char :0x{0:x}", new object[] { (int)ch });
				return;
			}
			using (NativeVariantHolder variant = new NativeVariantHolder())
			{
				completionList.Logger.InfoFormat("Synthesized char event: {0} (0x{1:x})", new object[] { ch, (int)ch });
				// TYPECHAR takes its character as a native VARIANT, which is freed when the holder
				// is disposed.
				Marshal.GetNativeVariantForObject(ch, variant.VariantPointer);
				nextTarget.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.TYPECHAR,
						0, variant.VariantPointer, IntPtr.Zero);
			}
		}

		/// <summary>
		/// Maps editing and caret keys to view commands once the modifiers are removed. Alt is
		/// stripped without being checked, so Alt+Left acts as Left. Keys that return unhandled are
		/// left to the list box.
		/// </summary>
		public void HandleNavigationKey(Keys key, out bool handled, out bool close, out bool caretMoved)
		{
			close = false;
			handled = false;
			caretMoved = false;

			bool shift = (key & Keys.Shift) != 0;
			bool control = (key & Keys.Control) != 0;

			key &= ~(Keys.Shift | Keys.Control | Keys.Alt);
			// up, down, pgup, pgdn are still handled by suggestion list box

			VSConstants.VSStd2KCmdID command;
			switch (key)
			{
				// Closes without handling, so Escape still reaches the list or the editor.
				case Keys.Escape:
					close = true;
					handled = false;
					return; // Always close the form

				// A plain End or Home stays with the list box; only Shift or Ctrl combinations
				// move the caret in the editor and close the list.
				case Keys.End:
					if (shift)
						command = control ? VSConstants.VSStd2KCmdID.END_EXT : VSConstants.VSStd2KCmdID.EOL_EXT;
					else if (control)
						command = VSConstants.VSStd2KCmdID.END;
					else
						return;
					close = true;
					break;

				case Keys.Home:
					if (shift)
						command = control ? VSConstants.VSStd2KCmdID.HOME_EXT : VSConstants.VSStd2KCmdID.BOL_EXT;
					else if (control)
						command = VSConstants.VSStd2KCmdID.HOME;
					else
						return;
					close = true;
					break;

				case Keys.Left:
					command = shift ? (control ? VSConstants.VSStd2KCmdID.WORDPREV_EXT : VSConstants.VSStd2KCmdID.LEFT_EXT) : (control ? VSConstants.VSStd2KCmdID.WORDPREV : VSConstants.VSStd2KCmdID.LEFT);
					close = true;
					break;

				case Keys.Right:
					command = shift ? (control ? VSConstants.VSStd2KCmdID.WORDNEXT_EXT : VSConstants.VSStd2KCmdID.RIGHT_EXT) : (control ? VSConstants.VSStd2KCmdID.WORDNEXT : VSConstants.VSStd2KCmdID.RIGHT);
					close = true;
					break;

				case Keys.Delete:
					command = VSConstants.VSStd2KCmdID.DELETE;
					close = true;
					break;

				case Keys.Insert:
					// Sends the command ID held in ToggleOvertypeCommandId, cast into the 2K
					// command enum.
					command = (VSConstants.VSStd2KCmdID)ToggleOvertypeCommandId;
					close = true;
					break;

				// Ctrl+Z undoes and Ctrl+Shift+Z redoes, and the list stays open while the caret
				// remains inside the typed span. A plain Z returns unhandled.
				case Keys.Z:
					if (control)
					{
						handled = true;
						var commandGroup97 = VsMenus.guidStandardCommandSet97;
						nextTarget.Exec(ref commandGroup97, (uint)(shift ? VSConstants.VSStd97CmdID.Redo : VSConstants.VSStd97CmdID.Undo), 0, IntPtr.Zero, IntPtr.Zero);
						int line, column;
						if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)) || line != startLine || column < startColumn)
							close = true;
						else
							caretMoved = true;
					}
					return;

				default:
					// leave pgup/pgdown/up/down/etc. to list box
					return;
			}

			// Reached only by the cases that chose a command and break; the command is sent to the
			// next target in the 2K command group.
			handled = true;
			var commandGroup2K = VsMenus.guidStandardCommandSet2K;
			nextTarget.Exec(ref commandGroup2K, (uint)command, 0, IntPtr.Zero, IntPtr.Zero);
		}
		/// <summary>
		/// Returns the text typed since the completion session has started.
		/// </summary>
		public string GetTypedText()
		{
			// Returns the empty string when the caret is still at the start point; otherwise
			// returns the view text from the start point to the caret.
			int l, c;
			ErrorHandler.ThrowOnFailure(view.GetCaretPos(out l, out c));
			if (l == startLine && c == startColumn)
				return "";
			string result;
			ErrorHandler.ThrowOnFailure(view.GetTextStream(startLine, startColumn, l, c, out result));
			return result;
		}

		/// <summary>
		/// Re-runs the search if needed and reports whether the suggestion list box should be updated.
		/// </summary>
		public void UpdateState(CompletionListBase.CompletionResult.CompletionRequest request, bool initialized, out bool changed, out int availableMask, out int selection, out bool exactMatch)
		{
			GetTypedText();

			// On the first call the kind filter comes from the saved kind mask rather than the
			// buttons, since the buttons do not exist yet.
			if (!initialized)
				request.TypeMask = savedSelection;

			// A mask of 0 becomes -1, with all bits set.
			if (request.TypeMask == 0)
				request.TypeMask = -1;

			// Searches again only when no filtered result exists yet or the request differs from
			// the filter that produced the current result.
			if (currentResult.Items == null || !currentResult.Filter.Equals(request))
			{
				currentResult = completionList.SearchCompletionSet(request);
			}

			changed = false;
			// Reports a change when either result has no items, the counts differ, or any item at
			// the same position differs.
			if (currentResult.Items == null || previousResult.Items == null || currentResult.Items.Count != previousResult.Items.Count)
			{
				changed = true;
			}
			else
			{
				for (int i = 0; i < currentResult.Items.Count; i++)
				{
					if (!previousResult.Items[i].Equals(currentResult.Items[i]))
					{
						changed = true;
						break;
					}
				}
			}

			availableMask = currentResult.MatchedMask;
			previousResult = currentResult;
			// BestIndex is range-checked; an invalid value gives selection -1 and no exact match.
			if (currentResult.Items == null || currentResult.BestIndex < 0 || currentResult.BestIndex >= currentResult.Items.Count)
			{
				selection = -1;
				exactMatch = false;
			}
			else
			{
				selection = currentResult.BestIndex;
				exactMatch = !currentResult.IsPartialMatch;
			}

		}

		/// <summary>
		/// Returns the list's DefaultIndex, not the position selected in the list box.
		/// </summary>
		public int SelectedIndex
		{
			get
			{
				return completionList.DefaultIndex;
			}
		}

		/// <summary>
		/// Supplies the display data for filtered position `position` by first mapping it to the
		/// underlying index.
		/// </summary>
		public void FillItemInfo(int position, ref int imageIndex, ref string text, ref bool bold, ref Image image)
		{
			var index = MapIndex(position);
			text = completionList.GetItemDescription(index);
			imageIndex = completionList.GetItemImageIndex(index);
			bold = !completionList.IsInherited(index);
			image = completionList.GetImage(index);
		}


		/// <summary>
		/// Returns the cached entry only when it was built with the same `complete` flag; otherwise
		/// it builds a new entry and overwrites the cached one.
		/// </summary>
		public CompletionItemInfo GetItemDescription(int index, bool complete)
		{
			lock (itemInfoCache)
			{
				CompletionItemInfo cached;
				if (itemInfoCache.TryGetValue(index, out cached))
				{
					if (cached.Complete == complete)
						return cached;
				}
			}

			// Built outside the lock, so two threads can build the same entry; whichever stores it
			// last is kept.
			var info = new CompletionItemInfo();
			info.Complete = complete;
			info.Description = completionList.GetCompletionEntry(index, complete, out info.Header, out info.Footer, out info.LinkHandler);

			lock (itemInfoCache)
				itemInfoCache[index] = info;
			return info;
		}
		/// <summary>
		/// Offers a typed character to the completion set as a commit. On success, or for Tab, CR
		/// or LF, it inserts the returned completion text and marks the session committed. Once
		/// committed, close is always true.
		/// </summary>
		internal void CommitChar(char ch, int selection, bool tentativeSelection, out bool close, out bool appendNewline)
		{
			var handled = false;
			appendNewline = false;

			try
			{
				if (ch != '\b')
				{
					string typedText = GetTypedText();
					string completion;
					// The commit flag is 0 when nothing is selected or the selection is only
					// tentative, and 1 otherwise; a selection of -1 maps to -1.
					var result = completionSet.OnCommit(typedText, MapIndex(selection), selection == -1 || tentativeSelection ? 0 : 1, (ushort)ch, out completion);
					bool isCommitChar = ch == '\t' || ch == '\r' || ch == '\n';

					// Tab, CR and LF count as commits even when OnCommit fails.
					if (result == VSConstants.S_OK || isCommitChar)
					{
						this.committed = true;

						if (!string.IsNullOrEmpty(completion))
							completionList.InsertCompletion(view, completion, false, false);

						// A tentative selection committed with Enter still needs its newline;
						// appendNewline tells the caller to send it after hiding the form.
						if (tentativeSelection && (ch == '\r' || ch == '\n'))
						{
							appendNewline = true;
							handled = true;
						}
						else
							handled = isCommitChar;
					}
				}
				close = false;
				if (!handled)
				{
					SendSynthesizedChar(ch, ref close);
				}
				// Any other committing character, such as '(' , is not handled above, so it is
				// still typed into the view before the list closes.
				if (this.committed)
					close = true;
			}
			catch (Exception ex)
			{
				// A failure is logged and the list stays open.
				completionList.Logger.LogException(ex, "while trying to handle character event in the completion form");
				close = false;
			}
		}

		/// <summary>
		/// Writes the toolbar states to the engine settings and saves them, then dismisses the
		/// completion set unless Dispose already did.
		/// </summary>
		internal void SavePreferences(bool nonInheritedFirst, bool typeMatchFirst, bool filterByName, bool showInaccessible)
		{
			var engine = completionList.LanguageService;
			completionList.SelectedIndex = savedSelection;
			engine.Settings.CodeCompletion.Preferences.PrioritizeNonInherited = nonInheritedFirst;
			engine.Settings.CodeCompletion.Preferences.PrioritizeTypeMatch = typeMatchFirst;
			engine.Settings.CodeCompletion.Preferences.FilterByName = filterByName;
			engine.Settings.CodeCompletion.Preferences.HideInaccessibleEntries = !showInaccessible;
			engine.Settings.Save();
			if (!dismissed)
			{
				dismissed = true;
				if (committed && completionSet is IVsCompletionSetEx)
					(completionSet as IVsCompletionSetEx).OnCommitComplete();
				completionSet.Dismiss();
			}

		}

		/// <summary>
		/// Logs the time from the completion set's timestamp to now, for C++ completion sets only.
		/// </summary>
		internal void ReportLatency()
		{
			if (!completionList.Logger.IsEnabled && completionList is CppCompletionSet)
				completionList.Logger.InfoFormat("Total code completion latency: {0} msec", new object[] { (int)(DateTime.Now - (completionList as CppCompletionSet).Timestamp).TotalMilliseconds });
		}

		/// <summary>
		/// Groups items by text length so the longest ones can be listed without sorting. Lengths
		/// of 1000 and above share the top bucket.
		/// </summary>
		class LengthBuckets
		{
			const int MaxLength = 1000;
			public class BucketNode
			{
				public int Length;
				public int Index;
				public BucketNode Next;
			}
			BucketNode[] buckets = new BucketNode[MaxLength + 1];
			public void Add(int index, int length)
			{
				var bucket = Math.Min(length, MaxLength);
				// Prepends the new node, so within one bucket the most recently added node comes
				// first.
				this.buckets[bucket] = new BucketNode { Length = length, Index = index, Next = this.buckets[bucket] };
			}
			public IEnumerable<BucketNode> Enumerate(int limit)
			{
				int count = 0;
				// Walks from the longest bucket down to length 1, so items of length 0 are never
				// returned. The limit is ignored in the top bucket, so every item in it is
				// returned.
				for (int length = MaxLength; length > 0; length--)
				{
					for (var node = this.buckets[length]; node != null; node = node.Next)
					{
						yield return node;
						if (++count >= limit && length != MaxLength)
							yield break;
					}
				}
			}
		}
		/// <summary>
		/// Complete records which variant of the entry the fields were built for, so the cache can
		/// tell the two apart.
		/// </summary>
		public struct CompletionItemInfo
		{
			public string Description;
			public string Header;
			public string Footer;
			public EventHandler LinkHandler;
			public bool Complete;
		}
	}

	/// <summary>
	/// Adds one extended window style bit to the base creation parameters.
	/// </summary>
	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams retValue = base.CreateParams;
			retValue.ExStyle |= 0x00000080;
			return retValue;
		}
	}

	/// <summary>
	/// Guards descriptionThread and descriptionRequested.
	/// </summary>
	private object syncRoot = new object();

	const string ScrollbarThemeModeProperty = "VisualStudio.ScrollbarThemeMode";

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// Sets the scrollbar theme property on the new window handle with the value 1.
		SetProp(base.Handle, ScrollbarThemeModeProperty, (System.IntPtr)(1));

		// ShowCompletion only refreshes when a handle already exists, so the first refresh happens
		// here.
		this.RefreshList();
	}

	bool kindButtonsCreated;
	/// <summary>
	/// Draws the caret overlay at the caret's screen position, with the line height as its height.
	/// </summary>
	private void UpdateCaretMarker()
	{
		var currentSession = session;
		if (caretPositioner == null || currentSession == null)
			return;
		var location = GetCaretScreenLocation(currentSession.ViewHandle);
		caretPositioner.Show(location.X, location.Y, currentSession.AnchorOffset);
	}

	/// <summary>
	/// Applies only the theme colors that are set. The warning and error underline colors become
	/// the list's selection and selected-text colors, and the information underline color becomes
	/// the popup border.
	/// </summary>
	public void ApplyTheme(ThemeColors theme)
	{
		if (theme.Font != null)
		{
			this.Font = theme.Font;
			descriptionPopup.Font = theme.Font;
		}
		if (theme.WarningUnderlineColor != Color.Empty)
			suggestionListControl1.SelectionColor = theme.WarningUnderlineColor;
		if (theme.ErrorUnderlineColor != Color.Empty)
			suggestionListControl1.SelectedTextColor = theme.ErrorUnderlineColor;
		if (theme.ToolWindowBackground != Color.Empty)
			this.BackColor = tsNormalCodeBar.BackColor = theme.ToolWindowBackground;
		if (theme.ToolWindowText != Color.Empty)
			this.ForeColor = theme.ToolWindowText;
		if (theme.ControlBackground != Color.Empty)
			descriptionPopup.BackColor = theme.ControlBackground;
		if (theme.WindowText != Color.Empty)
			descriptionPopup.ForeColor = theme.WindowText;
		if (theme.LinkTextForeground != Color.Empty)
			descriptionPopup.LinkColor = theme.LinkTextForeground;
		if (theme.InformationUnderlineColor != Color.Empty)
			descriptionPopup.BorderColor = theme.InformationUnderlineColor;
	}

	/// <summary>
	/// Starts a new completion: it sets the F1 button's label for this list, creates the session,
	/// refreshes if possible and shows the form. It returns the new session.
	/// </summary>
	public CompletionSessionBase ShowCompletion(IVsTextView view, IVsCompletionSet completionSet, Point location, int lineHeight, CompletionListBase completionList, ImageList images, CompletionListBase.CompletionResult result, int startLine, int startColumn)
	{
		if (completionList is CppCompletionSet && (completionList as CppCompletionSet).IsObjectMember)
			tsbtnNonInheritedFirst.Text = "Show local variables first (F1)";
		else
			tsbtnNonInheritedFirst.Text = "Show non-inherited members first (F1)";

		var newSession = session = new CompletionSession(view, completionSet, location, lineHeight, completionList, images, result, startLine, startColumn);
		if (IsHandleCreated)
			RefreshList();
		Show();
		return newSession;
	}

	readonly int standardButtonCount;
	public bool PrioritizeNonInherited
	{
		get
		{
			return tsbtnNonInheritedFirst.Checked;
		}
		set
		{
			tsbtnNonInheritedFirst.Checked = value;
		}
	}

	public bool PrioritizeTypeMatch
	{
		get
		{
			return tsbtnCompatibleFirst.Checked;
		}
		set
		{
			tsbtnCompatibleFirst.Checked = value;
		}
	}
	public bool FilterByName
	{
		get
		{
			return tsbtnFilter.Checked;
		}
		set
		{
			tsbtnFilter.Checked = value;
		}
	}
	public bool ShowInaccessibleEntries
	{
		get
		{
			return tsbtnShowInaccessible.Checked;
		}
		set
		{
			tsbtnShowInaccessible.Checked = value;
		}
	}

	/// <summary>
	/// Assumes every toolbar item is as wide as the filter button; for example, 9 items of 23
	/// pixels give 207.
	/// </summary>
	private int ToolbarButtonsWidth
	{
		get
		{
			return tsNormalCodeBar.Items.Count * tsbtnFilter.Width;
		}
	}
	int lastAvailableMask = 0;
	/// <summary>
	/// Sizes and moves the form to the placement the session computes, using the toolbar width as
	/// the minimum width. Properties are only set when they differ from the current values.
	/// </summary>
	private void UpdatePlacement()
	{
		var currentSession = session; //Save the current session state

		if (currentSession == null)
			return;

		if (!this.IsHandleCreated)
			this.CreateHandle();

		Rectangle placement = currentSession.ComputePlacement(this.DisplayRectangle, suggestionListControl1, ToolbarButtonsWidth, tsNormalCodeBar.Height);

		if (this.Left != placement.X)
			this.Left = placement.X;
		if (this.Top != placement.Y)
			this.Top = placement.Y;
		if (this.Width != placement.Width || this.formWidth != placement.Width)
			this.Width = this.formWidth = placement.Width;
		if (this.Height != placement.Height)
			this.Height = placement.Height;
		// Keeps the description popup beside the form after a move or resize.
		descriptionPopup.PositionAndShow(this.Left, this.Right, descriptionPopup.Top, false);
	}
	List<ToolStripButton> kindButtons = new List<ToolStripButton>();

	/// <summary>
	/// Runs one update: typed text, search and filter, kind buttons, placement and selection. It
	/// returns the typed text, or the empty string when there is no session.
	/// </summary>
	private string RefreshList()
	{
		var currentSession = session; //Save the current session state
		if (currentSession == null)
			return "";

		string typedText = currentSession.GetTypedText();

		var request = new CompletionListBase.CompletionResult.CompletionRequest(typedText, tsbtnFilter.Checked, !tsbtnShowInaccessible.Checked, tsbtnNonInheritedFirst.Checked, tsbtnCompatibleFirst.Checked, KindFilterMask);
		bool changed;
		// kindButtonsCreated is false only before the first rebuild, which tells UpdateState to
		// take the kind filter from the saved mask.
		currentSession.UpdateState(request, kindButtonsCreated, out changed, out int availableMask, out int selection, out bool exactMatch);
		// Rebuilds the kind buttons when the set of kinds present in the results changes.
		// Disposing an old button also frees its function-key slot.
		if (availableMask != lastAvailableMask || !kindButtonsCreated)
		{
			foreach (var oldButton in kindButtons)
				oldButton.Dispose();
			kindButtons.Clear();

			int buttonIndex = 0;
			for (int count = currentSession.SelectedIndex, kind = 0; kind < count; kind++)
			{
				// Creates one button for each kind whose bit is set in the available mask.
				if ((availableMask & (1 << kind)) != 0)
				{
					CppCompletionSet.GetKindDetails(kind, out var imageIndex, out var kindName);
					ToolStripButton button = new ToolStripButton(
					imageIndex == -1 ? null : currentSession.Images.Images[imageIndex])
					{
						Text = "Show " + kindName,
						DisplayStyle = ToolStripItemDisplayStyle.Image,
						CheckOnClick = true,
						ImageAlign = ContentAlignment.MiddleCenter,
						Size = this.tsbtnFilter.Size,
						Tag = kind
					};
					// The saved state is applied before the CheckedChanged handler is attached, so
					// a pre-checked button does not trigger a nested RefreshList.
					if ((currentSession.savedSelection & (1 << kind)) != 0)
						button.Checked = true;
					// Kind buttons take the function keys after the standard buttons: with four
					// standard buttons they get F5 to F12. Any button beyond the eighth gets no
					// key.
					AssignFunctionKey(this.standardButtonCount + (buttonIndex++), button);
					button.CheckedChanged += OnKindButtonCheckedChanged;
					tsNormalCodeBar.Items.Add(button);
					kindButtons.Add(button);

				}
			}


			lastAvailableMask = availableMask;
			// New buttons change the toolbar, so placement and the window region must be
			// recomputed.
			changed = true;
			kindButtonsCreated = true;
		}

		if (changed)
		{
			UpdatePlacement();
			OnResize(null);
		}

		// The caret marker is repositioned on every refresh, after the selection is updated.
		suggestionListControl1.SelectItem(selection, exactMatch);
		UpdateCaretMarker();

		return typedText;
	}

	/// <summary>
	/// Builds the kind filter from the buttons. With no kind checked it returns -1, allowing every
	/// kind. Otherwise it clears the bits of the unchecked kinds: with buttons for kinds 0, 2 and 3
	/// and only kind 2 checked, the unchecked mask is 9 and the result is ~9.
	/// </summary>
	private int KindFilterMask
	{
		get
		{
			int checkedMask = 0, uncheckedMask = 0;
			foreach (var button in kindButtons)
			{
				if (button.Tag is int)
				{
					var bit = (1 << (int)button.Tag);
					if (button.Checked)
						checkedMask |= bit;
					else
						uncheckedMask |= bit;
				}
			}
			if (checkedMask == 0)
				return -1;
			return ~uncheckedMask;
		}
	}

	/// <summary>
	/// Mirrors the clicked button into the session's saved kind mask, then refreshes the list.
	/// </summary>
	void OnKindButtonCheckedChanged(object sender, EventArgs e)
	{
		try
		{
			var currentSession = session; //Save the current session state
			if (currentSession == null)
				return;

			var bit = 1 << (int)(sender as ToolStripButton).Tag;
			if ((sender as ToolStripButton).Checked)
				currentSession.savedSelection |= bit;
			else
				currentSession.savedSelection &= ~bit;
		}
		catch
		{
		}
		// Runs even if updating the mask threw, such as for a sender whose Tag is not an int.
		RefreshList();
	}

	private void OnQueryItemInfo(int index, ref int imageIndex, ref string text, ref bool bold, ref Image image)
	{
		var currentSession = session; //Save the current session state

		if (currentSession == null)
			return;

		currentSession.FillItemInfo(index, ref imageIndex, ref text, ref bold, ref image);
	}


	/// <summary>
	/// Runs on the UI thread. It discards a description whose item is no longer the selected one,
	/// since the selection may have moved while the description was being built.
	/// </summary>
	void ShowDescription(int index, CompletionSession.CompletionItemInfo info)
	{
		try
		{
			if (suggestionListControl1.SelectedIndex == -1 || index != (session?.MapIndex(suggestionListControl1.SelectedIndex) ?? -1))
				return;

			if (string.IsNullOrEmpty(info.Description))
				descriptionPopup.HideHint();
			else
			{
				var location = new Point(Right + 1, Top + suggestionListControl1.GetSelectedOffset());
				// The header, footer and link handler are passed only when both the header and the
				// footer exist.
				if (info.Header == null || info.Footer == null)
					descriptionPopup.ShowHint(location, Left, info.Description, null, null, null);
				else
					descriptionPopup.ShowHint(location, Left, info.Description, info.Header, info.Footer, info.LinkHandler);
			}
		}
		catch { }

	}

	/// <summary>
	/// A double-click commits the selection as if Enter had been typed.
	/// </summary>
	private void OnListDoubleClick(object sender, EventArgs e)
	{
		this.ProcessDialogChar('\r');
	}

	/// <summary>
	/// At most one description thread runs at a time; the thread sets this back to null under
	/// syncRoot when it exits.
	/// </summary>
	Thread descriptionThread;

	bool descriptionRequested;

	/// <summary>
	/// On a background thread, it reads the selection on the UI thread and hides the old hint,
	/// builds the description off the UI thread, then posts it back. It keeps looping while new
	/// requests arrive.
	/// </summary>
	private void UpdateDescriptionLoop()
	{
		while (true)
		{
			try
			{
				var currentSession = session;
				if (currentSession != null)
				{
					int index = -1;
					// Invoke blocks until the UI thread has read the selection, so index is set
					// before it is checked below.
					base.Invoke(new ThreadStart(() =>
					{
						try
						{
							var selection = suggestionListControl1.SelectedIndex;
							if (selection == -1)
								index = -1;
							else
								index = currentSession.MapIndex(selection);
							descriptionPopup.HideHint();
						}
						catch { }
					}));
					if (index != -1)
					{
						var info = currentSession.GetItemDescription(index, true);
						// BeginInvoke does not wait, so the next pass can start while the hint is
						// still being shown.
						this.BeginInvoke(new ThreadStart(() => this.ShowDescription(index, info)));
					}
				}
			}
			catch { }

			// The request flag is checked and the thread slot cleared under the same lock, so a
			// request arriving after this point starts a new thread. The request that started this
			// thread is still pending at the first check, so each thread makes at least two
			// passes.
			lock (syncRoot)
			{
				if (descriptionRequested)
				{
					descriptionRequested = false;
					continue;
				}
				descriptionThread = null;
				break;
			}
		}
	}

	readonly CppEngine2 engine;
	/// <summary>
	/// Records that the description is out of date and starts the worker if none is running.
	/// </summary>
	private void RequestDescriptionUpdate(object sender, EventArgs e)
	{
		lock (syncRoot)
		{
			if (descriptionThread == null)
			{
				descriptionThread = new Thread(UpdateDescriptionLoop);
				descriptionThread.Start();
			}
			descriptionRequested = true;
		}
	}

	/// <summary>
	/// Links a button to F(index+1) and adds the key to its label; an index outside 0..11 leaves
	/// the button without a key.
	/// </summary>
	private void AssignFunctionKey(int index, ToolStripButton button)
	{
		if (index < 0 || index >= this.functionKeyButtons.Length)
			return;

		functionKeyButtons[index] = button;
		button.Text += " (F" + (index + 1) + ")";

		// Clears the slot only if it still holds this button, so a newer button that took the slot
		// keeps it.
		button.Disposed += delegate
		{
			if (functionKeyButtons[index] == button)
				functionKeyButtons[index] = null;
		};
	}

	/// <summary>
	/// Each character goes to the session as a possible commit. Returning true keeps it from normal
	/// dialog handling.
	/// </summary>
	protected override bool ProcessDialogChar(char charCode)
	{
		var currentSession = session; //Save the current session state
		if (currentSession == null)
			return true;

		currentSession.CommitChar(charCode, suggestionListControl1.SelectedIndex, suggestionListControl1.IsKeyboardSelection, out bool close, out bool appendNewline);
		if (close)
		{
			// Hiding sets the session to null and dismisses the completion set, so the local copy
			// is used afterward.
			this.Hide();

			// Sent after hiding so the newline goes into the editor with the list closed.
			if (appendNewline)
				currentSession.SendSynthesizedChar('\n', ref close); //Write the newline here while the window is closed
		}
		else
		{
			this.RefreshList();
		}
		return true;
	}


	/// <summary>
	/// F1–F12 toggle the button in that slot and are always consumed, even when the slot is empty.
	/// Other keys go to the session, and an unhandled result leaves them to the list box.
	/// </summary>
	protected override bool ProcessDialogKey(Keys keyData)
	{
		if ((keyData >= Keys.F1) && (keyData <= Keys.F12))
		{
			int index = keyData - Keys.F1;
			if (index < this.functionKeyButtons.Length)
			{
				var button = this.functionKeyButtons[index];
				if (button != null)
					button.Checked = !button.Checked;
			}
			return true;
		}

		var currentSession = session; //Save the current session state
		if (currentSession == null)
			return true;

		currentSession.HandleNavigationKey(keyData, out bool handled, out bool close, out bool caretMoved);
		if (close)
			Hide(); // hide in either case
		else if (caretMoved)
		{
			UpdateCaretMarker();
		}

		return handled;
	}
	/// <summary>
	/// Hides the form when deactivated.
	/// </summary>
	protected override void OnDeactivate(EventArgs e)
	{
		base.OnDeactivate(e);
		base.Hide();
	}
	/// <summary>
	/// Disposes the caret overlay and the description popup once, nulling each so a second close
	/// does nothing.
	/// </summary>
	protected override void OnClosed(EventArgs e)
	{
		if (caretPositioner != null)
		{
			caretPositioner.Dispose();
			caretPositioner = null;
		}

		if (descriptionPopup != null)
		{
			descriptionPopup.Dispose();
			descriptionPopup = null;
		}

		base.OnClosed(e);
	}

	/// <summary>
	/// Builds the toolbar and list. The filter button starts checked, and the suggest-as-you-type
	/// button has no CheckOnClick, so its click handler toggles it.
	/// </summary>
	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		var resources = new System.ComponentModel.ComponentResourceManager(typeof(SmartSuggestionListForm));
		this.tsNormalCodeBar = new System.Windows.Forms.ToolStrip();
		this.tsbtnSuggestAsYouType = new System.Windows.Forms.ToolStripButton();
		this.tsbtnNonInheritedFirst = new System.Windows.Forms.ToolStripButton();
		this.tsbtnCompatibleFirst = new System.Windows.Forms.ToolStripButton();
		this.tsbtnFilter = new System.Windows.Forms.ToolStripButton();
		this.tsbtnShowInaccessible = new System.Windows.Forms.ToolStripButton();
		this.timer1 = new System.Windows.Forms.Timer(this.components);
		this.suggestionListControl1 = new SuggestionListControl();
		this.tsNormalCodeBar.SuspendLayout();
		this.SuspendLayout();
		// 
		// tsNormalCodeBar
		// 
		this.tsNormalCodeBar.Dock = DockStyle.Bottom;
		this.tsNormalCodeBar.Items.AddRange(new ToolStripItem[]{
            this.tsbtnSuggestAsYouType,
            this.tsbtnNonInheritedFirst,
            this.tsbtnCompatibleFirst,
            this.tsbtnFilter,
            this.tsbtnShowInaccessible});
		this.tsNormalCodeBar.LayoutStyle = ToolStripLayoutStyle.Flow;
		this.tsNormalCodeBar.Location = new Point(0, 246);
		this.tsNormalCodeBar.Name = "tsNormalCodeBar";
		this.tsNormalCodeBar.RenderMode = ToolStripRenderMode.System;
		this.tsNormalCodeBar.Size = new Size(395, 23);
		this.tsNormalCodeBar.TabIndex = 1;
		this.tsNormalCodeBar.Text = "toolStrip1";
		// 
		// tsbtnSuggestAsYouType
		// 
		this.tsbtnSuggestAsYouType.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbtnSuggestAsYouType.Image = (Image)resources.GetObject("tsbtnSuggestAsYouType.Image");
		this.tsbtnSuggestAsYouType.ImageTransparentColor = Color.Magenta;
		this.tsbtnSuggestAsYouType.Name = "tsbtnSuggestAsYouType";
		this.tsbtnSuggestAsYouType.Size = new Size(23, 20);
		this.tsbtnSuggestAsYouType.Text = "Suggest names as you type them";
		this.tsbtnSuggestAsYouType.Click += new EventHandler(this.OnSuggestAsYouTypeClick);
		// 
		// tsbtnNonInheritedFirst
		// 
		this.tsbtnNonInheritedFirst.CheckOnClick = true;
		this.tsbtnNonInheritedFirst.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbtnNonInheritedFirst.Image = (Image)resources.GetObject("tsbtnNonInheritedFirst.Image");
		this.tsbtnNonInheritedFirst.ImageTransparentColor = Color.Magenta;
		this.tsbtnNonInheritedFirst.Name = "tsbtnNonInheritedFirst";
		this.tsbtnNonInheritedFirst.Size = new Size(23, 20);
		this.tsbtnNonInheritedFirst.Text = "Show non-inherited members first";
		this.tsbtnNonInheritedFirst.CheckedChanged += this.OnOptionChanged;
		// 
		// tsbtnCompatibleFirst
		// 
		this.tsbtnCompatibleFirst.CheckOnClick = true;
		this.tsbtnCompatibleFirst.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbtnCompatibleFirst.Image = (Image)resources.GetObject("tsbtnCompatibleFirst.Image");
		this.tsbtnCompatibleFirst.ImageTransparentColor = Color.Magenta;
		this.tsbtnCompatibleFirst.Name = "tsbtnCompatibleFirst";
		this.tsbtnCompatibleFirst.Size = new Size(23, 20);
		this.tsbtnCompatibleFirst.Text = "Show members with compatible types first";
		this.tsbtnCompatibleFirst.CheckedChanged += this.OnOptionChanged;
		// 
		// tsbtnFilter
		// 
		this.tsbtnFilter.Checked = true;
		this.tsbtnFilter.CheckOnClick = true;
		this.tsbtnFilter.CheckState = CheckState.Checked;
		this.tsbtnFilter.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbtnFilter.Image = (Image)resources.GetObject("tsbtnFilter.Image");
		this.tsbtnFilter.ImageTransparentColor = Color.Magenta;
		this.tsbtnFilter.Name = "tsbtnFilter";
		this.tsbtnFilter.Size = new Size(23, 20);
		this.tsbtnFilter.Text = "Filter suggestions based on typed text";
		this.tsbtnFilter.CheckedChanged += this.OnOptionChanged;
		// 
		// tsbtnShowInaccessible
		// 
		this.tsbtnShowInaccessible.CheckOnClick = true;
		this.tsbtnShowInaccessible.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbtnShowInaccessible.Image = (Image)resources.GetObject("tsbtnShowInaccessible.Image");
		this.tsbtnShowInaccessible.ImageTransparentColor = Color.Magenta;
		this.tsbtnShowInaccessible.Name = "tsbtnShowInaccessible";
		this.tsbtnShowInaccessible.Size = new Size(23, 20);
		this.tsbtnShowInaccessible.Text = "Show inaccessible members";
		this.tsbtnShowInaccessible.CheckedChanged += this.OnOptionChanged;
		// 
		// suggestionListControl1
		// 
		this.suggestionListControl1.Dock = DockStyle.Fill;
		this.suggestionListControl1.Location = new Point(0, 0);
		this.suggestionListControl1.Name = "suggestionListControl1";
		this.suggestionListControl1.Size = new Size(395, 246);
		this.suggestionListControl1.TabIndex = 0;
		this.suggestionListControl1.TabStop = false;
		this.suggestionListControl1.ItemDataRequested += new SuggestionListControl.ItemDataRequestHandler(OnQueryItemInfo);
		this.suggestionListControl1.SelectionChanged += new EventHandler(this.RequestDescriptionUpdate);
		this.suggestionListControl1.DoubleClick += new EventHandler(this.OnListDoubleClick);
		// 
		// SmartSuggestionListForm
		// 
		this.AutoScaleDimensions = new SizeF(6f, 13f);
		this.ClientSize = new Size(395, 269);
		this.Controls.Add(this.suggestionListControl1);
		this.Controls.Add(this.tsNormalCodeBar);
		this.FormBorderStyle = FormBorderStyle.None;
		this.KeyPreview = true;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "SmartSuggestionListForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.Manual;
		this.Text = "SmartSuggestionListForm";

		this.tsNormalCodeBar.ResumeLayout(false);
		this.tsNormalCodeBar.PerformLayout();

		this.ResumeLayout(false);
		this.PerformLayout();

	}
	/// <summary>
	/// Builds the controls, then gives F1–F4 to the four standard option buttons.
	/// standardButtonCount records how many keys they took.
	/// </summary>
	public SmartSuggestionListForm(CppEngine2 engine)
	{
		InitializeComponent();
		this.engine = engine;
		descriptionPopup = new DescriptionPopup();

		int index = 0;
		var buttons = new ToolStripButton[] { tsbtnNonInheritedFirst, tsbtnCompatibleFirst, tsbtnFilter, tsbtnShowInaccessible };
		for (int i = 0; i < buttons.Length; i++)
			AssignFunctionKey(index++, buttons[i]);
		standardButtonCount = index;
	}
	private IContainer components;
	SuggestionListControl suggestionListControl1;
	System.Windows.Forms.ToolStrip tsNormalCodeBar;
	System.Windows.Forms.ToolStripButton tsbtnSuggestAsYouType;
	System.Windows.Forms.ToolStripButton tsbtnCompatibleFirst;
	System.Windows.Forms.Timer timer1;
	System.Windows.Forms.ToolStripButton tsbtnShowInaccessible;
	System.Windows.Forms.ToolStripButton tsbtnFilter;
	System.Windows.Forms.ToolStripButton tsbtnNonInheritedFirst;
	/// <summary>
	/// Toggles the button and writes the new state to the engine setting, then saves it.
	/// </summary>
	private void OnSuggestAsYouTypeClick(object sender, EventArgs e)
	{
		engine.Settings.CodeCompletion.SuggestNamesWhileTyping =
			tsbtnSuggestAsYouType.Checked = !tsbtnSuggestAsYouType.Checked;
		engine.Settings.Save();
	}
	/// <summary>
	/// Skipped before a handle exists; OnHandleCreated does the first refresh.
	/// </summary>
	private void OnOptionChanged(object sender, EventArgs e)
	{
		if (IsHandleCreated)
			this.RefreshList();
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
	/// <summary>
	/// The active session, or null while hidden. Each handler copies it to a local because hiding
	/// the form sets it to null.
	/// </summary>
	CompletionSession session;
	/// <summary>
	/// Restores the last computed width, syncs the suggest-as-you-type button from settings,
	/// focuses the list, and starts a description fetch.
	/// </summary>
	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);

		this.Width = formWidth;
		tsbtnSuggestAsYouType.Checked = (engine.Settings.CodeCompletion.SuggestNamesWhileTyping);
		suggestionListControl1.Focus();

		RequestDescriptionUpdate(null, null);
		UpdateCaretMarker();
	}
	/// <summary>
	/// Clips the window region so the toolbar row ends after the last button: with a width of 400
	/// and 207 pixels of buttons, the strip from x 207 to 400 is cut away.
	/// </summary>
	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		if (IsHandleCreated)
		{
			var buttonsWidth = ToolbarButtonsWidth;
			var bar = tsNormalCodeBar;
			var region = new Region(new Rectangle(0, 0, this.Width, this.Height));
			region.Exclude(new Rectangle(buttonsWidth, bar.Top, this.Width - buttonsWidth, bar.Height));
			Region = region;
		}
	}

	/// <summary>
	/// On hide, the session field is cleared before preferences are saved, so handlers that run
	/// meanwhile see no session. The overlay and the popup are then hidden.
	/// </summary>
	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);

		var currentSession = session; //Save the current session state

		if (!Visible)
		{
			session = null;

			if (currentSession != null)
				currentSession.SavePreferences(PrioritizeNonInherited, PrioritizeTypeMatch, FilterByName, ShowInaccessibleEntries);

			caretPositioner.Hide();
			descriptionPopup.HideHint();
		}
		else
		{
			if (currentSession != null)
				currentSession.ReportLatency();
		}
	}
}
