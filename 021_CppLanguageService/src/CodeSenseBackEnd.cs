using System;
using System.Collections.Generic;
using GalleRio.CppEngine;

/// <summary>
/// The language service's back end for one project (SourceFileManager), as SolutionTracker and
/// its project wrappers drive it: file list changes, compiler flags and project settings, and the
/// open files it hands on to another back end when its project closes.
/// </summary>
public interface CodeSenseBackEnd : IDisposable
{
	void ReplaceBackend(string oldPath, string newPath);

	void OnFileAttached(string path, bool isHeaderFile);

	void OnFileRemoved(string path);

	void NotifyFileChanged(string path, bool isInProject);

	void ReplaceArguments(string[] ppKeywords, string[] ppArguments);

	bool UpdateCodeSenseSettings(PerProjectCodeSenseSettings settings);

	void UpdateFileArguments(string path, string[] args);

	void HookOpenFiles(List<string> files);

	List<string> GetOpenFileNames();
}
