/// <summary>
/// Which kinds of errors the error list shows.
/// </summary>
public class ErrorFilterOptions
{
	public bool ShowErrors;
	public bool ShowWarnings;
	public bool ShowMessages;
}
