/// <summary>
/// What becomes of a smart tag after an edit: untouched, kept at its new span (shown or hidden), or
/// removed.
/// </summary>
internal enum ApplyResult
{
	Unaffected,
	Keep,
	KeepHidden,
	Remove,
}
