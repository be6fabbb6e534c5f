namespace LanlaLix.Logic
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// The strings of a profiler report (function names, source files), stored once and referred to by number.
	/// In a file: an int32 count, then each string as an int32 byte length and its UTF-8 bytes.
	/// </summary>
	public class ProfilerStringTable
	{
		readonly List<string> _Strings = new List<string>();
		readonly Dictionary<string, int> _IDs = new Dictionary<string, int>();

		/// <summary>The number of a string, added when it is new; -1 stands for null</summary>
		public int GetID(string text)
		{
			if (text == null)
				return -1;
			int id;
			if (!_IDs.TryGetValue(text, out id))
			{
				id = _Strings.Count;
				_Strings.Add(text);
				_IDs[text] = id;
			}
			return id;
		}

		public string GetString(int id)
		{
			return id < 0 || id >= _Strings.Count ? null : _Strings[id];
		}

		public void SaveInFile(Stream s)
		{
			using (var writer = new BinaryWriter(s, Encoding.UTF8, true))
			{
				writer.Write(_Strings.Count);
				foreach (var text in _Strings)
				{
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					writer.Write(bytes.Length);
					writer.Write(bytes);
				}
			}
		}

		public void LoadFromFile(Stream s, ulong size)
		{
			_Strings.Clear();
			_IDs.Clear();
			long end = s.Position + (long)size;
			using (var reader = new BinaryReader(s, Encoding.UTF8, true))
			{
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					int length = reader.ReadInt32();
					if (length < 0 || s.Position + length > end)
						throw new Exception("Invalid profiler string table");
					GetID(Encoding.UTF8.GetString(reader.ReadBytes(length)));
				}
			}
		}
	}
}
