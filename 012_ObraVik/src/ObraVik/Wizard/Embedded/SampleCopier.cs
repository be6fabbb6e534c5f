using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObraVik.TestEngine;
using VSVersionAdapter;

namespace ObraVik.Wizard.Embedded
{
    /// <summary>
    /// Copies a sample's folder into a new project: text files with their $$variables$$ expanded (the sample's
    /// parameters first), binary ones and those of samples copied as is unchanged, ignored ones not at all; C
    /// sources become C++ ones unless DoCopyC or doNotUpgradeCtoCppHeaders is set. The copies go into the
    /// project's source and header folders, subfolders as folders of their own.
    /// </summary>
    class SampleCopier
    {
        readonly Dictionary<string, string> _Variables, _Parameters;
        readonly Dictionary<string, bool> _BinaryFiles, _IgnoredFiles;
        readonly string _SourceDirectory, _TargetDirectory;
        readonly List<KeyValuePair<IProjectFolder, IProjectFolder>> _CreatedFolders = new List<KeyValuePair<IProjectFolder, IProjectFolder>>();

        public bool DoCopyC;
        public bool doNotUpgradeCtoCppHeaders;
        /// <summary>
        /// The test platform of the project's test framework; its sources are kept in the project too.
        /// </summary>
        public TestFrameworkDefinition.TestPlatform testType;
        public bool AllFilesCopiedAsIs;

        public SampleCopier(Dictionary<string, string> variables, Dictionary<string, string> parameters, Dictionary<string, bool> binaryFiles, Dictionary<string, bool> ignoredFiles, string sourceDirectory, string targetDirectory)
        {
            _Variables = variables;
            _Parameters = parameters;
            _BinaryFiles = binaryFiles;
            _IgnoredFiles = ignoredFiles;
            _SourceDirectory = sourceDirectory;
            _TargetDirectory = targetDirectory;
        }

        /// <summary>
        /// Copies the sample's subfolder (relative to its folder, "" for all of it).
        /// </summary>
        public void CopyDir(IProjectFolder sources, IProjectFolder headers, string relativeDir)
        {
            string source = Path.Combine(_SourceDirectory, relativeDir);
            string target = Path.Combine(_TargetDirectory, relativeDir);
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                if (_IgnoredFiles.ContainsKey(file))
                    continue;
                string name = Path.GetFileName(file);
                bool upgrade = !DoCopyC && !doNotUpgradeCtoCppHeaders && Path.GetExtension(name) == ".c";
                if (upgrade)
                    name = Path.ChangeExtension(name, ".cpp");
                string targetFile = Path.Combine(target, name);
                if (AllFilesCopiedAsIs || _BinaryFiles.ContainsKey(file))
                    File.Copy(file, targetFile, true);
                else
                    File.WriteAllText(targetFile, VariableHelper.ExpandVariables(File.ReadAllText(file), _Parameters, _Variables));

                string relative = Path.Combine(relativeDir, name);
                string ext = Path.GetExtension(name).ToLowerInvariant();
                if (ext == ".h" || ext == ".hpp")
                    headers.AddFile(relative);
                else if (MakefileGenerator.SourceExtensions.Contains(Path.GetExtension(name)))
                    sources.AddFile(relative);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                string name = Path.GetFileName(dir);
                var subSources = sources.AddFolder(name, null);
                var subHeaders = headers == sources ? subSources : headers.AddFolder(name, null);
                _CreatedFolders.Add(new KeyValuePair<IProjectFolder, IProjectFolder>(sources, subSources));
                if (subHeaders != subSources)
                    _CreatedFolders.Add(new KeyValuePair<IProjectFolder, IProjectFolder>(headers, subHeaders));
                CopyDir(subSources, subHeaders, Path.Combine(relativeDir, name));
            }
        }

        /// <summary>
        /// Removes the folders that the copy made and that hold no file (innermost first).
        /// </summary>
        public void CleanupPseudofolders()
        {
            for (int i = _CreatedFolders.Count - 1; i >= 0; i--)
            {
                var folder = _CreatedFolders[i].Value;
                if ((folder.Files == null || folder.Files.Length == 0) && (folder.Subfolders == null || folder.Subfolders.Length == 0))
                    _CreatedFolders[i].Key.RemoveSubfolderByName(folder.Name);
            }
        }
    }
}
