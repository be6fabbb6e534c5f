/// <summary>
/// Base of the providers a language offers beside its parser (LanguageBase.ProjectSettingsProvider).
/// </summary>
public abstract class CompletionSource
{
}
