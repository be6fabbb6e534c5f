/// <summary>
/// The access of a class member.
/// </summary>
public enum SymbolAccess
{
	Public,
	Protected,
	Private,
}
