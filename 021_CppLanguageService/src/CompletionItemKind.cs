/// <summary>
/// What a completion entry stands for, as the front end reports it.
/// </summary>
public enum CompletionItemKind
{
	Declaration,
	Keyword,
	Macro,
	Pattern,
}
