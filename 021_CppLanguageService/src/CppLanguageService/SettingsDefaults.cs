using System;
using CppLanguageService;

/// <summary>
/// Default global cache tuning of the C/C++ engine, used as the initial values of
/// CppLanguageServiceSettings.Indexing.GlobalCache.
/// </summary>
public static class SettingsDefaults
{
	public static readonly CppLanguageServiceSettings.IndexingSettings.GlobalCacheSettings DefaultValues = new CppLanguageServiceSettings.IndexingSettings.GlobalCacheSettings
	{
		MinValidFileFractionPerChunk = 70,
		MinCoverageForFirstChunk = 50,
		MinFilesInLinkedChunk = 100,
		DefinitionLinkerMemorySoftLimitMB = 512,
		EnableMultithreadedParsing = true,
		MaxParseThreads = Environment.ProcessorCount,
	};
}
