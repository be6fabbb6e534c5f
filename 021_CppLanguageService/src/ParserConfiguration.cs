using System;

/// <summary>
/// The engine's parsing and indexing settings, filled from the C/C++ settings
/// (SourceFileManager.AssignPerFileArguments) and handed to each project's engine.
/// </summary>
[Serializable]
public class ParserConfiguration
{
	/// <summary>The configuration the projects share.</summary>
	public static readonly ParserConfiguration Current = new ParserConfiguration();

	public PrecompiledHeaderSettings PrecompiledHeaders = new PrecompiledHeaderSettings();
	public GlobalCacheSettings GlobalCache = new GlobalCacheSettings();
	public FileIdentifier IndexFlags;
	public bool HideErrorsInSystemHeaders;

	[Serializable]
	public class PrecompiledHeaderSettings
	{
		public int MaxPerFile;
		public int RefThreshold;
		public int PreambleThresholdInSeconds;
		public PrecompiledHeaderMode Mode;
	}

	[Serializable]
	public class GlobalCacheSettings
	{
		public bool EnableMultithreadedParsing;
		public int MinValidFileFractionPerChunk;
		public int MinCoverageForFirstChunk;
		public int MinFilesInLinkedChunk;
		public int DefinitionLinkerMemorySoftLimitMB;
		public int MaxParseThreads;
	}
}

public enum PrecompiledHeaderMode
{
	Disabled,
	Enabled,
}
