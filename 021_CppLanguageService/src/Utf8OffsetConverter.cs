using System.Collections.Generic;
using System;

/// <summary>
/// Turns UTF-8 byte offsets given by the engine into character offsets in the text decoded from the
/// same bytes, in place. A leading byte order mark counts in the bytes but not in the text (see
/// SourceFileManager.SourceBuffer). Negative offsets and offsets past the end of the bytes are left as
/// they are.
/// </summary>
public static class Utf8OffsetConverter
{
	public interface IOffsetFieldAccessor<T>
	{
		int FieldCount { get; }
		int GetField(ref T item, int field);
		void SetField(ref T item, int field, int value);
	}

	private class ArrayAccessor : IOffsetFieldAccessor<int>
	{
		public int FieldCount
		{
			get { return 1; }
		}

		public int GetField(ref int item, int field)
		{
			return item;
		}

		public void SetField(ref int item, int field, int value)
		{
			item = value;
		}
	}

	internal static bool HasByteOrderMark(byte[] utf8)
	{
		return utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF;
	}

	/// <summary>
	/// The number of UTF-16 characters the sequence starting with this byte decodes to: two for a
	/// four-byte sequence (a surrogate pair), none for a continuation byte, else one.
	/// </summary>
	internal static int CharsOfByte(byte b)
	{
		if ((b & 0xC0) == 0x80)
			return 0;
		return (b & 0xF8) == 0xF0 ? 2 : 1;
	}

	/// <summary>
	/// The number of bytes of the sequence this lead byte starts (one for a plain or stray byte).
	/// </summary>
	public static int SequenceLength(byte lead)
	{
		if ((lead & 0xE0) == 0xC0)
			return 2;
		if ((lead & 0xF0) == 0xE0)
			return 3;
		if ((lead & 0xF8) == 0xF0)
			return 4;
		return 1;
	}

	/// <summary>
	/// The byte offset at which each line starts (the first line after the byte order mark).
	/// </summary>
	public static int[] LineStartOffsets(byte[] utf8)
	{
		if (utf8 == null)
			return null;
		List<int> starts = new List<int>();
		starts.Add(HasByteOrderMark(utf8) ? 3 : 0);
		for (int i = 0; i < utf8.Length; i++)
			if (utf8[i] == (byte)'\n')
				starts.Add(i + 1);
		return starts.ToArray();
	}

	public static void ConvertByteOffsets(byte[] utf8, int[] offsets)
	{
		ConvertByteOffsets(utf8, offsets, new ArrayAccessor());
	}

	public static void ConvertByteOffsets<T>(byte[] utf8, T[] items, IOffsetFieldAccessor<T> accessor)
	{
		int fields = accessor.FieldCount;
		// Every (item, field) pair, ordered by byte offset, so the bytes are walked once.
		int[] slots = new int[items.Length * fields];
		int[] keys = new int[slots.Length];
		for (int i = 0; i < slots.Length; i++)
		{
			slots[i] = i;
			keys[i] = accessor.GetField(ref items[i / fields], i % fields);
		}
		Array.Sort(keys, slots);

		int start = HasByteOrderMark(utf8) ? 3 : 0;
		int bytePos = start, charPos = 0;
		for (int k = 0; k < slots.Length; k++)
		{
			int offset = keys[k];
			if (offset < 0 || offset > utf8.Length)
				continue;
			for (; bytePos < offset; bytePos++)
				charPos += CharsOfByte(utf8[bytePos]);
			accessor.SetField(ref items[slots[k] / fields], slots[k] % fields, offset < start ? 0 : charPos);
		}
	}
}
