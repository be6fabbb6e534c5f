using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The symbol database (RDB) of one parsed file as the engine sends it (SymbolUtilities.FetchRdbData,
/// FileTracker.Diagnostics.RdbData), unpacked by Parse. Which parts are filled depends on the
/// RdbKind asked for; the others stay null.
/// </summary>
[Serializable]
public class EntityInfo
{
	public string Project;
	public string File;

	/// <summary>The symbols the file names, by their index in the database.</summary>
	public Dictionary<uint, Entity> Entities;
	/// <summary>What each symbol is and the symbol that holds it.</summary>
	public Dictionary<uint, EntityKindInfo> AllSymbols;
	/// <summary>The symbols declared in the file with where they stand, in file order.</summary>
	public OutlineEntry[] Outline;

	public Hierarchy ClassHierarchy;
	public Hierarchy CallHierarchy;
	public Hierarchy UseTree;
	public Hierarchy OverrideTree;
	/// <summary>The members, base classes, constructors and destructors of each type.</summary>
	public Hierarchy Relations;
	/// <summary>The byte ranges of the class and function bodies.</summary>
	public LayoutInfo ClassLayout;
	/// <summary>Where the file names interfaces (base classes) whose methods it may implement.</summary>
	public u e;

	public static EntityInfo Parse(byte[] data)
	{
		return BinarySerializer.Deserialize<EntityInfo>(data);
	}

	public Dictionary<uint, EntityKindInfo> GetKinds()
	{
		return AllSymbols ?? new Dictionary<uint, EntityKindInfo>();
	}

	/// <summary>
	/// The innermost body that holds the byte offset (a zero-length range when none does).
	/// </summary>
	/// <summary>
	/// The symbol of an index (an empty one when there is none).
	/// </summary>
	public Entity p(uint id)
	{
		Entity entity;
		if (Entities == null || !Entities.TryGetValue(id, out entity))
			return default(Entity);
		return entity;
	}

	public LayoutInfo.ClassBounds FindBoundsAt(int offset)
	{
		LayoutInfo.ClassBounds best = new LayoutInfo.ClassBounds(uint.MaxValue, 0, 0);
		if (ClassLayout == null || ClassLayout.Classes == null)
			return best;
		foreach (LayoutInfo.ClassBounds bounds in ClassLayout.Classes.Values)
		{
			if (bounds.Start <= offset && offset <= bounds.End && (best.End == best.Start || bounds.Start >= best.Start))
				best = bounds;
		}
		return best;
	}

	/// <summary>
	/// A symbol: Id is the engine's unique name for it (the same in every file), Scope the
	/// qualified name of what holds it.
	/// </summary>
	[Serializable]
	public struct Entity
	{
		public string Id;
		public string Scope;
		public string Name;

		public Entity(string id, string name)
		{
			Id = id;
			Name = name;
			Scope = null;
		}

		public string GetName()
		{
			return Name;
		}

		public string GetFullName()
		{
			if (string.IsNullOrEmpty(Scope))
				return Name;
			return Scope + "::" + Name;
		}

		public string GetDisplayName()
		{
			return FormatName(GetFullName(), null);
		}

		/// <summary>
		/// The name as the user reads it: runs of blanks made one, and the signature (argument list)
		/// after it when there is one.
		/// </summary>
		public static string FormatName(string name, string signature)
		{
			if (name == null)
				return signature ?? "";
			StringBuilder result = new StringBuilder();
			bool blank = false;
			foreach (char c in name)
			{
				if (char.IsWhiteSpace(c))
				{
					blank = true;
					continue;
				}
				if (blank && result.Length > 0)
					result.Append(' ');
				blank = false;
				result.Append(c);
			}
			if (!string.IsNullOrEmpty(signature))
				result.Append(signature);
			return result.ToString();
		}

		/// <summary>
		/// The name as it is written in code: without a leading global-scope "::" and without the
		/// template arguments of its last part.
		/// </summary>
		public static string NormalizeName(string name)
		{
			if (name == null)
				return "";
			name = name.Trim();
			if (name.StartsWith("::"))
				name = name.Substring(2);
			if (name.EndsWith(">") && !name.Contains("operator"))
			{
				int depth = 0;
				for (int i = name.Length - 1; i >= 0; i--)
				{
					if (name[i] == '>')
						depth++;
					else if (name[i] == '<' && --depth == 0)
						return name.Substring(0, i).TrimEnd();
				}
			}
			return name;
		}

		/// <summary>
		/// The last part of a qualified name ("ns::Class::Method" gives "Method").
		/// </summary>
		public static string StripScope(string name)
		{
			if (name == null)
				return "";
			int depth = 0;
			for (int i = name.Length - 1; i > 0; i--)
			{
				if (name[i] == '>' || name[i] == ')')
					depth++;
				else if (name[i] == '<' || name[i] == '(')
					depth--;
				else if (depth == 0 && name[i] == ':' && name[i - 1] == ':')
					return name.Substring(i + 1);
			}
			return name;
		}
	}

	[Serializable]
	public struct EntityKindInfo
	{
		public SymbolKind Kind;
		/// <summary>The cursor kind the engine gives the symbol.</summary>
		public string Type;
		/// <summary>The symbol that holds this one (uint.MaxValue: none).</summary>
		public uint ParentId;
	}

	/// <summary>
	/// A relation between symbols (base classes, calls, uses, overrides, members): the symbols each
	/// symbol points to.
	/// </summary>
	[Serializable]
	public class Hierarchy
	{
		public Dictionary<uint, EntityDetails> Entries = new Dictionary<uint, EntityDetails>();
		/// <summary>The entry of the file itself (its top-level symbols).</summary>
		public EntityDetails b;

		public EntityDetails.EntityDetailItem[] GetDirect(uint id)
		{
			EntityDetails details;
			if (Entries.TryGetValue(id, out details))
				return details.Items;
			return null;
		}

		/// <summary>
		/// The symbols that point to the given one, each with the kind of its own entry.
		/// </summary>
		public EntityDetails.EntityDetailItem[] GetInverse(uint id)
		{
			List<EntityDetails.EntityDetailItem> result = new List<EntityDetails.EntityDetailItem>();
			foreach (KeyValuePair<uint, EntityDetails> entry in Entries)
			{
				if (entry.Value.Items == null)
					continue;
				foreach (EntityDetails.EntityDetailItem item in entry.Value.Items)
				{
					if (item.Id == id)
					{
						result.Add(new EntityDetails.EntityDetailItem((int)entry.Key, (int)entry.Value.Kind));
						break;
					}
				}
			}
			return result.ToArray();
		}
	}

	[Serializable]
	public class LayoutInfo
	{
		public Dictionary<uint, ClassBounds> Classes = new Dictionary<uint, ClassBounds>();
		/// <summary>All the bodies in file order.</summary>
		public ClassBounds[] c;

		/// <summary>The byte range of a body in the file.</summary>
		[Serializable]
		public struct ClassBounds
		{
			public uint Id;
			public int Start;
			public int End;

			public ClassBounds(uint id, int start, int end)
			{
				Id = id;
				Start = start;
				End = end;
			}

			/// <summary>
			/// True when the bounds hold a body (a zero-length range stands for none).
			/// </summary>
			public bool b()
			{
				return End != Start;
			}
		}
	}

	/// <summary>
	/// The places the file refers to interfaces: a, those places.
	/// </summary>
	[Serializable]
	public class u
	{
		public InterfaceMember[] a;

		/// <summary>
		/// A reference to an interface: a, the methods to implement; b, its byte offset.
		/// </summary>
		[Serializable]
		public struct InterfaceMember
		{
			public uint[] a;
			public int b;
		}
	}

	/// <summary>
	/// A symbol declared in the file: where it stands (line and column, and its byte range) and
	/// the entry that holds it (uint.MaxValue: none).
	/// </summary>
	[Serializable]
	public struct OutlineEntry
	{
		public uint Id;
		public uint ParentId;
		public SymbolKind Kind;
		public string Name;
		public string Signature;
		public int Line;
		public int Column;
		public int StartOffset;
		public int EndOffset;
	}
}
