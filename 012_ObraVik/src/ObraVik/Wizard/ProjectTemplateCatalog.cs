using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using ObraVik.Backend;
using ObraVik.Wizard.Pages;

namespace ObraVik.Wizard
{
    /// <summary>
    /// The templates of new projects that ship with ObraVik: the folder ProjectTemplates beside it holds a folder
    /// per kind of project (GCC: programs and libraries built by GCC on Linux or Windows; Android), and in it a
    /// folder per template with its template.xml and its files.
    /// </summary>
    public static class ProjectTemplateCatalog
    {
        public const string NameVariable = "$$PROJECTNAMEBASE$$";

        public static string TemplateDirectory => ResourceUtils.GetPluginFile("ProjectTemplates");

        /// <summary>
        /// The templates of a kind of project, by name.
        /// </summary>
        public static List<ProjectTemplate> LoadTemplates(string kind)
        {
            var result = new List<ProjectTemplate>();
            string dir = Path.Combine(TemplateDirectory, kind);
            if (!Directory.Exists(dir))
                return result;
            foreach (var templateDir in Directory.GetDirectories(dir))
            {
                string file = Path.Combine(templateDir, "template.xml");
                if (!File.Exists(file))
                    continue;
                var template = XmlTools.LoadObject<ProjectTemplate>(file);
                template.DirectoryName = templateDir;
                result.Add(template);
            }
            return result.OrderBy(t => t.Name, StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Copies the files of a template into the project's folder (all but template.xml), replacing the
        /// $$PROJECTNAMEBASE$$ variable in their names and texts with the project's name. Returns the files written.
        /// </summary>
        public static VirtualDirRecord ExtractTemplate(ProjectTemplate template, string projectDirectory, string projectName)
        {
            CopyDirectory(template.DirectoryName, projectDirectory, projectName, true);
            var written = new VirtualDirRecord { ShortName = Path.GetFileName(projectDirectory) };
            foreach (var file in Directory.GetFiles(template.DirectoryName, "*", SearchOption.AllDirectories))
            {
                string relative = FileInfoHelper.CreatePseudoRelativeName(template.DirectoryName, file, false).Replace(NameVariable, projectName);
                if (relative == "template.xml")
                    continue;
                var record = new VirtualDirRecord.FileRecord { FSPath = Path.Combine(projectDirectory, relative) };
                if (SourceTreeScanner.DefaultHeaderExtensions.Contains(Path.GetExtension(relative)))
                    written.HeaderFiles.Add(record);
                else
                    written.SourceFiles.Add(record);
            }
            return written;
        }

        static void CopyDirectory(string source, string target, string projectName, bool isRoot)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                if (isRoot && Path.GetFileName(file) == "template.xml")
                    continue;
                string text = File.ReadAllText(file).Replace(NameVariable, projectName);
                File.WriteAllText(Path.Combine(target, Path.GetFileName(file).Replace(NameVariable, projectName)), text);
            }
            foreach (var dir in Directory.GetDirectories(source))
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir).Replace(NameVariable, projectName)), projectName, false);
        }
    }
}
