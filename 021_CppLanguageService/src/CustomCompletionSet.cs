/// <summary>
/// A completion set that is told when the completion list committed its only match at once,
/// without showing the list.
/// </summary>
internal interface CustomCompletionSet
{
	void NotifyCommitted();
}
