/*
 * Shows a read-only, double-buffered log view that appends diagnostic entries as formatted text
 * rows and colours each row by the entry's kind. AddEntries and ClearEntries change the base item
 * list and displayedEntries together, so a row index finds its entry in GetItemStyles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

public class CppEngineLogBox : LogControlBase {
	private IContainer components;

	/// <summary>
	/// This list runs parallel to the base item list, so row n is displayedEntries[n].
	/// </summary>
	private List<DiagnosticsConsole.LogEntry> displayedEntries = new List<DiagnosticsConsole.LogEntry>();

	private Brush _error = Brushes.Red;

	private Brush _warning = Brushes.DarkGoldenrod;

	private Brush _lifecycle = Brushes.DarkCyan;

	private Brush _database = Brushes.DarkViolet;

	public CppEngineLogBox()  {
		InitializeComponent();
	}

	internal void AddEntries(List<DiagnosticsConsole.LogEntry> entries) {
		foreach (DiagnosticsConsole.LogEntry entry in entries)
		{
			displayedEntries.Add(entry);
			((LogItemList)base.GetItemList()).Add(entry.Format(false, false));
		}
		AutoResizeRowHeadersWidth();
		base.AutoSizeLastColumnMode = true;
	}

	protected override EngineLogBoxBase.TextMarker[] GetItemStyles(int rowIndex) {
		// Rows with no stored entry, and kinds given no brush, fall back to the base styling.
		if (rowIndex < displayedEntries.Count)
		{
			DiagnosticsConsole.LogEntry eventItem = displayedEntries[rowIndex];
			Brush brush = null;
			switch (eventItem.Kind)
			{
			case Logger.EntryType.Exception:
			case Logger.EntryType.Error:
				brush = _error;
				break;
			case Logger.EntryType.Lifecycle:
			case Logger.EntryType.TimeTracking:
				brush = _lifecycle;
				break;
			case Logger.EntryType.Warning:
				brush = _warning;
				break;
			case Logger.EntryType.Info:
				// Info entries are coloured only when they come from the code database component.
				if (eventItem.Component == Logger.Component.CodeDatabase)
				{
					brush = _database;
				}
				break;
			}
			if (brush != null)
			{
				// A single marker from 0 to int.MaxValue colours the whole row text.
				return new EngineLogBoxBase.TextMarker[]
				{
					new EngineLogBoxBase.TextMarker
					{
						ForeColor = brush,
						Start = 0,
						End = int.MaxValue
					}
				};
			}
		}
		return base.GetItemStyles(rowIndex);
	}

	internal void ClearEntries() {
		// Both lists are cleared together to keep the row indices aligned.
		displayedEntries.Clear();
		((LogItemList)base.GetItemList()).Clear();
		AutoResizeRowHeadersWidth();
	}

	protected override void Dispose(bool disposing) {
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent() {
		SuspendLayout();
		base.SetDoubleBuffered(true);
		Name = "CppEngineLogBox";
		base.SetReadOnlyMode(true);
		ResumeLayout(false);
	}
}
