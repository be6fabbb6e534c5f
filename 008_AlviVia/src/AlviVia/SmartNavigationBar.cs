/*
 * Implements a WPF bar docked at the top of a host control, with drop-down lists for scopes, the
 * leaves of the selected scope, targets and an include chain. Its brushes start from fixed
 * defaults, can be overridden from a visual settings provider, and are exposed as change-notifying
 * properties that the bar's own bindings read. The host pushes data in through SetScopeList,
 * UpdateActiveScope, SetTargetList and SetInclusionStack. User picks are turned into the bar's
 * events. A shared flag stops selections made by UpdateActiveScope from echoing back as events,
 * and after a user pick focus is forced back into a text view inside the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using LanguageServiceInterfaces;
using System.Runtime.InteropServices;
using GalleRio.GUI;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows.Media;

namespace AlviVia
{
	public partial class SmartNavigationBar : UserControl, ISmartNavigationBar, INotifyPropertyChanged
	{
		/// <summary>
		/// Read only by ApplyVisualSettings, so calling that method again picks up changed
		/// settings.
		/// </summary>
		GalleRio.CppEngine.ICodeVisualSettingsProvider _Service;
		/// <summary>
		/// List copy of the scopes, indexed by UpdateActiveScope, so the host's scope indices must
		/// follow the order given to SetScopeList; it stays null until that call.
		/// </summary>
		List<ScopeItem> _AllScopes;
		/// <summary>
		/// True only while UpdateActiveScope changes selections, so the selection handlers neither
		/// raise events nor move focus for changes the host made itself.
		/// </summary>
		bool _ScopeUpdateInProgress;
		/// <summary>
		/// Searched by FocusTextEditor through its Content property; nothing else uses it.
		/// </summary>
		Control _HostControl;

		public IImageListHolder IconList { get; set; }


		#region Visual settings
		/// <summary>
		/// Defaults that stay in effect for any color the settings provider leaves unset.
		/// </summary>
		Brush _ComboBoxBackground = Brushes.White; 
		Brush _ComboBoxMouseDownBackground = Brushes.White; 
		Brush _ComboBoxMouseOverBackground = Brushes.White; 
		Brush _ControlBackground = Brushes.White; 
		Brush _ComboBoxBorder = Brushes.LightGray; 
		Brush _ComboBoxMouseDownBorder = Brushes.LightGray; 
		Brush _ComboBoxMouseOverBorder = Brushes.LightGray; 
		Brush _ComboBoxGlyph = Brushes.Black;
		Brush _ComboBoxMouseOverGlyph = Brushes.Black; 
		Brush _ControlForeground = Brushes.Black; 
		Brush _SelectionBackground = Brushes.DarkGray; 
		Brush _SelectionForeground = Brushes.White;  

		/// <summary>
		/// Starts with a no-op handler, so raising it needs no subscriber.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler(delegate { });
		#endregion

		public SmartNavigationBar(GalleRio.CppEngine.ICodeVisualSettingsProvider service, IImageListHolder imageList, Control hostControl)
		{
			this.InitializeComponent();
			// Binding to itself lets the control's bindings resolve the brush properties and
			// GoImage on this instance.
			this.DataContext = this;

			_HostControl = hostControl;
			_Service = service;
			IconList = imageList;

			// Runs after InitializeComponent so the PropertyChanged raised by each setter reaches
			// bindings that already exist.
			ApplyVisualSettings();
			DockPanel.SetDock(this, Dock.Top);
		}

		internal void ApplyVisualSettings()
		{
			var visualSettings = _Service.GetCodeVisualSettings();
			// A color equal to default(System.Drawing.Color) counts as unset, and the current
			// brush is kept.
			if (visualSettings.ControlBackground != default(System.Drawing.Color))
				this.ControlBackground = new SolidColorBrush(Color.FromArgb(visualSettings.ControlBackground.A, visualSettings.ControlBackground.R, visualSettings.ControlBackground.G, visualSettings.ControlBackground.B)); ;

			if (visualSettings.ComboBoxBackground != default(System.Drawing.Color))
				this.ComboBoxBackground = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxBackground.A, visualSettings.ComboBoxBackground.R, visualSettings.ComboBoxBackground.G, visualSettings.ComboBoxBackground.B));

			if (visualSettings.ComboBoxMouseDownBackground != default(System.Drawing.Color))
				this.ComboBoxMouseDownBackground = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxMouseDownBackground.A, visualSettings.ComboBoxMouseDownBackground.R, visualSettings.ComboBoxMouseDownBackground.G, visualSettings.ComboBoxMouseDownBackground.B));

			if (visualSettings.ComboBoxMouseOverBackground != default(System.Drawing.Color))
				this.ComboBoxMouseOverBackground = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxMouseOverBackground.A, visualSettings.ComboBoxMouseOverBackground.R, visualSettings.ComboBoxMouseOverBackground.G, visualSettings.ComboBoxMouseOverBackground.B));

			if (visualSettings.ComboBoxBorder != default(System.Drawing.Color))
				this.ComboBoxBorder = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxBorder.A, visualSettings.ComboBoxBorder.R, visualSettings.ComboBoxBorder.G, visualSettings.ComboBoxBorder.B));

			if (visualSettings.ComboBoxMouseDownBorder != default(System.Drawing.Color))
				this.ComboBoxMouseDownBorder = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxMouseDownBorder.A, visualSettings.ComboBoxMouseDownBorder.R, visualSettings.ComboBoxMouseDownBorder.G, visualSettings.ComboBoxMouseDownBorder.B));

			if (visualSettings.ComboBoxMouseOverBorder != default(System.Drawing.Color))
				this.ComboBoxMouseOverBorder = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxMouseOverBorder.A, visualSettings.ComboBoxMouseOverBorder.R, visualSettings.ComboBoxMouseOverBorder.G, visualSettings.ComboBoxMouseOverBorder.B));

			if (visualSettings.ComboBoxGlyph != default(System.Drawing.Color))
				this.ComboBoxGlyph = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxGlyph.A, visualSettings.ComboBoxGlyph.R, visualSettings.ComboBoxGlyph.G, visualSettings.ComboBoxGlyph.B));

			if (visualSettings.ComboBoxMouseOverGlyph != default(System.Drawing.Color))
				this.ComboBoxMouseOverGlyph = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxMouseOverGlyph.A, visualSettings.ComboBoxMouseOverGlyph.R, visualSettings.ComboBoxMouseOverGlyph.G, visualSettings.ComboBoxMouseOverGlyph.B));

			// The provider's ComboBoxText color drives ControlForeground; there is no separate
			// combo box text brush.
			if (visualSettings.ComboBoxText != default(System.Drawing.Color))
				this.ControlForeground = new SolidColorBrush(Color.FromArgb(visualSettings.ComboBoxText.A, visualSettings.ComboBoxText.R, visualSettings.ComboBoxText.G, visualSettings.ComboBoxText.B));

			if (visualSettings.SelectionBackground != default(System.Drawing.Color))
				this.SelectionBackground = new SolidColorBrush(Color.FromArgb(visualSettings.SelectionBackground.A, visualSettings.SelectionBackground.R, visualSettings.SelectionBackground.G, visualSettings.SelectionBackground.B));

			if (visualSettings.SelectionForeground != default(System.Drawing.Color))
				this.SelectionForeground = new SolidColorBrush(Color.FromArgb(visualSettings.SelectionForeground.A, visualSettings.SelectionForeground.R, visualSettings.SelectionForeground.G, visualSettings.SelectionForeground.B));
		}

		public Brush ComboBoxBackground
		{
			get { return _ComboBoxBackground; }
			// Compared by reference, so a new SolidColorBrush with the same color still counts as
			// a change and notifies; the other brush setters behave the same.
			set { if (_ComboBoxBackground != value) { _ComboBoxBackground = value; OnPropertyChanged(nameof(ComboBoxBackground)); } }
		}

		public Brush ComboBoxMouseDownBackground
		{
			get { return _ComboBoxMouseDownBackground; }
			set { if (_ComboBoxMouseDownBackground != value) { _ComboBoxMouseDownBackground = value; OnPropertyChanged(nameof(ComboBoxMouseDownBackground)); } }
		}

		public Brush ComboBoxMouseOverBackground
		{
			get { return _ComboBoxMouseOverBackground; }
			set { if (_ComboBoxMouseOverBackground != value) { _ComboBoxMouseOverBackground = value; OnPropertyChanged(nameof(ComboBoxMouseOverBackground)); } }
		}

		public Brush ControlBackground
		{
			get { return _ControlBackground; }
			set { if (_ControlBackground != value) { _ControlBackground = value; OnPropertyChanged(nameof(ControlBackground)); } }
		}

		public Brush ComboBoxBorder
		{
			get { return _ComboBoxBorder; }
			set { if (_ComboBoxBorder != value) { _ComboBoxBorder = value; OnPropertyChanged(nameof(ComboBoxBorder)); } }
		}

		public Brush ComboBoxMouseDownBorder
		{
			get { return _ComboBoxMouseDownBorder; }
			set { if (_ComboBoxMouseDownBorder != value) { _ComboBoxMouseDownBorder = value; OnPropertyChanged(nameof(ComboBoxMouseDownBorder)); } }
		}

		public Brush ComboBoxMouseOverBorder
		{
			get { return _ComboBoxMouseOverBorder; }
			set { if (_ComboBoxMouseOverBorder != value) { _ComboBoxMouseOverBorder = value; OnPropertyChanged(nameof(ComboBoxMouseOverBorder)); } }
		}

		public Brush ComboBoxGlyph
		{
			get { return _ComboBoxGlyph; }
			set { if (_ComboBoxGlyph != value) { _ComboBoxGlyph = value; OnPropertyChanged(nameof(ComboBoxGlyph)); } }
		}

		public Brush ComboBoxMouseOverGlyph
		{
			get { return _ComboBoxMouseOverGlyph; }
			set { if (_ComboBoxMouseOverGlyph != value) { _ComboBoxMouseOverGlyph = value; OnPropertyChanged(nameof(ComboBoxMouseOverGlyph)); } }
		}

		public Brush ControlForeground
		{
			get { return _ControlForeground; }
			set { if (_ControlForeground != value) { _ControlForeground = value; OnPropertyChanged(nameof(ControlForeground)); } }
		}

		public Brush SelectionBackground
		{
			get { return _SelectionBackground; }
			set { if (_SelectionBackground != value) { _SelectionBackground = value; OnPropertyChanged(nameof(SelectionBackground)); } }
		}

		public Brush SelectionForeground
		{
			get { return _SelectionForeground; }
			set { if (_SelectionForeground != value) { _SelectionForeground = value; OnPropertyChanged(nameof(SelectionForeground)); } }
		}

		void OnPropertyChanged(string prop) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop)); }

		public void SetScopeList(IEnumerable<ScopeItem> scopes)
		{
			// Each ScopeItem must also be a LeafItem, or the Cast fails when the items are
			// enumerated.
			_AllScopes = scopes.ToList();
			cmbScopes.AllItems = scopes.Cast<LeafItem>();
			OnPropertyChanged("AllScopes");
		}

		public event ScopeChangedEventHandler SelectedScopeChanged;
		public event QuickButtonPressedHandler QuickButtonPressed;
		public event LeafChangedEventHandler SelectedLeafChanged;

		/// <summary>
		/// Dispose detaches the bar from its parent panel and releases the image list it was given.
		/// </summary>
		public void Dispose()
		{
			var panel = this.Parent as Panel;
			if(panel != null)
				panel.Children.Remove(this);
			// The bar disposes the image list it was given, so the caller must not use it after
			// Dispose.
			IconList.Dispose();
		}

		/// <summary>
		/// scope == -1 clears both lists. A leaf outside the scope's Leaves clears only the leaf
		/// list: for scope 2, leaf 5 with three leaves, the scope is selected and the leaf list is
		/// cleared. An out-of-range scope index, or a call before SetScopeList, throws inside the
		/// try and is swallowed, leaving the earlier selection.
		/// </summary>
		public void UpdateActiveScope(int scope, int leaf)
		{
			try
			{
				// Set before any SelectedItem change so the selection handlers can see it.
				_ScopeUpdateInProgress = true;
				if (scope == -1)
				{
					cmbScopes.SelectedItem = null;
					cmbLeaves.SelectedItem = null;
				}
				else
				{
					// The scope is selected before the leaf because the scope handler refills the
					// leaf list, and the leaf must then be one of the refilled items.
					cmbScopes.SelectedItem = _AllScopes[scope];
					if (leaf < 0 || _AllScopes[scope].Leaves == null || leaf >= _AllScopes[scope].Leaves.Length)
						cmbLeaves.SelectedItem = null;
					else
						cmbLeaves.SelectedItem = _AllScopes[scope].Leaves[leaf];
				}
			}
			catch { }
			finally
			{
				// Cleared in finally so a swallowed exception cannot leave events suppressed.
				_ScopeUpdateInProgress = false;
			}
		}

		private void cmbScopes_SelectedIndexChanged(object sender, EventArgs e)
		{
			var scope = cmbScopes.SelectedItem as ScopeItem;
			if (scope != null)
			{	
				// Refilled even during UpdateActiveScope, which relies on the new leaves being in
				// the list before it selects one.
				cmbLeaves.AllItems = scope.Leaves;
				if (!_ScopeUpdateInProgress && SelectedScopeChanged != null)
					SelectedScopeChanged(this, scope);
			}
			// Runs even when the scope selection was cleared, as long as the change came from the
			// user.
			if (!_ScopeUpdateInProgress)
				FocusTextEditor();
		}

		private void cmbLeaves_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_ScopeUpdateInProgress)
				return;

			var scope = cmbScopes.SelectedItem as ScopeItem;
			var leaf = cmbLeaves.SelectedItem;
			if (scope != null && leaf != null && SelectedLeafChanged != null)
				SelectedLeafChanged(this, scope, Array.IndexOf(scope.Leaves ?? new LeafItem[0], leaf));
			FocusTextEditor();
		}

		void FocusTextEditor()
		{
			//Binding.Focus() might not work, so we are doing it by force
			try
			{
				// Reads Content by reflection and expects a Grid. Any other content gives null,
				// and the loop then throws into the empty catch, so focus silently stays where it
				// was.
				var content = _HostControl.GetType().GetProperty("Content").GetValue(_HostControl, new object[0]) as Grid;
				foreach (var item in content.Children)
				{
					// The cast throws if a child is not a Control, which ends the search without
					// focusing anything.
					var fe = (Control)item;
					// The editor is found by type name, not by type, so the first child named
					// WpfTextView gets focus.
					if (fe.GetType().Name == "WpfTextView")
					{
						fe.Focus();
						break;
					}
				}
			}
			catch { }
		}

		public BitmapImage GoImage
		{
			get
			{
				// A new image is built from the embedded resource on every read of the property.
				global::System.Windows.Media.Imaging.BitmapImage bi = new global::System.Windows.Media.Imaging.BitmapImage();
				bi.BeginInit();
				bi.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlviVia.112_ArrowReturnRight_Blue_48x48_72.png");
				bi.EndInit();
				return bi;
			}
		}


		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if(QuickButtonPressed != null)
				QuickButtonPressed(this, QuickButtonType.Go, cmbTargets.SelectedItem);
		}

		public void SetTargetList(IEnumerable<LeafItem> targetItems)
		{
			cmbTargets.AllItems = targetItems;
			// Selecting the first item right away means the Go button has a target as soon as a
			// list is set.
			cmbTargets.SelectFirstItem();
		}

		public event GoToLineRequestedHandler GoToLineRequested;

		/// <summary>
		/// Lists the files and lines through which mainSourceFile includes the current file; the
		/// list is hidden when there is no such chain. Picking an entry raises GoToLineRequested.
		/// </summary>
		public void SetInclusionStack(string mainSourceFile, CodeQuote[] inclusionStack)
		{
			// Line numbers are stored zero-based and shown one-based: a quote from C:\src\a.h at
			// LineNumber 9 is shown as "a.h(10): " followed by the trimmed line. A null stack sets
			// the items to null.
			cmbInclusions.AllItems = inclusionStack?.Select(q => new LeafItem { Text = $"{System.IO.Path.GetFileName(q.FileName)}({q.LineNumber + 1}): {q.LineContent?.Trim()}", Tag = q });
			cmbInclusions.ToolTip = mainSourceFile;
			// Collapsed for a null or empty stack and shown otherwise, so a list with no entries
			// is never visible.
			cmbInclusions.Visibility = (inclusionStack?.Length ?? 0) == 0 ? Visibility.Collapsed : Visibility.Visible;
		}

		private void cmbInclusions_SelectedIndexChanged(object sender, EventArgs e)
		{
			// A Tag that is not a CodeQuote gives null, and nothing is raised.
			var quote = cmbInclusions.SelectedItem?.Tag as CodeQuote?;
			if (quote != null && GoToLineRequested != null)
				GoToLineRequested(this, quote.Value.FileName, quote.Value.LineNumber, 0);
		}
	}
}
