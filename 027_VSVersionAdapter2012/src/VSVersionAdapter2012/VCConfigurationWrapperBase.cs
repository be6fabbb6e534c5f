/*
 * Base wrapper around a VCConfiguration, shared by the makefile and MSBuild configuration
 * wrappers. It handles naming, the output directory, checking and changing the configuration type,
 * macro expansion and ruleset property lookup. The conversion methods change the configuration
 * type in place and return a new wrapper of the matching kind, and each subclass overrides the
 * method for its own kind to return itself.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using VSVersionAdapter;

namespace VSVersionAdapter2012
{
    class VCConfigurationWrapperBase : IVCConfiguration
    {
        protected VCConfigurationWrapperBase(VCConfiguration cfg)
        {
            _Configuration = cfg;
        }

        /// <summary>
        /// The stored configuration is cleared after it is removed from its project, so any later
        /// member call on this wrapper throws NullReferenceException.
        /// </summary>
        public void Remove()
        {
            (_Configuration.project as VCProject).RemoveConfiguration(_Configuration);
            _Configuration = null;
        }

        /// <summary>
        /// Name is the bare configuration name, and NameIncludingPlatform is the engine's combined
        /// name; both setters store null as an empty string.
        /// </summary>
        public string Name
        {
            get { return _Configuration.ConfigurationName; }
            set { if (value == null) value = ""; _Configuration.ConfigurationName = value; }
        }

        public string NameIncludingPlatform
        {
            get { return _Configuration.Name; }
            set { if (value == null) value = ""; _Configuration.Name = value; }
        }

        public bool IsMakefileConfiguration
        {
            get { return _Configuration.ConfigurationType == ConfigurationTypes.typeUnknown; }
        }

        public string OutputDirectoryName
        {
            get
            {
                return _Configuration.OutputDirectory;
            }
            set
            {
                _Configuration.OutputDirectory = value;
            }
        }


        /// <summary>
        /// An unknown configuration type is what marks a makefile configuration here; the existing
        /// configuration is retyped in place, not copied.
        /// </summary>
        public virtual IMakeConfiguration ConvertToMakefileConfiguration()
        {
            _Configuration.ConfigurationType = ConfigurationTypes.typeUnknown;
            return new MakeConfiguration(_Configuration);
        }


        public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
        {
            _Configuration.ConfigurationType = ConfigurationTypes.typeApplication;
            return new MSBuildConfigurationWrapper(_Configuration);
        }

        /// <summary>
        /// Empties the include, reference and library directories on the configuration's platform
        /// object.
        /// </summary>
        public void DisableDefaultIncludeDirs()
        {
            VCPlatform pf = (VCPlatform)_Configuration.Platform;
            pf.IncludeDirectories = "";
            pf.ReferenceDirectories = "";
            pf.LibraryDirectories = "";
        }

        /// <summary>
        /// Fixed text that begins with a space; the $(Configuration) and $(Platform) macros are
        /// left unexpanded in the returned string.
        /// </summary>
        public string PlatformAndConfigSuffix
        {
            get { return " \"/config:$(Configuration)\" \"/platform:$(Platform)\""; }
        }

        public string ExpandMacros(string expr)
        {
            return _Configuration.Evaluate(expr);
        }

        /// <summary>
        /// Throws ArgumentException when the lookup does not yield rule property storage; otherwise
        /// returns the property's evaluated value.
        /// </summary>
        public string GetCustomPropertyValue(string rulesetName, string propertyName)
        {
            IVCRulePropertyStorage ruleStorage = _Configuration.Rules.Item(rulesetName) as IVCRulePropertyStorage;
            if (ruleStorage == null)
                throw new ArgumentException("Invalid ruleset name: " + rulesetName);
            return ruleStorage.GetEvaluatedPropertyValue(propertyName);
        }

        VCConfiguration _Configuration;
    }
}
