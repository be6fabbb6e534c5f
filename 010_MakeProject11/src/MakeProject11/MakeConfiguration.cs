/*
 * Wraps one Visual C++ project configuration so callers can read and edit its NMake tool settings
 * through IMakeConfiguration. Each property reads or writes the VCConfiguration or the VCNMakeTool
 * taken from it at construction, so changes go straight into the project model with no local copy.
 * Setters turn null into an empty string before writing.
 */
using MakeProjectWrapper;
using Microsoft.VisualStudio.VCProjectEngine;

namespace MakeProject11
{
    class MakeConfiguration : IMakeConfiguration
    {
        VCConfiguration _Configuration;
        VCNMakeTool _Tool;

        public MakeConfiguration(VCConfiguration cfg)
        {
            _Configuration = cfg;
            // The tool is looked up once by name and cast. Every command-line property below goes
            // through this cached reference.
            _Tool = (VCNMakeTool)cfg.Tools.Item("VCNMakeTool");
        }

        /// <summary>
        /// Seeds a new configuration from an existing one. The six tool settings are read from
        /// baseConfig and written through this class's setters, so null values arrive as empty
        /// strings. The name is left as the engine set it.
        /// </summary>
        public MakeConfiguration(VCConfiguration cfg, IMakeConfiguration baseConfig)
            : this(cfg)
        {
            BuildCommand = baseConfig.BuildCommand;
            RebuildCommandLine = baseConfig.RebuildCommandLine;
            CleanCommand = baseConfig.CleanCommand;
            MainExecutable = baseConfig.MainExecutable;
            IncludePaths = baseConfig.IncludePaths;
            PreprocessorDefinitions = baseConfig.PreprocessorDefinitions;
        }

        /// <summary>
        /// Removes the configuration from its owning project, then clears the reference, so any
        /// later property access on this wrapper fails.
        /// </summary>
        public void Remove()
        {
            (_Configuration.project as VCProject).RemoveConfiguration(_Configuration);
            _Configuration = null;
        }

        public string Name
        {
            get
            {
                return _Configuration.ConfigurationName;
            }
            set
            {
                if (value == null)
                    value = "";
                _Configuration.ConfigurationName=value;
            }
        }

        /// <summary>
        /// Unlike Name, this is the engine's full name, which joins the configuration name with its
        /// platform, for example Debug|Win32 rather than Debug.
        /// </summary>
        public string NameIncludingPlatform
        {
            get
            {
                return _Configuration.Name;
            }
            set
            {
                if (value == null)
                    value = "";
                _Configuration.Name = value;
            }
        }

        public string BuildCommand
        {
            get
            {
                return _Tool.BuildCommandLine;
            }
            set
            {
                if (value == null)
                    value = "";
                _Tool.BuildCommandLine = value;
            }
        }

        public string CleanCommand
        {
            get
            {
                return _Tool.CleanCommandLine;
            }
            set
            {
                if (value == null)
                    value = "";
                _Tool.CleanCommandLine = value;
            }
        }

        public string MainExecutable 
        {
            get
            {
                return _Tool.Output;
            }
            set
            {
                if(value==null)
                    value="";
                _Tool.Output = value;
            }
        }

        public string RebuildCommandLine
        {
            get
            {
                return _Tool.ReBuildCommandLine;
            }
            set
            {
                if(value==null)
                    value="";
                _Tool.ReBuildCommandLine = value;
            }
        }

        public string IncludePaths
        {
            get
            {
                return _Tool.IncludeSearchPath;
            }
            set
            {
                if(value==null)
                    value="";
                _Tool.IncludeSearchPath = value;
            }
        }

        public string PreprocessorDefinitions
        {
            get
            {
                return _Tool.PreprocessorDefinitions;
            }
            set
            {
                if(value==null)
                    value="";
                _Tool.PreprocessorDefinitions = value;
            }
        }
    }
}
