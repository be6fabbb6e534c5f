/*
 * Holds one saved Android quick-debug setup as an XML-serializable object: the APK, startup
 * activity, library directory, GDB toolchain, am start parameters and debug switches. LoadAll
 * reads every preset file with the .aquickdbg extension from the Android preset folder under local
 * app data. Save writes this object back into that same folder, so a saved preset is found by the
 * next LoadAll.
 */
using System;
using System.Collections.Generic;
using MeldeTia;
using System.Xml.Serialization;
using ObraVik.Wizard;
using BSPEngine;
using System.Windows.Forms;
using ObraVik.Backend.Subsystems.Debugging;
using ZalmeZa.Commands;
using ObraVik.Wizard.Toolchains;
using ObraVik.Backend.Subsystems.Build;

namespace ObraVik.Add_In
{
    public class AndroidQuickDebugPreset : BSPEngine.XmlTools.SerializableObjectWithFileNameTracking
    {
        public string APKFile;
        public string StartupActivity;
        public string LibraryDirectory;
        public bool DebugStartup;
        public bool DisableSourceListing;
        public bool SkipDeployment;
        public string ToolchainWithGDB;
        public string LaunchAMStartParameters;
        public AndroidDebugSubsystemSettings.LinkerWorkaroundMode LinkerBreakpointWorkaroundMode;
        public string Name;
        public DateTime Timestamp;
        public string[] AssociatedSources;

        public static List<AndroidQuickDebugPreset> LoadAll()
        {
            return BSPEngine.XmlTools.LoadFromLocalAppData<AndroidQuickDebugPreset>(@"ObraVik\QuickDebugPresets\Android", ".aquickdbg");
        }

        public bool Save()
        {
            try
            {
                // Set before writing so the stored file carries the time of this save; it stays
                // changed even when the write then fails.
                Timestamp = DateTime.Now;
                // Name serves as the file name, with the same folder and extension that LoadAll
                // searches.
                BSPEngine.XmlTools.SaveUnderLocalAppData(this, @"ObraVik\QuickDebugPresets\Android", Name, ".aquickdbg");
                return true;
            }
            catch (Exception ex)
            {
                // Errors are handed to ExceptionForwarding and turned into a false return instead
                // of being thrown.
                ExceptionForwarding.ForwardException(ex);
                return false;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
