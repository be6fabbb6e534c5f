/*
 * Holds one configuration's default compiler flags, per-file argument overrides, dependency lists
 * and settings in fields for XML serialization. XmlIgnore keeps ProviderSpecificTag and
 * ProjectPath out of the serialized form.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace GalleRio.CppEngine
{
    [Obfuscation(Exclude = true)]
    public class CodeSenseProfile
    {
		public class PerFileConfiguration
        {
            public string FilePathRelativeToProject;
            public string[] CompilerArgumentsOverride;
        }

        public string ConfigurationAndPlatform;
        public List<string> DefaultCFLAGS;
        public List<string> DefaultCXXFLAGS;
        public PerFileConfiguration[] PerFileConfigurations;
        public DateTime Timestamp;

        public string[] DependenciesRelativeToProject;
        public string[] ExternalSourceSetFiles;

        [XmlIgnore]
        public string ProviderSpecificTag;
        public string[] SystemTUDirectoryPrefixes;

        /// <summary>
        /// Copies the struct value of Default at construction. This gives HideErrorsInSystemHeaders
        /// true and, unless Default was changed, a null DiscoverySettings.
        /// </summary>
        public PerProjectCodeSenseSettings Settings = PerProjectCodeSenseSettings.Default;

		[XmlIgnore]
		public string ProjectPath;
		public bool AttachToMSBuildProperties;
    }
}
