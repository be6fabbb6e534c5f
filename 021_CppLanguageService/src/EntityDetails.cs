using System;

/// <summary>
/// What one symbol points to in a relation of the symbol database (EntityInfo.Hierarchy): the
/// symbols with the kind of each.
/// </summary>
[Serializable]
public class EntityDetails
{
	public uint Id;
	public SymbolKind Kind;
	public EntityDetailItem[] Items;

	[Serializable]
	public struct EntityDetailItem
	{
		public uint Id;
		public SymbolKind Kind;

		public EntityDetailItem(int id, int kind)
		{
			Id = (uint)id;
			Kind = (SymbolKind)kind;
		}
	}
}
