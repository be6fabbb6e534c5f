using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVik.MSBuild;

namespace Dravidor.Build.Tasks
{
    public class GetAllIntelliSenseDirectories: Task
    {
        /// <summary>
        /// Gets or sets the source items whose include directories are collected.
        /// </summary>
        [Required]
        public ITaskItem[] SourcesWithRawPaths
        {
            get; set;
        }

        /// <summary>
        /// Gets the distinct include directories collected from all sources.
        /// </summary>
        [Output]
        public ITaskItem[] AnnotatedDirectories
        {
            get; set;
        }
        [Required]
        public string ObraVikSettingsFile
        {
            get;
            set;
        }

        /// <summary>
        /// This collects the distinct include directories from all sources. The settings file is
        /// opened while items are created and is disposed afterwards.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                //We use this dictionary to prevent adding duplicates if the build contains
                //sources from several projects.
                var dict = new Dictionary<string, bool>();

                // We need to go through all the include directories for each item in the project and add
                // them to the dictionary. The aggregated dictionary then helps us prevent adding duplicates.
                foreach (var src in SourcesWithRawPaths)
                {
                    // Metadata is split on ';' and empty entries are dropped, so trailing or
                    // doubled separators add nothing. An item with no such metadata contributes no
                    // directories.
                    var includeDirectories = src.GetMetadata("AdditionalIncludeDirectories").Split(';');
                    foreach (var dir in includeDirectories)
                        if (dir != "")
                            dict[dir] = false;
                }

                var list = new List<ITaskItem>();

                // setting up the BuildHelper object for ObraVik
                using (var bh = new BuildHelper(ObraVikSettingsFile))
                {
                    // Keys keep the order in which they were first seen, and matching is exact and
                    // case-sensitive. Two spellings of the same folder therefore give two items.
                    foreach(var kv  in dict)
                    {
                        var taskItem = new TaskItem(kv.Key);
                        
                        list.Add(taskItem);
                    }
                }

                // The output is set only when collection succeeds. On failure it keeps its earlier
                // value and the task returns false.
                AnnotatedDirectories = list.ToArray();
                return true;
            }
            catch (Exception ex)
            {
                // This logs the full exception chain before reporting the error, so nested
                // reflection failures stay visible in the build log.
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }

    }
}
