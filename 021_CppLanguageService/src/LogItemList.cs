using System.Collections.Generic;

/// <summary>
/// The lines of a log box. Adding or clearing lines tells the owning box, which redraws and, if
/// it may, scrolls to the newest line.
/// </summary>
public class LogItemList
{
	readonly List<string> m_Items = new List<string>();
	readonly LogControlBase m_Owner;

	internal LogItemList(LogControlBase owner)
	{
		m_Owner = owner;
	}

	public int Count
	{
		get { return m_Items.Count; }
	}

	public string this[int index]
	{
		get { return m_Items[index]; }
	}

	public void Add(string line)
	{
		m_Items.Add(line ?? "");
		m_Owner.ItemsChanged();
	}

	public void Clear()
	{
		m_Items.Clear();
		m_Owner.ItemsChanged();
	}
}
