/*
 * Enumerations that name the stages and outcomes reported by a C++ engine. They cover background
 * indexing operations and their status, include-dependency checks, symbol search phases, global
 * file table work and the stages of parsing one file.
 */
namespace CppEngine
{
	#region Types

	public enum BackgroundIndexOperation
	{
		bioIdling,
		bioFindingCommonIncludes,
		bioCreatingInitialRDBList,
		bioBuildingInitialRDB,
		bioLinkingRDBFiles,
		bioParsingSourceFile
	};

	public enum BackgroundOperationStatus
	{
		bosStarted,
		bosRunning,
		bosFinished
	};

	public enum InclusionCheckResult
	{
		/// <summary>
		/// This value is separate from DoesNotContainFile, so a caller can tell a missing answer
		/// from a negative one.
		/// </summary>
		DependencyDataUnavailable,
		ContainsFile,
		DoesNotContainFile
	};

	public enum SymbolSearchPhase
	{
		sspIdle,
		sspCreatingFileList,
		sspBuildingFiles,
		sspAccessingCache,
		sspUpdatingCache,
		sspCheckingNonCachedFiles,
		sspDone
	};

	public enum GlobalFileTableOperation
	{
		gftoNone,
		gftoCheckingForModifications,
		gftoScanningFile,
		gftoDone,
		gftoBypassed,
	};

	public enum FileParsingStage {
		fpsBuildingPCH,
		fpsBuildingPreamble,
		fpsSavingPSF,
		fpsParsingFileBody,
		fpsFallbackParsing,
		fpsAnalyzingReferences
	};

	#endregion
}
