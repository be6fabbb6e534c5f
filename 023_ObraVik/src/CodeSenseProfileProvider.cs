/*
 * Builds the CodeSense (Clang IntelliSense) profile for a Visual Studio C++ project configuration
 * and gives later access to the project settings file behind it. The build takes one of three
 * paths. Android configurations get a profile from a factory, which is then adjusted by the launch
 * settings file if one exists. MSBuild configurations use the file named by
 * `$(ObraVikSettingsFile)`. Makefile configurations whose main executable is a `.vgdbsettings`
 * file use that file. The settings file's tri-state CodeSense flag, or the global default when
 * unset, decides whether a profile is returned at all. `ProjectSettingsAccessor` then reopens that
 * file to read or edit include directories, flags and header discovery settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public class CodeSenseProfileProvider : GalleRio.CppEngine.IProjectArgumentExtractor
{
    public GalleRio.CppEngine.CodeSenseProfile BuildProfileForSupportedCppProject(object p, string configurationName, GalleRio.CppEngine.ICppLanguageService lang)
    {
        var project = p as EnvDTE.Project;
        if (project == null) throw new ArgumentException("Unexpected project object type");

        if (!ObraVikAddIn.IsInstanceCreated)
        {
            ObraVikAddIn.MarkShutdown();
            return null;
        }

        var p2i = ObraVikAddIn.WrapProject(project);
        var vcproj = p2i.VCProject;
        // Picks the configuration whose `NameIncludingPlatform` equals `configurationName`
        // exactly; no match yields null, which becomes an exception rather than a null profile.
        var config = ComEnumerationHelper.FirstMatchOrDefault<VSVersionAdapter.IVCConfiguration>(vcproj.Configurations, c => c.NameIncludingPlatform == configurationName, null);
        if (config == null) throw new Exception("Cannot find the " + configurationName + " configuration in " + project.FullName);

        string settingsFile;
        bool isNativeMSBuildConfiguration = false;

        // This branch takes every configuration except a make configuration that reports itself as
        // a makefile configuration; those go to the `.vgdbsettings` branch below.
        if (!(config is VSVersionAdapter.IMakeConfiguration) || !config.IsMakefileConfiguration)
        {
            string nameIncludingPlatform = config.NameIncludingPlatform;
            // Either test marks Android: a name such as `Debug|Android`, or `$(ApplicationType)`
            // expanding to `Android`. The first test also selects which factory builds the
            // profile.
            bool isAndroid1 = nameIncludingPlatform != null && nameIncludingPlatform.EndsWith("|Android");
            bool isAndroid2 = config.ExpandMacros("$(ApplicationType)") == "Android";
            if (isAndroid1 || isAndroid2)
            {
                if (!PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault)
                    return null;

                GalleRio.CppEngine.CodeSenseProfile p1 = isAndroid1
                    ? NativeProfileFactory.BuildCppEngineProfile(vcproj, config)
                    : AndroidProfileFactory.BuildCppEngineProfile(vcproj, config);

                if (p1 == null) return null;

                try
                {
                    // The rest of the Android path runs inside a try whose empty catch keeps the
                    // factory profile; any exception skips the remaining settings, and the profile
                    // is still returned with the define added after the try.
                    var info = LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(project, false, null));
                    if (info.SettingsFileExists)
                    {
                        // Stores the settings file path on the profile;
                        // `CanAccessCodeSenseSettings` later checks this tag.
                        p1.ProviderSpecificTag = info.SettingsFile;
                        var vgdbsettings = ProjectSettingsLoader.LoadOrThrow(info, false);
                        // Flags are split on single spaces and appended after the factory
                        // defaults, e.g. `"-O2 -Wall"` adds two entries.
                        if (vgdbsettings.CodeSense.CFLAGS != null && p1.DefaultCFLAGS != null)
                            p1.DefaultCFLAGS.AddRange(vgdbsettings.CodeSense.CFLAGS.Split(' '));
                        if (vgdbsettings.CodeSense.CXXFLAGS != null && p1.DefaultCXXFLAGS != null)
                            p1.DefaultCXXFLAGS.AddRange(vgdbsettings.CodeSense.CXXFLAGS.Split(' '));
                        p1.Settings = vgdbsettings.CodeSense.ExtraSettings;
                        // An explicit True keeps the profile, False drops it, and unset falls back
                        // to the global default, as in the non-Android path.
                        switch (vgdbsettings.CodeSense.Enabled)
                        {
                            case ObraVik.Backend.Subsystems.TriState.True:
                                break;
                            case ObraVik.Backend.Subsystems.TriState.False:
                                return null;
                            default:
                                if (!PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault) return null;
                                break;
                        }

                        if (p1.DependenciesRelativeToProject != null)
                        {
                            // Grows the array by one and appends only the settings file's name, so
                            // changes to that file are tracked relative to the project.
                            Array.Resize(ref p1.DependenciesRelativeToProject, p1.DependenciesRelativeToProject.Length + 1);
                            p1.DependenciesRelativeToProject[p1.DependenciesRelativeToProject.Length - 1] = Path.GetFileName(info.SettingsFile);
                        }
                    }
                    else
                    {
                        // With no settings file, the global default alone decides whether Android
                        // projects get a profile.
                        if (!PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault) return null;
                    }

                }
                catch
                {
                }

                // The same define goes into C and C++ flags so sources can detect the CodeSense
                // parser.
                if (p1.DefaultCFLAGS != null) p1.DefaultCFLAGS.Add("-D__DRAVIDOR_CODESENSE__");
                if (p1.DefaultCXXFLAGS != null) p1.DefaultCXXFLAGS.Add("-D__DRAVIDOR_CODESENSE__");
                return p1;
            }

            // An empty expansion means the project has no settings file, and the method returns
            // null below.
            settingsFile = config.ExpandMacros("$(ObraVikSettingsFile)");
            // An MSBuild project without $(ObraVikSettingsFile) is not handled here.
            if (string.IsNullOrEmpty(settingsFile))
                return null;

            // A relative path such as `x.vgdbsettings` is resolved against the directory
            // containing the project file.
            if (!Path.IsPathRooted(settingsFile))
                settingsFile = Path.Combine(Path.GetDirectoryName(project.FullName), settingsFile);

            isNativeMSBuildConfiguration = true;
        }
        else
        {
            string makefileName = (config as VSVersionAdapter.IMakeConfiguration).MainExecutable;
            // A makefile configuration qualifies only if its main executable ends in
            // `.vgdbsettings`, compared case-insensitively; its macros are then expanded to get
            // the path.
            if (!makefileName.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase)) return null;
            settingsFile = config.ExpandMacros(makefileName);
        }

        // From here on both the MSBuild and makefile paths share the loaded settings; a missing
        // file is an error, unlike the Android path.
        if (!File.Exists(settingsFile)) throw new Exception("Cannot find " + settingsFile);
        var psettings = ProjectSettingsLoader.LoadOrThrow(new ObraVik.ProjectSettingsFileInfo(settingsFile, project.FullName), false);

        bool enableIntellisense;
        switch (psettings.CodeSense.Enabled)
        {
            case ObraVik.Backend.Subsystems.TriState.False:
                enableIntellisense = false;
                break;
            case ObraVik.Backend.Subsystems.TriState.True:
                enableIntellisense = true;
                break;
            default:
                enableIntellisense = PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault;
                break;
        }

        if (!enableIntellisense)
        {
            // When IntelliSense is off, an MSBuild configuration under VS versions below 14 still
            // gets a Clang profile, with a log line; every other case returns null.
            if(isNativeMSBuildConfiguration && PackageHost.SettingsManager.GetVisualStudioVersion() < 14)
                lang.ReportLogLine(false, string.Format("Native VS IntelliSense only supports custom MSBuild platforms starting from VS2015. Using Clang IntelliSense for {0} instead.", project.Name));
            else
                return null;
        }

        // The builder is disposed once the profile is returned, so nothing in the profile may rely
        // on it afterwards.
        using (var settings = new ProjectSettingsBuilder(psettings, null, false, null))
        {
            var ret = settings.BuildCppEngineProfile(p2i, config, lang, isNativeMSBuildConfiguration);
            if (ret == null) return null;
            if (ret.DefaultCFLAGS != null)
            {
                ret.DefaultCFLAGS.Add("-D__DRAVIDOR_CODESENSE__");
                // The define is added before the user flags, so user flags come later in the list.
                if (psettings.CodeSense.CFLAGS != null)
                    ret.DefaultCFLAGS.AddRange(psettings.CodeSense.CFLAGS.Split(' '));
            }
            if (ret.DefaultCXXFLAGS != null)
            {
                ret.DefaultCXXFLAGS.Add("-D__DRAVIDOR_CODESENSE__");
                if (psettings.CodeSense.CXXFLAGS != null)
                    ret.DefaultCXXFLAGS.AddRange(psettings.CodeSense.CXXFLAGS.Split(' '));
            }
            ret.Settings = psettings.CodeSense.ExtraSettings;
            // Auto-discovered include directories are added last, after flags and extra settings
            // are in place.
            settings.AddAutoDiscoveredIncludes(ret, lang);
            return ret;
        }
    }

    public bool CanAccessCodeSenseSettings(GalleRio.CppEngine.CodeSenseProfile p)
    {
        // True only when the profile carries a non-empty tag naming a file that exists now.
        return !string.IsNullOrEmpty(p.ProviderSpecificTag) && File.Exists(p.ProviderSpecificTag);
    }

    public GalleRio.CppEngine.IProjectSettingsAccessor AccessCodeSenseSettings(GalleRio.CppEngine.CodeSenseProfile p)
    {
        if (!CanAccessCodeSenseSettings(p)) return null;
        return new ProjectSettingsAccessor(new ObraVik.ProjectSettingsFileInfo(p.ProviderSpecificTag, p.ProjectPath));
    }

    /// <summary>
    /// Loads the settings file lazily into a cached `ProjectSettingsBuilder` on first use and keeps
    /// it until `Dispose`. The cflags and header-discovery editors do not use the cache. Each of
    /// them loads a fresh copy from disk, changes it and saves it.
    /// </summary>
    private class ProjectSettingsAccessor : GalleRio.CppEngine.IProjectSettingsAccessor, IDisposable, GalleRio.CppEngine.IBuildSettingsAccesor
    {
        ProjectSettingsBuilder cachedSettings;
        readonly ObraVik.ProjectSettingsFileInfo info;
        public ProjectSettingsAccessor(ObraVik.ProjectSettingsFileInfo info)
        {
            this.info = info;
        }

        private void LoadSettingsIfNotCached()
        {
            if (cachedSettings == null)
                cachedSettings = new ProjectSettingsBuilder(ProjectSettingsLoader.LoadOrThrow(info, false), null, false, null);
        }

        public GalleRio.CppEngine.IBuildSettingsAccesor BuildSettingsAccessor
        {
            // Loads the settings first, then returns this object as the build settings accessor.
            get { LoadSettingsIfNotCached(); return this; }
        }

        public bool CanEditBuildSettings
        {
            // This getter does not call LoadSettingsIfNotCached. Unless BuildSettingsAccessor or another
            // loading member was used first, it dereferences null.
            get { return cachedSettings.GetMainMakeTarget().RunMakeToUpdateIfNecessary(); }
        }

        public void Dispose()
        {
            cachedSettings?.Dispose();
            // Clearing the field lets a later member reload the settings from disk.
            cachedSettings = null;
        }

        public GalleRio.CppEngine.AutoDiscoveredDirectory MapDirectoryPath(string directory)
        {
            LoadSettingsIfNotCached();
            return cachedSettings.MapDirectoryPath(directory);
        }

        public void AddIncludeDirectories(IEnumerable<GalleRio.CppEngine.AutoDiscoveredDirectory> dirs, bool failIfVisitCallbackMissing, bool saveToFile)
        {
            LoadSettingsIfNotCached();

            IGeneratedProject visualdbproj = null;
            VSVersionAdapter.IVCConfiguration config = null;

            // Only in this mode is the project wrap looked up, with its active configuration;
            // otherwise both stay null and only the settings are saved.
            if (failIfVisitCallbackMissing)
            {
                visualdbproj = PackageHost.SettingsManager.GetBackend().GetWrapFromFile(info.ProjectFilePath);
                string configName = visualdbproj?.ActiveConfiguration;
                // Chained null checks make `config` null when the wrap, its project or its
                // configurations are missing.
                config = visualdbproj?.VCProject?.Configurations?.FirstOrDefault(a =>
                    a.NameIncludingPlatform == configName);
            }

            cachedSettings.SaveAutoDiscoveredIncludeDirectories(dirs, visualdbproj, config, saveToFile);
            if (visualdbproj != null)
            {
                // With a wrap present, the project is updated from the saved settings and its
                // entry is then removed from the backend table.
                cachedSettings.UpdateProject(visualdbproj, null);
            }
            if (visualdbproj != null)
                PackageHost.SettingsManager.GetBackend().RemoveWrapFromTable(visualdbproj.FullPath);
        }

        public void EditIntelliSenseCflags(Action<GalleRio.CppEngine.IEditableCflags> a)
        {
            // If the callback throws, the save is skipped and the file is left unchanged.
            var vgdbsettings = ProjectSettingsLoader.LoadOrThrow(info, false);
            a(new EditableCflags(vgdbsettings));
            vgdbsettings.SaveOrThrow();
        }

        public void EditHeaderDiscoverySettings(Action<GalleRio.CppEngine.HeaderDiscoverySettings> a)
        {
            var settings = ProjectSettingsLoader.LoadOrThrow(info, false);
            // Creates an empty `DiscoverySettings` when absent, so the callback never receives
            // null and its edits are saved.
            if (settings.CodeSense.ExtraSettings.DiscoverySettings == null)
                settings.CodeSense.ExtraSettings.DiscoverySettings = new GalleRio.CppEngine.HeaderDiscoverySettings();
            a(settings.CodeSense.ExtraSettings.DiscoverySettings);
            settings.SaveOrThrow();
        }

        /// <summary>
        /// Passes the two flag strings straight through to the loaded settings object; changes
        /// reach disk only when the caller saves that object.
        /// </summary>
        class EditableCflags : GalleRio.CppEngine.IEditableCflags
        {
            ObraVik.ObraVikProjectSettings2 vgdbsettings;
            public EditableCflags(ObraVik.ObraVikProjectSettings2 vgdbsettings)
            {
                this.vgdbsettings = vgdbsettings;
            }

            public string CFLAGS
            {
                get
                {
                    return vgdbsettings.CodeSense.CFLAGS;
                }
                set
                {
                    vgdbsettings.CodeSense.CFLAGS = value;
                }
            }

            public string CXXFLAGS
            {
                get
                {
                    return vgdbsettings.CodeSense.CXXFLAGS;
                }
                set
                {
                    vgdbsettings.CodeSense.CXXFLAGS = value;
                }
            }
        }
    }


    /// <summary>
    /// Empty handler; it leaves `cancelledOperation` unchanged, so multi-file searches proceed.
    /// </summary>
    public void OnMultiFileSearchOperationStarting(GalleRio.CppEngine.CodeSenseProfile p, ref bool cancelledOperation)
    {
    }
}
