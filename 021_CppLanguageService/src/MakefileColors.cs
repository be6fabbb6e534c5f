/// <summary>
/// Colour items of the makefile language, counting from 1 like TokenSpan.TokenType.
/// </summary>
public enum c
{
	Identifier = 1,
	Keyword,
	Comment,
	String,
	UserTypes
}
