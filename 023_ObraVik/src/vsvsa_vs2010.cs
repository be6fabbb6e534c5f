/*
 * Wraps the Visual C++ project engine objects (projects, configurations, files and filters) behind
 * the VSVersionAdapter interfaces. VCProjectAdapter is the entry point: it hands out configuration
 * wrappers, folder wrappers over filters and file wrappers, and it creates configurations and
 * platforms. Every wrapper keeps a reference to a live engine object and reads or writes through
 * it, so each change lands on the project at once. Lookups mostly walk an IVCCollection and match
 * by name, and several lookups swallow exceptions and fall back to creating the item.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Design;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting;
using Microsoft.VisualStudio.VCProjectEngine;
using System.Collections.Generic;
using Dravidor;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Exposes the NMake tool of a makefile-type configuration, the one whose ConfigurationType is
/// typeUnknown, as build, rebuild and clean command lines, output and IntelliSense settings.
/// </summary>
class NMakeConfiguration : VcConfigurationAdapter, VSVersionAdapter.IMakeConfiguration
{
    /// <summary>
    /// Fetched once in the constructor, and every property goes through it, so a configuration
    /// without this tool cannot be read or written through this wrapper.
    /// </summary>
    VCNMakeTool m_NMakeTool;
    public NMakeConfiguration(VCConfiguration cfg)
        : base(cfg)
    {
        // The tools collection is indexed by the tool's name string here rather than by position.
        m_NMakeTool = (VCNMakeTool)((IVCCollection)cfg.Tools).Item("VCNMakeTool");
    }

    /// <summary>
    /// Copies settings from another makefile configuration. With a null source the tool keeps its
    /// current values. ForcedIncludes is not copied.
    /// </summary>
    public NMakeConfiguration(VCConfiguration cfg, VSVersionAdapter.IMakeConfiguration src)
        : this(cfg)
    {
        // this(cfg) has already resolved the NMake tool, so each assignment below goes through the
        // same setters as a normal caller would, including their null-to-empty conversion.
        if (src != null)
        {
            BuildCommand = src.BuildCommand;
            RebuildCommandLine = src.RebuildCommandLine;
            CleanCommand = src.CleanCommand;
            MainExecutable = src.MainExecutable;
            IncludePaths = src.IncludePaths;
            PreprocessorDefinitions = src.PreprocessorDefinitions;
        }
    }

    /// <summary>
    /// The object already is a makefile configuration, so the conversion hands back the same
    /// instance.
    /// </summary>
    public override VSVersionAdapter.IMakeConfiguration ConvertToMakefileConfiguration()
    {
        return this;
    }

    public string BuildCommand
    {
        get
        {
            return m_NMakeTool.BuildCommandLine;
        }
        set
        {
            if (m_NMakeTool == null)
                throw new NullReferenceException("NMake tool not available for current configuration");
            // A null value is stored as an empty string; every setter in this class does the same,
            // so the tool never receives null.
            if (value == null) value = "";
            m_NMakeTool.BuildCommandLine = value;
        }
    }

    public string CleanCommand
    {
        get
        {
            return m_NMakeTool.CleanCommandLine;
        }
        set
        {
            if (value == null) value = "";
            m_NMakeTool.CleanCommandLine = value;
        }
    }

    public string MainExecutable
    {
        get
        {
            return m_NMakeTool.Output;
        }
        set
        {
            if (value == null) value = "";
            m_NMakeTool.Output = value;
        }
    }

    public string RebuildCommandLine
    {
        get
        {
            return m_NMakeTool.ReBuildCommandLine;
        }
        set
        {
            if (value == null) value = "";
            m_NMakeTool.ReBuildCommandLine = value;
        }
    }

    public string IncludePaths
    {
        get
        {
            // Unlike the other getters, this one checks for a missing NMake tool and returns an
            // empty string instead of dereferencing it.
            return m_NMakeTool != null ? m_NMakeTool.IncludeSearchPath : "";
        }
        set
        {
            if (value == null) value = "";
            m_NMakeTool.IncludeSearchPath = value;
        }
    }

    public string ForcedIncludes
    {
        get
        {
            return m_NMakeTool.ForcedIncludes;
        }
        set
        {
            if (value == null) value = "";
            m_NMakeTool.ForcedIncludes = value;
        }
    }

    public string PreprocessorDefinitions
    {
        get
        {
            return m_NMakeTool.PreprocessorDefinitions;
        }
        set
        {
            if (value == null) value = "";
            m_NMakeTool.PreprocessorDefinitions = value;
        }
    }
}

/// <summary>
/// Wraps a regular (non-makefile) configuration through its compiler tool, linker tool and debugger
/// settings.
/// </summary>
class MSBuildConfiguration : VcConfigurationAdapter, VSVersionAdapter.IMSBuildConfiguration
{
    VCCLCompilerTool m_CompilerTool;
    VCLinkerTool m_LinkerTool;
    VCDebugSettings m_DebugSettings;

    public MSBuildConfiguration(VCConfiguration cfg)
        : base(cfg)
    {
        m_CompilerTool = (VCCLCompilerTool)((IVCCollection)cfg.Tools).Item("VCCLCompilerTool");
        m_LinkerTool = (VCLinkerTool)((IVCCollection)cfg.Tools).Item("VCLinkerTool");
        // Debug settings come from the configuration itself rather than from the tools collection.
        m_DebugSettings = (VCDebugSettings)cfg.DebugSettings;
    }

    /// <summary>
    /// Already an MSBuild configuration, so the same instance is returned.
    /// </summary>
    public override VSVersionAdapter.IMSBuildConfiguration ConvertToMSBuildConfiguration()
    {
        return this;
    }

    /// <summary>
    /// These properties pass values straight through, null included, with none of the null-to-empty
    /// handling that NMakeConfiguration applies.
    /// </summary>
    public string IncludeDirectories { get { return m_CompilerTool.AdditionalIncludeDirectories; } set { m_CompilerTool.AdditionalIncludeDirectories = value; } }
    public string PreprocessorMacros { get { return m_CompilerTool.PreprocessorDefinitions; } set { m_CompilerTool.PreprocessorDefinitions = value; } }
    public string AdditionalDependencies { get { return m_LinkerTool.AdditionalDependencies; } set { m_LinkerTool.AdditionalDependencies = value; } }
    public string AdditionalLibraryDirectories { get { return m_LinkerTool.AdditionalLibraryDirectories; } set { m_LinkerTool.AdditionalLibraryDirectories = value; } }
    /// <summary>
    /// Applies a fixed debug or release profile: with isDebug true it selects edit-and-continue
    /// debug info and no optimization, otherwise plain debug info and full optimization.
    /// </summary>
    public void SetBasicSettings(bool isDebug)
    {
        // Linker debug information is switched on in both profiles, so release builds also get
        // symbols.
        m_LinkerTool.GenerateDebugInformation = true;
        m_CompilerTool.DebugInformationFormat = isDebug ? debugOption.debugEditAndContinue : debugOption.debugEnabled;
        m_CompilerTool.Optimization = isDebug ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull;
    }

    public string DebugDirectory { get { return m_DebugSettings.WorkingDirectory; } set { m_DebugSettings.WorkingDirectory = value; } }
}

/// <summary>
/// Wraps one project file and works on its per-configuration settings by scanning its file
/// configurations for a matching name.
/// </summary>
class ProjectFile : VSVersionAdapter.IProjectFile
{
    VCFile File;

    public ProjectFile(VCFile file)
    {
        File = file;
    }

    public string FullPath
    {
        get { return File.FullPath; }
    }

    public void ExcludeFromBuild(string configurationName, bool exclude)
    {
        var cfgs = (IVCCollection)File.FileConfigurations;
        // Engine collections are indexed from 1 to Count inclusive, which is why every loop in
        // this class starts at 1.
        for (int i = 1; i <= cfgs.Count; i++)
        {
            VCFileConfiguration fileCfg = (VCFileConfiguration)cfgs.Item(i);
            // Names are compared with ==, so the match is exact and case-sensitive; when no
            // configuration matches, nothing changes.
            if (fileCfg.Name == configurationName)
                fileCfg.ExcludedFromBuild = exclude;
        }
    }

    /// <summary>
    /// Macros are evaluated in the context of the named file configuration; the result depends on
    /// that configuration's settings.
    /// </summary>
    public string ExpandMacros(string configurationName, string str)
    {
        var cfgs = (IVCCollection)File.FileConfigurations;
        for (int i = 1; i <= cfgs.Count; i++)
        {
            VCFileConfiguration fileCfg = (VCFileConfiguration)cfgs.Item(i);
            if (fileCfg.Name == configurationName)
                return fileCfg.Evaluate(str);
        }
        // Null tells the caller that no file configuration carries that name, which differs from
        // an expansion that yields an empty string.
        return null;
    }

    public void ReplaceRelativePath(string newRelativePath)
    {
        File.RelativePath = newRelativePath;
    }

    /// <summary>
    /// An unknown configuration name reads as "not excluded".
    /// </summary>
    public bool IsExcludedFromBuild(string configurationName)
    {
        var cfgs = (IVCCollection)File.FileConfigurations;
        for (int i = 1; i <= cfgs.Count; i++)
        {
            VCFileConfiguration fileCfg = (VCFileConfiguration)cfgs.Item(i);
            if (fileCfg.Name == configurationName)
                return fileCfg.ExcludedFromBuild;
        }
        return false;
    }

    public string ItemType
    {
        get
        {
            return File.ItemType;
        }
        set
        {
            File.ItemType = value;
        }
    }

    /// <summary>
    /// Sets the same exclusion flag on every file configuration without looking at names.
    /// </summary>
    public void ExcludeFromAllConfigurations(bool exclude)
    {
        var cfgs = (IVCCollection)File.FileConfigurations;
        for (int i = 1; i <= cfgs.Count; i++)
            ((VCFileConfiguration)cfgs.Item(i)).ExcludedFromBuild = exclude;
    }

    /// <summary>
    /// Reads a property from the rule-based property storage of the file's tool, evaluated for the
    /// named configuration.
    /// </summary>
    public string GetCustomPropertyValue(string itemConfiguration, string propertyName)
    {
        var cfgs = (IVCCollection)File.FileConfigurations;
        for (int i = 1; i <= cfgs.Count; i++)
        {
            VCFileConfiguration fileCfg = (VCFileConfiguration)cfgs.Item(i);
            if (fileCfg.Name == itemConfiguration)
            {
                // Only a tool that supports rule property storage has custom properties; any other
                // tool makes this call throw rather than return null.
                IVCRulePropertyStorage rps = fileCfg.Tool as IVCRulePropertyStorage;
                if (rps == null)
                    throw new System.InvalidOperationException("The file item does not contain any custom properties");
                return rps.GetEvaluatedPropertyValue(propertyName);
            }
        }
        // Null here means the configuration name matched nothing, as opposed to the exception
        // above, which means the item has no custom properties.
        return null;
    }
}

/// <summary>
/// Wraps a filter (a folder in the project tree) and offers listing, adding and removing of its
/// subfolders and files.
/// </summary>
class ProjectFolder : VSVersionAdapter.IProjectFolder
{
    VCFilter m_Filter;
    /// <summary>
    /// When true, AddFolder and AddFile skip the search for an existing item and always create a
    /// new one; CreateVirtualFolder is the caller that sets it.
    /// </summary>
    readonly bool IsVirtual;

    public ProjectFolder(VCFilter filter, bool isVirtual = false)
    {
        m_Filter = filter;
        IsVirtual = isVirtual;
    }

    public VSVersionAdapter.IProjectFolder[] Subfolders
    {
        get
        {
            List<VSVersionAdapter.IProjectFolder> lst = new List<VSVersionAdapter.IProjectFolder>();
            // Subfolders are always wrapped as non-virtual, whatever this folder's own flag is.
            foreach (VCFilter flt in (IVCCollection)m_Filter.Filters)
                lst.Add(new ProjectFolder(flt));
            return lst.ToArray();
        }
    }

    /// <summary>
    /// For a non-virtual folder an existing subfolder with the same name is returned as is, and
    /// extensions are applied only when a new filter is created.
    /// </summary>
    public VSVersionAdapter.IProjectFolder AddFolder(string name, string extensions)
    {
        if (!IsVirtual)
        {
            try
            {
                // A failed or throwing lookup is swallowed and treated as "not found", so control
                // falls through to creating the filter.
                VCFilter result = ((IVCCollection)m_Filter.Filters).Item(name) as VCFilter;
                if (result != null)
                    return new ProjectFolder(result);
            }
            catch
            {
            }
        }

        // The extension filter is left untouched when extensions is null.
        VCFilter flt = (VCFilter)m_Filter.AddFilter(name);
        if (extensions != null)
            flt.Filter = extensions;
        return new ProjectFolder(flt);
    }

    public VSVersionAdapter.IProjectFile[] Files
    {
        get
        {
            List<VSVersionAdapter.IProjectFile> lst = new List<VSVersionAdapter.IProjectFile>();
            foreach (VCFile file in (IVCCollection)m_Filter.Files)
                lst.Add(new ProjectFile(file));
            return lst.ToArray();
        }
    }

    /// <summary>
    /// Returns an existing file of the same name where one is found, else adds the path to this
    /// filter.
    /// </summary>
    public VSVersionAdapter.IProjectFile AddFile(string path)
    {
        if (!IsVirtual)
        {
            try
            {
                // The lookup uses only the file name: for "C:\src\main.c" it asks for "main.c", so
                // a same-named file from another directory is returned instead of adding the new
                // path.
                var result = ((IVCCollection)m_Filter.Files).Item(System.IO.Path.GetFileName(path)) as VCFile;
                if (result != null)
                    return new ProjectFile(result);
            }
            catch
            {
            }
        }
        return new ProjectFile((VCFile)m_Filter.AddFile(path));
    }

    /// <summary>
    /// Removes every file whose relative path equals path ignoring case, and returns true when at
    /// least one was removed.
    /// </summary>
    public bool RemoveFileByName(string path)
    {
        // Matches are collected first so the Files collection is not changed while it is being
        // enumerated.
        var lst = new List<VCFile>();
        foreach (VCFile file in (IVCCollection)m_Filter.Files)
            if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, path) == 0)
                lst.Add(file);


        foreach (var flt in lst)
            m_Filter.RemoveFile(flt);

        return lst.Count != 0;
    }

    public string Name
    {
        get { return m_Filter.Name; }
    }

    public string Filter
    {
        get { return m_Filter.Filter; }
    }

    /// <summary>
    /// Copies all files into a list first, for the same reason as RemoveFileByName, then removes
    /// each from this filter.
    /// </summary>
    public void RemoveAllFiles()
    {
        var lst = new List<VCFile>();
        foreach (VCFile file in (IVCCollection)m_Filter.Files)
            lst.Add(file);


        foreach (var file in lst)
            m_Filter.RemoveFile(file);
    }

    public void RemoveSelf()
    {
        m_Filter.Remove();
    }

    /// <summary>
    /// Removes only the first direct subfolder with an exactly matching name; deeper levels are not
    /// searched.
    /// </summary>
    public void RemoveSubfolderByName(string name)
    {
        foreach (VCFilter flt in (IVCCollection)m_Filter.Filters)
        {
            if (flt.Name == name)
            {
                flt.Remove();
                return;
            }
        }
    }
}


/// <summary>
/// Wraps one Visual C++ project together with its solution, giving access to configurations, files,
/// folders and project references.
/// </summary>
class VCProjectAdapter : VSVersionAdapter.IVCProject
{
    VCProject Owner;
    Solution RootSolution;
    /// <summary>
    /// Returned by SourceFilesFolder and HeaderFilesFolder respectively.
    /// </summary>
    VCFilter ResourcesFilter, AssemblyFilter;
    /// <summary>
    /// Compared with BuildDependency project file names in ReferencedProjectFullPaths, so it must
    /// be spelled the same way DTE reports it.
    /// </summary>
    string ProjectFilePath;

    public VCProjectAdapter(Solution rootSolution, VCProject owner, VCFilter filter, VCFilter assemblyFilter, string path)
    {
        RootSolution = rootSolution;
        Owner = owner;
        ResourcesFilter = filter;
        AssemblyFilter = assemblyFilter;
        ProjectFilePath = path;
    }

    /// <summary>
    /// Builds a fresh adapter for the new project and copies its fields into this one, so callers
    /// holding this instance see the new project without swapping references.
    /// </summary>
    public void Refresh(EnvDTE.Project newProject)
    {
        var newWrapper = EngineHost.GetProjectAdapter(RootSolution, newProject);
        RootSolution = newWrapper.RootSolution;
        Owner = newWrapper.Owner;
        ResourcesFilter = newWrapper.ResourcesFilter;
        AssemblyFilter = newWrapper.AssemblyFilter;
        ProjectFilePath = newWrapper.ProjectFilePath;
    }


    public string Name
    {
        get { return Owner.Name; }
    }

    public string FullPath
    {
        get { return Owner.ProjectFile; }
    }

    public VSVersionAdapter.IVCConfiguration[] Configurations
    {
        get
        {
            var lst = new List<VSVersionAdapter.IVCConfiguration>();
            // The configuration type picks the wrapper: typeUnknown gets the makefile wrapper,
            // every other type gets the MSBuild wrapper.
            foreach (VCConfiguration cfg in (IVCCollection)Owner.Configurations)
                if (cfg.ConfigurationType == ConfigurationTypes.typeUnknown)
                    lst.Add(new NMakeConfiguration(cfg));
                else
                    lst.Add(new MSBuildConfiguration(cfg));
            return lst.ToArray();
        }
    }

    /// <summary>
    /// Adds a configuration named name, turns each configuration carrying that name into a makefile
    /// one, and returns the first of them filled from template; null if none was found.
    /// </summary>
    public VSVersionAdapter.IMakeConfiguration AddMakeConfiguration(VSVersionAdapter.IMakeConfiguration template, string name)
    {
        // The tracker may be null, and each event is logged only when it is not.
        using (var tracker = Logging.Logger.TimeThisSection())
        {
            if (tracker != null)
                tracker.TimeEvent("Adding configuration " + name + "...");
            // The name is given without a platform, so the engine may create one configuration per
            // platform, and the loop below visits every configuration with that name.
            Owner.AddConfiguration(name);
            if (tracker != null)
                tracker.TimeEvent("Searching for matching configuration objects...");
            var list = new List<VCConfiguration>();
            foreach (VCConfiguration cfg in (IVCCollection)Owner.Configurations)
            {
                try
                {
                    // A throwing configuration is skipped by the empty catch, so one bad entry
                    // does not stop the others.
                    if (cfg.ConfigurationName == name)
                    {
                        if (tracker != null)
                            tracker.TimeEvent("Found " + cfg.Name + ", type=" + cfg.ConfigurationType + "...");
                        // Every match is switched to typeUnknown, the type that Configurations
                        // maps to the makefile wrapper.
                        cfg.ConfigurationType = ConfigurationTypes.typeUnknown;
                        if (tracker != null)
                            tracker.TimeEvent("Set type to 'NMake'");
                        VCNMakeTool tool = (VCNMakeTool)((IVCCollection)cfg.Tools).Item("VCNMakeTool");
                        if (tracker != null)
                            tracker.TimeEvent("NMake tool " + (tool != null ? "found" : "NOT FOUND"));
                        list.Add(cfg);
                    }
                }
                catch
                {
                }
            }

            if (tracker != null)
                tracker.TimeEvent("Found " + list.Count + " matching configurations.");

            // Only the first match receives the template's settings; any other matches are
            // converted but keep the NMake tool's current values.
            if (list.Count > 0)
                return new NMakeConfiguration(list[0], template);

            return null;
        }
    }

    /// <summary>
    /// Adds the configuration and turns the first one carrying that name into an application;
    /// returns null if none is found.
    /// </summary>
    public VSVersionAdapter.IMSBuildConfiguration AddMSBuildConfiguration(string name)
    {
        Owner.AddConfiguration(name);
        foreach (VCConfiguration cfg in (IVCCollection)Owner.Configurations)
        {
            if (cfg.ConfigurationName == name)
            {
                cfg.ConfigurationType = ConfigurationTypes.typeApplication;
                return new MSBuildConfiguration(cfg);
            }
        }
        return null;
    }

    /// <summary>
    /// Adds a platform and the listed configurations, then returns wrappers for the configurations
    /// on that platform in the same order as the arguments.
    /// </summary>
    public VSVersionAdapter.IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string name, params string[] configurations)
    {
        Owner.AddPlatform(name);
        // A slot stays null when no configuration on the new platform carries that name.
        var result = new VSVersionAdapter.IMSBuildConfiguration[configurations.Length];
        foreach (string cfg in configurations)
            Owner.AddConfiguration(cfg);
        foreach (VCConfiguration cfg in (IVCCollection)Owner.Configurations)
        {
            // Full names have the form "Configuration|Platform": for name "x64", "Debug|x64"
            // matches, its ConfigurationName "Debug" is found at index 0 of configurations, and
            // result[0] receives it.
            if (cfg.Name.EndsWith("|" + name))
            {
                string cfgName = cfg.ConfigurationName;
                for (int i = 0; i < configurations.Length; i++)
                    if (cfgName == configurations[i])
                    {
                        result[i] = new MSBuildConfiguration(cfg);
                        break;
                    }
            }
        }
        return result;
    }

    /// <summary>
    /// Wraps the filter held in ResourcesFilter.
    /// </summary>
    public VSVersionAdapter.IProjectFolder SourceFilesFolder
    {
        get { return new ProjectFolder(ResourcesFilter); }
    }

    /// <summary>
    /// Wraps the filter held in AssemblyFilter.
    /// </summary>
    public VSVersionAdapter.IProjectFolder HeaderFilesFolder
    {
        get { return new ProjectFolder(AssemblyFilter); }
    }


    public void AddFile(string path)
    {
        Owner.AddFile(path);
    }

    public string[] AllFiles
    {
        get
        {
            var res = new List<string>();
            foreach (VCFile file in (IVCCollection)Owner.Files)
                res.Add(file.FullPath);
            return res.ToArray();
        }
    }

    public VSVersionAdapter.IProjectFile[] AllFileObjects
    {
        get
        {
            var res = new List<VSVersionAdapter.IProjectFile>();
            foreach (VCFile file in (IVCCollection)Owner.Files)
                res.Add(new ProjectFile(file));
            return res.ToArray();
        }
    }

    /// <summary>
    /// Lists full paths of files excluded from build in configuration cfg, optionally narrowed by
    /// an extension filter.
    /// </summary>
    public string[] GetExcludedFilesForConfiguration(string cfg, VSVersionAdapter.ExtensionFilter extFilter)
    {
        var res = new List<string>();
        foreach (VCFile file in (IVCCollection)Owner.Files)
        {
            try
            {
                // The extension is lowercased with its dot, so "Main.CPP" reaches extFilter as
                // ".cpp".
                string ext = System.IO.Path.GetExtension(file.FullPath).ToLower();
                if (extFilter != null)
                    if (!extFilter(ext))
                        continue;

                // Each continue skips the file: extension rejected, no file configurations, no
                // configuration named cfg, or not excluded.
                IVCCollection fileConfigs = file.FileConfigurations as IVCCollection;
                if (fileConfigs == null)
                    continue;

                VCFileConfiguration config = fileConfigs.Item(cfg) as VCFileConfiguration;
                if (config == null)
                    continue;

                if (!config.ExcludedFromBuild)
                    continue;
            }
            catch
            {
            }
            res.Add(file.FullPath);
        }
        return res.ToArray();
    }

    /// <summary>
    /// Returns file names of the projects that the solution's build dependencies list as required
    /// by this project.
    /// </summary>
    public string[] ReferencedProjectFullPaths
    {
        get
        {
            var res = new List<string>();
            foreach (BuildDependency dep in RootSolution.SolutionBuild.BuildDependencies)
                if (dep.Project != null)
                    if (dep.Project.FileName == ProjectFilePath)
                        foreach (EnvDTE.Project owner in (System.Array)dep.RequiredProjects)
                            res.Add(owner.FileName);
            return res.ToArray();
        }
    }

    public object Object
    {
        get { return (EnvDTE.Project)Owner.Object; }
    }

    /// <summary>
    /// Finds a top-level filter named folderName or creates it, and wraps it as virtual so later
    /// AddFolder and AddFile calls on it always create new items.
    /// </summary>
    public VSVersionAdapter.IProjectFolder CreateVirtualFolder(string folderName, string extensions)
    {
        VCFilter flt = (VCFilter)((IVCCollection)Owner.Filters).Item(folderName);
        if (flt == null)
        {
            flt = (VCFilter)Owner.AddFilter(folderName);
            // Extensions are applied only to a newly created filter; an existing one keeps its
            // own.
            if (extensions != null)
                flt.Filter = extensions;
        }

        return new ProjectFolder(flt, true);
    }

    /// <summary>
    /// Returns null when the item is null or its object is not a filter, for example a file item.
    /// </summary>
    public VSVersionAdapter.IProjectFolder FolderForItem(ProjectItem item)
    {
        if (item == null)
            return null;
        VCFilter filter = item.Object as VCFilter;
        if (filter == null)
            return null;

        return new ProjectFolder(filter);
    }

    /// <summary>
    /// Builds a fresh adapter for every project in the solution on each read.
    /// </summary>
    public List<VSVersionAdapter.IVCProject> AllSolutionProjects
    {
        get
        {
            var lst = new List<VSVersionAdapter.IVCProject>();
            foreach (EnvDTE.Project prj in RootSolution.Projects)
                lst.Add(EngineHost.GetProjectAdapter(RootSolution, prj));
            return lst;
        }
    }

    /// <summary>
    /// Points only the first file whose relative path matches oldPath, ignoring case, to newPath.
    /// </summary>
    public bool ReplaceFile(string oldPath, string newPath)
    {
        foreach (VCFile file in (IVCCollection)Owner.Files)
        {
            if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, oldPath) == 0)
            {
                file.RelativePath = newPath;
                return true;
            }
        }

        return false;
    }

    public void AddProjectReference2(EnvDTE.Project target)
    {
        (Owner.VCReferences as VCReferences).AddProjectReference(target);
    }

    /// <summary>
    /// Returns null when the project has no file under that name.
    /// </summary>
    public VSVersionAdapter.IProjectFile TryGetFileByName(string name)
    {
        VCFile file = ((IVCCollection)Owner.Files).Item(name) as VCFile;
        if (file == null)
            return null;
        return new ProjectFile(file);
    }

    /// <summary>
    /// A new root wrapper is built on each read, and it works directly on the project.
    /// </summary>
    public VSVersionAdapter.IProjectFolder RootPseudofolder
    {
        get { return new ProjectRootFolder(this); }
    }

    /// <summary>
    /// Takes the engine object from the other adapter's Object property.
    /// </summary>
    public void AddProjectReference(VSVersionAdapter.IVCProject project)
    {
        Owner.AddProjectReference(project.Object);
    }

    /// <summary>
    /// Presents the project itself as a folder, so callers can treat the top level like any filter.
    /// </summary>
    class ProjectRootFolder : VSVersionAdapter.IProjectFolder
    {
        VCProjectAdapter Owner;

        public ProjectRootFolder(VCProjectAdapter owner)
        {
            Owner = owner;
        }

        public VSVersionAdapter.IProjectFolder[] Subfolders
        {
            get
            {
                List<VSVersionAdapter.IProjectFolder> lst = new List<VSVersionAdapter.IProjectFolder>();
                // Project items mix filters and files, so only direct filters are wrapped here,
                // and Files below keeps only the direct files.
                foreach (object item in (IVCCollection)Owner.Owner.Items)
                    if (item is VCFilter)
                        lst.Add(new ProjectFolder((VCFilter)item));
                return lst.ToArray();
            }
        }

        /// <summary>
        /// Unlike ProjectFolder, the root always searches for an existing filter first, since it
        /// has no virtual mode.
        /// </summary>
        public VSVersionAdapter.IProjectFolder AddFolder(string name, string extensions)
        {
            try
            {
                VCFilter result = ((IVCCollection)Owner.Owner.Filters).Item(name) as VCFilter;
                if (result != null)
                    return new ProjectFolder(result);
            }
            catch
            {
            }

            VCFilter flt = (VCFilter)Owner.Owner.AddFilter(name);
            if (extensions != null)
                flt.Filter = extensions;
            return new ProjectFolder(flt);
        }

        public VSVersionAdapter.IProjectFile[] Files
        {
            get
            {
                List<VSVersionAdapter.IProjectFile> lst = new List<VSVersionAdapter.IProjectFile>();
                foreach (object item in (IVCCollection)Owner.Owner.Items)
                    if (item is VCFile)
                        lst.Add(new ProjectFile((VCFile)item));
                return lst.ToArray();
            }
        }

        /// <summary>
        /// Searches the whole project by file name only, then adds at project level when nothing is
        /// found.
        /// </summary>
        public VSVersionAdapter.IProjectFile AddFile(string path)
        {
            try
            {
                var result = ((IVCCollection)Owner.Owner.Files).Item(System.IO.Path.GetFileName(path)) as VCFile;
                if (result != null)
                    return new ProjectFile(result);
            }
            catch
            {
            }
            return new ProjectFile((VCFile)Owner.Owner.AddFile(path));
        }

        public bool RemoveFileByName(string path)
        {
            var lst = new List<VCFile>();
            foreach (VCFile file in (IVCCollection)Owner.Owner.Files)
                if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, path) == 0)
                    lst.Add(file);


            foreach (var flt in lst)
                Owner.Owner.RemoveFile(flt);

            return lst.Count != 0;
        }

        public string Name
        {
            get { return Owner.Owner.Name; }
        }

        /// <summary>
        /// The root has no extension filter, so this is null.
        /// </summary>
        public string Filter
        {
            get { return null; }
        }

        public void RemoveAllFiles()
        {
            var lst = new List<VCFile>();
            foreach (VCFile file in (IVCCollection)Owner.Owner.Files)
                lst.Add(file);


            foreach (var file in lst)
                Owner.Owner.RemoveFile(file);
        }

        public void RemoveSelf()
        {
        }

        public void RemoveSubfolderByName(string name)
        {
            foreach (VCFilter flt in (IVCCollection)Owner.Owner.Filters)
            {
                if (flt.Name == name)
                {
                    flt.Remove();
                    return;
                }
            }
        }
    }
}

/// <summary>
/// Carries a message that names the project path that could not be turned into a project.
/// </summary>
public class VCProjectCreationException : System.Exception
{
    public VCProjectCreationException(string projectPath)
        : base("Failed to create a project from " + projectPath +
        ". Please ensure that you have Visual C++ installed. If this does not help, please repair your Visual Studio installation via Add/Remove programs.")
    {
    }
}
