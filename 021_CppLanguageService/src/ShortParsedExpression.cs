/// <summary>
/// The symbol an expression in the editor names: the reference the engine resolved it to, the
/// range of the expression, its text and the symbol itself.
/// </summary>
public class ShortParsedExpression
{
	public readonly SymbolReference SymbolRef;
	public readonly ReferenceQuery Range;
	public readonly string Text;
	public readonly EntityInfo.Entity Entity;

	public ShortParsedExpression(SymbolReference symbolRef, ReferenceQuery range, string text, EntityInfo.Entity entity)
	{
		SymbolRef = symbolRef;
		Range = range;
		Text = text;
		Entity = entity;
	}
}
