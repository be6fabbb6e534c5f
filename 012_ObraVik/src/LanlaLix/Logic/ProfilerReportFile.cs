/*
 * Writes and reads a profiler report: a fixed header followed by four substreams holding the
 * project name, a string table, and the function-level and line-level call trees. CreateReport
 * writes a zeroed header and appends each substream, recording its offset and size. It then seeks
 * back and rewrites the filled header. FindLayout checks the signature and version and reads the
 * substream table. The constructor uses that table to load the string table and open both tree
 * readers on one stream, which Dispose closes.
 */
namespace LanlaLix.Logic
{
	using System;
	using System.IO;
	using System.Text;
	using System.Collections.Generic;

	public class ProfilerReportFile : IDisposable
	{
		public readonly CallTreeStorage.Reader FunctionLevelTree, LineLevelTree;

		struct SubStreamInfo
		{
			/// <summary>
			/// Absolute byte position of a substream in the file, and its length.
			/// </summary>
			public ulong Offset, Size;
		}

		const int CurrentVersion = 1;
		const string Signature = "XXPROFILERREPORT";

		SubStreamInfo[] m_Layout;
		string m_ProjectName;
		readonly FileStream m_Stream;
		readonly ProfilerStringTable m_StringTable;

		internal static void CreateReport(string path, string projectName, ProfilerStringTable strings, CallTreeStorage functions, CallTreeStorage lines, bool secondGeneration)
		{
			SubStreamInfo[] substreams = new SubStreamInfo[4];

			// The header holds 16 signature bytes, one zero separator byte, a 4-byte version, a
			// 4-byte count, and 16 bytes (offset and size) per substream: 16+1+4+4+64 = 89 bytes.
			byte[] header = new byte[Signature.Length + 1 + 4 + 4 + 16 * substreams.Length];
			using (FileStream s = new FileStream(path, FileMode.Create))
			{
                // Zeros act as a placeholder, so the first substream starts at offset 89. The real
                // header overwrites them at the end.
                s.Write(header, 0, header.Length);

				int offset = Encoding.ASCII.GetBytes(Signature, 0, Signature.Length, header, 0);
				if (offset != Signature.Length)
					throw new Exception("Invalid converted signature length");

				byte[] projectNameBytes = Encoding.UTF8.GetBytes(projectName);
				substreams[0].Offset = (ulong)s.Position;
				s.Write(projectNameBytes, 0, projectNameBytes.Length);
				// A NUL terminator follows the name and is counted in its size, so a project named
				// Demo gives a 5-byte substream at offset 89.
				s.Write(new byte[1], 0, 1);
				substreams[0].Size = (ulong)s.Position - substreams[0].Offset;

				substreams[1].Offset = (ulong)s.Position;
				strings.SaveInFile(s);
				substreams[1].Size = (ulong)s.Position - substreams[1].Offset;

				substreams[2].Offset = (ulong)s.Position;
				// A null tree writes nothing and leaves a substream of size 0.
				functions?.SaveInFile(s, secondGeneration);
				substreams[2].Size = (ulong)s.Position - substreams[2].Offset;

				substreams[3].Offset = (ulong)s.Position;
				lines?.SaveInFile(s, secondGeneration);
				substreams[3].Size = (ulong)s.Position - substreams[3].Offset;

				// Skips the separator byte, which stays zero.
				offset += 1;

				// BitConverter writes these integers in the machine's byte order.
				BitConverter.GetBytes(CurrentVersion).CopyTo(header, offset);
				offset += 4;

				BitConverter.GetBytes(substreams.Length).CopyTo(header, offset);
				offset += 4;

				foreach (var ss in substreams)
				{
					BitConverter.GetBytes(ss.Offset).CopyTo(header, offset);
					offset += 8;
					BitConverter.GetBytes(ss.Size).CopyTo(header, offset);
					offset += 8;
				}

				if (offset != header.Length)
					throw new Exception("Header size mismatch: " + offset + " != " + header.Length);

				s.Seek(0, SeekOrigin.Begin);
				s.Write(header, 0, header.Length);
			}
		}

		public void Dispose()
		{
			m_Stream.Dispose();
		}

		public bool IsInstrumentationReport {  get {  return FunctionLevelTree.HasInstrumentationData;  } }

		public static string GetProjectName(string path)
		{
			using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				SubStreamInfo[] layout;
				string project;
				FindLayout(s, out layout, out project);
				return project;
			}
		}

		private static void FindLayout(Stream s, out SubStreamInfo[] layout, out string projectName)
		{
			// Reads only the fixed 25-byte part. The table that follows has a length set by the
			// count stored here.
			int headerSize = Signature.Length + 1 + 4 + 4;
			byte[] header = new byte[headerSize];
			if (s.Read(header, 0, headerSize) != headerSize)
				throw new Exception("Cannot read profiler report header");

			if (Encoding.ASCII.GetString(header, 0, Signature.Length) != Signature)
				throw new Exception("Profiler report signature mismatch");

			int offset = Signature.Length + 1;
			if (BitConverter.ToInt32(header, offset) != CurrentVersion)
				throw new Exception("Profiler report version mismatch");

			offset += 4;
			int substreamCount = BitConverter.ToInt32(header, offset);
			offset += 4;

			layout = new SubStreamInfo[substreamCount];
			byte[] layoutInfo = new byte[substreamCount * 16];
			if (s.Read(layoutInfo, 0, layoutInfo.Length) != layoutInfo.Length)
				throw new Exception("Cannot read profiler report header");

			for (int i = 0; i < substreamCount; i++)
			{
				layout[i].Offset = BitConverter.ToUInt64(layoutInfo, i * 16);
				layout[i].Size = BitConverter.ToUInt64(layoutInfo, i * 16 + 8);
			}

			// The name, the string table and both trees need substreams 0 to 3.
			if (layout.Length < 4)
				throw new Exception("Invalid substream count: " + layout.Length);

			layoutInfo = new byte[(int)layout[0].Size];
			s.Seek((int)layout[0].Offset, SeekOrigin.Begin);
			if (s.Read(layoutInfo, 0, layoutInfo.Length) != layoutInfo.Length)
				throw new Exception("Cannot read profiler report header");

			// The NUL byte written after the name is not part of it.
			projectName = Encoding.UTF8.GetString(layoutInfo).TrimEnd('\0');
		}

		public ProfilerReportFile(string filePath)
		{
			// FileShare.ReadWrite allows the report to be opened while another handle still has it
			// open for writing.
			m_Stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			FindLayout(m_Stream, out m_Layout, out m_ProjectName);

			//Ignore the first substream layout it contains the project name that we have already read above

			m_StringTable = new ProfilerStringTable();
			m_Stream.Seek((int)m_Layout[1].Offset, SeekOrigin.Begin);
			m_StringTable.LoadFromFile(m_Stream, m_Layout[1].Size);

			// Both readers are given m_Stream and the string table, and Dispose closes that
			// stream.
			this.FunctionLevelTree = new CallTreeStorage.Reader(m_Stream, m_Layout[2].Offset, m_Layout[2].Size, m_StringTable);
			this.LineLevelTree = new CallTreeStorage.Reader(m_Stream, m_Layout[3].Offset, m_Layout[3].Size, m_StringTable);
		}
	}
}
