/*
 * Watches the Visual Studio solution and keeps one ProjectWrapper per loaded .vcproj or .vcxproj,
 * keyed by project path; each wrapper gets its own CodeSenseBackEnd when a compiler profile can be
 * built. Solution and build-manager callbacks open, close and rebuild wrappers. A background
 * thread polls every wrapper once a second, and wrappers reporting structural changes are rebuilt
 * on the captured synchronization context through ProjectRefreshBatch. m_Projects and
 * m_PendingProjects are locked at every use, because callbacks, the monitor thread and the lookup
 * methods can run at the same time. Projects whose active configuration is not yet known are
 * parked and retried once the solution has opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Runtime.InteropServices;
using VSVersionAdapter;

partial class SolutionTracker : IVsSolutionEvents, IVsUpdateSolutionEvents, IDisposable
{
	/// <summary>
	/// Compared with each hierarchy's root type GUID when projects open or close, and passed as the
	/// filter when enumerating loaded projects.
	/// </summary>
	static readonly Guid AllProjectsEnumerator = new Guid("8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942");

	readonly GalleRio.CppEngine.IProjectArgumentExtractor m_ProjectArguments;
	readonly DTE m_DTE;
	readonly VersionAdapterFactory m_VersionAdapter;
	readonly BackEndFactory m_BackEndFactory;
	readonly Logger.ILogContext m_CoreLogger;
	readonly CppEngine2 m_LanguageService;
	readonly IVsSolution m_SolutionService;
	readonly IVsSolutionBuildManager m_BuildManager;
	readonly ProjectItemsEvents m_ProjectItemsEvents;
	/// <summary>
	/// Gates both LoadOpenProjects and OnActiveProjectCfgChange.
	/// </summary>
	readonly bool m_ActiveCfgMonitoringEnabled;
	readonly ManualResetEvent m_ShutdownEvent = new ManualResetEvent(false);
	readonly System.Threading.Thread m_MonitoringThread;
	uint m_SolutionNotificationCookie;
	uint m_ActiveConfigNotificationCookie;
	/// <summary>
	/// Keyed by project full path with the default ordinal, case-sensitive comparer, so callers
	/// must pass the exact same string.
	/// </summary>
	Dictionary<string, ProjectWrapper> m_Projects = new Dictionary<string, ProjectWrapper>();
	/// <summary>
	/// Holds a project path, not a source file path; it is set by lookups and read by
	/// GetActiveBackEnd.
	/// </summary>
	string m_LastActiveFile;
	/// <summary>
	/// Used as a set of hierarchies; the bool values are never read.
	/// </summary>
	Dictionary<IVsHierarchy, bool> m_PendingProjects = new Dictionary<IVsHierarchy, bool>();
	readonly SynchronizationContext m_SynchronizationContext;
	/// <summary>
	/// Set by SetStartupProject; FindBackEndForFile falls back to it when no project claims a file.
	/// </summary>
	string m_LastActiveConfigurationFile;

	public SolutionTracker(GalleRio.CppEngine.IProjectArgumentExtractor pae, DTE dte, VersionAdapterFactory versionAdapter, BackEndFactory backEndFactory, Logger.ILogContext logger, CppEngine2 lsp, IVsSolution solution, IVsSolutionBuildManager buildManager, ProjectItemsEvents itemEvents, bool monitorActiveCfgChange)
	{
		m_ActiveCfgMonitoringEnabled = monitorActiveCfgChange;
		m_ProjectArguments = pae;
		m_DTE = dte;
		m_VersionAdapter = versionAdapter;
		m_BackEndFactory = backEndFactory;
		m_CoreLogger = logger;
		m_LanguageService = lsp;
		m_SolutionService = solution;
		m_BuildManager = buildManager;
		m_ProjectItemsEvents = itemEvents;
		// Captured on the constructing thread. When it is null, TriggerActiveConfigurationChanged
		// skips posting batch refreshes.
		m_SynchronizationContext = SynchronizationContext.Current;

		m_ProjectItemsEvents.ItemRenamed += HandleItemRenamed;
		m_SolutionService.AdviseSolutionEvents(this, out m_SolutionNotificationCookie);
		m_BuildManager.AdviseUpdateSolutionEvents(this, out m_ActiveConfigNotificationCookie);

		// Runs until Dispose sets m_ShutdownEvent; as a background thread it does not keep the
		// process alive.
		m_MonitoringThread = new System.Threading.Thread(ProjectConfigurationMonitor);
		m_MonitoringThread.IsBackground = true;
		m_MonitoringThread.Start();
	}

	/// <summary>
	/// Wraps projects that were already loaded before this tracker subscribed. Enumeration stops at
	/// the first failed or empty fetch.
	/// </summary>
	public void LoadOpenProjects()
	{
		if (m_ActiveCfgMonitoringEnabled)
		{
			IVsSolution solution = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)m_DTE).GetService(typeof(SVsSolution)) as IVsSolution;
			Guid all = AllProjectsEnumerator;
			IEnumHierarchies enumerator;
			if (ErrorHandler.Succeeded(solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref all, out enumerator)) && enumerator != null)
			{
				var hierarcharchies = new IVsHierarchy[1];
				uint fetched;
				while (ErrorHandler.Succeeded(enumerator.Next(1, hierarcharchies, out fetched)) && fetched == 1 && hierarcharchies[0] != null)
					OnAfterOpenProject(hierarcharchies[0], 0);
			}
		}
	}

	/// <summary>
	/// Wakes every 1000 ms until shutdown. Wrappers are snapshotted under the lock, so
	/// UpdateConfiguration runs without holding m_Projects. An exception is logged, and polling
	/// resumes on the next tick.
	/// </summary>
	void ProjectConfigurationMonitor()
	{
		while (!m_ShutdownEvent.WaitOne(1000, false))
		{
			try
			{
				bool anyChanged = false;

				List<ProjectWrapper> allStores;
				lock (m_Projects)
					allStores = new List<ProjectWrapper>(m_Projects.Values);

				List<ProjectWrapper> affected = new List<ProjectWrapper>();

				foreach (var s in allStores)
				{
					// Receives UpdateConfiguration's projectsChanged flag; wrappers that set it
					// are rebuilt through TriggerActiveConfigurationChanged.
					bool remove = false;

					if (s.UpdateConfiguration(ref remove))
						anyChanged = true;

					if (remove)
						affected.Add(s);
				}

				// The rebuild list is only acted on when at least one wrapper reported a change.
				if (anyChanged)
					TriggerActiveConfigurationChanged(affected);
			}
			catch (Exception ex)
			{
				m_CoreLogger.LogException(ex, "while trying to update compiler flags for a project");
			}
		}
	}

	/// <summary>
	/// Rebuilds the old full path from the new file's folder plus oldName. For example, newName
	/// C:\p\src\b.cpp and oldName a.cpp give C:\p\src\a.cpp. Listeners are notified even when no
	/// wrapper owns the project.
	/// </summary>
	void HandleItemRenamed(ProjectItem item, string oldName)
	{
		try
		{
			var physicalFileGuid = VSConstants.GUID_ItemType_PhysicalFile;
			// item.Kind carries braces while Guid.ToString() does not, so the braces are trimmed
			// and the comparison ignores case.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(item.Kind.Trim('{', '}'), physicalFileGuid.ToString()) != 0)
				return;

			ProjectWrapper store;
			lock (m_Projects)
				m_Projects.TryGetValue(item.ContainingProject.FullName, out store);

			if (store != null)
			{
				string newName = item.get_FileNames(0);

				store.HandleFileRenamed(Path.Combine(Path.GetDirectoryName(newName), oldName), newName);
			}

			TriggerActiveConfigurationChanged();
		}
		catch (Exception e)
		{
			m_CoreLogger.LogException(e, "while handling ItemRenamed event");
		}
	}

	/// <summary>
	/// Returns true once a wrapper is stored, with or without a back end. It returns false for
	/// non-VC projects, for an active configuration that is not yet available (the hierarchy is
	/// parked as pending), for an empty or unmatched configuration name, and on any exception. A
	/// project without a profile still gets a wrapper so its file membership is tracked.
	/// </summary>
	private bool WrapLanguageServiceReadyProject(Project project, IVsHierarchy hierarchy, List<string> renamedInEditor = null)
	{
		try
		{
			var file = project.FullName;

			using (m_CoreLogger.BeginOperation("Wrapping " + file))
			{
				var ext = Path.GetExtension(file).ToLower();
				if (ext != ".vcproj" && ext != ".vcxproj")
					return false;

				IVsProjectCfg[] activeCfg = new IVsProjectCfg[1];

				var res = m_BuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, activeCfg);
				if (ErrorHandler.Failed(res) || activeCfg[0] == null)
				{
					lock (m_PendingProjects)
						m_PendingProjects[hierarchy] = true;
					return false;
				}
				string activeCfgName;

				if (ErrorHandler.Failed(activeCfg[0].get_CanonicalName(out activeCfgName)) || string.IsNullOrEmpty(activeCfgName))
					return false;

				var vcproj = m_VersionAdapter.GetIVCProject(m_DTE.Solution, project);
				IVCConfiguration projectConfiguration = null;

				// Every configuration is checked; if several share the name, the last one wins.
				foreach (IVCConfiguration cfg in vcproj.Configurations)
					if (cfg.NameIncludingPlatform == activeCfgName)
						projectConfiguration = cfg;

				if (projectConfiguration == null)
					return false;

				ProjectWrapper store = null;

				{
					CaseInsensitiveFlagMap filesWithFlags = new CaseInsensitiveFlagMap();

					// Each known-extension file is flagged true when it is not excluded from the
					// build in the active configuration.
					foreach (IProjectFile vf in vcproj.AllFileObjects)
					{
						var fileName = vf.FullPath;

						if (m_LanguageService.IsKnownExtension(Path.GetExtension(fileName)))
							filesWithFlags[fileName] = !vf.IsExcludedFromBuild(activeCfgName);
					}

					m_CoreLogger.InfoFormat("{0}: found {1} source files", file, filesWithFlags.Count);

					var profile = m_ProjectArguments.BuildProfileForSupportedCppProject(project, projectConfiguration.NameIncludingPlatform, m_LanguageService);
					if (profile != null)
					{
						try
						{
							// If the macro expands to a folder, the cache goes in
							// {base}\{CodeDBFolderName}\{project}. Otherwise it sits beside the
							// solution with the configuration appended; for example C:\s\a.sln,
							// folder CodeDB, project P and Debug|x64 give C:\s\CodeDB\P-Debug-x64.
							var cachePath = projectConfiguration.ExpandMacros("$(DravidorCodeDBDirectoryBase)");
							string fullCachePath;

							if (!string.IsNullOrEmpty(cachePath))
								fullCachePath = string.Format("{0}\\{1}\\{2}", cachePath.TrimEnd('\\'), m_LanguageService.Settings.Indexing.Other.CodeDBFolderName, project.Name);
							else
								fullCachePath = string.Format("{0}\\{1}\\{2}-{3}", Path.GetDirectoryName(m_DTE.Solution.FullName).TrimEnd('\\'), m_LanguageService.Settings.Indexing.Other.CodeDBFolderName, project.Name,
									projectConfiguration.NameIncludingPlatform.Replace('|', '-'));

							var backEnd = m_BackEndFactory.CreateProjectBackend(fullCachePath, project.FullName, ProjectWrapper.ToArrayOrNull(profile.DefaultCFLAGS), ProjectWrapper.ToArrayOrNull(profile.DefaultCXXFLAGS), filesWithFlags,
								BuildPerFilePropertiesDict(Path.GetDirectoryName(file), profile), profile.ExternalSourceSetFiles, profile.Settings, profile.SystemTUDirectoryPrefixes);

							// A null back end falls through to the wrapper without a back end
							// below.
							if (backEnd != null)
								store = new ProjectWrapper(this, hierarchy, vcproj, projectConfiguration.NameIncludingPlatform, backEnd, filesWithFlags, profile);
						}
						catch (Exception e)
						{
							m_CoreLogger.LogException(e, "while trying to create a project back-end for " + file);
						}
					}
					else
						m_CoreLogger.Info2("Clang IntelliSense not enabled for " + file);

					if (store == null)
						store = new ProjectWrapper(this, hierarchy, vcproj, projectConfiguration.NameIncludingPlatform, null, filesWithFlags, null);

					ProjectWrapper oldStore = null;

					lock (m_Projects)
					{
						m_Projects.TryGetValue(vcproj.FullPath, out oldStore);
						// Replaces any wrapper already stored under the same path; the old one is
						// disposed outside the lock.
						m_Projects[vcproj.FullPath] = store;
					}

					if (oldStore != null)
					{
						m_CoreLogger.WarningFormat("A project was reloaded without being unloaded");
						oldStore.Dispose();
					}

					// Lets MSBuild property changes set the wrapper's refresh flag, which the
					// monitor picks up on its next tick.
					if (store.Profile != null && store.Profile.AttachToMSBuildProperties)
						projectConfiguration.TryRegisterPropertyChangeHandler(new EventHandler(store.HandleRefreshRequest));

					store.ApplyFileList(renamedInEditor);
				}
			}

			return true;
		}
		catch (Exception e)
		{
			m_CoreLogger.LogException(e, "while trying to extract project compiler arguments");
			return false;
		}
	}

	/// <summary>
	/// Keys are normalized absolute paths compared without case. Entries whose path throws are
	/// skipped, and a later duplicate overwrites an earlier one.
	/// </summary>
	static Dictionary<string, string[]> BuildPerFilePropertiesDict(string baseDir, GalleRio.CppEngine.CodeSenseProfile collectedArguments)
	{
		var ret = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);

		if (collectedArguments != null && collectedArguments.PerFileConfigurations != null)
			foreach (var f in collectedArguments.PerFileConfigurations)
				try
				{
					ret[Path.GetFullPath(Path.Combine(baseDir, f.FilePathRelativeToProject))] = f.CompilerArgumentsOverride;
				}
				catch
				{
				};

		return ret;
	}

	/// <summary>
	/// Scans wrappers in dictionary order, and the first one that contains the file wins; its
	/// project becomes the last active one. Otherwise this falls back to the startup project's back
	/// end. A wrapper without a back end yields null.
	/// </summary>
	public CodeSenseBackEnd FindBackEndForFile(string file)
	{
		lock (m_Projects)
		{
			foreach (var v in m_Projects.Values)
			{
				if (v.ContainsFile(file))
				{
					m_LastActiveFile = v.ProjectPath;
					return v.GetBackEnd();
				}
			}

			ProjectWrapper store;
			if (m_LastActiveConfigurationFile != null && m_Projects.TryGetValue(m_LastActiveConfigurationFile, out store))
				return store.GetBackEnd();

			return null;
		}
	}

	public event EventHandler SolutionClosed;

	/// <summary>
	/// Disposes every wrapper, drops pending hierarchies, then raises SolutionClosed.
	/// </summary>
	public int OnAfterCloseSolution(object pUnkReserved)
	{
		ResetIndex();

		lock (m_PendingProjects)
		{
			if (m_PendingProjects.Count > 0)
				m_CoreLogger.WarningFormat("Found {0} pending projects while closing solution", m_PendingProjects.Count);
			m_PendingProjects.Clear();
		}

		if (SolutionClosed != null)
			SolutionClosed(this, EventArgs.Empty);

		return 0;
	}

	/// <summary>
	/// Wrappers are taken out under the lock and disposed after it is released.
	/// </summary>
	private void ResetIndex()
	{
		List<ProjectWrapper> oldStores = new List<ProjectWrapper>();

		lock (m_Projects)
		{
			foreach (var v in m_Projects.Values)
				oldStores.Add(v);

			m_Projects.Clear();
		}

		foreach (var o in oldStores)
			o.Dispose();

		TriggerActiveConfigurationChanged();
	}

	public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
	{
		return 0;
	}

	/// <summary>
	/// Only hierarchies whose root type GUID matches and whose automation object is a DTE Project
	/// get wrapped. Listeners are notified in every case.
	/// </summary>
	public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
	{
		Guid projKind;
		pHierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out projKind);

		if (projKind == AllProjectsEnumerator)
		{
			object proj = null;
			pHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out proj);
			if (proj is Project)
				WrapLanguageServiceReadyProject(proj as Project, pHierarchy);
			else
				m_CoreLogger.WarningFormat("Unsupported project object in OnAfterOpenProject");
		}

		TriggerActiveConfigurationChanged();

		return 0;
	}

	/// <summary>
	/// The pending set is swapped out under the lock and processed afterwards, because
	/// OnAfterOpenProject may park the same hierarchy again.
	/// </summary>
	public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
	{
		var postponed = new List<IVsHierarchy>();

		lock (m_PendingProjects)
		{
			postponed.AddRange(m_PendingProjects.Keys);
			m_PendingProjects.Clear();
		}

		if (postponed.Count > 0)
			foreach (var h in postponed)
				OnAfterOpenProject(h, 0);

		return 0;
	}

	public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
	{
		Project unused;

		RemoveProject(pHierarchy, out unused);
		return 0;
	}

	/// <returns>list of files that were being indexed in a given project that can be ignored.</returns>
	public List<string> RemoveProject(IVsHierarchy pHierarchy, out Project actualProjectObject)
	{
		actualProjectObject = null;

		lock (m_PendingProjects)
			if (m_PendingProjects.Remove(pHierarchy))
				m_CoreLogger.WarningFormat("A project closed while still pending active configuration determination");

		List<string> proposedIgnoreFiles = null;

		Guid projKind;
		pHierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out projKind);

		if (projKind == AllProjectsEnumerator)
		{
			object proj = null;
			pHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out proj);
			if (proj is Project)
			{
				actualProjectObject = proj as Project;

				ProjectWrapper store = null;
				lock (m_Projects)
				{
					var fileName = (proj as Project).FullName;
					m_Projects.TryGetValue(fileName, out store);
					m_Projects.Remove(fileName);
				}

				// Logged when the stored wrapper is missing or belongs to a different object; any
				// stored wrapper is still disposed.
				if (store == null || store.Project != proj)
					m_CoreLogger.WarningFormat("Mismatching project object in OnBeforeCloseProject for {0}", (proj as Project).FullName);

				if (store != null)
				{
					var backEnd = store.GetBackEnd();
					if (backEnd != null)
						proposedIgnoreFiles = backEnd.GetOpenFileNames();

					store.Dispose();
				}
			}
			else
				m_CoreLogger.WarningFormat("Unsupported project object in OnBeforeCloseProject");
		}

		TriggerActiveConfigurationChanged();

		return proposedIgnoreFiles;
	}

	public int OnBeforeCloseSolution(object pUnkReserved)
	{
		return 0;
	}

	public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
	{
		return 0;
	}

	public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
	{
		return 0;
	}

	public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
	{
		return 0;
	}

	public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
	{
		return 0;
	}

	/// <summary>
	/// Signals the monitor, waits up to 1000 ms and then aborts it, ignoring any exception. It then
	/// unsubscribes from solution and build events and disposes all wrappers.
	/// </summary>
	public void Dispose()
	{
		m_ShutdownEvent.Set();

		if (!m_MonitoringThread.Join(1000))
		{
			try
			{
				m_MonitoringThread.Abort();
			}
			catch { };
		}

		var sp = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)m_DTE);

		if (m_SolutionNotificationCookie != 0)
		{
			(sp.GetService(typeof(SVsSolution)) as IVsSolution).UnadviseSolutionEvents(m_SolutionNotificationCookie);
			m_SolutionNotificationCookie = 0;
		}

		if (m_ActiveConfigNotificationCookie != 0)
		{
			m_BuildManager.UnadviseUpdateSolutionEvents(m_ActiveConfigNotificationCookie);
			m_ActiveConfigNotificationCookie = 0;
		}

		ResetIndex();
	}

	/// <summary>
	/// Removes and rewraps the project in one step, passing along the files that were open in the
	/// old back end.
	/// </summary>
	internal void RefreshProject(IVsHierarchy pHierarchy)
	{
		Project proj;

		List<string> discard = RemoveProject(pHierarchy, out proj);

		WrapLanguageServiceReadyProject(proj, pHierarchy, discard);
	}

	/// <summary>
	/// The path must match the dictionary key exactly.
	/// </summary>
	public void RefreshProjectByPath(string file)
	{
		ProjectWrapper store;
		lock (m_Projects)
		{
			if (!m_Projects.TryGetValue(file, out store))
				return;
		}

		RefreshProject(store.Hierarchy);
	}

	/// <summary>
	/// Called from ProjectWrapper.OnInvalidateItems; the calling wrapper is disposed and replaced
	/// here.
	/// </summary>
	void ReparseConfigurationChanged(ProjectWrapper store)
	{
		IVsHierarchy hierarchy = store.Hierarchy;
		RefreshProject(hierarchy);
	}

	public event EventHandler ProjectsChanged;

	/// <summary>
	/// Raises ProjectsChanged synchronously on the calling thread, which may be the monitor thread.
	/// Rebuilds are only posted when a non-empty list is given and a context was captured.
	/// </summary>
	private void TriggerActiveConfigurationChanged(List<ProjectWrapper> affectedStores = null)
	{
		ProjectRefreshBatch t = new ProjectRefreshBatch();
		t.tracker = this;
		t.Projects = affectedStores;

		var d = ProjectsChanged;
		if (d != null)
			d(this, EventArgs.Empty);

		if (t.Projects != null && t.Projects.Count > 0 && m_SynchronizationContext != null)
			m_SynchronizationContext.Post(t.RefreshProjects, null);
	}

	public string[] GetProjectPaths()
	{
		List<string> ret = new List<string>();
		lock (m_Projects)
			ret.AddRange(m_Projects.Keys);
		return ret.ToArray();
	}

	/// <summary>
	/// Returns null for an unknown project or one without a profile. Each tracked file becomes an
	/// entry whose IsRequired is its compiled flag and whose Values are its per-file override. C
	/// and C++ default flags fill Aliases and Tags.
	/// </summary>
	internal ManifestData GetProjectSettings(string projectFilePath)
	{
		lock (m_Projects)
		{
			ProjectWrapper store;
			if (!m_Projects.TryGetValue(projectFilePath, out store))
				return null;

			ManifestData ret = new ManifestData();

			var cs = store.Profile;
			if (cs == null)
				return null;

			string dir = Path.GetDirectoryName(store.ProjectPath);

			var fileArgs = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);

			if (cs.PerFileConfigurations != null)
				foreach (var cfg in cs.PerFileConfigurations)
					fileArgs[Path.GetFullPath(Path.Combine(dir, cfg.FilePathRelativeToProject))] = cfg.CompilerArgumentsOverride;

			foreach (var f in store.includedFiles)
			{
				var i = new ManifestData.FieldSpec();
				i.ContentType = f.Key;
				i.IsRequired = f.Value;
				i.Values = null;
				// Leaves Values null when the file has no override; keys are normalized, so a
				// lookup only hits when the included path has the same form.
				fileArgs.TryGetValue(i.ContentType, out i.Values);

				ret.Entries.Add(i);
			}

			ret.Aliases = ProjectWrapper.ToArrayOrNull(cs.DefaultCFLAGS);
			ret.Tags = ProjectWrapper.ToArrayOrNull(cs.DefaultCXXFLAGS);
			ret.Label = cs.ConfigurationAndPlatform;
			ret.Summary = store.ProjectPath;

			return ret;
		}
	}

	///If file == null, resets index for all projects
	internal void InvalidateProject(string file)
	{
		lock (m_Projects)
		{
			if (file == null)
			{
				foreach (var kv in m_Projects)
					kv.Value.RequestRefresh();
			}
			else
			{
				ProjectWrapper ret;
				if (m_Projects.TryGetValue(file, out ret))
					ret.RequestRefresh();
			}
		}
	}

	internal CodeSenseBackEnd GetBackEndForProject(string projectFilePath)
	{
		lock (m_Projects)
		{
			ProjectWrapper ret;
			if (m_Projects.TryGetValue(projectFilePath, out ret))
			{
				m_LastActiveFile = projectFilePath;
				return ret.GetBackEnd();
			}

			return null;
		}
	}

	/// <summary>
	/// With exactly one project, its back end is returned. Otherwise the last project looked up is
	/// used; re-entering the m_Projects lock is allowed because Monitor locks are reentrant.
	/// </summary>
	internal CodeSenseBackEnd GetActiveBackEnd()
	{
		lock (m_Projects)
		{
			if (m_Projects.Count == 1)
			{
				foreach (var kv in m_Projects)
					return kv.Value.GetBackEnd();
			}

			if (m_LastActiveFile != null)
				return GetBackEndForProject(m_LastActiveFile);

			return null;
		}
	}

	/// <summary>
	/// The snapshot lets OnInvalidateItems rebuild projects, which modifies m_Projects, without
	/// breaking this loop.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
	{
		if (m_ActiveCfgMonitoringEnabled)
		{
			List<ProjectWrapper> stores = new List<ProjectWrapper>();

			lock (m_Projects)
				stores.AddRange(m_Projects.Values);

			foreach (var store in stores)
				store.OnInvalidateItems(0);
		}

		return 0;
	}

	public int UpdateSolution_Begin(ref int pfCancelUpdate)
	{
		return 0;
	}

	public int UpdateSolution_Cancel()
	{
		return 0;
	}

	public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
	{
		return 0;
	}

	public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
	{
		return 0;
	}

	public bool CanAccessSettings(string projectFilePath)
	{
		ProjectWrapper ret;
		lock (m_Projects)
		{
			if (!m_Projects.TryGetValue(projectFilePath, out ret))
				return false;
		}

		return m_ProjectArguments.CanAccessCodeSenseSettings(ret.Profile);
	}

	public GalleRio.CppEngine.IProjectSettingsAccessor GetSettingsAccessor(string projectFilePath)
	{
		ProjectWrapper ret;
		lock (m_Projects)
		{
			if (!m_Projects.TryGetValue(projectFilePath, out ret) || ret == null)
				return null;
		}

		return m_ProjectArguments.AccessCodeSenseSettings(ret.Profile);
	}

	public void SetStartupProject(string projectFilePath)
	{
		m_LastActiveConfigurationFile = projectFilePath;
	}

	/// <summary>
	/// When the extractor asks for a reparse, the project is rebuilt and the user is told. The
	/// OperationCanceledException then aborts the caller's search.
	/// </summary>
	public void PrepareMultiFileSearch(string projectFilePath)
	{
		ProjectWrapper ret;
		lock (m_Projects)
		{
			if (!m_Projects.TryGetValue(projectFilePath, out ret) || ret == null)
				return;
		}

		bool shouldReparse = false;

		m_ProjectArguments.OnMultiFileSearchOperationStarting(ret.Profile, ref shouldReparse);

		if (shouldReparse)
		{
			RefreshProject(ret.Hierarchy);
			System.Windows.Forms.MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// False when no project is tracked or any wrapper lacks a back end.
	/// </summary>
	public bool AllProjectsReady()
	{
		lock (m_Projects)
		{
			if (m_Projects.Count == 0)
				return false;

			foreach (var kv in m_Projects)
				if (kv.Value.GetBackEnd() == null)
					return false;
		}

		return true;
	}

	/// <summary>
	/// Carries the wrappers to rebuild into the posted callback. The catch wraps the whole loop, so
	/// the first failure ends the batch without logging.
	/// </summary>
	sealed class ProjectRefreshBatch
	{
		public List<ProjectWrapper> Projects;
		public SolutionTracker tracker;

		internal void RefreshProjects(object arg)
		{
			try
			{
				foreach (var s in Projects)
				{
					var h = s.Hierarchy;
					tracker.RefreshProject(h);
				}
			}
			catch
			{ };
		}
	}
}
