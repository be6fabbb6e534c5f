using System;

/// <summary>
/// The reverse of Utf8OffsetConverter: turns character offsets in the text (as the editor gives
/// them) into UTF-8 byte offsets into the file's bytes (as the engine takes them), counting a
/// leading byte order mark. The mapper reads each offset of an item and stores its translation.
/// </summary>
public static class OffsetTranslator
{
	public interface IMapper<T>
	{
		int MemberCount { get; }
		int GetOffset(ref T item, int member);
		void SetOffset(ref T item, int member, int offset);
	}

	public static void Translate<T>(byte[] utf8, T[] items, IMapper<T> mapper)
	{
		int members = mapper.MemberCount;
		int[] slots = new int[items.Length * members];
		int[] offsets = new int[slots.Length];
		for (int i = 0; i < slots.Length; i++)
		{
			slots[i] = i;
			offsets[i] = mapper.GetOffset(ref items[i / members], i % members);
		}
		int[] sorted = (int[])offsets.Clone();
		Array.Sort(sorted, slots);

		int bytePos = Utf8OffsetConverter.HasByteOrderMark(utf8) ? 3 : 0;
		int charPos = 0;
		for (int i = 0; i < slots.Length; i++)
		{
			// A character offset inside a surrogate pair stays before the pair.
			while (bytePos < utf8.Length)
			{
				int next = bytePos + 1;
				while (next < utf8.Length && Utf8OffsetConverter.CharsOfByte(utf8[next]) == 0)
					next++;
				int chars = Utf8OffsetConverter.CharsOfByte(utf8[bytePos]);
				if (charPos + chars > sorted[i])
					break;
				charPos += chars;
				bytePos = next;
			}
			mapper.SetOffset(ref items[slots[i] / members], slots[i] % members, bytePos + (sorted[i] - charPos));
		}
	}
}
