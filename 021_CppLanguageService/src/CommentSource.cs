using System;

/// <summary>
/// The comment text around a declaration: the lines before it and those after it.
/// </summary>
[Serializable]
public class CommentSource
{
	public string Preceding;
	public string Following;
}
