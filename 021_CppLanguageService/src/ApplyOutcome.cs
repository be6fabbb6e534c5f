using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// The span a smart tag covers after an edit (for ApplyResult.Keep and KeepHidden), as the
/// smart-tag back end takes it.
/// </summary>
internal struct ApplyOutcome
{
	public FlatSpan NewSpan;
}
