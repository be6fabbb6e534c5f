/*
 * Shows a dialog listing clipboard history entries in the reverse of the order given and narrows
 * them as the user types in the filter box. Each entry's Search result decides whether it appears.
 * The rows are drawn on demand from the current matches by a virtual list view. Double-clicking a
 * row or pressing OK stores the chosen entry, which the caller reads through SelectedEntry after
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

internal class ClipboardRingForm : DialogFormBase {
	private ClipboardHistory.ClipboardEntry _selectedEntry;

	private IContainer components;

	private Label label1;

	private Label label2;

	private TextBox txtFilter;

	private ListView listView1;

	private ColumnHeader columnHeader1;

	private ColumnHeader columnHeader2;

	private List<ClipboardHistory.ClipboardEntry> m_AllEntries = new List<ClipboardHistory.ClipboardEntry>();

	private List<ClipboardHistory.ClipboardEntry.SearchMatch> m_FilteredEntries = new List<ClipboardHistory.ClipboardEntry.SearchMatch>();

	public ClipboardRingForm(List<ClipboardHistory.ClipboardEntry> _entries) {
		InitializeComponent();
		// The entries are copied in reverse, so the last element of the given list becomes the
		// first row.
		for (int i = _entries.Count - 1; i >= 0; i--)
		{
			m_AllEntries.Add(_entries[i]);
		}
		// Fills the list before the form is shown, passing null as the filter text.
		ApplyFilter(null);
	}

	protected override void OnShown(EventArgs e) {
		base.OnShown(e);
		txtFilter.Focus();
	}

	private void ApplyFilter(string filterText) {
		m_FilteredEntries.Clear();
		foreach (ClipboardHistory.ClipboardEntry allEntry in m_AllEntries)
		{
			// Search returns null when the entry does not match, and that entry is left out.
			ClipboardHistory.ClipboardEntry.SearchMatch entry = allEntry.Search(filterText);
			if (entry != null)
			{
				m_FilteredEntries.Add(entry);
			}
		}
		// Setting the size to zero before the new count makes the list view request its rows
		// again, even when the count stays the same, for example three matches before and three
		// after.
		listView1.VirtualListSize = 0;
		listView1.VirtualListSize = m_FilteredEntries.Count;
		// A lone match is preselected so that OK returns it without a click.
		if (m_FilteredEntries.Count == 1)
		{
			listView1.SelectedIndices.Add(0);
		}
	}

	private void OnRetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e) {
		// Indices outside the current match list get no item.
		if (e.ItemIndex >= 0 && e.ItemIndex < m_FilteredEntries.Count)
		{
			ListViewItem listViewItem = new ListViewItem(m_FilteredEntries[e.ItemIndex].Preview);
			listViewItem.SubItems.Add(m_FilteredEntries[e.ItemIndex].Entry.AgeText);
			e.Item = listViewItem;
		}
	}

	private void OnSelectEntry() {
		// This is reset first so that SelectedEntry is null when no row is selected.
		_selectedEntry = null;
		if (listView1.SelectedIndices.Count > 0 && listView1.SelectedIndices[0] < m_FilteredEntries.Count)
		{
			_selectedEntry = m_FilteredEntries[listView1.SelectedIndices[0]].Entry;
		}
	}

	private void OnDoubleClick(object sender, EventArgs e) {
		OnSelectEntry();
		base.DialogResult = DialogResult.OK;
	}

	private void OnTextChanged(object sender, EventArgs e) {
		ApplyFilter(txtFilter.Text);
	}

	protected override void OnOkClicked(object sender, EventArgs e) {
		OnSelectEntry();
		base.OnOkClicked(sender, e);
	}

	public ClipboardHistory.ClipboardEntry SelectedEntry {
		get {
			return _selectedEntry;
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent() {
		label1 = new Label();
		label2 = new Label();
		txtFilter = new TextBox();
		listView1 = new ListView();
		columnHeader1 = new ColumnHeader();
		columnHeader2 = new ColumnHeader();
		SuspendLayout();
		label1.AutoSize = true;
		label1.Location = new System.Drawing.Point(12, 9);
		label1.Name = "label1";
		label1.Size = new System.Drawing.Size(194, 13);
		label1.TabIndex = 101;
		label1.Text = "Select a previously copied text to insert:";
		label2.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
		label2.AutoSize = true;
		label2.Location = new System.Drawing.Point(351, 9);
		label2.Name = "label2";
		label2.Size = new System.Drawing.Size(32, 13);
		label2.TabIndex = 101;
		label2.Text = "Filter:";
		txtFilter.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
		txtFilter.Location = new System.Drawing.Point(389, 6);
		txtFilter.Name = "txtFilter";
		txtFilter.Size = new System.Drawing.Size(132, 20);
		txtFilter.TabIndex = 102;
		txtFilter.TextChanged += OnTextChanged;
		listView1.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
		listView1.Columns.AddRange(new ColumnHeader[2]
		{
			columnHeader1,
			columnHeader2
		});
		listView1.FullRowSelect = true;
		listView1.GridLines = true;
		listView1.HideSelection = false;
		listView1.Location = new System.Drawing.Point(15, 42);
		listView1.Name = "listView1";
		listView1.Size = new System.Drawing.Size(504, 188);
		listView1.TabIndex = 103;
		listView1.UseCompatibleStateImageBehavior = false;
		listView1.View = View.Details;
		listView1.VirtualMode = true;
		listView1.RetrieveVirtualItem += OnRetrieveVirtualItem;
		listView1.DoubleClick += OnDoubleClick;
		columnHeader1.Text = "Text";
		columnHeader1.Width = 400;
		columnHeader2.Text = "Last used";
		columnHeader2.Width = 100;
		base.ClientSize = new System.Drawing.Size(531, 273);
		base.Controls.Add(listView1);
		base.Controls.Add(txtFilter);
		base.Controls.Add(label2);
		base.Controls.Add(label1);
		MinimumSize = new System.Drawing.Size(547, 311);
		base.Name = "ClipboardRingForm";
		Text = "Clipboard history";
		base.Controls.SetChildIndex(label1, 0);
		base.Controls.SetChildIndex(label2, 0);
		base.Controls.SetChildIndex(txtFilter, 0);
		base.Controls.SetChildIndex(listView1, 0);
		ResumeLayout(false);
		PerformLayout();
	}
}
