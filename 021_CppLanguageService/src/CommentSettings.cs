/// <summary>
/// How a language writes comments, for the editor's comment and uncomment commands.
/// </summary>
public class CommentSettings
{
	public string BlockEnd;
	public string BlockStart;
	public bool UseLineComments;
	public string LineStart;
}
