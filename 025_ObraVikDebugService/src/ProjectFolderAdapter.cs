/*
 * Wraps one Visual C++ project filter (a folder in the project tree) behind IProjectFolder, giving
 * access to its subfolders and files. Listing properties build new adapters on each read, and
 * child adapters are always created with fromPropSheet false. AddFolder and AddFile first try to
 * return an existing item of the same name unless fromPropSheet is set, in which case they always
 * add. The removal methods collect matches first and delete afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using VSVersionAdapter;

class ProjectFolderAdapter : IProjectFolder
{
    private VCFilter source;
    /// <summary>
    /// When true, the Add methods skip the lookup for an existing item and always create a new one.
    /// </summary>
    private readonly bool fromPropSheet;

    public ProjectFolderAdapter(VCFilter source, bool fromPropSheet = false)
    {
        this.source = source;
        this.fromPropSheet = fromPropSheet;
    }

    public IProjectFolder[] SubFolders
    {
        get
        {
            List<IProjectFolder> res = new List<IProjectFolder>();

            foreach (VCFilter f in (IVCCollection)source.Filters)
                res.Add(new ProjectFolderAdapter(f));

            return res.ToArray();
        }
    }

    public IProjectFolder AddFolder(string name, string filter)
    {
        // Any exception from the name lookup is swallowed, so a failed lookup falls through to
        // adding a new filter.
        if (!fromPropSheet)
            try
            {
                VCFilter existing = ((IVCCollection)source.Filters).Item(name) as VCFilter;
                if (existing != null)
                    return new ProjectFolderAdapter(existing, false);
            }
            catch
            {
            }


        VCFilter newFilter = (VCFilter)source.AddFilter(name);
        // A null filter leaves the new folder's default filter in place.
        if (filter != null)
            newFilter.Filter = filter;

        return new ProjectFolderAdapter(newFilter, false);
    }

    public IProjectFile[] Files
    {
        get
        {
            List<IProjectFile> res = new List<IProjectFile>();

            foreach (VCFile f in (IVCCollection)source.Files)
                res.Add(new ProjectFileAdapter(f));

            return res.ToArray();
        }
    }

    public IProjectFile AddFile(string path)
    {
        if (!fromPropSheet)
            try
            {
                // The lookup uses only the file name, so adding "src\a.cpp" returns an existing
                // "a.cpp" even if it lives elsewhere.
                VCFile existing = ((IVCCollection)source.Files).Item(System.IO.Path.GetFileName(path)) as VCFile;
                if (existing != null)
                    return new ProjectFileAdapter(existing);
            }
            catch
            {
            }

        return new ProjectFileAdapter((VCFile)source.AddFile(path));
    }

    public bool RemoveFileByName(string name)
    {
        // Files are collected before removal so the collection is not changed while it is being
        // enumerated.
        List<VCFile> toRemove = new List<VCFile>();

        foreach (VCFile f in (IVCCollection)source.Files)
            if (StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, name) == 0)
                toRemove.Add(f);

        foreach (VCFile f in toRemove)
            source.RemoveFile(f);

        // True if at least one file was removed.
        return toRemove.Count > 0;
    }

    public string Name { get { return source.Name; } }

    public string Filter { get { return source.Filter; } }

    public void RemoveAllFiles()
    {
        List<VCFile> toRemove = new List<VCFile>();

        foreach (VCFile f in (IVCCollection)source.Files)
            toRemove.Add(f);

        foreach (VCFile f in toRemove)
            source.RemoveFile(f);
    }

    public void RemoveSelf()
    {
        source.Remove();
    }

    public void RemoveSubfolderByName(string name)
    {
        // Names are compared case-sensitively, and only the first matching subfolder is removed;
        // the break also stops enumerating a collection that Remove has just changed.
        foreach (VCFilter f in (IVCCollection)source.Filters)
            if (f.Name == name)
            {
                f.Remove();
                break;
            }
    }
}
