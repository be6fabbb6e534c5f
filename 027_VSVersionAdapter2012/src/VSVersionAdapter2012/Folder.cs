/*
 * Wraps a VCFilter, a virtual folder in a C++ project, as an IProjectFolder so callers can list,
 * add and remove its subfolders and files. Each listing builds fresh Folder and ProjectFile
 * wrappers around the live engine objects, so results show the filter as it is at the time of the
 * call and nothing is cached. The add methods first reuse an existing child with the same name,
 * unless the folder was marked as created empty, and otherwise add a new child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VSVersionAdapter;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter2012
{
    class Folder : IProjectFolder
    {
        /// <summary>
        /// When createdEmptyFolder is true, AddFolder and AddFile skip the lookup for an existing
        /// item and always add a new one.
        /// </summary>
        public Folder(VCFilter filter, bool createdEmptyFolder = false)
        {
            _Filter = filter;
            _CreatedEmptyFolder = createdEmptyFolder;
        }

        public IProjectFolder[] Subfolders
        {
            get 
            {
                List<IProjectFolder> subfolders = new List<IProjectFolder>(); 

                // Child filters are wrapped with the default flag, so their own add methods do
                // look for existing items first.
                foreach (VCFilter item in _Filter.Filters as IVCCollection)
                    subfolders.Add(new Folder(item));

                return subfolders.ToArray();
            }
        }

        public IProjectFolder AddFolder(string name, string filter)
        {
            if (!_CreatedEmptyFolder)
            {
                try
                {
                    // If the lookup throws, for instance when no child has that name, the
                    // exception is swallowed and the name is treated as not found.
                    VCFilter f_ = (_Filter.Filters as IVCCollection).Item(name) as VCFilter;
                    if (f_ != null)
                        return new Folder(f_);
                }
                catch
                {
                }
            }

            VCFilter f = (VCFilter)_Filter.AddFilter(name);
            // A null filter leaves the new filter's extension pattern at its default.
            if (filter != null)
                f.Filter = filter;
            return new Folder(f);
        }

        public IProjectFile[] Files
        {
            get
            {
                List<IProjectFile> subfolders = new List<IProjectFile>();

                foreach (VCFile item in _Filter.Files as IVCCollection)
                    subfolders.Add(new ProjectFile(item));

                return subfolders.ToArray();
            }
        }

        public IProjectFile AddFile(string relativePath)
        {
            if (!_CreatedEmptyFolder)
            {
                try
                {
                    // Only the file name is matched, so adding "src/a.cpp" returns an existing
                    // entry named "a.cpp" instead of adding another.
                    VCFile existingFile = (_Filter.Files as IVCCollection).Item(System.IO.Path.GetFileName(relativePath)) as VCFile;
                    if (existingFile != null)
                        return new ProjectFile(existingFile);
                }
                catch
                {
                }
            }

            return new ProjectFile((VCFile)_Filter.AddFile(relativePath));
        }



        public bool RemoveFileByName(string relativePath)
        {
            List<VCFile> filesToRemove = new List<VCFile>();
            // Matches are collected first and removed in a second loop, so the collection is never
            // changed while it is being enumerated. The comparison ignores case, so "A.cpp" and
            // "a.cpp" both match "a.cpp".
            foreach(VCFile file in _Filter.Files as IVCCollection)
            {
                if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, relativePath) == 0)
                    filesToRemove.Add(file);
            }
            foreach(VCFile file in filesToRemove)
                _Filter.RemoveFile(file);
            return filesToRemove.Count > 0;
        }

        public string Name
        {
            get { return _Filter.Name; }
        }

        public string Filter
        {
            get { return _Filter.Filter; }
        }

        public void RemoveAllFiles()
        {
            List<VCFile> filesToRemove = new List<VCFile>();
            foreach (VCFile file in _Filter.Files as IVCCollection)
                filesToRemove.Add(file);
            foreach (VCFile file in filesToRemove)
                _Filter.RemoveFile(file);
        }

        public void RemoveSelf()
        {
            _Filter.Remove();
        }

        public void RemoveSubfolderByName(string subfolder)
        {
            // The name comparison here is case-sensitive and stops after the first match.
            foreach(VCFilter f in _Filter.Filters as IVCCollection)
                if (f.Name == subfolder)
                {
                    f.Remove();
                    break;
                }
        }

        VCFilter _Filter;
        private readonly bool _CreatedEmptyFolder;
    }
}
