/*
 * Adapts a Visual C++ project held in the VC project engine to the IMakeProject, IProjectFolder
 * and IProjectFile interfaces. MakeProject exposes configurations, files, filters and build
 * dependencies; Folder wraps one VCFilter and ProjectFile wraps one VCFile. Collection properties
 * build fresh wrapper arrays on each read, so each result is a snapshot and later additions need
 * another read. Dependency lookup goes through the DTE solution rather than the VC project,
 * matched by the project file name given at construction.
 */
using System;
using System.Collections.Generic;
using MakeProjectWrapper;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;

namespace MakeProject11
{
    class ProjectFile : IProjectFile
    {
        VCFile _File;

        public ProjectFile(VCFile file)
        {
            _File = file;
        }

        public string FullPath
        {
            get
            {
                return _File.FullPath;
            }
        }
    }

    class Folder : IProjectFolder
    {
        VCFilter _Filter;

        public Folder(VCFilter filter)
        {
            _Filter = filter;
        }

        /// <summary>
        /// Wraps only the direct child filters. Deeper levels are reached by reading Subfolders on
        /// each returned folder.
        /// </summary>
        public IProjectFolder[] Subfolders
        {
            get
            {
                List<IProjectFolder> arr = new List<IProjectFolder>();
                foreach (VCFilter xf in _Filter.Filters)
                    arr.Add(new Folder(xf));
                return arr.ToArray();
            }
        }

        /// <summary>
        /// A null filter leaves the new filter's extension list as the engine created it. Otherwise
        /// the list is set to the given semicolon-separated value, as the factory does with lists
        /// such as h;hpp;hxx.
        /// </summary>
        public IProjectFolder AddFolder(string name, string filter)
        {
            VCFilter xf = (VCFilter)_Filter.AddFilter(name);
            if (filter != null)
                xf.Filter = filter;
            return new Folder(xf);
        }

        public IProjectFile[] Files
        {
            get
            {
                List<IProjectFile> arr = new List<IProjectFile>();
                foreach (VCFile f in _Filter.Files)
                    arr.Add(new ProjectFile(f));
                return arr.ToArray();
            }
        }

        public IProjectFile AddFile(string relativePath)
        {
            VCFile file = (VCFile)_Filter.AddFile(relativePath);
            return new ProjectFile(file);
        }
    }


    class MakeProject: IMakeProject
    {
        VCProject _Project;
        Solution _Solution;
        VCFilter _Sources, _Headers;
        /// <summary>
        /// DTE full name of the project file. It is used only to find this project among the
        /// solution's build dependencies, while FullPath asks the VC project instead.
        /// </summary>
        string _ProjectFile;

        public MakeProject(Solution solution, VCProject prj, VCFilter vfSources, VCFilter vfHeaders, string prjFile)
        {
            _Solution = solution;
            _Project = prj;
            _Sources = vfSources;
            _Headers = vfHeaders;
            _ProjectFile = prjFile;
        }

        public string FullPath
        {
            get 
            {
                return _Project.ProjectFile;
            }
        }

        public IMakeConfiguration[] Configurations
        {
            get
            {
                List<IMakeConfiguration> arr = new List<IMakeConfiguration>();
                foreach (VCConfiguration cfg in _Project.Configurations)
                    arr.Add(new MakeConfiguration(cfg));
                return arr.ToArray();
            }
        }

        /// <summary>
        /// Creates the configuration by name, then searches the project for it because the engine
        /// call's result is not used. The first configuration whose name matches gets the
        /// typeUnknown type and a copy of baseConfig's tool settings. Returns null if no
        /// configuration with that name is found.
        /// </summary>
        public IMakeConfiguration AddConfiguration(IMakeConfiguration baseConfig, string newName)
        {
            _Project.AddConfiguration(newName);
            foreach (VCConfiguration cfg in _Project.Configurations)
                if (cfg.ConfigurationName == newName)
                {
                    cfg.ConfigurationType = ConfigurationTypes.typeUnknown;
                    return new MakeConfiguration(cfg, baseConfig);
                }
            return null; //Configuration not created for some reason
        }

        /// <summary>
        /// May wrap a null filter when the project was attached and no filter's list contained cpp,
        /// as decided in WrapProject.
        /// </summary>
        public IProjectFolder SourceFilesFolder
        {
            get 
            {
                return new Folder(_Sources);
            }
        }

        public IProjectFolder HeaderFilesFolder
        {
            get 
            {
                return new Folder(_Headers);
            }
        }

        public void AddFile(string fullPath)
        {
            _Project.AddFile(fullPath);
        }

        public string[] AllFiles
        {
            get 
            {
                List<string> arr = new List<string>();
                foreach (VCFile f in _Project.Files)
                    arr.Add(f.FullPath);
                return arr.ToArray();
            }
        }

        public string[] ReferencedProjectFullPaths
        {
            get 
            {
                List<string> arr = new List<string>();
                // Walks every build dependency entry in the solution and skips entries without a
                // project. The entry whose project file name equals _ProjectFile exactly supplies
                // the file names of the projects it requires.
                BuildDependencies prjDeps = _Solution.SolutionBuild.BuildDependencies;
                foreach (BuildDependency bd in prjDeps)
                    if (bd.Project != null && bd.Project.FileName == _ProjectFile)
                    {
                        foreach (Project prj in (object[])bd.RequiredProjects)
                            arr.Add(prj.FileName);
                    }
                return arr.ToArray();
            }
        }

        public object Object
        {
            get
            {
                return (Project)_Project.Object;
            }
        }

        public IProjectFolder CreateVirtualFolder(string name, string filter)
        {
            VCFilter fld = (VCFilter)_Project.AddFilter(name);
            if (filter != null)
                fld.Filter = filter;
            return new Folder(fld);
        }
    }
}
