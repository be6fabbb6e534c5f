/// <summary>
/// Severity of an error reported by a language; the first four have the values of the editor's
/// severities.
/// </summary>
public enum ErrorKind
{
	Hint,
	Warning,
	Error,
	Fatal,
	Information
}
