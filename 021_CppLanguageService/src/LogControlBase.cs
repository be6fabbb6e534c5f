using System.Text;
using System.Windows.Forms;

/// <summary>
/// Read-only log box: one row per line of its LogItemList; the derived box colours rows through
/// GetItemStyles. Text gives the whole log (for saving it).
/// </summary>
public class LogControlBase : EngineLogBoxBase
{
	readonly LogItemList m_Items;

	public LogControlBase()
	{
		m_Items = new LogItemList(this);
		AutoScroll = true;
	}

	/// <summary>The box's lines; the caller adds and clears them.</summary>
	protected LogItemList GetItemList()
	{
		return m_Items;
	}

	/// <summary>Markers of one row; null keeps the default colours.</summary>
	protected virtual TextMarker[] GetItemStyles(int rowIndex)
	{
		return null;
	}

	protected override TextMarker[] GetLineMarkers(int line)
	{
		return GetItemStyles(line);
	}

	protected override int GetLineCount()
	{
		return m_Items.Count;
	}

	protected override string GetLineText(int line)
	{
		return m_Items[line];
	}

	internal void ItemsChanged()
	{
		OnLinesChanged();
	}

	protected override void OnClear()
	{
		m_Items.Clear();
	}

	/// <summary>When set, the horizontal extent follows the client width, so the last (text) column is never cut off by a scroll bar.</summary>
	public bool AutoSizeLastColumnMode
	{
		get { return LogLayout.StretchLastColumn; }
		set
		{
			LogLayout.StretchLastColumn = value;
			WordWrap = value;
			UpdateScrollSize();
		}
	}

	protected void SetDoubleBuffered(bool value)
	{
		DoubleBuffered = value;
	}

	public override string Text
	{
		get
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_Items.Count; i++)
				sb.AppendLine(m_Items[i]);
			return sb.ToString();
		}
		set
		{
			m_Items.Clear();
			if (!string.IsNullOrEmpty(value))
			{
				foreach (string line in value.Replace("\r\n", "\n").Split('\n'))
					m_Items.Add(line);
			}
		}
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		if (keyData == (Keys.Control | Keys.C) && CurrentLine >= 0 && CurrentLine < m_Items.Count)
		{
			Clipboard.SetText(m_Items[CurrentLine]);
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}
}
