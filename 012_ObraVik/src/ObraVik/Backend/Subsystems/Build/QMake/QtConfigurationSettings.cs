/*
 * Holds Qt settings and turns them into a qmake command line and a list of Linux packages to
 * check. MakeQMakeCommand picks the qmake invocation from QtVersion and builds its environment
 * from the custom variables and QMAKESPEC. RequiredLinuxPackages gives the package to test for the
 * chosen version. Properties marked XmlIgnore are computed on access and not serialized.
 */
using System;
using ObraVik.VSPackage;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using BSPEngine;

namespace ObraVik.Backend.Subsystems.Build.QMake
{
    public class QtConfigurationSettings : LinuxSubsystemConfigurationSettingsBase
    {
        /// <summary>
        /// Type of the Qt version to use
        /// </summary>
        public QtVersionType QtVersion = QtVersionType.Qt5;

        /// <summary>
        /// Command for running QMake (used only for the manual version type)
        /// </summary>
        public string CustomQMakeCommand;

        /// <summary>
        /// Arguments to pass to QMake before the main parameters
        /// </summary>
        public string CustomQMakeArgs;

        /// <summary>
        /// Additional variables to set before invoking qmake, e.g. QT_VERSION_TAG=x
        /// </summary>
        public string CustomQMakeEnvironment;

        /// <summary>
        /// (optional) Name of the qmake spec (passed via the QMAKESPEC variable)
        /// </summary>
        public string QMakeSpec;

        /// <summary>
        /// (optional) Directory that contains qmake.exe and windeployqt.exe
        /// </summary>
        public string WindowsQtBinaryDir;

        public enum QtVersionType
        {
            Qt4 = 0,
            Qt5 = 1,
            Manual = 2,
        }

        /// <summary>
        /// Generates qmake command-line for the specified settings
        /// </summary>
        public CommandLineAction MakeQMakeCommand(string relMakefilePath, string toolchainDir, bool remote,
            string configName = "$(ConfigurationName)")
        {
            ModifiedEnvirionment env = new ModifiedEnvirionment();
            // CustomQMakeEnvironment is read only for the Manual version; for Qt4 and Qt5 the
            // environment starts empty.
            if (QtVersion == QtConfigurationSettings.QtVersionType.Manual && !String.IsNullOrEmpty(CustomQMakeEnvironment))
            {
                env = ModifiedEnvirionment.FromSingleString(CustomQMakeEnvironment);
            }

            // QMAKESPEC is added for every version, after any custom variables.
            if (!String.IsNullOrEmpty(QMakeSpec))
            {
                env.Records.Add(new ModifiedEnvirionment.Record("QMAKESPEC", QMakeSpec));
            }

            // All three commands run in $(BuildDir) and end with CONFIGNAME set to configName.
            // E.g. for Qt5 with proj.pro and the default name, the arguments are -run-tool=qmake
            // -qt=qt5 proj.pro CONFIGNAME=$(ConfigurationName). Manual puts CustomQMakeArgs before
            // the makefile path, and any other enum value throws.
            switch (QtVersion)
            {
                case QtVersionType.Qt4:
                    return new CommandLineAction() { Command = "qmake-qt4", WorkingDirectory = "$(BuildDir)", Arguments = String.Format("{0} CONFIGNAME={1}", relMakefilePath, configName), Environment = env };

                case QtVersionType.Qt5:
                    return new CommandLineAction() { Command = "qtchooser", WorkingDirectory = "$(BuildDir)", Arguments = String.Format("-run-tool=qmake -qt=qt5 {0} CONFIGNAME={1}", relMakefilePath, configName), Environment = env };

                case QtVersionType.Manual:
                    return new CommandLineAction() { Command = CustomQMakeCommand, WorkingDirectory = "$(BuildDir)", Arguments = String.Format("{0} {1} CONFIGNAME={2}", CustomQMakeArgs, relMakefilePath, configName), Environment = env };

                default:
                    throw new Exception("Unsupported QT version");
            }
        }

        public QtConfigurationSettings()
        {
        }

        [XmlIgnore]
        public string FileTransferMasks { get { return ObraVikPackage.Instance.Config.Common.Files.QtSourceTransferDefaultFileMasks; } }

        [XmlIgnore]
        public Linux_Packages.TestableLinuxPackage[] RequiredLinuxPackages
        {
            get
            {
                // Qt5 and Qt4 each yield one package to test, and Qt5 also adds a qmake -v command
                // test; Manual gets an empty array, so nothing is checked.
                if (QtVersion == QtVersionType.Qt5)
                {
                    return new Linux_Packages.TestableLinuxPackage[]{new ObraVik.Linux_Packages.TestableLinuxPackage()
                {UserFriendlyName = "Qt 5.x", DefaultPackageName = "qt5-default", AlternativeRPMPackageName = "qt5-qtdeclarative", BinaryToCheck = "qtchooser", CommandLineTests = new string[]{"qtchooser -qt=qt5 -run-tool=qmake -v"}} };
                }
                else if (QtVersion == QtVersionType.Qt4)
                {
                    return new Linux_Packages.TestableLinuxPackage[]{new ObraVik.Linux_Packages.TestableLinuxPackage()
                    {UserFriendlyName = "Qt 4.x", DefaultPackageName = "libqt4-dev", AlternativeRPMPackageName = "qt-devel", BinaryToCheck = "qmake-qt4"} };    
                }
                else
                {
                    return new Linux_Packages.TestableLinuxPackage[0];
                }
            }
        }
    }
}
