/*
 * Describes nodes of a profiling call tree. Each node carries an address resolved to source file,
 * function and line, a node kind, sample counts, times and its children.
 */
namespace LanlaLix
{
	using System;
	using System.Collections.Generic;

	public struct AddressInfo
	{
		public ulong Address;
		public string SourceFile;
		public string FunctionName;
		public ulong FunctionAddr;
		public int LineNumber;
	};

	public enum CallTreeNodeType
	{
		Function,
		Line,
		InterruptHandler,
		PseudoEntry
	};

	public interface ICallTreeNode
	{
		string UniqueID { get; }
		AddressInfo Info { get; }
		CallTreeNodeType Type { get; }
		int InclusiveSamples { get; }
		int ExclusiveSamples { get; }
		long InclusiveTime { get; }
		long ExclusiveTime { get; }
		bool HasChildren { get; }

		IEnumerable<ICallTreeNode> GetChildren();
	}
}
