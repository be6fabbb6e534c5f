/*
 * Two helpers each write a single build file into the project directory from the target type and
 * project-relative source paths, with backslashes turned into forward slashes. CMakeProject writes
 * CMakeLists.txt; QMakeProject writes <name>.pro and splits headers from sources by extension.
 * File.WriteAllText replaces any existing file of the same name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build.QMake;

namespace ObraVik.Wizard.Linux
{
    /// <summary>
    /// Writes the build file of a new project whose build system is not make (CMakeLists.txt, a qmake .pro file).
    /// </summary>
    internal interface IObraVikProjectHelper
    {
        void GenerateBuildFiles(string projectDirectory, string projectName, ProjectTargetType targetType, IEnumerable<string> sourceFiles);
    }

    internal class CMakeProject : IObraVikProjectHelper
    {
        /// <summary>
        /// The cmake that builds the project; null for the one in PATH.
        /// </summary>
        public readonly string CMakeCommand;

        public CMakeProject(string cmakeCommand)
        {
            CMakeCommand = cmakeCommand;
        }

        public void GenerateBuildFiles(string projectDirectory, string projectName, ProjectTargetType targetType, IEnumerable<string> sourceFiles)
        {
            string target;
            // Worked example: StaticLibrary, project "demo" and source "src\main.cpp" give
            // "add_library(demo STATIC src/main.cpp)". Any other type becomes an executable.
            switch (targetType)
            {
                case ProjectTargetType.StaticLibrary: target = "add_library({0} STATIC {1})"; break;
                case ProjectTargetType.SharedLibrary: target = "add_library({0} SHARED {1})"; break;
                default: target = "add_executable({0} {1})"; break;
            }
            File.WriteAllText(Path.Combine(projectDirectory, "CMakeLists.txt"),
                "cmake_minimum_required(VERSION 2.8)\n" +
                string.Format("project({0})\n", projectName) +
                string.Format(target, projectName, string.Join(" ", sourceFiles.Select(f => f.Replace('\\', '/')))) + "\n");
        }
    }

    internal class QMakeProject : IObraVikProjectHelper
    {
        /// <summary>
        /// The Qt configuration of the template (e.g. "console", "widgets"); null for none.
        /// </summary>
        public readonly string Variant;

        public QMakeProject(string variant)
        {
            Variant = variant;
        }

        public QMakeProject(QtConfigurationSettings settings)
        {
            // The enum name of the Qt version, lowercased, becomes the CONFIG value; null settings
            // add no CONFIG line.
            Variant = settings == null ? null : settings.QtVersion.ToString().ToLowerInvariant();
        }

        public void GenerateBuildFiles(string projectDirectory, string projectName, ProjectTargetType targetType, IEnumerable<string> sourceFiles)
        {
            // Every type except Executable becomes "lib"; only StaticLibrary adds staticlib, so
            // shared libraries are a plain lib.
            var lines = new List<string> { "TEMPLATE = " + (targetType == ProjectTargetType.Executable ? "app" : "lib"), "TARGET = " + projectName };
            if (targetType == ProjectTargetType.StaticLibrary)
                lines.Add("CONFIG += staticlib");
            if (!string.IsNullOrEmpty(Variant))
                lines.Add("CONFIG += " + Variant);
            var files = sourceFiles.Select(f => f.Replace('\\', '/')).ToList();
            // A file counts as a header when its extension, dot included, is in the header list,
            // compared case-sensitively. The SOURCES and HEADERS lines are written even when
            // empty.
            lines.Add("SOURCES += " + string.Join(" ", files.Where(f => !SourceTreeHeaders.Contains(Path.GetExtension(f)))));
            lines.Add("HEADERS += " + string.Join(" ", files.Where(f => SourceTreeHeaders.Contains(Path.GetExtension(f)))));
            File.WriteAllText(Path.Combine(projectDirectory, projectName + ".pro"), string.Join("\n", lines) + "\n");
        }

        static readonly string[] SourceTreeHeaders = Pages.SourceTreeScanner.DefaultHeaderExtensions;
    }
}
