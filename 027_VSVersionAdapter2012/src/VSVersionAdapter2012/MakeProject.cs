/*
 * Wraps a Visual C++ project from the IDE solution, together with its source and header filters,
 * behind the IVCProject interface. Configurations are wrapped on each call, as makefile or MSBuild
 * wrappers depending on whether their type is unknown. Files and folders come back as fresh
 * ProjectFile and Folder wrappers, and a nested pseudofolder presents the project root itself as a
 * folder. Solution-level queries, such as referenced projects and the list of all projects, go
 * through the DTE solution object. ReattachToReloadedProject replaces every field, so an existing
 * wrapper keeps working after the project is reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VSVersionAdapter;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;

namespace VSVersionAdapter2012
{
    class MakeProject : IVCProject
    {
        /// <summary>
        /// prjFile is kept separately from the VCProject; it is the value compared with DTE project
        /// file names in ReferencedProjectFullPaths.
        /// </summary>
        public MakeProject(Solution solution, VCProject prj, VCFilter vfSources, VCFilter vfHeaders, string prjFile)
        {
            _Solution = solution;
            _Project = prj;
            _Sources = vfSources;
            _Headers = vfHeaders;
            _ProjectFile = prjFile;
        }

        public string Name
        {
            get { return _Project.Name; }
        }

        public string FullPath
        {
            get { return _Project.ProjectFile; }
        }

        public IVCConfiguration[] Configurations
        {
            get
            {
                List<IVCConfiguration> configs = new List<IVCConfiguration>();
                // A configuration of unknown type counts as a makefile configuration, the same
                // rule IsMakefileConfiguration uses, and every other type gets the MSBuild
                // wrapper.
                foreach (VCConfiguration cfg in _Project.Configurations as IVCCollection)
                    if (cfg.ConfigurationType == ConfigurationTypes.typeUnknown)
                        configs.Add(new MakeConfiguration(cfg));
                    else
                        configs.Add(new MSBuildConfigurationWrapper(cfg));

                return configs.ToArray();
            }
        }

        /// <summary>
        /// AddConfiguration can create one entry per platform under the same configuration name.
        /// Each of these entries is switched to the makefile type, but only the first is wrapped
        /// and receives the settings copied from baseConfig. For example, with Win32 and x64
        /// platforms both new entries become makefile configurations, and only the first one found
        /// gets the copied commands. Returns null if no entry with that name is found.
        /// </summary>
        public IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName)
        {
            _Project.AddConfiguration(newName);
            List<VCConfiguration> toConfigure = new List<VCConfiguration>();
            foreach (VCConfiguration cfg in _Project.Configurations as IVCCollection)
            {
                // An entry that throws while it is read or retyped is skipped, and the loop goes
                // on to the next one.
                try
                {
                    if (cfg.ConfigurationName == newName)
                    {
                        cfg.ConfigurationType = ConfigurationTypes.typeUnknown;
                        toConfigure.Add(cfg);
                    }
                }
                catch
                {
                }
            }
            if (toConfigure.Count > 0)
                return new MakeConfiguration(toConfigure[0], baseConfig);
            else
                return null;
        }

        /// <summary>
        /// Unlike AddMakeConfiguration, only the first entry with the new name is switched to the
        /// application type and returned; any others keep the type they were created with.
        /// </summary>
        public IMSBuildConfiguration AddMSBuildConfiguration(string newName)
        {
            _Project.AddConfiguration(newName);
            foreach (VCConfiguration cfg in _Project.Configurations as IVCCollection)
            {
                if (cfg.ConfigurationName == newName)
                {
                    cfg.ConfigurationType = ConfigurationTypes.typeApplication;
                    return new MSBuildConfigurationWrapper(cfg);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a new wrapper on each access, with the default flag, so its add methods reuse
        /// existing items.
        /// </summary>
        public IProjectFolder SourceFilesFolder
        {
            get { return new Folder(_Sources); }
        }


        public IProjectFolder HeaderFilesFolder
        {
            get { return new Folder(_Headers); }
        }

        public void AddFile(string fullPath)
        {
            _Project.AddFile(fullPath);
        }

        /// <summary>
        /// Returns the full paths of all the project's files, in the order of the engine's
        /// collection.
        /// </summary>
        public string[] AllFiles
        {
            get
            {

                List<string> allFiles = new List<string>();
                foreach (VCFile f in _Project.Files as IVCCollection)
                    allFiles.Add(f.FullPath);
                return allFiles.ToArray();
            }
        }

        public IProjectFile[] AllFileObjects
        {
            get
            {
                List<IProjectFile> vsFiles = new List<IProjectFile>();
                foreach (VCFile f in _Project.Files as IVCCollection)
                    vsFiles.Add(new ProjectFile(f));
                return vsFiles.ToArray();
            }
        }


        /// <summary>
        /// Treats the project root as a folder. Subfolders and Files list only the root's Items of
        /// the matching type, while AddFile, RemoveFileByName and RemoveAllFiles work on the
        /// project's whole Files collection. The root has no extension pattern, so Filter returns
        /// null, and RemoveSelf does nothing.
        /// </summary>
        private class ProjectPseudofolder : IProjectFolder
        {
            public ProjectPseudofolder(MakeProject makeProject)
            {
                _Project = makeProject;
            }

            public IProjectFolder[] Subfolders
            {
                get
                {
                    List<IProjectFolder> subfolders = new List<IProjectFolder>();

                    // Items holds both filters and files, so each item is type-checked and only
                    // VCFilter entries become subfolders.
                    foreach (object item in _Project._Project.Items as IVCCollection)
                        if (item is VCFilter)
                            subfolders.Add(new Folder((VCFilter)item));

                    return subfolders.ToArray();
                }
            }

            public IProjectFolder AddFolder(string name, string filter)
            {
                try
                {
                    // Uses the same reuse rule as Folder.AddFolder: an existing filter with that
                    // name is returned, and a lookup that throws is treated as not found.
                    VCFilter f_ = (_Project._Project.Filters as IVCCollection).Item(name) as VCFilter;
                    if (f_ != null)
                        return new Folder(f_);
                }
                catch
                {
                }

                VCFilter f = (VCFilter)_Project._Project.AddFilter(name);
                if (filter != null)
                    f.Filter = filter;
                return new Folder(f);
            }

            public IProjectFile[] Files
            {
                get
                {
                    List<IProjectFile> subfolders = new List<IProjectFile>();

                    foreach (object item in _Project._Project.Items as IVCCollection)
                        if (item is VCFile)
                            subfolders.Add(new ProjectFile((VCFile)item));

                    return subfolders.ToArray();
                }
            }

            public IProjectFile AddFile(string relativePath)
            {
                try
                {
                    // Looks up by file name only, so a path whose file name is already in the
                    // project returns that file instead of adding another.
                    VCFile existingFile = (_Project._Project.Files as IVCCollection).Item(System.IO.Path.GetFileName(relativePath)) as VCFile;
                    if (existingFile != null)
                        return new ProjectFile(existingFile);
                }
                catch
                {
                }

                return new ProjectFile((VCFile)_Project._Project.AddFile(relativePath));
            }

            public bool RemoveFileByName(string relativePath)
            {
                // Collects matches first and then removes them, comparing relative paths without
                // regard to case, the same way as Folder.RemoveFileByName.
                List<VCFile> filesToRemove = new List<VCFile>();
                foreach (VCFile file in _Project._Project.Files as IVCCollection)
                {
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, relativePath) == 0)
                        filesToRemove.Add(file);
                }
                foreach (VCFile file in filesToRemove)
                    _Project._Project.RemoveFile(file);
                return filesToRemove.Count > 0;
            }

            public string Name
            {
                get { return _Project._Project.Name; }
            }

            public string Filter
            {
                get { return null; }
            }

            public void RemoveAllFiles()
            {
                List<VCFile> filesToRemove = new List<VCFile>();
                foreach (VCFile file in _Project._Project.Files as IVCCollection)
                    filesToRemove.Add(file);
                foreach (VCFile file in filesToRemove)
                    _Project._Project.RemoveFile(file);
            }

            public void RemoveSelf()
            {
            }

            public void RemoveSubfolderByName(string subfolder)
            {
                foreach (VCFilter f in _Project._Project.Filters as IVCCollection)
                    if (f.Name == subfolder)
                    {
                        f.Remove();
                        break;
                    }
            }

            private MakeProject _Project;
        }

        public IProjectFolder RootPseudofolder
        {
            get { return new ProjectPseudofolder(this); }
        }

        /// <summary>
        /// Returns the full paths of files marked as excluded from build in the named
        /// configuration. The filter receives the lower-cased extension with its dot, for example
        /// ".cpp"; files it rejects are skipped, and a null filter lets every file through. Files
        /// with no file configurations, with none named cfgName, or not excluded are skipped.
        /// </summary>
        public string[] GetExcludedFilesForConfiguration(string cfgName, ExtensionFilter filter)
        {
            List<string> excludedFiles = new List<string>();
            foreach (VCFile f in _Project.Files as IVCCollection)
            {
                try
                {
                    string ext = Path.GetExtension(f.FullPath).ToLower();
                    if (filter != null && !filter(ext))
                        continue;

                    IVCCollection fileConfigs = f.FileConfigurations as IVCCollection;
                    if (fileConfigs == null)
                        continue;
                    VCFileConfiguration cfg = fileConfigs.Item(cfgName) as VCFileConfiguration;
                    if (cfg == null)
                        continue;

                    if (!cfg.ExcludedFromBuild)
                        continue;
                }
                catch
                {
                }
                excludedFiles.Add(f.FullPath);
            }
            return excludedFiles.ToArray();
        }


        public string[] ReferencedProjectFullPaths
        {
            get
            {
                List<string> projectPaths = new List<string>();

                // Only dependencies whose project file name exactly equals this project's stored
                // path, compared case-sensitively, contribute. The file name of each project they
                // require is added to the result.
                foreach(BuildDependency dep in (_Solution as _Solution).SolutionBuild.BuildDependencies)
                {
                    if (dep.Project == null || dep.Project.FileName != _ProjectFile)
                        continue;

                    foreach(object p in (object[])dep.RequiredProjects)
                        projectPaths.Add((p as Project).FileName);
                }

                return projectPaths.ToArray();
            }
        }

        public object Object
        {
            get { return (EnvDTE.Project)_Project.Object; }
        }

        /// <summary>
        /// Reuses an existing filter with that name, or else adds one; the pattern is applied only
        /// to a newly added filter. The wrapper is marked as created empty, so its AddFolder and
        /// AddFile add new children without looking for existing ones.
        /// </summary>
        public IProjectFolder CreateVirtualFolder(string name, string filter)
        {
            VCFilter f = (VCFilter)(_Project.Filters as IVCCollection).Item(name);
            if (f == null)
            {
                f = (VCFilter)_Project.AddFilter(name);
                if (filter != null)
                    f.Filter = filter;
            }
            return new Folder(f, true);
        }

        /// <summary>
        /// Returns null both for a null item and for an item whose object is not a VC filter, such
        /// as a file.
        /// </summary>
        public IProjectFolder TryCreateFolderWrapper(ProjectItem folder)
        {
            if (folder == null)
                return null;

            VCFilter f = folder.Object as VCFilter;

            if (f == null)
                return null;
            else
                return new Folder(f);
        }

        /// <summary>
        /// Wraps each project in the solution through MakeProjectFactory.WrapProject, and builds
        /// the list anew on each access.
        /// </summary>
        public List<IVCProject> AllSolutionProjects
        {
            get
            {
                List<IVCProject> list = new List<IVCProject>();

                foreach (Project prj in (_Solution as _Solution).Projects)
                    list.Add(MakeProjectFactory.WrapProject(_Solution, prj));

                return list;
            }
        }

        /// <summary>
        /// Renames only the first file whose relative path matches without regard to case, and
        /// returns false when no file matches.
        /// </summary>
        public bool ReplaceFile(string oldRelativePath, string newRelativePath)
        {
            foreach(VCFile f in _Project.Files as IVCCollection)
                if (StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, oldRelativePath) == 0)
                {
                    f.RelativePath = newRelativePath;
                    return true;
                }
            return false;
        }

        public void AddProjectReference(Project prj)
        {
            // The returned reference object is not used after this call.
            VCProjectReference prjRef = (_Project.VCReferences as VCReferences).AddProjectReference(prj);
        }

        /// <summary>
        /// Looks the file up by name in the project's Files collection; a null result gives null.
        /// </summary>
        public IProjectFile TryGetFileByName(string name)
        {
            VCFile file = (_Project.Files as IVCCollection).Item(name) as VCFile;
            if (file == null)
                return null;
            else
                return new ProjectFile(file);
        }

        /// <summary>
        /// Builds a wrapper for the reloaded project and copies all five of its fields into this
        /// instance, so callers holding this object now see the reloaded project.
        /// </summary>
        public void ReattachToReloadedProject(Project prj)
        {
            MakeProject newProject = MakeProjectFactory.WrapProject(_Solution, prj);
            _Solution = newProject._Solution;
            _Project = newProject._Project;
            _Sources = newProject._Sources;
            _Headers = newProject._Headers;
            _ProjectFile = newProject._ProjectFile;
        }

        VCProject _Project;
        Solution _Solution;
        VCFilter _Sources;
        VCFilter _Headers;
        string _ProjectFile;
    }
}
