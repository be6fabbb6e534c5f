using System.Collections.Generic;

/// <summary>
/// The scopes of a file and the functions defined in each (the editor's navigation bar), built
/// from the file's outline: the global scope first, then each namespace, class and struct in file
/// order. A function goes to the scope that holds it, else to the global scope.
/// </summary>
public class FileOutline
{
	private readonly EntityInfo _Info;

	public FileOutline(EntityInfo info)
	{
		_Info = info;
	}

	/// <summary>
	/// A symbol of the outline with its byte range in the file.
	/// </summary>
	public class Entity
	{
		public uint Id;
		public SymbolKind Kind;
		public int StartOffset;
		public int EndOffset;
	}

	public class Outline
	{
		public Scope[] Scopes;
		/// <summary>The symbols of the file (EntityInfo.Entities), by index.</summary>
		public Dictionary<uint, EntityInfo.Entity> Entities;

		public class Scope
		{
			public string Text;
			public SymbolKind Kind;
			public int StartOffset;
			public int EndOffset;
			public List<Function> Functions = new List<Function>();

			public int GetImageIndex()
			{
				return (int)CppCompletionSet.MapGlyphKind(Kind) * 6;
			}
		}

		public class Function
		{
			public string Text;
			public Entity Entity;

			public int GetImageIndex()
			{
				return (int)CppCompletionSet.MapGlyphKind(Entity.Kind) * 6;
			}
		}
	}

	private static bool IsScopeKind(SymbolKind kind)
	{
		return kind == SymbolKind.Namespace || kind == SymbolKind.Class || kind == SymbolKind.Struct;
	}

	private static bool IsFunctionKind(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Function:
			case SymbolKind.FunctionTemplate:
			case SymbolKind.Method:
			case SymbolKind.StaticMethod:
			case SymbolKind.VirtualMethod:
			case SymbolKind.OverridingMethod:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.Operator:
			case SymbolKind.ConversionOperator:
				return true;
			default:
				return false;
		}
	}

	public Outline Build()
	{
		List<EntityInfo.OutlineEntry> entries = new List<EntityInfo.OutlineEntry>(_Info.Outline ?? new EntityInfo.OutlineEntry[0]);
		entries.Sort((x, y) => x.StartOffset.CompareTo(y.StartOffset));

		Dictionary<uint, EntityInfo.OutlineEntry> byId = new Dictionary<uint, EntityInfo.OutlineEntry>();
		foreach (EntityInfo.OutlineEntry entry in entries)
			byId[entry.Id] = entry;

		List<Outline.Scope> scopes = new List<Outline.Scope>();
		Outline.Scope global = new Outline.Scope { Text = "(Global Scope)", Kind = SymbolKind.Namespace, StartOffset = 0, EndOffset = int.MaxValue };
		scopes.Add(global);
		Dictionary<uint, Outline.Scope> scopesById = new Dictionary<uint, Outline.Scope>();
		foreach (EntityInfo.OutlineEntry entry in entries)
		{
			if (!IsScopeKind(entry.Kind))
				continue;
			Outline.Scope scope = new Outline.Scope { Text = QualifiedName(entry, byId), Kind = entry.Kind, StartOffset = entry.StartOffset, EndOffset = entry.EndOffset };
			scopesById[entry.Id] = scope;
			scopes.Add(scope);
		}

		foreach (EntityInfo.OutlineEntry entry in entries)
		{
			if (!IsFunctionKind(entry.Kind))
				continue;
			Outline.Scope scope;
			if (!scopesById.TryGetValue(entry.ParentId, out scope))
				scope = global;
			scope.Functions.Add(new Outline.Function
			{
				Text = EntityInfo.Entity.FormatName(entry.Name, entry.Signature),
				Entity = new Entity { Id = entry.Id, Kind = entry.Kind, StartOffset = entry.StartOffset, EndOffset = entry.EndOffset },
			});
		}
		return new Outline { Scopes = scopes.ToArray(), Entities = _Info.Entities };
	}

	/// <summary>
	/// The name of a scope with the names of the scopes that hold it ("ns::Class").
	/// </summary>
	private static string QualifiedName(EntityInfo.OutlineEntry entry, Dictionary<uint, EntityInfo.OutlineEntry> byId)
	{
		string name = entry.Name;
		HashSet<uint> seen = new HashSet<uint> { entry.Id };
		EntityInfo.OutlineEntry parent;
		while (byId.TryGetValue(entry.ParentId, out parent) && seen.Add(parent.Id))
		{
			name = parent.Name + "::" + name;
			entry = parent;
		}
		return EntityInfo.Entity.FormatName(name, null);
	}
}
