/*
 * Describes how a memory view formats its contents: element width, data format and text encoding,
 * combined in MemoryWindowFormat; a default struct has None width and text format.
 */
using System;

namespace GalleRio
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public enum MemoryWindowTextFormat { None, ANSI, Unicode };

	[System.Reflection.Obfuscation(Exclude = true)]
	public enum MemoryWindowDataWidth { None, OneByte, TwoBytes, FourBytes, EightBytes, Float, Double };

	[System.Reflection.Obfuscation(Exclude = true)]
	public struct MemoryWindowFormat
	{
		public MemoryWindowDataWidth DataWidth;
		public MemoryWindowDataFormat DataFormat;
		public MemoryWindowTextFormat TextFormat;
	}
}
