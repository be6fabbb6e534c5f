/*
 * Shows a window of target memory as three linked columns: addresses, formatted items and text,
 * and lets the user edit it. A private ContentController keeps a byte cache that it fills with
 * asynchronous reads through an IBackgroundMemoryAccessor. Whenever the cache, the viewport or the
 * format changes, the controller raises HexLinesUpdated, and the control rebuilds a BlockDocument
 * for each of the three editors. RecomputeLayout works out rows and items per row from the
 * control's size and passes them to the controller through SetViewportSize, which starts a new
 * read. Caret managers convert between editor line/column coordinates and memory addresses, and
 * edit managers turn typed keys into synchronous writes followed by a background refresh that
 * marks changed bytes. A reentrancy counter keeps the StartAddress dependency property and the
 * controller's StartOffset in step.
 */
using LanguageServiceInterfaces;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlviVia
{
    public partial class MemoryEditorControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Hover state sampled by the popup timer. The annotation popup opens only after the
        /// annotation under the pointer and the pointer position have both stayed the same for more
        /// than 300 ms.
        /// </summary>
        AnnotatedMemoryRegion _LastActiveAnnotation;
        Point _LastMousePosition;
        DateTime _LastAnnotationChangeTime;

        /// <summary>
        /// Polls every 100 ms for as long as the control exists. The tick handler does nothing
        /// while the control is hidden.
        /// </summary>
        DispatcherTimer _AnnotationPopupTimer;

        /// <summary>
        /// The change callback sends every new value to OnStartAddressChanged, which copies it into
        /// the controller unless the controller itself caused the change.
        /// </summary>
        public static readonly DependencyProperty StartAddressProperty = DependencyProperty.Register("StartAddress", typeof(ulong), typeof(MemoryEditorControl), new PropertyMetadata(new ulong(),
            delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) { (d as MemoryEditorControl).OnStartAddressChanged(e); }));

        /// <summary>
        /// Nonzero while one side of the StartAddress/StartOffset pair is updating the other.
        /// Without it, the change notification raised by the second side would be written back to
        /// the first.
        /// </summary>
        int _StartAddressSyncInProgress = 0;


        /// <summary>
        /// Because this default is a reference object in the property metadata, every control that
        /// never sets VisualSettings uses the same instance.
        /// </summary>
        public static readonly DependencyProperty VisualSettingsProperty = DependencyProperty.Register("VisualSettings", typeof(MemoryVisualSettings), typeof(MemoryEditorControl), new PropertyMetadata(new MemoryVisualSettings()
        {
            Font = new Typeface(@"Consolas"),
            Address = new ColorPair() { Foreground = Brushes.Black, Background = Brushes.White },
            Data = new ColorPair() { Foreground = Brushes.Black, Background = Brushes.White },
            ChangedData = new ColorPair() { Foreground = Brushes.Red, Background = Brushes.White },
            UnreadableData = new ColorPair() { Foreground = Brushes.Red, Background = Brushes.Yellow },
        }));

        /// <summary>
        /// Owns the cache, the viewport geometry and the in-flight read. It is created once in the
        /// constructor, and every caret and edit manager captures this same instance.
        /// </summary>
        readonly ContentController _Controller;

        /// <summary>
        /// Stops RecomputeLayout from re-entering itself when the widths or viewport it sets raise
        /// size notifications that call it again.
        /// </summary>
        int _LayoutRecomputeInProgress = 0;

        /// <summary>
        /// Backing value for AddressSizeInBytes. It stays 0 until the setter runs, so the address
        /// column is sized for just "0x" while AddressMask keeps its initial all-ones value.
        /// </summary>
        int _AddressSizeInBytes;

        /// <summary>
        /// The controller and both edit managers capture the instance present when the constructor
        /// runs, so assigning a different wrapper later is not seen by them.
        /// </summary>
        public MemoryWindowFormatWrapper FormatWrapper { get; set; } = new MemoryWindowFormatWrapper();                                   



        /// <summary>
        /// 0 fits as many items as the width allows. A negative value -n rounds that count down to
        /// a multiple of n. A positive value fixes the item count. Any change re-runs the layout.
        /// </summary>
        public static readonly DependencyProperty VisibleColumnsProperty = DependencyProperty.Register("VisibleColumns", typeof(int), typeof(MemoryEditorControl), new PropertyMetadata(0,
            delegate(DependencyObject d, DependencyPropertyChangedEventArgs e) { (d as MemoryEditorControl).RecomputeLayout(); }));

        public MemoryEditorControl()
        {
            // Must run first so that edtHex, edtText and edtAddr exist before the managers below
            // are attached to them.
            InitializeComponent();

            // Built before the caret and edit managers because each of them keeps a reference to
            // it.
            _Controller = new ContentController(Dispatcher, FormatWrapper);          

            _Controller.HexLinesUpdated += _Controller_HexLinesUpdated;
            _Controller.StartOffsetChanged += _Controller_StartOffsetChanged;

            // The hex and text managers differ only in isHex, which switches how a column maps to
            // an item. The address column uses plain line/column positions.
            edtHex.CaretManager = new EditorCaretManager(_Controller, isHex: true);
            edtText.CaretManager = new EditorCaretManager(_Controller, isHex: false);
            edtAddr.CaretManager = new AddressCaretManager(_Controller);

            edtHex.EditManager = new HexEditManager(_Controller, FormatWrapper);
            edtText.EditManager = new TextEditManager(_Controller, FormatWrapper);

            // The hex and text columns show one caret and selection.
            var selection = new SharedSelectionManager();
            selection.CursorMoved += SharedSelectionManager_CursorMoved;
            edtHex.SelectionManager = edtText.SelectionManager = selection;

            // A format change can alter characters per item and item size, so the layout and the
            // controller's viewport are recomputed. The controller listens to the same event
            // separately to redraw.
            FormatWrapper.PropertyChanged += (s, e) =>
            {
                RecomputeLayout();
            };

            // Enabled from the start. The popup logic relies on several ticks in a row seeing the
            // same state.
            _AnnotationPopupTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(100), IsEnabled = true };
            _AnnotationPopupTimer.Tick += _AnnotationPopupTimer_Tick;
        }

        /// <summary>
        /// Hover-delay logic. A change in the annotation under the pointer or in the pointer
        /// position restarts the clock and returns at once. Only a later tick that sees both
        /// unchanged, with more than 300 ms elapsed and an annotation present, opens the popup. At
        /// 100 ms per tick, that is about three or four ticks after the pointer stops.
        /// </summary>
        private void _AnnotationPopupTimer_Tick(object sender, EventArgs e)
        {
            if (!IsVisible)
                return;

            try
            {
                // The hex column's annotation wins when both columns report one.
                AnnotatedMemoryRegion activeAnnotation = edtHex.ActiveAnnotatedRegion ?? (edtText.ActiveAnnotatedRegion);

                Point mousePos = Mouse.GetPosition(this);
                if (activeAnnotation != _LastActiveAnnotation || mousePos != _LastMousePosition)
                {
                    _LastMousePosition = mousePos;
                    _LastAnnotationChangeTime = DateTime.Now;
                    _LastActiveAnnotation = activeAnnotation;
                    return;
                }

                if ((DateTime.Now - _LastAnnotationChangeTime).TotalMilliseconds > 300 && _LastActiveAnnotation != null)
                {
                    // The popup shows the annotation through its DataContext, and GoToClick reads
                    // it back from there.
                    AnnotationPopup.DataContext = _LastActiveAnnotation;
                    AnnotationPopup.IsOpen = true;
                }
            }
            catch
            {
                //We may throw when debugged code. Just ignore the failure and try again later
            }

        }

        /// <summary>
        /// Mirrors a scroll or clamp made inside the controller into the StartAddress property. The
        /// guard makes OnStartAddressChanged skip writing the same value back to the controller.
        /// </summary>
        private void _Controller_StartOffsetChanged(object sender, EventArgs e)
        {
            if (_StartAddressSyncInProgress != 0)
                return;

            try
            {
                _StartAddressSyncInProgress++;
                // Goes through the StartAddress setter, so with a binding present the value is
                // written to the binding source rather than set directly.
                this.StartAddress = _Controller.StartOffset;
            }
            finally
            {
                _StartAddressSyncInProgress--;
            }

            // ScrollOffset is derived from StartOffset, so bound scroll bars are told to re-read
            // it.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ScrollOffset)));
        }

        /// <summary>
        /// Reads the controller directly. It can differ from StartAddress after SynchronizeCache
        /// clamps the start near the top of the address space, because that clamp raises no event.
        /// </summary>
        public ulong ActualStartAddress
        {
            get
            {
                return _Controller.StartOffset;
            }
        }

        /// <summary>
        /// The text column is not reset here. It shares its selection manager with the hex column.
        /// </summary>
        public void ResetSelection()
        {
            edtHex.ResetSelection();
            edtAddr.ResetSelection();
        }

        public bool AnnotateMemoryRegions
        {
            get
            {
                return _Controller.AnnotateMemoryRegions;
            }
            set
            {
                // The flag is sent with every read, so the cache is refreshed in the background so
                // that later reads ask for, or stop asking for, annotations.
                _Controller.AnnotateMemoryRegions = value;
                ReloadContents(backgroundMode: true);
            }
        }

        /// <summary>
        /// Copies a StartAddress change into the controller unless the change came from the
        /// controller. In both cases it tells listeners that ScrollOffset changed.
        /// </summary>
        private void OnStartAddressChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_StartAddressSyncInProgress == 0)
            {
                try
                {
                    _StartAddressSyncInProgress++;
                    // Setting StartOffset starts a cache synchronisation and raises
                    // StartOffsetChanged. The guard makes _Controller_StartOffsetChanged ignore
                    // that event.
                    _Controller.StartOffset = (ulong)e.NewValue;
                }
                finally
                {
                    _StartAddressSyncInProgress--;
                }
            }

            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ScrollOffset)));
        }

        /// <summary>
        /// With a binding present, this writes the source property, found by reflection from the
        /// binding's path, instead of calling SetValue. The dependency property then changes only
        /// when the binding carries the new source value back.
        /// </summary>
        public ulong StartAddress
        {
            get
            {
                return (ulong)GetValue(StartAddressProperty);
            }
            set
            {
                var be = GetBindingExpression(StartAddressProperty);
                if (be != null)
                {
                    try
                    {
                        var container = be.DataItem;
                        // A path with more than one segment, or a property that does not exist,
                        // throws here. The exception is swallowed and the address stays unchanged.
                        container.GetType().GetProperty(be.ParentBinding.Path.Path).SetValue(container, value, null);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    SetValue(StartAddressProperty, value);
                }
            }
        }

        public MemoryVisualSettings VisualSettings
        {
            get
            {
                return (MemoryVisualSettings)GetValue(VisualSettingsProperty);
            }
            set
            {
                SetValue(VisualSettingsProperty, value);
            }
        }

        public int VisibleColumns
        {
            get
            {
                return (int)GetValue(VisibleColumnsProperty);
            }
            set
            {
                SetValue(VisibleColumnsProperty, value);
            }
        }       


        /// <summary>
        /// Sets the controller's AddressMask to the low value*8 bits. For example, 4 gives (1
        /// &lt;&lt; 32) - 1 = 0xFFFFFFFF.
        /// </summary>
        public int AddressSizeInBytes
        {
            get
            {
                return _AddressSizeInBytes;
            }
            set
            {
                _AddressSizeInBytes = value;

                // C# masks a ulong shift count to 6 bits, so 1ul << 64 would be 1 and the mask
                // would become 0. Widths of 8 or more therefore use all ones directly.
                if (value >= 8)
                    _Controller.AddressMask = ulong.MaxValue;
                else
                _Controller.AddressMask = (1ul << (value * 8)) - 1;
            }
        }

        /// <summary>
        /// Background mode keeps the current bytes on screen while they are re-read and keeps a
        /// snapshot for change highlighting. The other mode drops the cache, so the screen shows
        /// loading dots until the read completes. Exceptions are swallowed.
        /// </summary>
        public void ReloadContents(bool backgroundMode, bool requestStopIfChanged = false)
        {
            try
            {
            if (backgroundMode)
                _Controller.BeginBackgroundCacheInvalidation(requestStopIfChanged);
            else
                _Controller.ReloadContents();
            }
            catch
            {
                //Hide any exceptions here to prevent VS from locking up
            }
        }

        /// <summary>
        /// Reads only the controller's cache, never the target. The result is null if any byte in
        /// [start, end) is not cached and readable.
        /// </summary>
        public byte[] GetValuesForRange(ulong start, ulong end)
        {
            return _Controller.GetValuesForRange(start, end);
        }

        /// <summary>
        /// Rebuilds all three editor documents. The HexLines getter builds a new snapshot on every
        /// access, so it is read once here to keep the three columns consistent.
        /// </summary>
        private void _Controller_HexLinesUpdated()
        {
            var lineColl = _Controller.HexLines;
            var timeStart = DateTime.Now;
            edtHex.Document = BuildBlockDocument(lineColl, hexMode: true);
            edtText.Document = BuildBlockDocument(lineColl, hexMode: false);

            // Two hex digits per address byte. For example, size 4 gives "0x{0:x8}", and address
            // 0x1000 is shown as "0x00001000".
            string AddressPattern = "0x{0:x" + (AddressSizeInBytes * 2).ToString() + "}";

            BlockDocument addrDoc = new BlockDocument()
            {
                Lines = (from l in lineColl.Lines select new BlockDocument.Line()
                {
                    // Each character becomes its own run that carries the line's address, so a
                    // click anywhere in the address text maps to that line.
                    Runs = (from ch in (string.Format(AddressPattern, l.Address)).ToCharArray() select new BlockDocument.Run()
                    {
                        Address = l.Address,
                        Text = new String(ch, 1)
                    }).ToList()
                }).ToList()
            };

            edtAddr.Document = addrDoc;

            var timeRendering = DateTime.Now - timeStart;
        }

        public IBackgroundMemoryAccessor MemoryAccessor
        {
            get
            {
                return _Controller.MemoryAccessor;
            }
            set
            {
                _Controller.MemoryAccessor = value;
            }
        }

        /// <summary>
        /// Produces one run per item of ItemSizeInBytes bytes. Each run is formatted as a number in
        /// hex mode or as characters in text mode, then given colours and an annotation.
        /// Annotations are matched with a single forward index, because run addresses rise through
        /// the document and the cache keeps annotations sorted by address.
        /// </summary>
        private BlockDocument BuildBlockDocument(ContentController.HexLineCollection lineColl, bool hexMode)
        {
            BlockDocument doc = new BlockDocument();
            var vset = VisualSettings;

            var linesArr = lineColl.Lines;

            int nextAnnotationIndex = 0;

            for (int lineIndex = 0; lineIndex < linesArr.Length; lineIndex++)
            {
                BlockDocument.Line line = new BlockDocument.Line();
                // Flattens the byte values so that FormatWrapper can decode items by offset. Bytes
                // that are not loaded contribute their stored value, and their text is replaced
                // below.
                byte[] bytes = (from b in linesArr[lineIndex].Bytes select b.Value).ToArray();


                // Steps by whole items. ContentController.BytesPerRow is ItemsPerRow *
                // ItemSizeInBytes, so every line holds a whole number of items.
                for (int offsetInLine = 0; offsetInLine < linesArr[lineIndex].Bytes.Length;)
                {
                    BlockDocument.Run run = (new BlockDocument.Run()
                    {
                        Address = linesArr[lineIndex].Address + (uint)offsetInLine
                    });

                    // Starts at Normal, the highest state, and keeps the lowest state among the
                    // item's bytes. A single loading or unreadable byte therefore marks the whole
                    // item, and a single changed byte highlights it.
                    ContentController.EditableByteState runState = ContentController.EditableByteState.Normal;
                    int i;
                    for (i = 0; i < FormatWrapper.ItemSizeInBytes; i++)
                    {
                        if (linesArr[lineIndex].Bytes[offsetInLine + i].State < runState)
                            runState = linesArr[lineIndex].Bytes[offsetInLine + i].State;
                    }

                    if (hexMode)
                    {
                        object value = FormatWrapper.ParseItem(bytes, offsetInLine);

                        // One character of padding separates items. This is the "+1" in the layout
                        // width and in the caret column arithmetic.
                        if (offsetInLine != (linesArr[lineIndex].Bytes.Length - 1))
                            run.RightPadding = 1;

                        switch (runState)
                        {
                            case ContentController.EditableByteState.Changed:
                            case ContentController.EditableByteState.Normal:

                                run.Text = FormatWrapper.FormatValueWithPadding(value, FormatWrapper.FormattedItemSizeInChars);
                                // A formatted value wider than the column is replaced by a fill of
                                // '#', so every item keeps the same width and the caret maths
                                // still holds.
                                if (run.Text.Length > FormatWrapper.FormattedItemSizeInChars)
                                    run.Text = new string('#', FormatWrapper.FormattedItemSizeInChars);
                                break;
                            case ContentController.EditableByteState.Inaccessible:
                                // Placeholders of the same width: 'X' for unreadable bytes, '.'
                                // for bytes still loading, '?' for any other state.
                                run.Text = new string('X', FormatWrapper.FormattedItemSizeInChars);
                                break;
                            case ContentController.EditableByteState.Loading:
                                run.Text = new string('.', FormatWrapper.FormattedItemSizeInChars);
                                break;
                            default:
                                run.Text = new string('?', FormatWrapper.FormattedItemSizeInChars);
                                break;
                        }
                    }
                    else
                    {
                        char[] chars = FormatWrapper.ConvertToChars(bytes, offsetInLine);

                        for (int j = 0; j < chars.Length; j++)
                        {
                            // Control characters below 32 are shown as '.', so the text column
                            // never contains line breaks or tabs.
                            if (chars[j] < 32)
                                chars[j] = '.';
                        }

                        // Loading or unreadable bytes show only dots in the text column, whatever
                        // their stored values would decode to.
                        if (runState != ContentController.EditableByteState.Changed && runState != ContentController.EditableByteState.Normal)
                        {
                            for (int j = 0; j < chars.Length; j++)
                                chars[j] = '.';
                        }

                        run.Text = new string(chars, 0, chars.Length);
                    }

                    
                    if(lineColl.Annotations != null)
                    {
                        //Skip the annotations before the remote memory region
                        while (nextAnnotationIndex < lineColl.Annotations.Length &&
                            (lineColl.Annotations[nextAnnotationIndex].Address + (uint)lineColl.Annotations[nextAnnotationIndex].Size <= run.Address))
                            nextAnnotationIndex++;

                        // Only runs that lie entirely inside an annotation get it. A run that only
                        // partly overlaps gets none.
                        if (nextAnnotationIndex < lineColl.Annotations.Length && run.Address >= lineColl.Annotations[nextAnnotationIndex].Address &&
                            run.Address + (uint)FormatWrapper.ItemSizeInBytes <= lineColl.Annotations[nextAnnotationIndex].Address + (uint)lineColl.Annotations[nextAnnotationIndex].Size)
                        {
                            run.Annotation = lineColl.Annotations[nextAnnotationIndex];
                        }

                    }

                    // Changed bytes use the ChangedData pair. Loading and unreadable bytes both
                    // use UnreadableData. Normal runs keep the editor's default colours, and the
                    // Data pair is not applied here.
                    switch (runState)
                    {
                        case ContentController.EditableByteState.Changed:
                            run.Foreground = vset.ChangedData.Foreground;
                            run.Background = vset.ChangedData.Background;

                            break;
                        case ContentController.EditableByteState.Inaccessible:
                            run.Foreground = vset.UnreadableData.Foreground;
                            run.Background = vset.UnreadableData.Background;

                            break;
                        case ContentController.EditableByteState.Loading:
                            run.Foreground = vset.UnreadableData.Foreground;
                            run.Background = vset.UnreadableData.Background;
                            break;
                        case ContentController.EditableByteState.Normal:
                            break;
                    }

                    line.Runs.Add(run);
                    offsetInLine += FormatWrapper.ItemSizeInBytes;
                }

                doc.Lines.Add(line);
            }

            return doc;
        }

        /// <summary>
        /// Returns "." for control bytes and otherwise the byte decoded as ASCII, which turns
        /// values above 127 into '?'.
        /// </summary>
        private static string FormatByte(byte editableByte)
        {
            if (editableByte < 32)
                return ".";
            else
                return Encoding.ASCII.GetString(new byte[] { editableByte });
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fits the columns into the control's current size. The address column is sized first, and
        /// the remaining width sets the number of items per row, adjusted by VisibleColumns. The
        /// hex and text editors are then sized or hidden, and rows and items are passed to the
        /// controller.
        /// </summary>
        private void RecomputeLayout()
        {
            if (_LayoutRecomputeInProgress != 0)
                return;

            try
            {
                _LayoutRecomputeInProgress ++;

                var charSize = edtHex.CharSize;
                // "0x" plus two characters per address byte. For example, 4-byte addresses give 10
                // characters.
                int addressMaxCharsAsInt = 2 + AddressSizeInBytes * 2;

                // Compute the total available width
                double availableWidth = this.ActualWidth - clmnScrollButtons.ActualWidth - edtHex.Margin.Right - edtText.Margin.Left;
                // Make room for the 2 column address editor on the left
                availableWidth -= addressMaxCharsAsInt * charSize.Width;


                // Example: width 700, no scroll buttons or margins, 7-pixel characters and 4-byte
                // addresses leave 700 - 70 = 630 pixels before padding.
                availableWidth -= edtAddr.Padding.Right;

                // Returns before changing any size when nothing fits. The finally block still
                // resets the guard.
                if (availableWidth <= 0)
                    return;

                edtAddr.Width = addressMaxCharsAsInt * charSize.Width + edtAddr.Padding.Right;

                // Screen characters per item: the formatted item plus its separator, plus the text
                // characters the item's bytes produce. For example, 1-byte items with 2-character
                // hex and 1-byte ASCII text give 3 + 1 = 4.
                double charsPerItem = 0;
                if (FormatWrapper.DataWidth != MemoryWindowDataWidth.None)
                    charsPerItem += FormatWrapper.FormattedItemSizeInChars + 1;

                if (FormatWrapper.TextFormat != MemoryWindowTextFormat.None)
                    charsPerItem += FormatWrapper.ItemSizeInBytes / (double)FormatWrapper.TextItemSizeInBytes;

                int maxVisibleLines = (int)Math.Floor(edtHex.ActualHeight / charSize.Height);
                // Continuing the example, 560 pixels / (7 * 4) gives 20 items per row.
                int maxItemsPerRow = (int)Math.Floor(availableWidth / (double)(charSize.Width * charsPerItem));

                // compute the number of columns
                int visibleColumns = VisibleColumns;
                int itemsPerRow;

                if (visibleColumns == 0)
                    itemsPerRow = maxItemsPerRow;
                else if (visibleColumns < 0)
                {
                    // Rounds down to a multiple of the group size. With -8 and 20 possible items
                    // this gives 16. If fewer than 8 fit, the result is 0 and the full count is
                    // used instead.
                    itemsPerRow = maxItemsPerRow / -visibleColumns * -visibleColumns;
                    if (itemsPerRow == 0)
                        itemsPerRow = maxItemsPerRow;
                }
                else
                {
                    itemsPerRow = visibleColumns;
                }


                if (FormatWrapper.DataWidth == MemoryWindowDataWidth.None)
                    edtHex.Visibility = Visibility.Collapsed;
                else
                {
                    edtHex.Visibility = Visibility.Visible;
                    // Each item takes its formatted width plus one separator character, matching
                    // BuildBlockDocument's RightPadding.
                    edtHex.Width = itemsPerRow * (FormatWrapper.FormattedItemSizeInChars + 1) * charSize.Width;
                }


                if (FormatWrapper.TextFormat == MemoryWindowTextFormat.None)
                    edtText.Visibility = Visibility.Collapsed;
                else
                {
                    edtText.Visibility = Visibility.Visible;
                    // One text character per TextItemSizeInBytes of itemsPerRow. Integer division
                    // drops any remainder.
                    edtText.Width = (itemsPerRow / FormatWrapper.TextItemSizeInBytes) * charSize.Width;
                }


                // Starts SynchronizeCache in the controller, which may read memory and raise
                // HexLinesUpdated.
                _Controller.SetViewportSize(maxVisibleLines, itemsPerRow);
            }
            catch(Exception ex)
            {
                // Layout errors are reported and not rethrown, so a failed resize leaves the
                // previous layout in place.
                ErrorReporter.ReportException(ex, "Failed to recompute the memory editor control layout");
            }
            finally
            {
                _LayoutRecomputeInProgress--;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Handled in the preview pass so the inner editors do not scroll on their own.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            e.Handled = true;

            // Each 40 units of wheel delta moves one row. A standard notch of 120 moves 3 rows,
            // and rolling up (positive delta) moves to lower addresses. Deltas below 40 move
            // nothing because of integer division.
            int deltaBytes = -e.Delta / 40 * _Controller.BytesPerRow;

            MoveViewport(deltaBytes);

            base.OnPreviewMouseWheel(e);
        }

        /// <summary>
        /// Passed to the controller, which defers reads while hidden and performs the pending read
        /// once visible again.
        /// </summary>
        public void OnParentVisibilityChanged(bool isVisible)
        {
            _Controller.ControlVisible = isVisible;
        }

        /// <summary>
        /// Keeps a full screen free at the top of the address space, so the last page is never
        /// partly past AddressMask.
        /// </summary>
        private void MoveViewport(int deltaBytes)
        {
            _Controller.StartOffset = _Controller.MoveAddress(_Controller.StartOffset, deltaBytes, _Controller.BytesPerScreen);
        }

        /// <summary>
        /// Address-based caret shared by the hex and text columns. InItemOffset is the character
        /// offset within a formatted hex item and stays 0 in the text column.
        /// </summary>
        private class CursorPosition : IAbstractCursorPosition
        {
            public ulong Address;
            public int InItemOffset;

            ContentController _Controller;

            public CursorPosition(ContentController controller)
            {
                _Controller = controller;
            }

            /// <summary>
            /// Mouse positions snap to the start of an item: the new position copies only Address
            /// and drops InItemOffset. AfterEdit and SelectForward move one whole item forward.
            /// BeforeEdit with multi-byte items keeps the exact position.
            /// </summary>
            public IAbstractCursorPosition AdjustPositionFromMouseAction(MouseCursorActionKind kind)
            {
                if(kind == MouseCursorActionKind.BeforeEdit && _Controller.BytesPerItem > 1 /* Use double-click for multibyte items*/)
                {
                    //Don't allow edits in the midle of an item
                    return this;
                }

                if(kind == MouseCursorActionKind.AfterEdit)
                {
                    //Select the next item/character after an edit
                    return new CursorPosition(_Controller) { Address = this.Address + (uint)_Controller.BytesPerItem };
                }

                if (kind == MouseCursorActionKind.SelectForward)
                {
                    return new CursorPosition(_Controller) { Address = this.Address + (uint)_Controller.BytesPerItem};
                }

                return new CursorPosition(_Controller) { Address = this.Address };
            }

            /// <summary>
            /// Orders by address first, then by offset within the item. Comparing with a position
            /// of another type throws on the cast.
            /// </summary>
            public int CompareTo(IAbstractCursorPosition right)
            {
                var rightPos = (CursorPosition)right;
                if (rightPos.Address == Address)
                    return InItemOffset - rightPos.InItemOffset;
                else if (Address > rightPos.Address)
                    return 1;
                else
                    return -1;
            }

            /// <summary>
            /// Turns each move into an item count and then a byte delta for MoveAddress, with
            /// nothing reserved at the end, so moves clamp at 0 and at AddressMask + 1. Unknown
            /// kinds return null.
            /// </summary>
            public IAbstractCursorPosition Move(CursorMoveKind kind)
            {
                int multiplyer;
                switch(kind)
                {
                    case CursorMoveKind.Left:
                        multiplyer = -1;
                        break;
                    case CursorMoveKind.Right:
                        multiplyer = 1;
                        break;
                    case CursorMoveKind.Up:
                        multiplyer = -1 * _Controller.ItemsPerRow;
                        break;
                    case CursorMoveKind.Down:
                        multiplyer = _Controller.ItemsPerRow;
                        break;
                    case CursorMoveKind.PageUp:
                        // Integer division: a 256-byte screen of 4-byte items pages by 64 items.
                        multiplyer = (-1) * _Controller.BytesPerScreen/ _Controller.BytesPerItem;
                        break;
                    case CursorMoveKind.PageDown:
                        multiplyer = (1) * _Controller.BytesPerScreen / _Controller.BytesPerItem;
                        break;
                    case CursorMoveKind.Home:
                        // Home example: StartOffset 0x1000, 16-byte rows, 4-byte items, caret
                        // 0x1018. The offset within the row is 8, so the move is -8 / 4 = -2 items
                        // and the caret lands on 0x1010.
                        multiplyer = -(int)((Address - _Controller.StartOffset) % (uint)_Controller.BytesPerRow) / (int)_Controller.BytesPerItem;
                        break;
                    case CursorMoveKind.End:
                        // End with the same numbers: (16 - 8 - 1) / 4 = 1 item, landing on 0x101C,
                        // the last item of the row.
                        multiplyer = (_Controller.BytesPerRow - (int)((Address - _Controller.StartOffset) % (uint)_Controller.BytesPerRow) - 1) / (int)_Controller.BytesPerItem;
                        break;
                    default:
                        return null;
                }

                return new CursorPosition(_Controller)
                {
                    Address = _Controller.MoveAddress(Address, multiplyer * (int)_Controller.BytesPerItem, 0)
                }; ;
            }
        }

        /// <summary>
        /// Maps between editor coordinates and addresses. In the hex column each item is
        /// FormattedItemSizeInChars + 1 characters wide. In the text column each item is
        /// BytesPerItem / BytesPerChar characters wide.
        /// </summary>
        private class EditorCaretManager : IBlockEditorCaretManager
        {
            ContentController _Controller;
            bool _IsHex;

            public EditorCaretManager(ContentController controller, bool isHex)
            {
                _Controller = controller;
                _IsHex = isHex;
            }


            public bool InsertSpacesBetweenCopiedRuns
            {
                get
                {
                    // Copies from the hex column separate items with spaces. The text column
                    // copies characters as they are.
                    return _IsHex;
                }
            }

            public void EnsureLocationVisible(IAbstractCursorPosition coord)
            {

                // The controller scrolls by whole rows until this address is on screen.
                ulong address = ((CursorPosition)coord).Address;
                _Controller.EnsureLocationVisible(address);
            }

            public AbstractCursorRange HandleDoubleClick(IAbstractCursorPosition coord)
            {
                // A double-click in the hex column with multi-byte items selects the whole item
                // [addr, addr + BytesPerItem). Every other case returns null.
                if (_IsHex && _Controller.BytesPerItem > 1)
                {
                    var pos = (coord as CursorPosition);
                    return new AbstractCursorRange()
                    {
                        Start = new CursorPosition(_Controller) { Address = pos.Address },
                        End = new CursorPosition(_Controller) { Address = pos.Address + (uint)_Controller.BytesPerItem }
                    };
                }

                return null;
            }

            public IAbstractCursorPosition ParseCursorPosition(int line, int col)
            {
                int itemsIntoLine;

                if (_IsHex)
                {
                    itemsIntoLine = col / (_Controller.FormattedItemSizeInChars + 1);
                }
                else
                {
                    // In the text column with 1 byte per character and 2-byte items, column 5 maps
                    // to item 2.
                    itemsIntoLine = col * _Controller.BytesPerChar / _Controller.BytesPerItem;
                }

                ulong addr = _Controller.StartOffset + (ulong)(line * _Controller.BytesPerRow) + (ulong)itemsIntoLine * (uint)_Controller.BytesPerItem;

                return new CursorPosition(_Controller) { Address = addr, InItemOffset = _IsHex ? col % (_Controller.FormattedItemSizeInChars + 1) : 0 };
            }

            /// <summary>
            /// Positions before the screen are pinned to its top-left corner, and positions past it
            /// to the last row, so selections that reach off screen still draw.
            /// </summary>
            public BlockDocument.Coordinates TranslateCursorPosition(IAbstractCursorPosition pos)
            {
                var cpos = (CursorPosition)pos;
                if (cpos.Address < _Controller.StartOffset)
                    return new BlockDocument.Coordinates(0, 0);


                if (cpos.Address > _Controller.StartOffset + (ulong)_Controller.BytesPerScreen)
                    return new BlockDocument.Coordinates(_Controller.VisibleRows - 1, _Controller.BytesPerRow - 1);


                // Example: StartOffset 0x2000, 4-byte items, 4 items per row. Address 0x2014 is
                // item 5, which is row 1, item 1. The hex column adds its in-item offset, while
                // the text column places it at 1 * 4 / BytesPerChar.
                int itemsIntoScreen = (int)((cpos.Address - _Controller.StartOffset) % (uint)_Controller.BytesPerScreen) / _Controller.BytesPerItem;
                if(_IsHex)
                    return new BlockDocument.Coordinates(itemsIntoScreen / _Controller.ItemsPerRow, (itemsIntoScreen % _Controller.ItemsPerRow) * (_Controller.FormattedItemSizeInChars + 1) + cpos.InItemOffset);
                else
                    return new BlockDocument.Coordinates(itemsIntoScreen / _Controller.ItemsPerRow, (itemsIntoScreen % _Controller.ItemsPerRow) * _Controller.BytesPerItem / _Controller.BytesPerChar);
            }

            public bool CopyToClipboard(BlockDocument doc, AbstractCursorRange range)
            {
                //I've tried to override the default copy-to-clipboard, but I couldn't get the windows text subsystem to respect it. 
                //Keeping this method here if I ever figure out how to force it to work

                return false;
            }

            /// <summary>
            /// In the hex column, a single hex digit typed over a selection fills every selected
            /// byte with that digit in both nibbles. Multiplying by 17 repeats the nibble, for
            /// example 'c' gives 12 * 17 = 204 = 0xCC. The write is synchronous and is followed by
            /// a background refresh. Returns false when not handled.
            /// </summary>
            public bool TryHandleTextWithActiveSelection(AbstractCursorRange range, string text)
            {
                if(_IsHex)
                {
                    range = range.Normalize();
                    var start = (range.Start as CursorPosition)?.Address;
                    var end = (range.End as CursorPosition)?.Address;
                    if (start.HasValue && end.HasValue && text.Length == 1)
                    {
                        if ((text[0] >= '0' && text[0] <= '9') || (text[0] >= 'A' && text[0] <= 'F') || (text[0] >= 'a' && text[0] <= 'f'))
                        {
                            byte val = 0;
                            if (text[0] >= '0' && text[0] <= '9')
                                val = (byte)((text[0] - '0') * 17);
                            else
                                val = (byte)(((char.ToUpper(text[0]) - 'A') + 10) * 17);

                            // The write length is end - start, so a selection of 0x10 to 0x14
                            // writes 4 bytes.
                            _Controller.MemoryAccessor.WriteSync(start.Value, Enumerable.Range(0, (int)(end.Value - start.Value)).Select(i => val).ToArray(), _Controller.UseLiveMode);
                            _Controller.BeginBackgroundCacheInvalidation();
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// endAddress is null for a plain caret move and holds the exclusive end of an ordered
        /// range when there is a selection.
        /// </summary>
        public delegate void SelectionChangedHandler(object sender, ulong startAddress, ulong? endAddress);
        public event SelectionChangedHandler CaretOrSelectionChanged;

        /// <summary>
        /// Runs for every caret or selection change in the shared manager. It stores an ordered
        /// range in _SelectionStart/_SelectionEnd, raises CaretOrSelectionChanged, and offers a
        /// value under the caret or selection as a go-to target for the context menu.
        /// </summary>
        void SharedSelectionManager_CursorMoved(object sender, EventArgs e)
        {
            var cursor = (sender as SharedSelectionManager).CursorLocation as CursorPosition;
            if (cursor == null)
                return;

            ulong cursorAddress = cursor.Address;

            if ((sender as SharedSelectionManager).Selection.Active && (sender as SharedSelectionManager).Selection.StartLocation is CursorPosition)
            {
                ulong startAddress = ((sender as SharedSelectionManager).Selection.StartLocation as CursorPosition).Address;

                if (startAddress > cursorAddress)
                {
                    CaretOrSelectionChanged?.Invoke(this, cursorAddress, startAddress);
                    _SelectionStart = cursorAddress;
                    _SelectionEnd = startAddress;
                }
                else
                {
                    _SelectionStart = startAddress;
                    _SelectionEnd = cursorAddress;

                    CaretOrSelectionChanged?.Invoke(this, startAddress, cursorAddress);
                }

                TextSelected = true;

                // Only a 2-, 4- or 8-byte selection is read as a pointer value, in BitConverter's
                // host byte order.
                if (new[] { 2 /*ushort*/, 4 /*uint*/, 8 /* ulong */}.Contains((int)(_SelectionEnd - _SelectionStart)))
                {
                    try
                    {
                        // If any byte is not cached, GetValuesForRange returns null. The exception
                        // that follows is caught below and leaves GoToAddress null.
                        byte[] data = _Controller.GetValuesForRange(_SelectionStart, _SelectionEnd.Value);

                        switch (data.Length)
                        {
                            case 2:
                                GoToAddress = BitConverter.ToUInt16(data, 0);
                                break;
                            case 4:
                                GoToAddress = BitConverter.ToUInt32(data, 0);
                                break;
                            case 8:
                                GoToAddress = BitConverter.ToUInt64(data, 0);
                                break;
                            default:
                                break;
                        }
                    }
                    catch
                    {
                        GoToAddress = null;
                    }
                }
                else
                    GoToAddress = null;
                return;
            }
            else
            {
                // With no selection, the caret address is both the start and the whole range, and
                // _SelectionEnd is null.
                _SelectionStart = cursorAddress;
                _SelectionEnd = null;
                CaretOrSelectionChanged?.Invoke(this, cursorAddress, null);
                TextSelected = false;
                GoToAddress = null;

                // For 4- or 8-byte items, the item at the caret is offered as a target. A null
                // read leaves GoToAddress null.
                if (_Controller.BytesPerItem == 4 || _Controller.BytesPerItem == 8)
                {
                    byte[] num = _Controller.GetValuesForRange(_SelectionStart, _SelectionStart + (uint)_Controller.BytesPerItem);
                    if (num != null)
                    {
                        switch (num.Length)
                        {
                            case 4:
                                GoToAddress = BitConverter.ToUInt32(num, 0);
                                break;
                            case 8:
                                GoToAddress = BitConverter.ToUInt64(num, 0);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        private void GoToAddress_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the StartAddress setter, so a bound source property receives the new
            // address.
            if (_GoToAddress.HasValue)
                StartAddress = _GoToAddress.Value;
        }

        /// <summary>
        /// Used by the context menu actions. _SelectionEnd is null when only a caret is set.
        /// </summary>
        private ulong _SelectionStart;
        private ulong? _SelectionEnd;

        bool _TextSelected;
        public bool TextSelected
        {
            get
            {
                return _TextSelected;
            }
            set
            {
                _TextSelected = value;
                // Raised on every assignment, including an unchanged value.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(TextSelected)));
            }
        }

        ulong? _GoToAddress;
        public ulong? GoToAddress
        {
            get
            {
                return _GoToAddress;
            }
            set
            {
                _GoToAddress = value;
                // GoToAddressText is derived from this value, so its change is announced too.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(GoToAddress)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(GoToAddressText)));
            }
        }

        public string GoToAddressText
        {
            get
            {
                // At least eight hex digits. For example, 0x1234 gives "Go to 0x00001234", and
                // larger values use more digits. It is null when there is no target.
                if(_GoToAddress.HasValue)
                    return String.Format($"Go to 0x{_GoToAddress.Value:x8}");
                else
                    return null;
            }
        }

        private void StackPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RecomputeLayout();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RecomputeLayout();
        }

        private void ScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
        }

        /// <summary>
        /// Position as a fraction of the address space, StartOffset / AddressMask, from 0 to 1.
        /// </summary>
        public double ScrollOffset
        {
            get
            {
                return _Controller.StartOffset / (double)_Controller.AddressMask;
            }
            set
            {
                // The setter uses only the direction of the change. A difference below 0.9 scrolls
                // one row, and a larger one scrolls one screen, each clamped by MoveViewport.
                var deltaFraction = value - ScrollOffset;
                if (Math.Abs(deltaFraction) < 0.9)
                    MoveViewport(_Controller.BytesPerRow * Math.Sign(deltaFraction));
                else
                    MoveViewport(_Controller.BytesPerScreen * Math.Sign(deltaFraction));
            }
        }

        private void ContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as ContextMenu).DataContext = this;
        }

        /// <summary>
        /// Sent with every read and write made through the memory accessor.
        /// </summary>
        public bool UseLiveMode
        {
            get
            {
                return _Controller.UseLiveMode;
            }
            set
            {
                _Controller.UseLiveMode = value;
            }
        }

        public LanguageServiceInterfaces.IImageListHolder IconList { get; set; }

        private void AddToLiveVars_Click(object sender, RoutedEventArgs e)
        {
            // Uses the selection start, or the caret when nothing is selected, with the current
            // width and format.
            _Controller?.MemoryAccessor?.AddToLiveVariables(_SelectionStart, FormatWrapper.DataWidth, FormatWrapper.DataFormat);
        }

        private void AddToVisualWatch_Click(object sender, RoutedEventArgs e)
        {
            // Needs an active selection. The item count is its length divided by item size, so 16
            // bytes of 4-byte items gives 4 items.
            _Controller?.MemoryAccessor?.AddToVisualWatch(_SelectionStart, (int)(_SelectionEnd - _SelectionStart).Value / FormatWrapper.ItemSizeInBytes, FormatWrapper.DataWidth, FormatWrapper.DataFormat);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == UserControl.IsVisibleProperty)
            {
                // The timer stops acting while the control is hidden, so the popup is closed here
                // instead.
                if (!IsVisible && AnnotationPopup.IsOpen)
                {
                    AnnotationPopup.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Closes the open annotation popup once the pointer is more than 20 pixels outside its
        /// border. Positions are measured relative to the border, so negative values mean left of
        /// it or above it.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (AnnotationPopup.IsOpen)
            {
                double interiorMargin = 20;
                Border border = AnnotationPopup.Child as Border;
                if (border == null)
                    return;
                // A border that has not been measured yet would close the popup at once, so this
                // check waits for its first layout.
                if (border.ActualHeight == 0)
                    return;

                Point p = e.GetPosition(border);
                if (p.X < -interiorMargin || p.X > border.ActualWidth + interiorMargin || p.Y < -interiorMargin || p.Y >= border.ActualHeight + interiorMargin)
                {
                    AnnotationPopup.IsOpen = false;
                }
            }
        }

        private void GoToClick(object sender, RoutedEventArgs e)
        {
            // Uses the annotation stored as the popup's DataContext by the hover timer.
            _Controller.MemoryAccessor.GoToLocation(AnnotationPopup.DataContext as AnnotatedMemoryRegion);
        }

        private void AddDataBreakpoint_Click(object sender, RoutedEventArgs e)
        {
            // Uses the selection start, or the caret address, and does nothing when no debugger
            // session is current.
            DebuggerSession.Current?.AddDataBreakpoint(_SelectionStart);
        }

        /// <summary>
        /// The address column keeps raw line/column positions. It never scrolls and never accepts
        /// edits, and only its double-click and copy behaviour differ from the defaults.
        /// </summary>
        private class AddressCaretManager : IBlockEditorCaretManager
        {
            ContentController _Controller;

            public AddressCaretManager(ContentController controller)
            {
                _Controller = controller;
            }

            public bool InsertSpacesBetweenCopiedRuns
            {
                get
                {
                    return false;
                }
            }

            public void EnsureLocationVisible(IAbstractCursorPosition coord)
            {
            }

            public IAbstractCursorPosition ParseCursorPosition(int line, int col)
            {
                var ret = new Location(new BlockDocument.Coordinates(line, col));
                return ret;
            }

            public BlockDocument.Coordinates TranslateCursorPosition(IAbstractCursorPosition pos)
            {
                return (pos as Location).Coordinates;
            }

            public AbstractCursorRange HandleDoubleClick(IAbstractCursorPosition coord)
            {
                // Selects the whole address on that line. Its length is "0x" plus the mask in hex,
                // for example 10 characters for 0xFFFFFFFF.
                var cpos = (coord as Location).Coordinates;
                return new AbstractCursorRange()
                {
                    Start = new Location(new BlockDocument.Coordinates(cpos.Line, 0)),
                    End = new Location(new BlockDocument.Coordinates(cpos.Line, $"0x{_Controller.AddressMask:x}".Length))
                };
            }

            /// <summary>
            /// Rebuilds the start line's text from its runs. It copies that whole line when the
            /// range spans lines or falls outside the text, and otherwise copies the selected
            /// substring.
            /// </summary>
            public bool CopyToClipboard(BlockDocument doc, AbstractCursorRange range)
            {
                range = range?.Normalize();
                var start = range.Start as Location;
                var end = range.End as Location;

                if (start == null || start.Coordinates.Line < 0 || start.Coordinates.Line >= doc.Lines.Count)
                    return false;


                var line = doc.Lines[start.Coordinates.Line];
                StringBuilder sb = new StringBuilder();

                foreach (var run in line.Runs)
                {
                    sb.Append(run.Text);
                    if (run.RightPadding != 0)
                        sb.Append(new String(' ', (int)run.RightPadding));
                }

                if (end == null || start.Coordinates.Line != end.Coordinates.Line || start.Coordinates.Column < 0 || end.Coordinates.Column > sb.Length)
                    Clipboard.SetText(sb.ToString());
                else
                    Clipboard.SetText(sb.ToString().Substring(start.Coordinates.Column, end.Coordinates.Column - start.Coordinates.Column));
                return true;
            }

            public bool TryHandleTextWithActiveSelection(AbstractCursorRange range, String text)
            {
                return false;
            }

            /// <summary>
            /// A fixed line/column position. Move and mouse adjustment return the same object, so
            /// keyboard navigation leaves the caret where it is.
            /// </summary>
            class Location : IAbstractCursorPosition
            {
                public readonly BlockDocument.Coordinates Coordinates;

                public Location(BlockDocument.Coordinates coordinates)
                {
                    Coordinates = coordinates;
                }

                public IAbstractCursorPosition AdjustPositionFromMouseAction(MouseCursorActionKind kind)
                {
                    return this;
                }

                public int CompareTo(IAbstractCursorPosition right)
                {
                    return Coordinates.CompareTo((right as Location).Coordinates);
                }

                public IAbstractCursorPosition Move(CursorMoveKind kind)
                {
                    return this;
                }
            }
        }

        /// <summary>
        /// Starts edits in the hex column. For hexadecimal integer formats, only a hex digit or a
        /// space starts a HexEdit. Any other format starts a FormattedEdit on any key.
        /// </summary>
        private class HexEditManager : IBlockEditorEditManager
        {
            ContentController _Controller;
            MemoryWindowFormatWrapper _Format;

            public HexEditManager(ContentController controller, MemoryWindowFormatWrapper format)
            {
                _Controller = controller;
                _Format = format;
            }

            public IPendingBlockEdit ActiveEdit { get; private set; }

            /// <summary>
            /// Clears the finished edit and starts a background refresh, so the written bytes are
            /// re-read and highlighted against the previous snapshot.
            /// </summary>
            void OnEditCommitted()
            {
                ActiveEdit = null;
                _Controller.BeginBackgroundCacheInvalidation();
            }

            public void HandleKey(char key, BlockDocument.Run run)
            {
                key = Char.ToLower(key);
                if (_Format.DataFormat == MemoryWindowDataFormat.Hexadecimal && _Format.DataWidth != MemoryWindowDataWidth.Float && _Format.DataWidth != MemoryWindowDataWidth.Double)
                {
                    if ((key >= 'a' && key <= 'f') || (key >= '0' && key <= '9') || key == ' ')
                        ActiveEdit = new HexEdit(this, run);
                }
                else
                    ActiveEdit = new FormattedEdit(this, run, _Format.Format);
            }

            public void CancelEdit()
            {
                ActiveEdit = null;
            }

            /// <summary>
            /// Overwrites hex digits in a copy of the run's text. A space skips a digit without
            /// changing it. Passing the last digit, Enter or Tab commits.
            /// </summary>
            class HexEdit : IPendingBlockEdit
            {
                BlockDocument.Run _Run;
                HexEditManager _Manager;
                char[] _NewText;

                public HexEdit(HexEditManager mgr, BlockDocument.Run run)
                {
                    _Run = run;
                    _Manager = mgr;
                    _NewText = run.Text.ToCharArray();
                }

                public string AlignedText { get { return new string(_NewText); } }

                public ulong RunAddress { get { return _Run.Address; } }
                public void HandleKey(char key, ref int offsetInRun)
                {
                    key = Char.ToLower(key);
                    if ((key >= 'a' && key <= 'f') || (key >= '0' && key <= '9') || key == ' ')
                    {
                        // Example: run "00ff" with the caret at 0 and keys '1', ' ', 'a', 'b'
                        // gives "10ab" and commits after the fourth key.
                        if (key != ' ' && offsetInRun < _NewText.Length)
                            _NewText[offsetInRun] = key;
                        if (++offsetInRun >= _NewText.Length)
                            CommitEdit();
                    }
                    else if (key == '\r' || key == '\t')
                        CommitEdit();
                }

                /// <summary>
                /// Parses the full run text as hex at the current width and writes it in
                /// BitConverter's host byte order. If parsing fails, the error is shown, the edit
                /// stays active and nothing is written.
                /// </summary>
                void CommitEdit()
                {
                    try
                    {
                        byte[] parsedValue;
                        switch (_Manager._Format.DataWidth)
                        {
                            case MemoryWindowDataWidth.OneByte:
                                parsedValue = new[] { byte.Parse(AlignedText, System.Globalization.NumberStyles.HexNumber) };
                                break;
                            case MemoryWindowDataWidth.TwoBytes:
                                parsedValue = BitConverter.GetBytes(UInt16.Parse(AlignedText, System.Globalization.NumberStyles.HexNumber));
                                break;
                            case MemoryWindowDataWidth.FourBytes:
                                parsedValue = BitConverter.GetBytes(UInt32.Parse(AlignedText, System.Globalization.NumberStyles.HexNumber));
                                break;
                            case MemoryWindowDataWidth.EightBytes:
                                parsedValue = BitConverter.GetBytes(UInt64.Parse(AlignedText, System.Globalization.NumberStyles.HexNumber));
                                break;
                            default:
                                return;     //This was handled by the formatted editor
                        }

                        _Manager._Controller.MemoryAccessor.WriteSync(_Run.Address, parsedValue, _Manager._Controller.UseLiveMode);
                        _Manager.OnEditCommitted();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "ObraVik", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            /// <summary>
            /// Collects any typed characters for widths or formats that cannot be edited digit by
            /// digit. The text is right-aligned to the run width and parsed as a whole on commit.
            /// </summary>
            class FormattedEdit : IPendingBlockEdit
            {
                BlockDocument.Run _Run;
                HexEditManager _Manager;
                MemoryWindowFormat _Format;

                public FormattedEdit(HexEditManager mgr, BlockDocument.Run run, MemoryWindowFormat format)
                {
                    _Run = run;
                    _Manager = mgr;
                    _Format = format;
                }

                List<char> _TypedChars = new List<char>();

                public string AlignedText { get { return new string(_TypedChars.ToArray()).PadLeft(_Run.Text.Length); } }
                public ulong RunAddress { get { return _Run.Address; } }

                public void HandleKey(char key, ref int offsetInRun)
                {
                    key = Char.ToLower(key);
                    // The caret stays on the run's last character while typing.
                    offsetInRun = _Run.Text.Length - 1;

                    // The edit commits once as many characters as the run width have been typed,
                    // or on Enter or Tab. Backspace removes the last character.
                    if (key >= ' ')
                    {
                        _TypedChars.Add(key);

                        if (_TypedChars.Count >= _Run.Text.Length)
                            CommitEdit();
                    }
                    else if (key == (char)0x8)          //backspace
                    {
                        if (_TypedChars.Count > 0)
                            _TypedChars.RemoveAt(_TypedChars.Count - 1);
                    }
                    else if (key == '\r' || key == '\t')
                        CommitEdit();
                }

                /// <summary>
                /// Parses the trimmed text by width and format and writes it in host byte order.
                /// float and double parse with the current culture. Errors are shown in a message
                /// box and keep the edit active.
                /// </summary>
                void CommitEdit()
                {
                    try
                    {
                        var encodedItem = new byte[0];

                        string str = AlignedText.Trim();

                        if (_Format.DataWidth == MemoryWindowDataWidth.Float)
                            encodedItem = BitConverter.GetBytes(float.Parse(str));
                        else if (_Format.DataWidth == MemoryWindowDataWidth.Double)
                            encodedItem = BitConverter.GetBytes(double.Parse(str));
                        else
                        {
                            if (_Format.DataFormat == MemoryWindowDataFormat.Unsigned)
                            {
                                switch (_Format.DataWidth)
                                {
                                    case MemoryWindowDataWidth.OneByte:
                                        encodedItem = new[] { byte.Parse(str) };
                                        break;
                                    case MemoryWindowDataWidth.TwoBytes:
                                        encodedItem = BitConverter.GetBytes(ushort.Parse(str));
                                        break;
                                    case MemoryWindowDataWidth.FourBytes:
                                        encodedItem = BitConverter.GetBytes(uint.Parse(str));
                                        break;
                                    case MemoryWindowDataWidth.EightBytes:
                                        encodedItem = BitConverter.GetBytes(ulong.Parse(str));
                                        break;
                                }
                            }
                            else if (_Format.DataFormat == MemoryWindowDataFormat.Signed)
                            {
                                switch (_Format.DataWidth)
                                {
                                    case MemoryWindowDataWidth.OneByte:
                                        // Parsed as int and then truncated, so "-1" gives 0xFF and
                                        // "300" gives 300 - 256 = 44.
                                        encodedItem = new[] { (byte)int.Parse(str) };
                                        break;
                                    case MemoryWindowDataWidth.TwoBytes:
                                        encodedItem = BitConverter.GetBytes(Int16.Parse(str));
                                        break;
                                    case MemoryWindowDataWidth.FourBytes:
                                        encodedItem = BitConverter.GetBytes(Int32.Parse(str));
                                        break;
                                    case MemoryWindowDataWidth.EightBytes:
                                        encodedItem = BitConverter.GetBytes(Int64.Parse(str));
                                        break;
                                }
                            }
                        }

                        _Manager._Controller.MemoryAccessor.WriteSync(_Run.Address, encodedItem, _Manager._Controller.UseLiveMode);
                        _Manager.OnEditCommitted();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "ObraVik", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a TextEdit on any printable key. Control keys alone do nothing.
        /// </summary>
        private class TextEditManager : IBlockEditorEditManager
        {
            ContentController _Controller;
            MemoryWindowFormatWrapper _Format;

            public TextEditManager(ContentController controller, MemoryWindowFormatWrapper format)
            {
                _Controller = controller;
                _Format = format;
            }

            public IPendingBlockEdit ActiveEdit { get; private set; }

            void OnEditCommitted()
            {
                ActiveEdit = null;
                _Controller.BeginBackgroundCacheInvalidation();
            }

            public void HandleKey(char key, BlockDocument.Run run)
            {
                if (key >= ' ')
                    ActiveEdit = new TextEdit(this, run);
            }

            public void CancelEdit()
            {
                ActiveEdit = null;
            }

            /// <summary>
            /// Overwrites characters in a copy of the run's text and commits on the last character
            /// or on Enter or Tab.
            /// </summary>
            class TextEdit : IPendingBlockEdit
            {
                BlockDocument.Run _Run;
                TextEditManager _Manager;
                char[] _NewText;

                public TextEdit(TextEditManager mgr, BlockDocument.Run run)
                {
                    _Run = run;
                    _Manager = mgr;
                    _NewText = run.Text.ToCharArray();
                }

                public string AlignedText { get { return new string(_NewText); } }

                public ulong RunAddress { get { return _Run.Address; } }

                public void HandleKey(char key, ref int offsetInRun)
                {
                    if (key >= ' ' && offsetInRun < _NewText.Length)
                    {
                        _NewText[offsetInRun] = key;
                        if (offsetInRun >= _NewText.Length - 1)
                            CommitEdit();
                        else
                            offsetInRun++;
                    }
                    else if (key == '\r' || key == '\t')
                        CommitEdit();
                }

                void CommitEdit()
                {
                    try
                    {
                        byte[] rawBytes;
                        switch (_Manager._Format.TextFormat)
                        {
                            case MemoryWindowTextFormat.Unicode:
                                // UTF-16 little-endian gives two bytes per character, which
                                // matches runs built with 2-byte text items.
                                rawBytes = Encoding.Unicode.GetBytes(_NewText);
                                break;
                            default:
                                rawBytes = Encoding.ASCII.GetBytes(_NewText);       // Not throwing even if some Unicode chars are formatted as ?
                                break;
                        }

                        _Manager._Controller.MemoryAccessor.WriteSync(_Run.Address, rawBytes, _Manager._Controller.UseLiveMode);
                        _Manager.OnEditCommitted();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "ObraVik", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the viewport geometry, the byte cache and the single in-flight read. Any change to
        /// the start, viewport, accessor or visibility runs SynchronizeCache. That method reads
        /// only what is missing, merges each result into the cache on the dispatcher thread, and
        /// raises HexLinesUpdated so the control redraws.
        /// </summary>
        private class ContentController
        {
            int _ItemsPerRow;
            int _VisibleRows;
            System.Windows.Threading.Dispatcher Dispatcher;

            /// <summary>
            /// The default value (HasValue false) marks a byte that was skipped or padded because
            /// it could not be read.
            /// </summary>
            struct CachedByte
            {                
                public byte Value;
                public bool HasValue;

                public CachedByte(byte value)
                {
                    Value = value;
                    HasValue = true;
                }

                public EditableByte ToEditableByte()
                {
                    if (HasValue)
                        return new EditableByte() { Value = Value, State = EditableByteState.Normal };
                    else
                        return new EditableByte() { Value = Value, State = EditableByteState.Inaccessible };
                }
            }

            /// <summary>
            /// One contiguous run of bytes starting at Address. It grows by appending at EndAddress
            /// or prepending before Address, and also keeps annotations sorted by address.
            /// </summary>
            class Cache
            {
                public List<CachedByte> Data = new List<CachedByte>();
                public ulong Address;
                public ulong EndAddress
                {
                    get
                    {
                        return Address + (uint)Data.Count;
                    }
                }

                public bool ContainsAddress(ulong addr)
                {
                    return (addr >= Address && addr < EndAddress);
                }

                /// <summary>
                /// Pads each read to requestedLength. There are skippedBytes unreadable bytes
                /// first, then the result, then unreadable filler. For example, 16 requested with 4
                /// skipped and 8 returned gives 4 + 8 + 4. When prepending more bytes than lie
                /// below Address, or when more came back than was requested, Address unreadable
                /// bytes go in front and the cache starts at 0.
                /// </summary>
                public void Insert(bool atStart, byte[] result, int requestedLength, int skippedBytes)
                {
                    if (!atStart || (ulong)(long)requestedLength <= Address)
                    {
                        if (result.Length + skippedBytes <= requestedLength)
                        {
                            Data.InsertRange(atStart ? 0 : Data.Count,
                            Enumerable.Repeat(new CachedByte(), skippedBytes).Concat(result.Select(b => new CachedByte(b))).Concat(Enumerable.Repeat(new CachedByte(), requestedLength - skippedBytes - result.Length)));

                            if (atStart)
                                Address -= (uint)requestedLength;
                        }
                        else
                        {
                            Data.InsertRange(0, new CachedByte[Address]);        //Clear the memory overlapping the address space boundary
                            Address = 0;
                        }
                    }
                    else
                    {
                        Data.InsertRange(0, new CachedByte[Address]);
                        Address = 0;
                    }
                }

                public void Reset()
                {
                    Address = 0;
                    Data.Clear();
                }

                /// <summary>
                /// An address outside the cache returns a default EditableByte, whose State is
                /// Loading, the enum's first member.
                /// </summary>
                public EditableByte GetValue(ulong address)
                {
                    if (address < Address || address >= EndAddress)
                        return new EditableByte();
                    else
                        return Data[(int)((uint)(address - Address))].ToEditableByte();
                }

                /// <summary>
                /// Replaces stored annotations that overlap [address, address + requestedLength)
                /// with the new ones, sorted by address. They go where the first overlap was, or at
                /// the end when no stored annotation ends after address.
                /// </summary>
                public void AttachAnnotations(ulong address, int requestedLength, AnnotatedMemoryRegion[] annotations)
                {
                    int annotationInsertIndex = Annotations.Count;
                    int i;
                    for(i = 0; i < Annotations.Count; i++)
                    {
                        if (Annotations[i].Address + (uint)Annotations[i].Size > address)
                        {
                            annotationInsertIndex = i;

                            while(i < Annotations.Count && Annotations[i].Address < address + (uint)requestedLength)
                                Annotations.RemoveAt(i);

                            break;
                        }

                    }

                    
                    var sortedInserts = annotations.ToList();
                    sortedInserts.Sort((a, b) => a.Address.CompareTo(b.Address));
                    Annotations.InsertRange(annotationInsertIndex, sortedInserts);
                }

                public AnnotatedMemoryRegion[] RetrieveAnnotations(ulong address, int windowSize)
                {
                    // Returns every annotation that overlaps the window, in stored address order,
                    // which the single forward scan in BuildBlockDocument relies on.
                    return (from a in Annotations where a.Address + (uint)a.Size > address && a.Address < address + (uint)windowSize select a).ToArray();
                }

                private List<AnnotatedMemoryRegion> Annotations = new List<AnnotatedMemoryRegion>();
            }

            /// <summary>
            /// _Cache is what is shown. _PrevCache is an earlier snapshot used to mark changed
            /// bytes and to detect changes for break-in requests.
            /// </summary>
            Cache _Cache, _PrevCache;

            public struct EditableByte
            {
                public byte Value;
                public EditableByteState State;
                /// <summary>
                /// Only Normal and Changed bytes hold a real value.
                /// </summary>
                public bool HasValue
                {
                    get
                    {
                        return State == EditableByteState.Normal || State == EditableByteState.Changed;
                    }
                }
            }  

            /// <summary>
            /// The order matters. BuildBlockDocument keeps the lowest state of an item's bytes, and
            /// Loading is the default (0) for bytes that are not cached.
            /// </summary>
            public enum EditableByteState
            {
                Loading,
                Inaccessible,
                Changed,
                Normal
            }

            ulong _StartOffset;

            public ulong StartOffset
            {
                get
                {
                    return _StartOffset;
                }
                set
                {
                    // Assigning the same value does nothing, so no read starts and no event is
                    // raised.
                    if (_StartOffset == value)
                        return;

                    _StartOffset = value;
                    // Synchronises before raising the event, so handlers see a read already under
                    // way for the new start.
                    SynchronizeCache();

                    StartOffsetChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            public event EventHandler StartOffsetChanged;

            public class HexLineCollection
            {
                public HexLine[] Lines;
                public ulong BaseOffset;
                public AnnotatedMemoryRegion[] Annotations;
            }

            public delegate void HexLinesUpdatedHandler();

            public event HexLinesUpdatedHandler HexLinesUpdated;


            /// <summary>
            /// Builds a new snapshot of the visible rows on each access. A Normal byte whose
            /// earlier snapshot value is readable and different is marked Changed. Any exception
            /// gives an empty collection.
            /// </summary>
            public HexLineCollection HexLines
            {
                get
                {
                    try
                    {
                        var ret = new HexLineCollection()
                        {
                            BaseOffset = _StartOffset,
                            Lines = new HexLine[_VisibleRows],
                            Annotations = AnnotateMemoryRegions ? _Cache?.RetrieveAnnotations(_StartOffset, this.BytesPerScreen) : null
                        };

                        int bte = BytesPerRow;
                        for (int i = 0; i < _VisibleRows; i++)
                        {
                            var line = new HexLine()
                            {
                                Bytes = new EditableByte[bte],
                                Address = _StartOffset + (ulong)(i * BytesPerRow)
                            };

                            for (int j = 0; j < bte; j++)
                            {
                                // With no cache yet, every byte is a default EditableByte and is
                                // shown as loading.
                                line.Bytes[j] = _Cache?.GetValue(line.Address + (uint)j) ?? new EditableByte();

                                if (line.Bytes[j].State == EditableByteState.Normal)
                                {
                                    var oldState = _PrevCache?.GetValue(line.Address + (uint)j);
                                    if(oldState != null && oldState.Value.HasValue && oldState.Value.Value != line.Bytes[j].Value)
                                    {
                                        line.Bytes[j].State = EditableByteState.Changed;
                                    }
                                }

                            }

                            ret.Lines[i] = line;
                        }

                        return ret;
                    }
                    catch
                    {
                        return new HexLineCollection() { BaseOffset = 0, Lines = new HexLine[0] };
                    }
                }
            }

            public struct HexLine
            {
                public EditableByte[] Bytes;
                public ulong Address;
            }

            private IBackgroundMemoryAccessor _MemoryAccessor;

            public IBackgroundMemoryAccessor MemoryAccessor
            {
                get
                {
                    return _MemoryAccessor;
                }
                set
                {
                    // Subscribes only to a new, non-null accessor and then synchronises with it.
                    if(value != null && value != _MemoryAccessor)
                    {
                        value.ContentsInvalidated += Value_ContentsInvalidated;
                    }

                    _MemoryAccessor = value;
                    SynchronizeCache();
                }
            }

            /// <summary>
            /// The notification may arrive on another thread, so the work is queued on the
            /// dispatcher. The current cache becomes the previous snapshot for change highlighting,
            /// and the whole screen is re-read.
            /// </summary>
            private void Value_ContentsInvalidated(object sender, EventArgs e)
            {
                Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    try
                    {
                        _PrevCache = _Cache;
                        _Cache = null;
                        SynchronizeCache();
                    }
                    catch
                    {
                    }
                }));
            }

            public int BytesPerRow
            {
                get
                {
                    // Rows always hold whole items, so this is a multiple of the item size.
                    return _ItemsPerRow * _Format.ItemSizeInBytes;
                }
            }

            public int BytesPerItem
            {
                get
                {
                    return _Format.ItemSizeInBytes;
                }
            }

            public int BytesPerChar
            {
                get
                {
                    return _Format.TextItemSizeInBytes;
                }
            }

            public int FormattedItemSizeInChars
            {
                get
                {
                    return _Format.FormattedItemSizeInChars;
                }
            }

            public int VisibleRows
            {
                get
                {
                    return _VisibleRows;
                }
            }

            public int ItemsPerRow
            {
                get
                {
                    return _ItemsPerRow;
                }
            }

            /// <summary>
            /// 0 until SetViewportSize has run, and SynchronizeCache reads nothing while it is 0.
            /// </summary>
            public int BytesPerScreen
            {
                get
                {
                    return BytesPerRow * _VisibleRows;
                }
            }

            public bool UseLiveMode { get; set; }


            MemoryWindowFormatWrapper _Format;

            bool _ControlVisible;
            /// <summary>
            /// While hidden, SynchronizeCache only records that a read is pending. Showing the
            /// control runs the deferred read.
            /// </summary>
            public bool ControlVisible
            {
                get
                {
                    return _ControlVisible;
                }
                set
                {
                    _ControlVisible = value;
                    if (_ReyncPending && value)
                        SynchronizeCache();
                }
            }

            bool _ReyncPending;

            public ContentController(System.Windows.Threading.Dispatcher dispatcher, MemoryWindowFormatWrapper format)
            {
                Dispatcher = dispatcher;
                _Format = format;
                format.PropertyChanged += Format_Changed;
            }

            /// <summary>
            /// Only redraws from the existing cache, because cached bytes do not depend on the
            /// format. The control's layout handler resizes separately.
            /// </summary>
            private void Format_Changed(object sender, EventArgs e)
            {
                HexLinesUpdated?.Invoke();
            }

            /// <summary>
            /// Set by BeginBackgroundCacheInvalidation. It forces a full-screen read, and when that
            /// read completes the old cache is replaced by a new one.
            /// </summary>
            bool _BackgroundUpdatePending;

            //Request the memory blocks via the accessor object
            void SynchronizeCache(bool requestStopIfChanged = false)
            {
                // Starts at most one read for whatever part of the screen the cache lacks.
                // Completion calls this method again, so the screen fills step by step.
                if(!_ControlVisible)
                {
                    _ReyncPending = true;
                    return;
                }

                try
                {
                    _ReyncPending = false;
                    int bytesPerScreen = BytesPerScreen;
                    // Only one read runs at a time, and nothing happens without an accessor or a
                    // screen size.
                    if (_ActiveMemoryRead != null || _MemoryAccessor == null || bytesPerScreen == 0)
                        return;

                    // Keeps the screen below the top of the address space. Example: mask
                    // 0xFFFFFFFF, 256-byte screen, start 0xFFFFFF80. The end wraps to 0x80, which
                    // is below the start, so the start becomes 0xFFFFFF00. No StartOffsetChanged
                    // is raised.
                    if (((_StartOffset + (uint)bytesPerScreen) & AddressMask) < _StartOffset)
                        _StartOffset = AddressMask - (uint)bytesPerScreen + 1;

                    IMemoryReadOperation derivedOperation = null;
                    // Incremental reads. If the screen starts below the cache within 1.5 screens,
                    // only the gap is read, so it ends exactly at the cache start and is
                    // prepended. If it starts past the cache end within a screen, the gap plus
                    // half a screen is read and appended. A missing tail is read from the cache
                    // end.
                    if (_Cache != null && !_BackgroundUpdatePending)
                    {
                        if (!_Cache.ContainsAddress(_StartOffset))
                        {
                            if (_StartOffset < _Cache.Address)
                            {
                                long diff = (long)(_Cache.Address - _StartOffset);
                                if (diff >= 0 && diff < bytesPerScreen * 3 / 2)
                                    derivedOperation = _MemoryAccessor.ReadAsync(_StartOffset, (int)diff, UseLiveMode, AnnotateMemoryRegions);
                            }
                            else
                            {
                                long diff = (long)(_StartOffset - _Cache.EndAddress);
                                if (diff >= 0 && diff < bytesPerScreen)
                                    derivedOperation = _MemoryAccessor.ReadAsync(_Cache.EndAddress, (int)diff + bytesPerScreen / 2, UseLiveMode, AnnotateMemoryRegions);
                            }
                        }
                        else if (!_Cache.ContainsAddress(_StartOffset + (uint)bytesPerScreen - 1))
                        {
                            long diff = (long)(_StartOffset + (uint)bytesPerScreen - _Cache.EndAddress);
                            derivedOperation = _MemoryAccessor.ReadAsync(_Cache.EndAddress, (int)diff, UseLiveMode, AnnotateMemoryRegions);
                        }
                        else
                        {
                            //The cache contains the whole range
                            return;
                        }

                    }

                    // With no usable incremental read, the full screen is read from the start
                    // address. Completion then resets the cache to that address.
                    _ActiveMemoryRead = derivedOperation ?? _MemoryAccessor.ReadAsync(_StartOffset, bytesPerScreen, UseLiveMode, AnnotateMemoryRegions);
                    // Carries the stop-on-change request to the completion handler.
                    _ActiveMemoryRead.Tag = requestStopIfChanged;
                    _ActiveMemoryRead.Done += _ActiveMemoryRead_Done;
                    _ActiveMemoryRead.Start();
                }
                finally
                {
                    // Raised on every call, including early returns, so the view redraws from the
                    // cache and shows uncached bytes as loading.
                    HexLinesUpdated?.Invoke();
                }
            }

            /// <summary>
            /// Runs on the dispatcher. It ignores reads that are no longer the active one and
            /// merges the result by adjacency. A read at the cache end is appended and a read
            /// ending at the cache start is prepended. Otherwise the cache restarts at the read
            /// address.
            /// </summary>
            private void _ActiveMemoryRead_Done(object sender, EventArgs e)
            {
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    if (_ActiveMemoryRead != sender)
                        return;     //Canceled

                    var read = _ActiveMemoryRead;
                    _ActiveMemoryRead = null;

                    // A pending background refresh discards the old cache here, while _PrevCache
                    // still holds the earlier bytes for comparison.
                    if (_Cache == null || _BackgroundUpdatePending)
                        _Cache = new Cache();


                    _BackgroundUpdatePending = false;

                    byte[] res = null;
                    int skippedBytes = 0;

                    // A failed read gives an empty result, which Insert pads to the requested
                    // length with unreadable bytes.
                    try
                    {
                        res = read.Result;
                        skippedBytes = read.SkippedBytes;
                    }
                    catch
                    {
                    }

                    if (res == null)
                        res = new byte[0];

                    if (read.Address == _Cache.EndAddress)          //Append to the end
                        _Cache.Insert(false, res, read.RequestedLength, skippedBytes);
                    else if (read.Address + (uint)read.RequestedLength == _Cache.Address)       //Insert at the start of buffer
                        _Cache.Insert(true, res, read.RequestedLength, skippedBytes);
                    else
                    {
                        //Reset the cache and initialize from this point
                        _Cache.Reset();
                        _Cache.Address = read.Address;
                        _Cache.Insert(false, res, read.RequestedLength, skippedBytes);
                    }

                    try
                    {
                        AnnotatedMemoryRegion[] arr = read.RegionAnnotations;
                        if (arr != null)
                            _Cache.AttachAnnotations(read.Address, read.RequestedLength, arr);
                    }
                    catch
                    {
                        //May throw if annotations are not available
                    }

                    // For a stop-on-change refresh, each byte that was readable before and now
                    // differs triggers its own break-in request.
                    if(read.Tag is bool b && b && _PrevCache != null)
                    {
                        for(ulong add = 0; add < (ulong)read.RequestedLength; add ++)
                        {
                            var oldVal = _PrevCache.GetValue(read.Address + add);
                            var newVal = _Cache.GetValue(read.Address + add);

                            if (oldVal.HasValue && newVal.HasValue && oldVal.Value != newVal.Value)
                                _MemoryAccessor.RequestBreakIn($"Memory contents at address 0x{read.Address + add:x} has changed");
                        }
                    }

                    // Reads whatever part of the screen is still missing.
                    SynchronizeCache();
                }));
            }

            /// <summary>
            /// Called by RecomputeLayout. New geometry changes BytesPerScreen, so the cache is
            /// synchronised again.
            /// </summary>
            internal void SetViewportSize(int rows, int items)
            {
                _VisibleRows = rows;
                _ItemsPerRow = items;
                SynchronizeCache();
            }

            /// <summary>
            /// Clamps moves to the address space. Moving back by at least the address gives 0.
            /// Moving forward is capped at AddressMask - reservedAtEnd + 1. Example: mask
            /// 0xFFFFFFFF, reserved 0x100, address 0xFFFFFE00, delta 0x200 gives 0xFFFFFF00.
            /// </summary>
            public ulong MoveAddress(ulong address, int deltaBytes, int reservedAtEnd = 0)
            {
                if (deltaBytes < 0)
                {
                    if ((ulong)-deltaBytes < address)
                        return (ulong)(address - (uint)(-deltaBytes));
                    else
                        return 0;
                }

                ulong maxAllowed = AddressMask - (uint)reservedAtEnd + 1;
                ulong impliedStart = address + (uint)deltaBytes;

                // The first test catches ulong wrap-around past 2^64.
                if (impliedStart < address || impliedStart > maxAllowed)
                    impliedStart = maxAllowed;

                return (ulong)impliedStart;
            }

            /// <summary>
            /// All ones until the control's AddressSizeInBytes setter narrows it.
            /// </summary>
            public ulong AddressMask = (ulong)(0xFFFFFFFFFFFFFFFF);

            /// <summary>
            /// Scrolls by whole rows until addr is on screen. Example with 16-byte rows and
            /// StartOffset 0x1000: addr 0xFF5 is 11 bytes above, rounded up to 16, so the start
            /// becomes 0xFF0.
            /// </summary>
            public void EnsureLocationVisible(ulong addr)
            {
                if (addr < StartOffset)
                {
                    ulong rowSizeCount = (ulong)BytesPerRow;
                    var diff = StartOffset - addr;
                    diff = (diff + rowSizeCount - 1) / rowSizeCount * rowSizeCount;

                    if (diff > StartOffset)
                        StartOffset = 0;
                    else
                        StartOffset -= diff;
                }
                else if (addr >= (StartOffset + (ulong)BytesPerScreen))
                {
                    ulong sizePerRow = (ulong)BytesPerRow;
                    // Example with a 256-byte screen at 0x1000: addr 0x1105 is 6 bytes past the
                    // screen, rounded up to 16, so the start becomes 0x1010. The start is capped
                    // at AddressMask - BytesPerScreen.
                    var diff = addr - (StartOffset + (ulong)BytesPerScreen) + 1;
                    diff = (diff + sizePerRow - 1) / sizePerRow * sizePerRow;

                    ulong newStart = AddressMask - (uint)BytesPerScreen;
                    if (StartOffset >= newStart || diff > newStart - StartOffset)
                        StartOffset = newStart;
                    else
                        StartOffset += diff;
                }
            }

            /// <summary>
            /// Keeps the current bytes displayed while they are re-read. The snapshot is taken only
            /// if none exists, so highlighting compares against the oldest bytes. If a read is
            /// already running, SynchronizeCache returns at once, and the pending flag makes that
            /// read's completion start a new cache.
            /// </summary>
            public void BeginBackgroundCacheInvalidation(bool requestStopIfChanged = false)
            {
                _BackgroundUpdatePending = true;

                if (_PrevCache == null)
                    _PrevCache = _Cache;

                SynchronizeCache(requestStopIfChanged);
            }

            /// <summary>
            /// Drops the cache at once, so the screen shows loading until the new read finishes.
            /// The old bytes are kept for change highlighting.
            /// </summary>
            public void ReloadContents()
            {
                _PrevCache = _Cache;
                _Cache = null;
                SynchronizeCache();
            }

            IMemoryReadOperation _ActiveMemoryRead;

            /// <summary>
            /// The range [start, end) is read from the cache only. A reversed range, or any byte
            /// that is not loaded or not readable, gives null.
            /// </summary>
            public byte[] GetValuesForRange(ulong start, ulong end)
            {
                if (end < start)
                    return null;

                int length = (int)(end - start);

                var arr = Enumerable.Range(0, length).Select(i => (_Cache.GetValue(start + (uint)i))).ToArray();
                if (arr.Count(b => !b.HasValue) > 0)
                    return null;

                return arr.Select(b => b.Value).ToArray();
            }

            /// <summary>
            /// Sent with each read. Stored annotations are included in HexLines only while this is
            /// true.
            /// </summary>
            public bool AnnotateMemoryRegions;
        }   
    }
}
