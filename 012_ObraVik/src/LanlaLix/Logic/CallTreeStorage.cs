namespace LanlaLix.Logic
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// A call tree being collected: every sample (or timed call) is a call stack, outermost frame first, that
	/// counts for each node on its path (inclusive) and for its last node (exclusive). Frames are merged by
	/// function in a function-level tree and by source line in a line-level one.
	/// In a file: an int32 generation (1: sample counts; 2: also times, i.e. instrumentation data), then the
	/// nodes depth first, each followed by its children.
	/// </summary>
	public class CallTreeStorage
	{
		const int FirstGeneration = 1, SecondGeneration = 2;

		class Node
		{
			public AddressInfo Info;
			public CallTreeNodeType Type;
			public int InclusiveSamples, ExclusiveSamples;
			public long InclusiveTime, ExclusiveTime;
			public readonly Dictionary<string, Node> Children = new Dictionary<string, Node>();
		}

		readonly ProfilerStringTable _Strings;
		readonly bool _ByLine;
		readonly Node _Root = new Node { Type = CallTreeNodeType.PseudoEntry };

		public CallTreeStorage(ProfilerStringTable strings, bool lineLevel)
		{
			_Strings = strings;
			_ByLine = lineLevel;
		}

		public void AddSample(IList<AddressInfo> stack, CallTreeNodeType leafType, long time)
		{
			Node node = _Root;
			node.InclusiveSamples++;
			node.InclusiveTime += time;
			for (int i = 0; i < stack.Count; i++)
			{
				AddressInfo frame = stack[i];
				string key = _ByLine ? frame.SourceFile + ":" + frame.LineNumber + "@" + frame.FunctionAddr : frame.FunctionAddr.ToString();
				Node child;
				if (!node.Children.TryGetValue(key, out child))
				{
					// The report saves the string table before the trees: names go into it as they come.
					_Strings.GetID(frame.FunctionName);
					_Strings.GetID(frame.SourceFile);
					child = new Node { Info = frame, Type = _ByLine ? CallTreeNodeType.Line : CallTreeNodeType.Function };
					if (!_ByLine)
					{
						child.Info.Address = frame.FunctionAddr;
						child.Info.LineNumber = 0;
					}
					node.Children[key] = child;
				}
				if (i == stack.Count - 1 && leafType == CallTreeNodeType.InterruptHandler)
					child.Type = leafType;
				child.InclusiveSamples++;
				child.InclusiveTime += time;
				node = child;
			}
			node.ExclusiveSamples++;
			node.ExclusiveTime += time;
		}

		public void SaveInFile(Stream s, bool secondGeneration)
		{
			using (var writer = new BinaryWriter(s, Encoding.UTF8, true))
			{
				writer.Write(secondGeneration ? SecondGeneration : FirstGeneration);
				Write(writer, _Root, secondGeneration);
			}
		}

		/// <summary>
		/// Node record: type (byte), address, function address (uint64), function name, source file (string table
		/// numbers), line, inclusive and exclusive samples (int32), [inclusive and exclusive time (int64)], child
		/// count (int32), and the byte size of the children's records that follow (int64).
		/// </summary>
		void Write(BinaryWriter writer, Node node, bool secondGeneration)
		{
			writer.Write((byte)node.Type);
			writer.Write(node.Info.Address);
			writer.Write(node.Info.FunctionAddr);
			writer.Write(_Strings.GetID(node.Info.FunctionName));
			writer.Write(_Strings.GetID(node.Info.SourceFile));
			writer.Write(node.Info.LineNumber);
			writer.Write(node.InclusiveSamples);
			writer.Write(node.ExclusiveSamples);
			if (secondGeneration)
			{
				writer.Write(node.InclusiveTime);
				writer.Write(node.ExclusiveTime);
			}
			writer.Write(node.Children.Count);
			long sizePosition = writer.BaseStream.Position;
			writer.Write(0L);
			foreach (var child in node.Children.Values)
				Write(writer, child, secondGeneration);
			long end = writer.BaseStream.Position;
			writer.BaseStream.Position = sizePosition;
			writer.Write(end - sizePosition - 8);
			writer.BaseStream.Position = end;
		}

		/// <summary>
		/// Reads a saved tree from a report's stream on demand: a node's children are read when they are asked for.
		/// </summary>
		public class Reader
		{
			readonly Stream _Stream;
			readonly ProfilerStringTable _Strings;
			readonly bool _SecondGeneration;

			/// <summary>The tree's root (a pseudo entry holding the totals); null for an empty tree</summary>
			public readonly ICallTreeNode Root;

			public bool HasInstrumentationData
			{
				get { return _SecondGeneration; }
			}

			public Reader(Stream stream, ulong offset, ulong size, ProfilerStringTable strings)
			{
				_Stream = stream;
				_Strings = strings;
				if (size == 0)
					return;
				lock (_Stream)
				{
					_Stream.Position = (long)offset;
					var reader = new BinaryReader(_Stream);
					_SecondGeneration = reader.ReadInt32() == SecondGeneration;
				}
				long next;
				Root = ReadNode((long)offset + 4, out next);
			}

			StoredNode ReadNode(long position, out long next)
			{
				lock (_Stream)
				{
					_Stream.Position = position;
					var reader = new BinaryReader(_Stream);
					var node = new StoredNode(this) { Position = position };
					node.Type = (CallTreeNodeType)reader.ReadByte();
					node.Info.Address = reader.ReadUInt64();
					node.Info.FunctionAddr = reader.ReadUInt64();
					node.Info.FunctionName = _Strings.GetString(reader.ReadInt32());
					node.Info.SourceFile = _Strings.GetString(reader.ReadInt32());
					node.Info.LineNumber = reader.ReadInt32();
					node.InclusiveSamples = reader.ReadInt32();
					node.ExclusiveSamples = reader.ReadInt32();
					if (_SecondGeneration)
					{
						node.InclusiveTime = reader.ReadInt64();
						node.ExclusiveTime = reader.ReadInt64();
					}
					node.ChildCount = reader.ReadInt32();
					long childrenSize = reader.ReadInt64();
					node.ChildrenPosition = _Stream.Position;
					next = node.ChildrenPosition + childrenSize;
					return node;
				}
			}

			class StoredNode : ICallTreeNode
			{
				readonly Reader _Reader;
				public long Position, ChildrenPosition;
				public int ChildCount;
				public AddressInfo Info;
				public CallTreeNodeType Type;
				public int InclusiveSamples, ExclusiveSamples;
				public long InclusiveTime, ExclusiveTime;

				public StoredNode(Reader reader)
				{
					_Reader = reader;
				}

				string ICallTreeNode.UniqueID => Position.ToString();
				AddressInfo ICallTreeNode.Info => Info;
				CallTreeNodeType ICallTreeNode.Type => Type;
				int ICallTreeNode.InclusiveSamples => InclusiveSamples;
				int ICallTreeNode.ExclusiveSamples => ExclusiveSamples;
				long ICallTreeNode.InclusiveTime => InclusiveTime;
				long ICallTreeNode.ExclusiveTime => ExclusiveTime;
				bool ICallTreeNode.HasChildren => ChildCount > 0;

				IEnumerable<ICallTreeNode> ICallTreeNode.GetChildren()
				{
					var children = new List<ICallTreeNode>();
					long position = ChildrenPosition;
					for (int i = 0; i < ChildCount; i++)
						children.Add(_Reader.ReadNode(position, out position));
					return children;
				}
			}
		}
	}
}
