/// <summary>
/// Base of the Code Map commands that run a project-wide symbol search: the search under way is
/// kept so that the host can abort the command while it waits.
/// </summary>
internal abstract class QueuedCommand
{
	protected volatile GlobalSymbolSearch ActiveSolutionSearch;

	public void Abort()
	{
		GlobalSymbolSearch search = ActiveSolutionSearch;
		if (search != null)
			search.Cancel();
	}
}
