using System;
using System.IO;
using BSPEngine;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.VSSpecific;
using VSVersionAdapter;

namespace ObraVik.BuildSystem.VC
{
    /// <summary>
    /// The steps of a build that a one-way transform of a property page customizes.
    /// </summary>
    public enum BuildCustomizationStage { LinkerSettings, InstrumentedFuncts }

    /// <summary>
    /// The frameworks that a configuration's board profile references.
    /// </summary>
    public class FrameworkReferenceList
    {
        public string[] FrameworkIDs;
    }

    /// <summary>
    /// A configuration of a Visual Studio C++ project together with its ObraVik settings (FullProperties): the
    /// configuration that the property pages of MSBuild-based projects edit.
    /// </summary>
    public class VCIDEConfiguration : IVCConfiguration2
    {
        readonly IVCConfiguration _Configuration;
        public readonly ObraVikProjectSettings2 FullProperties;

        public VCIDEConfiguration(IVCConfiguration configuration, ObraVikProjectSettings2 fullProperties)
        {
            _Configuration = configuration;
            FullProperties = fullProperties;
        }

        /// <summary>
        /// The board profile file that the embedded project settings name, beside the settings file.
        /// </summary>
        internal string EmbeddedProfilePath
        {
            get
            {
                string file = (FullProperties?.Project as EmbeddedProjectSubsystemSettings)?.EmbeddedProfileFile;
                if (file == null || FullProperties.SavedFileName == null)
                    return null;
                return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FullProperties.SavedFileName)), file);
            }
        }

        /// <summary>
        /// The frameworks of the board profile; null when the configuration has none.
        /// </summary>
        public FrameworkReferenceList ProfilingFramework
        {
            get
            {
                string path = EmbeddedProfilePath;
                if (path == null || !File.Exists(path))
                    return null;
                return new FrameworkReferenceList { FrameworkIDs = XmlTools.LoadObject<EmbeddedProfile>(path).ReferencedFrameworks };
            }
        }

        public string Name { get => _Configuration.Name; set => _Configuration.Name = value; }
        public string PlatformName => _Configuration.PlatformName;
        public string NameIncludingPlatform { get => _Configuration.NameIncludingPlatform; set => _Configuration.NameIncludingPlatform = value; }
        public string PlatformAndConfigSuffix => _Configuration.PlatformAndConfigSuffix;
        public string OutputDirectoryName { get => _Configuration.OutputDirectoryName; set => _Configuration.OutputDirectoryName = value; }
        public bool IsMakefileConfiguration => _Configuration.IsMakefileConfiguration;
        public void Remove() => _Configuration.Remove();
        public IMakeConfiguration ConvertToMakefileConfiguration() => _Configuration.ConvertToMakefileConfiguration();
        public IMSBuildConfiguration ConvertToMSBuildConfiguration() => _Configuration.ConvertToMSBuildConfiguration();
        public void DisableDefaultIncludeDirs() => _Configuration.DisableDefaultIncludeDirs();
        public string ExpandMacros(string expr) => _Configuration.ExpandMacros(expr);
        public string GetCustomPropertyValue(string rulesetName, string propertyName, bool expandVariables = true) => _Configuration.GetCustomPropertyValue(rulesetName, propertyName, expandVariables);
        public void SetCustomPropertyValue(string rulesetName, string propertyName, string value) => _Configuration.SetCustomPropertyValue(rulesetName, propertyName, value);
        public IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets) => _Configuration.BuildDesignTimeTargets(targets);
        public bool TryRegisterPropertyChangeHandler(EventHandler handler) => _Configuration.TryRegisterPropertyChangeHandler(handler);
    }

    public static class VCProjectHelpers
    {
        public const string ProfilerFrameworkID = "com.dravidor.embedded.semihosting_and_profiler";

        /// <summary>
        /// Adds the profiler framework to the frameworks of the configuration's board profile.
        /// </summary>
        public static void AddProfilerFramework(ProjectContext context, VCIDEConfiguration configuration)
        {
            string path = configuration.EmbeddedProfilePath;
            if (path == null || !File.Exists(path))
                throw new Exception("The configuration has no board profile to add the profiler framework to");
            var profile = XmlTools.LoadObject<EmbeddedProfile>(path);
            if (Array.IndexOf(profile.ReferencedFrameworks ?? new string[0], ProfilerFrameworkID) == -1)
            {
                profile.ReferencedFrameworks = LoadedBSP.Combine(profile.ReferencedFrameworks, new[] { ProfilerFrameworkID });
                XmlTools.SaveObject(profile, path);
            }
        }

        /// <summary>
        /// Writes the configuration's settings back to their file and, when saveProject is set, saves the project
        /// that a transform changed.
        /// </summary>
        public static void SaveSubsystemSettings(IVCProject2 project, VCIDEConfiguration configuration, bool saveProject)
        {
            configuration.FullProperties.SaveOrThrow();
            if (saveProject)
                project.Save();
        }
    }
}
