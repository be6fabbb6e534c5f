using System;

/// <summary>
/// The services of the language-service host that a language is handed through
/// LanguageBase.SetSource.
/// </summary>
public interface ColorizerSink
{
	bool IsDebugging { get; }

	object GetService(Type serviceType);
}
