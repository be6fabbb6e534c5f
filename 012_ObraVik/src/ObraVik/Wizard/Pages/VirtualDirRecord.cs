using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObraVik.Wizard.Pages
{
    /// <summary>
    /// A folder of source and header files to add to a project, with its subfolders (ShortName is the folder's
    /// name in the project).
    /// </summary>
    public class VirtualDirRecord
    {
        public class FileRecord
        {
            public string FSPath;

            public override string ToString()
            {
                return FSPath;
            }
        }

        public string ShortName;
        public List<FileRecord> SourceFiles = new List<FileRecord>();
        public List<FileRecord> HeaderFiles = new List<FileRecord>();
        public List<VirtualDirRecord> Subdirs = new List<VirtualDirRecord>();

        public int CountFilesRecursively()
        {
            return SourceFiles.Count + HeaderFiles.Count + Subdirs.Sum(d => d.CountFilesRecursively());
        }

        /// <summary>
        /// Every source and header file of the folder and its subfolders.
        /// </summary>
        public IEnumerable<FileRecord> AllFiles()
        {
            return SourceFiles.Concat(HeaderFiles).Concat(Subdirs.SelectMany(d => d.AllFiles()));
        }

        /// <summary>
        /// Every file of the folder tree for a fast import into a project file, each in the virtual folder of its
        /// subfolder under folder ("" for the root; the tree's own name is not a folder).
        /// </summary>
        public void BuildListOfAllFilesRecursively(List<ProjectImportBuilder.Instruction> list, string folder)
        {
            list.AddRange(SourceFiles.Select(f => new ProjectImportBuilder.Instruction { FullPath = f.FSPath, VirtualFolder = folder }));
            list.AddRange(HeaderFiles.Select(f => new ProjectImportBuilder.Instruction { FullPath = f.FSPath, VirtualFolder = folder, IsHeader = true }));
            foreach (var dir in Subdirs)
                dir.BuildListOfAllFilesRecursively(list, folder == "" ? dir.ShortName : folder + "\\" + dir.ShortName);
        }
    }

    /// <summary>
    /// Finds the source and header files of a folder tree for importing them into a project.
    /// </summary>
    public static class SourceTreeScanner
    {
        public static readonly string[] DefaultSourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".s", ".S" };
        public static readonly string[] DefaultHeaderExtensions = { ".h", ".hpp", ".hh", ".hxx", ".inl" };

        /// <summary>
        /// The files of the folder by extension (the default lists when null), with the subfolders that hold any;
        /// hidden files and folders (names starting with a dot) are skipped unless includeHidden is set, and build
        /// output folders (Debug, Release) unless includeBuildOutput is set.
        /// </summary>
        public static VirtualDirRecord ScanDirectory(string directory, bool includeHidden, string[] sourceExtensions, string[] headerExtensions, bool includeBuildOutput)
        {
            var sources = new HashSet<string>(sourceExtensions ?? DefaultSourceExtensions);
            var headers = new HashSet<string>(headerExtensions ?? DefaultHeaderExtensions, StringComparer.InvariantCultureIgnoreCase);
            var record = new VirtualDirRecord { ShortName = Path.GetFileName(directory.TrimEnd('/', '\\')) };
            foreach (var file in Directory.GetFiles(directory).OrderBy(f => f, StringComparer.InvariantCulture))
            {
                if (!includeHidden && Path.GetFileName(file).StartsWith("."))
                    continue;
                string ext = Path.GetExtension(file);
                if (sources.Contains(ext) || sources.Contains(ext.ToLowerInvariant()))
                    record.SourceFiles.Add(new VirtualDirRecord.FileRecord { FSPath = file });
                else if (headers.Contains(ext))
                    record.HeaderFiles.Add(new VirtualDirRecord.FileRecord { FSPath = file });
            }
            foreach (var dir in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.InvariantCulture))
            {
                string name = Path.GetFileName(dir);
                if (!includeHidden && name.StartsWith("."))
                    continue;
                if (!includeBuildOutput && (name.Equals("Debug", StringComparison.InvariantCultureIgnoreCase) || name.Equals("Release", StringComparison.InvariantCultureIgnoreCase)))
                    continue;
                var sub = ScanDirectory(dir, includeHidden, sourceExtensions, headerExtensions, includeBuildOutput);
                if (sub.CountFilesRecursively() > 0)
                    record.Subdirs.Add(sub);
            }
            return record;
        }
    }
}
