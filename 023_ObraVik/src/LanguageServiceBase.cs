using System;
using System.Drawing;

/// <summary>
/// A language service as the package holds it: the hosted language, idle processing, and the
/// theme colours of the IDE. The host's own services reach the language through ColorizerSink.
/// </summary>
public interface LanguageServiceBase : ColorizerSink
{
	LanguageBase Host { get; }

	void OnIdle(bool periodic);

	/// <summary>
	/// Color.Empty when the colour is not known.
	/// </summary>
	Color GetThemeColor(Guid category, string name, bool backgroundColor);
}
