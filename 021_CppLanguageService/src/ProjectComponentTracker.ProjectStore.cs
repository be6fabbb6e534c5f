/*
 * Tracks one Visual Studio C++ project on behalf of the owning SolutionTracker. It subscribes to
 * the project hierarchy's events and keeps a map from each source file's path to a flag saying
 * whether that file is built in the tracked configuration. Additions, removals, renames and
 * build-exclusion changes go to the project's CodeSenseBackEnd when one exists. The owner's
 * monitoring thread calls UpdateConfiguration about once a second; the profile is only rebuilt
 * after a refresh request or when a dependency file is newer than the profile. Dispose releases
 * the back end and the hierarchy subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalleRio.CppEngine;

using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows.Forms;
using VSVersionAdapter;

partial class SolutionTracker
{
	class ProjectWrapper : IDisposable, IVsHierarchyEvents
	{
		/// <summary>
		/// Property id compared in OnPropertyChanged; changes to any other property are ignored.
		/// </summary>
		const int BuildActionPropertyId = -2048;

		public readonly string ProjectPath;
		CodeSenseBackEnd m_ProjectBackend;
		/// <summary>
		/// Maps each known-extension file path to true when it is compiled in m_Cfg. The same
		/// object is handed to the back end at creation, and this class locks on it before every
		/// read or write.
		/// </summary>
		public readonly CaseInsensitiveFlagMap includedFiles;
		/// <summary>
		/// Null together with m_ProjectBackend when the project had no usable profile; replaced by
		/// UpdateConfiguration after each check.
		/// </summary>
		CodeSenseProfile m_CompilerArguments;
		string m_Cfg;
		uint m_HierarchyEventsCookie;
		IVsHierarchy m_Hierarchy;
		SolutionTracker m_Owner;

		/// <summary>
		/// Set to 1 by RequestRefresh and consumed by Interlocked.Exchange, so a request made
		/// during a check is kept for the next monitor tick rather than lost.
		/// </summary>
		int m_ForcedRecheckRequested;

		VSVersionAdapter.IVCProject m_VCProject;

		public CodeSenseProfile Profile { get { return m_CompilerArguments; } }

		public ProjectWrapper(SolutionTracker owner, IVsHierarchy myHierarchy, VSVersionAdapter.IVCProject vcprojproj, string cfg, CodeSenseBackEnd cpe, CaseInsensitiveFlagMap store, CodeSenseProfile collectedArguments)
		{
			ProjectPath = vcprojproj.FullPath;
			this.m_ProjectBackend = cpe;
			this.includedFiles = store;
			this.m_CompilerArguments = collectedArguments;
			m_Cfg = cfg;
			m_Owner = owner;

			m_VCProject = vcprojproj;
			// The cookie is kept so Dispose can unadvise; until then the hierarchy calls the
			// IVsHierarchyEvents members below.
			myHierarchy.AdviseHierarchyEvents(this, out m_HierarchyEventsCookie);
			m_Hierarchy = myHierarchy;
		}

		public void Dispose()
		{
			m_Owner.m_CoreLogger.InfoFormat("Removing project wrapper for {0}", ProjectPath);
			if (m_ProjectBackend != null)
				m_ProjectBackend.Dispose();

			// A zero cookie means there is no subscription left to release, so a repeated Dispose
			// skips the unadvise call.
			if (m_HierarchyEventsCookie != 0)
			{
				m_Hierarchy.UnadviseHierarchyEvents(m_HierarchyEventsCookie);
				m_HierarchyEventsCookie = 0;
			}
		}

		/// <summary>
		/// Removal and addition are each gated on the extension, so renaming a .txt file to a .cpp
		/// file only adds it. The back end's ReplaceBackend is called whatever the extensions are.
		/// </summary>
		public void HandleFileRenamed(string oldName, string newName)
		{
			bool oldSource = m_Owner.m_LanguageService.IsKnownExtension(Path.GetExtension(oldName));
			bool newSource = m_Owner.m_LanguageService.IsKnownExtension(Path.GetExtension(newName));

			if (oldSource)
				HandleFileRemoved(oldName);

			if (newSource)
				HandleFileAdded(newName);

			if (m_ProjectBackend != null)
				m_ProjectBackend.ReplaceBackend(oldName, newName);
		}

		/// <summary>
		/// New files are recorded as compiled without checking build exclusion; a later
		/// build-action change corrects the flag. A duplicate path only logs a warning and notifies
		/// nobody.
		/// </summary>
		private void HandleFileAdded(string relPath)
		{
			lock (includedFiles)
			{
				if (includedFiles.ContainsKey(relPath))
				{
					m_Owner.m_CoreLogger.WarningFormat("{0} already belongs to {1}", relPath, ProjectPath);
					return;
				}

				m_Owner.m_CoreLogger.InfoFormat("{0} added to {1}", relPath, ProjectPath);
				includedFiles[relPath] = true;
			}

			// The back end and owner are notified after the lock is released.
			if (m_ProjectBackend != null)
				m_ProjectBackend.OnFileAttached(relPath, true);

			m_Owner.TriggerActiveConfigurationChanged();
		}

		/// <summary>
		/// Remove returning false means the file was never tracked, so neither the back end nor the
		/// owner hears about it.
		/// </summary>
		private void HandleFileRemoved(string relPath)
		{
			lock (includedFiles)
			{
				if (!includedFiles.Remove(relPath))
				{
					m_Owner.m_CoreLogger.WarningFormat("removed {0} does not belong to {1}", relPath, ProjectPath);
					return;
				}
				else
					m_Owner.m_CoreLogger.InfoFormat("{0} removed from to {1}", relPath, ProjectPath);
			}

			if (m_ProjectBackend != null)
				m_ProjectBackend.OnFileRemoved(relPath);

			m_Owner.TriggerActiveConfigurationChanged();
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return 0;
		}

		/// <summary>
		/// The itemid is ignored, and OnActiveProjectCfgChange passes 0. When the active
		/// configuration's canonical name differs from m_Cfg, the owner removes and re-wraps the
		/// project, which disposes this wrapper.
		/// </summary>
		public int OnInvalidateItems(uint itemid)
		{
			IVsProjectCfg[] activeCfg = new IVsProjectCfg[1];
			string activeCfgName;

			if (ErrorHandler.Succeeded(m_Owner.m_BuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, m_Hierarchy, activeCfg)) && activeCfg[0] != null &&
				ErrorHandler.Succeeded(activeCfg[0].get_CanonicalName(out activeCfgName)) && !string.IsNullOrEmpty(activeCfgName) && activeCfgName != m_Cfg)
			{
				m_Owner.m_CoreLogger.InfoFormat("{0} configuration changed from {1} to {2}", ProjectPath, m_Cfg, activeCfgName);
				m_Owner.ReparseConfigurationChanged(this);
			}

			return 0;
		}

		/// <summary>
		/// Returns the canonical name only for physical file items; folders, other item kinds and
		/// failed queries yield null.
		/// </summary>
		private string GetFilePath(uint itemid)
		{
			Guid guid = Guid.Empty;
			int result = 0;
			try
			{
				result = m_Hierarchy.GetGuidProperty(itemid, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guid);
			}
			catch (System.Runtime.InteropServices.COMException)
			{
			}
			// If GetGuidProperty throws, guid stays Guid.Empty, which never equals the
			// physical-file GUID, so null is returned.
			if (ErrorHandler.Failed(result) || VSConstants.GUID_ItemType_PhysicalFile != guid)
				return null;

			string path;

			result = m_Hierarchy.GetCanonicalName(itemid, out path);
			if (ErrorHandler.Failed(result))
				return null;

			return path;
		}

		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			string path = GetFilePath(itemidAdded);
			if (path == null || !m_Owner.m_LanguageService.IsKnownExtension(Path.GetExtension(path)))
				return 0;

			HandleFileAdded(path);
			return 0;
		}

		public int OnItemDeleted(uint itemid)
		{
			string path = GetFilePath(itemid);
			if (path == null || !m_Owner.m_LanguageService.IsKnownExtension(Path.GetExtension(path)))
				return 0;

			HandleFileRemoved(path);
			return 0;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return 0;
		}

		/// <summary>
		/// Only build-action changes on known-extension files are handled. A file absent from the
		/// VC project counts as compiled.
		/// </summary>
		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			if (propid == BuildActionPropertyId)
			{
				var fileName = GetFilePath(itemid);

				if (fileName != null)
				{
					if (m_Owner.m_LanguageService.IsKnownExtension(Path.GetExtension(fileName)))
					{
						IProjectFile cFile = m_VCProject.TryGetFileByName(fileName);
						bool compiled = cFile == null || !cFile.IsExcludedFromBuild(m_Cfg);

						bool needful;
						lock (includedFiles)
						{
							// An untracked file is logged but still falls through and is recorded
							// with the computed flag. A tracked file whose flag is unchanged
							// returns before notifying anyone.
							if (!includedFiles.TryGetValue(fileName, out needful))
								m_Owner.m_CoreLogger.WarningFormat("OnPropertyChanged(): {0} does not belong to {1}", fileName, ProjectPath);
							else if (needful == compiled)
								return 0;

							includedFiles[fileName] = compiled;

							// Unlike add and remove, this back end notification happens while
							// includedFiles is still locked.
							if (m_ProjectBackend != null)
								m_ProjectBackend.NotifyFileChanged(fileName, compiled);
						}

						m_Owner.m_CoreLogger.InfoFormat("{0} is now {1} in {2}", fileName, compiled ? "included in build" : "excluded from build", ProjectPath);
						m_Owner.TriggerActiveConfigurationChanged();
					}
				}
			}
			return 0;
		}

		public EnvDTE.Project Project { get { return (m_VCProject != null ? m_VCProject.Object as EnvDTE.Project : null); } }
		public IVsHierarchy Hierarchy { get { return m_Hierarchy; } }

		/// <summary>
		/// Returns true when a refresh was requested, or when a dependency exists and was written
		/// after the profile's Timestamp. Errors on a single dependency are ignored and the scan
		/// continues.
		/// </summary>
		bool GetAndResetForNewRecheckOfOptions()
		{
			if (Interlocked.Exchange(ref m_ForcedRecheckRequested, 0) != 0)
			{
				m_Owner.m_CoreLogger.InfoFormat("Rechecking configuration for {0} due to a refresh request", ProjectPath);
				return true;
			}

			if (m_CompilerArguments == null || m_CompilerArguments.DependenciesRelativeToProject == null)
				return false;

			foreach (var d in m_CompilerArguments.DependenciesRelativeToProject)
			{
				try
				{
					// Dependencies are stored relative to the project folder.
					var path = Path.Combine(Path.GetDirectoryName(ProjectPath), d);
					if (File.Exists(path) && File.GetLastWriteTime(path) > m_CompilerArguments.Timestamp)
					{
						m_Owner.m_CoreLogger.InfoFormat("Rechecking configuration for {0} due to changed {1}", ProjectPath, path);
						return true;
					}
				}
				catch { }
			}

			return false;
		}

		/// <summary>
		/// Ordinal, element-by-element equality. Two nulls match; null against an empty array does
		/// not.
		/// </summary>
		private static bool ArgumentsMatch(string[] o, string[] n)
		{
			if (o == null || n == null)
				return (o == null && n == null);

			if (o.Length != n.Length)
				return false;

			for (int i = 0; i < o.Length; i++)
				if (o[i] != n[i])
					return false;

			return true;
		}

		private static bool ArgumentsMatch(List<string> o, List<string> n)
		{
			if (o == null || n == null)
				return (o == null && n == null);

			if (o.Count != n.Count)
				return false;

			for (int i = 0; i < o.Count; i++)
				if (o[i] != n[i])
					return false;

			return true;
		}

		/// <summary>
		/// Keeps null distinct from an empty list so the back end can tell "no flags" from "empty
		/// flags".
		/// </summary>
		public static string[] ToArrayOrNull(List<string> t)
		{
			if (t == null)
				return null;

			return t.ToArray();
		}

		/// <summary>
		/// Returns true when anything differed. projectsChanged is set when the wrapper must be
		/// rebuilt; the monitor then refreshes it through ProjectRefreshBatch. Per-file argument
		/// changes only set the return value and are pushed to the back end directly.
		/// </summary>
		public bool UpdateConfiguration(ref bool projectsChanged)
		{
			if (!GetAndResetForNewRecheckOfOptions())
				return false;

			// Uses the stored m_Cfg rather than the current active configuration;
			// active-configuration switches are handled by OnInvalidateItems.
			var profile = m_Owner.m_ProjectArguments.BuildProfileForSupportedCppProject(Project, m_Cfg, m_Owner.m_LanguageService);

			// Switching between having and not having a profile needs a rebuilt wrapper, so this
			// returns without storing the new profile.
			if (m_CompilerArguments == null || m_ProjectBackend == null)
			{
				if (profile == null)
					return false;

				m_Owner.m_CoreLogger.InfoFormat("{0} will now use the CppEngine", m_VCProject.FullPath);

				projectsChanged = true;
				return true;
			}

			if (profile == null)
			{
				m_Owner.m_CoreLogger.InfoFormat("{0} will no longer use the CppEngine", m_VCProject.FullPath);
				projectsChanged = true;
				return true;
			}

			bool changed = false;

			if (!ArgumentsMatch(profile.DefaultCFLAGS, m_CompilerArguments.DefaultCFLAGS) ||
				!ArgumentsMatch(profile.DefaultCXXFLAGS, m_CompilerArguments.DefaultCXXFLAGS))
			{
				m_ProjectBackend.ReplaceArguments(ToArrayOrNull(profile.DefaultCFLAGS), ToArrayOrNull(profile.DefaultCXXFLAGS));
				changed = true;
				projectsChanged = true;
			}

			if (m_ProjectBackend.UpdateCodeSenseSettings(profile.Settings))
			{
				changed = true;
				projectsChanged = true;
			}

			// A true result from CompareSequences is treated as a difference in the external
			// source set files.
			if (FunctionalHelpers.CompareSequences<string>(profile.ExternalSourceSetFiles, m_CompilerArguments.ExternalSourceSetFiles))
			{
				projectsChanged = true;
				changed = true;
			}

			var baseDir = Path.GetDirectoryName(ProjectPath);
			// Example: old {a.cpp:[-O2], b.cpp:[-DX]}, new {a.cpp:[-O2], c.cpp:[-DY]}. a.cpp
			// matches and is nulled out, c.cpp is queued with [-DY], and leftover b.cpp is queued
			// with null to clear its override.
			var oldPF = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);

			if (m_CompilerArguments.PerFileConfigurations != null)
				foreach (var c in m_CompilerArguments.PerFileConfigurations)
					oldPF[c.FilePathRelativeToProject] = c.CompilerArgumentsOverride;

			var newPF = new List<KeyValuePair<string, string[]>>();

			if (profile.PerFileConfigurations != null)
				foreach (var c in profile.PerFileConfigurations)
				{
					string[] oldArgs;

					if (!oldPF.TryGetValue(c.FilePathRelativeToProject, out oldArgs) || !ArgumentsMatch(oldArgs, c.CompilerArgumentsOverride))
					{
						newPF.Add(new KeyValuePair<string, string[]>(Path.Combine(baseDir, c.FilePathRelativeToProject), c.CompilerArgumentsOverride));
						changed = true;
					}
					else
						oldPF[c.FilePathRelativeToProject] = null;
				}

			foreach (var kv in oldPF)
				if (kv.Value != null)
				{
					changed = true;
					newPF.Add(new KeyValuePair<string, string[]>(Path.Combine(baseDir, kv.Key), null));
				}

			// The updates run on the owner's captured synchronization context; the closure
			// captures newPF.
			if (newPF.Count > 0)
				m_Owner.m_SynchronizationContext.Post(delegate (object unused)
				{
					foreach (var v in newPF)
						m_ProjectBackend.UpdateFileArguments(v.Key, v.Value);
				}, null);

			// Stored even when nothing changed, so the next dependency timestamp check uses this
			// profile.
			m_CompilerArguments = profile;

			return changed;
		}

		public void RequestRefresh()
		{
			m_ForcedRecheckRequested = 1;
		}

		internal bool ContainsFile(string file)
		{
			lock (includedFiles)
				return includedFiles.ContainsKey(file);
		}

		internal CodeSenseBackEnd GetBackEnd()
		{
			return m_ProjectBackend;
		}

		/// <summary>
		/// When called during a refresh, the list holds the files that were open in the previous
		/// back end.
		/// </summary>
		public void ApplyFileList(List<string> proposedIgnoreFiles)
		{
			if (m_ProjectBackend != null)
				m_ProjectBackend.HookOpenFiles(proposedIgnoreFiles);
		}

		/// <summary>
		/// Registered as an MSBuild property change handler when the profile asks for it; the
		/// monitor picks up the request on its next tick.
		/// </summary>
		public void HandleRefreshRequest(object sender, EventArgs e)
		{
			RequestRefresh();
		}
	}
}
