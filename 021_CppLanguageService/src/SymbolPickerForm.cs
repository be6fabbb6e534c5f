using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks which of several symbols of one name to go to: a list of them with their glyphs; OK or a
/// double click picks the selected one.
/// </summary>
internal class SymbolPickerForm : DialogFormBase
{
	ListView lvSymbols;
	ColumnHeader chName;

	SymbolPickerForm(SourceFileManager.SymbolEntry[] symbols, SourceFileManager manager)
	{
		InitializeComponent();
		lvSymbols.SmallImageList = manager.Images;
		foreach (SourceFileManager.SymbolEntry symbol in symbols)
			lvSymbols.Items.Add(new ListViewItem(symbol.DisplayName, (int)CppCompletionSet.MapGlyphKind(symbol.Info.Kind) * 6));
		if (lvSymbols.Items.Count > 0)
			lvSymbols.Items[0].Selected = true;
	}

	/// <summary>Index of the symbol picked, or -1 when the user cancels.</summary>
	public static int ShowSymbolPicker(SourceFileManager.SymbolEntry[] symbols, SourceFileManager manager)
	{
		using (var form = new SymbolPickerForm(symbols, manager))
		{
			if (form.ShowDialog() != DialogResult.OK || form.lvSymbols.SelectedIndices.Count == 0)
				return -1;
			return form.lvSymbols.SelectedIndices[0];
		}
	}

	void lvSymbols_DoubleClick(object sender, EventArgs e)
	{
		OnOkClicked(sender, e);
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		lvSymbols.Focus();
	}

	void InitializeComponent()
	{
		lvSymbols = new ListView();
		chName = new ColumnHeader();
		SuspendLayout();
		lvSymbols.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		lvSymbols.Columns.Add(chName);
		lvSymbols.FullRowSelect = true;
		lvSymbols.HeaderStyle = ColumnHeaderStyle.None;
		lvSymbols.HideSelection = false;
		lvSymbols.Location = new Point(12, 12);
		lvSymbols.MultiSelect = false;
		lvSymbols.Name = "lvSymbols";
		lvSymbols.Size = new Size(507, 215);
		lvSymbols.TabIndex = 0;
		lvSymbols.View = View.Details;
		lvSymbols.DoubleClick += lvSymbols_DoubleClick;
		chName.Width = 480;
		Controls.Add(lvSymbols);
		Name = "SymbolPickerForm";
		Text = "Select symbol";
		Controls.SetChildIndex(lvSymbols, 0);
		ResumeLayout(false);
	}
}
