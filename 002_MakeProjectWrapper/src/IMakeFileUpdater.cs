/*
 * Declares the contracts for make-file updating: an updater checks whether a path is supported and
 * opens an updateable make file, which is disposable and takes source and library lists.
 */
using System.Collections.Generic;

namespace MakeProjectWrapper
{
	public interface IMakeFileUpdater
	{
		string MakeFileName { get; }

		bool IsSupportedMakeFile(string fullPath);

		IUpdateableMakeFile BeginUpdating(string vcProjectName, string makeFile, string vcConfigName);
	}

	public interface IUpdateableMakeFile : System.IDisposable
	{
		bool SupportsProjectReferences { get; }

		bool SupportsExcludedSources { get; }

		bool UpdateIfNeeded(List<string> allSources, List<string> excludedSources, List<object> referencedLibs);

		bool IsSourceExtension(string ext);
		bool ShouldTryOtherUpdaters { get; }

		/// <summary>
		/// The result is an object, the same element type as the referencedLibs list that
		/// UpdateIfNeeded accepts.
		/// </summary>
		object ExtractLibFromReferencedProject(string referencedProjectFile, string referencedMakeFile);
	}
}
