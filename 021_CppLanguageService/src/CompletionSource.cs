using System;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// The Code Map provider a language offers beside its parser (LanguageBase.ProjectSettingsProvider,
/// CppEngine2.ResolverFactory): the commands it adds to the map, the handler that goes to a node's
/// definition (j), its id and its priority among the providers.
/// </summary>
public interface CompletionSource
{
	CodeMapGoToHandler j { get; }
	ICodeMapCommand[] Commands { get; }
	Guid ProviderId { get; }
	int Priority { get; }
}
