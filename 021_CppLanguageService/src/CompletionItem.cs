/// <summary>
/// One entry of a plain completion list.
/// </summary>
public class CompletionItem
{
	/// <summary>
	/// Shown in the list and inserted on commit.
	/// </summary>
	public string DisplayText;
	/// <summary>
	/// Matched against the text typed so far.
	/// </summary>
	public string FilterText;
	public string Description;
	public int ImageIndex;
}
