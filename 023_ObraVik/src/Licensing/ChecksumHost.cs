using System;

/// <summary>
/// The licence data that the licence client delivers to the package. The package registers
/// DataCallback, which keeps the delivered bytes in ByteStore; CheckState is the table the
/// debug engine's licence checks read from them.
/// </summary>
public static class ChecksumHost
{
	/// <summary>Receives the licence data; set by the package when it starts</summary>
	public static ValueCallback<byte[]> DataCallback;

	/// <summary>The licence data delivered through DataCallback, as the checks read it</summary>
	public static readonly Table CheckState = new Table(() => ByteStore.Data);

	/// <summary>
	/// A fixed-size table over licence data that arrives as bytes. Where no data has arrived (a
	/// machine that never had a licence), every entry is zero.
	/// </summary>
	public sealed class Table
	{
		/// <summary>Entries in a table, as many as in one chunk of licence data</summary>
		public const int Size = 128;

		readonly Func<byte[]> m_Source;
		byte[] m_Data;
		byte[] m_Values;

		public Table(Func<byte[]> source)
		{
			m_Source = source;
		}

		/// <summary>
		/// The table's entries. The same array is returned until new data is delivered, so that a
		/// check reading many entries copies the data once.
		/// </summary>
		public byte[] GetValues()
		{
			byte[] data = m_Source();
			if (m_Values == null || data != m_Data)
			{
				byte[] values = new byte[Size];
				if (data != null)
					Array.Copy(data, values, Math.Min(data.Length, Size));
				m_Data = data;
				m_Values = values;
			}
			return m_Values;
		}

		/// <summary>Builds the table from the data delivered so far, before any check reads it</summary>
		public void Touch()
		{
			GetValues();
		}

		/// <summary>True once licence data has been delivered (a licence was activated)</summary>
		public bool IsActivated()
		{
			return m_Source() != null;
		}
	}
}

/// <summary>
/// Keeps the licence data that ChecksumHost.DataCallback delivers.
/// </summary>
public static class ByteStore
{
	public static byte[] Data;
}
