using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// Makes the back end of a project when SolutionTracker finds it (CppEngine2 makes a
/// SourceFileManager).
/// </summary>
internal interface BackEndFactory
{
	CodeSenseBackEnd CreateProjectBackend(string path, string name, string[] firstList, string[] secondList, CaseInsensitiveFlagMap flags, Dictionary<string, string[]> fileArguments, string[] files, PerProjectCodeSenseSettings codeSenseSettings, string[] extraArguments);
}
