/*
 * Maps one 3.x settings object onto the project, build and debug slots of ObraVikProjectSettings2.
 * The builder's type picks the project class, every builder ends up as a
 * BasicCustomBuildSubsystemSettings, and the debug slot is always RemoteDebugSubsystemSettings.
 * Each type test is separate, so a builder matching several of them contributes to each.
 */
using System;
using System.Collections.Generic;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;
using ObraVikProjectHelpers;

namespace ObraVik.Backend.Subsystems.Settings
{
    /// <summary>
    /// Converts ObraVik 3.x settings (one builder-dependent object per project) into the current
    /// project/build/debug subsystem settings.
    /// </summary>
    public static class OldSettingsConverter
    {
        public static ObraVikProjectSettings2 Convert(ObraVikProjectSettings oldSettings)
        {
            // builder may be null; each later use either checks it or goes through an as cast that
            // yields null.
            BuilderDependentSettingsBase builder = oldSettings.Settings;
            // The Android check comes before anything else, so nothing is built for such projects.
            if (builder is AndroidBuildSettings)
                throw new NotSupportedException("Android projects in the ObraVik 3.x settings format cannot be converted");

            ObraVikProjectSettings2 ret = new ObraVikProjectSettings2() { ConfigurationName = oldSettings.ConfigurationName };
            // The variables are copied into a new list rather than shared with the old settings.
            if (builder != null && builder.AdditionalBuildVariables != null)
                ret.UserDefinedVariables = new List<BuildVariable>(builder.AdditionalBuildVariables);

            // A remote build names the Linux machine; otherwise the project is built on Windows,
            // for an embedded device when it has an embedded profile.
            RemoteBuildSettings remote = builder as RemoteBuildSettings;
            if (remote != null)
                ret.Project = new LinuxProjectSubsystemSettings()
                {
                    BuildHost = remote.RemoteHost,
                    DeploymentHost = remote.DeploymentHost,
                    MainSourceTransferCommand = remote.MainSourceTransferCommand,
                    MountInfo = remote.MountInfo,
                };
            else if (!string.IsNullOrEmpty(oldSettings.EmbeddedProfileFile))
                ret.Project = new EmbeddedProjectSubsystemSettings() { EmbeddedProfileFile = oldSettings.EmbeddedProfileFile };
            else
                ret.Project = new WindowsProjectSubsystemSettings();
            // CustomSourceDirectories lives on the base class, so it is copied whichever project
            // class was chosen.
            ret.Project.CustomSourceDirectories = oldSettings.CustomSourceDirectories;

            // These two values come from the outer settings, so they survive even when the builder
            // is null or not a basic build; the commands then stay null.
            BasicCustomBuildSubsystemSettings build = new BasicCustomBuildSubsystemSettings()
            {
                MainBuildDirectory = oldSettings.MainBuildDirectory,
                AbsoluteTargetPath = oldSettings.PathOfMainBinary,
            };
            BasicBuildSettingsBase basic = builder as BasicBuildSettingsBase;
            if (basic != null)
            {
                build.BuildCommand = basic.BuildCommand;
                build.CleanCommand = basic.CleanCommand;
            }

            // A 3.x custom build consisted of action lists only; they become the custom actions
            // around an empty build command.
            CustomBuildSettings custom = builder as CustomBuildSettings;
            if (custom != null)
            {
                ret.CustomBuild.PreBuildActions = custom.BuildActions;
                ret.CustomBuild.PreCleanActions = custom.CleanActions;
                ret.CustomDebug.PreDebugActions = custom.PreDebugActions;
                ret.CustomDebug.PostDebugActions = custom.PostDebugActions;
            }
            ret.Build = build;

            // Non-remote projects also get remote debug settings; DeploymentTargetPath is set only
            // for remote builds, and a null builder leaves LaunchGDBSettings null.
            ret.Debug = new RemoteDebugSubsystemSettings()
            {
                LaunchGDBSettings = builder == null ? null : builder.LaunchGDBSettings,
                DeploymentTargetPath = remote == null ? null : remote.DeploymentTargetPath,
                AdditionalStartupCommands = oldSettings.AdditionalStartupCommands,
                AdditionalGDBSettings = oldSettings.DefaultGDBSettings,
                KeepConsoleAfterExit = oldSettings.KeepConsoleAfterExit,
            };
            return ret;
        }
    }
}
