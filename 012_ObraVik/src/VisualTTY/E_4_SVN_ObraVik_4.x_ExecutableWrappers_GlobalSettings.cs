/*
 * Holds the application-wide preferences and stores them as Settings.xml inside DataDirectory.
 * Load reads the file through DoLoad; any failure there falls back to a new instance built from
 * the field initializers. Load then fills in DefaultTextColor when its alpha is zero. Save creates
 * the directory if needed and overwrites the file, ignoring every error. DataDirectory is worked
 * out again on each access, so creating or deleting the portable marker file changes where later
 * loads and saves go.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using VisualTTY.DeviceTerminal;

namespace VisualTTY
{
    public class GlobalSettings
    {
        public string DefaultDownloadDirectory;
        public string DefaultUploadDirectory = "/tmp";
        public bool UseCtrlShortcuts;
        public bool AutoCloseTabs = true;
        public bool ShowCtrlInsertWarnings = true;
        public bool EmulateDirectionKeysWithMouseWheel = true;
        public bool ShiftPageXXToScroll = true;
        public bool AutoWrapLines = true;

        /// <summary>
        /// Specifies whether to enable clipboard hotkeys (Ctrl-C, Ctrl-V) even when not using Ctrl-* shortcuts.
        /// </summary>
		public bool InterceptCtrlClipboardShortcuts;

        public string XMingProcess;
        /// <summary>
        /// Initialized from the DefaultXMingMode constant declared just below; constants are not
        /// order-sensitive, so this works.
        /// </summary>
        public string XMingMode = DefaultXMingMode;

        public const string DefaultXMingMode = "-multiwindow";
        public TerminalControl.BeepMode BeepMode = TerminalControl.BeepMode.SystemBeep;
        public string BeepFileName;
        public string FontName;
        public float FontSize;
        public bool OpenLocalDirAfterDownload;
        /// <summary>
        /// Specifies whether to show the dialog message warning about minimalisitc mode when it's activated.
        /// </summary>
		public bool ShowMinimalisticModeWarning = true;

        public struct EditorSettings
        {
            public string TemporaryDirectory;
            public DeviceTerminalSettings.ColorWrapper TextColor, BackColor;
            public int TabSize;
            public bool ShowLineNumbers;
        }

        /// <summary>
        /// Bytes to be rendered as hex instead of placeholder
        /// </summary>
        public bool ShowUnrecognizedCharactersAsHex;

        /// <summary>
        /// When Settings.xml lacks an Editor element, these values survive because XmlSerializer
        /// starts from the parameterless constructor.
        /// </summary>
        public EditorSettings Editor = new EditorSettings
        {
            TemporaryDirectory = "/tmp",
            TextColor = Color.Black,
            BackColor = Color.LightGoldenrodYellow,
            TabSize = 4,
            ShowLineNumbers = true
        };

        public enum ScrollbarMode
        {
            Show,
            Hide,
            Auto
        }

        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes.
        /// </summary>
        public int LargeBlockCutoffPoint = 1024 * 1024;

        public HeaderOrientation TabHeaderOrientation = HeaderOrientation.Bottom;
        public HeaderOrientation SessionHeaderOrientation = HeaderOrientation.Left;
        public ScrollbarMode HorizontalScrollbarMode = ScrollbarMode.Auto;

        public ConsolePalette PaletteOverride;
        public DeviceTerminalSettings.ColorWrapper DefaultTextColor;
        public ScrollbarMode VerticalScrollbarMode;

        /// <summary>
        /// If portable.txt sits next to the executing assembly, settings go in a PortableSettings
        /// folder beside it. Otherwise they go in a folder named after the assembly under the
        /// roaming application-data folder.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                bool isPortable = false;
                try
                {
                    // Any exception during this check leaves isPortable false, so the per-user
                    // location is used.
                    isPortable = File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "portable.txt"));
                }
                catch
                {
                }

                string uniqueDataDirectory = Assembly.GetExecutingAssembly().GetName().Name;
                if (isPortable)
                    return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PortableSettings");
                else
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), uniqueDataDirectory);
            }
        }

        /// <summary>
        /// Any exception, such as a missing file or malformed XML, yields a new GlobalSettings with
        /// initializer defaults. Elements missing from the XML also keep those defaults.
        /// </summary>
        static GlobalSettings DoLoad()
        {
            try
            {
                using (FileStream fs = File.OpenRead(Path.Combine(DataDirectory, "Settings.xml")))
                    return (GlobalSettings)new XmlSerializer(typeof(GlobalSettings)).Deserialize(fs);
            }
            catch
            {
                return new GlobalSettings();
            }
        }

        public static GlobalSettings Load()
        {
            GlobalSettings rs = DoLoad();
            // An absent DefaultTextColor element leaves all four channels 0, so Alpha 0 marks it
            // as unset. A color saved with alpha 0 is replaced in the same way.
            if (rs.DefaultTextColor.Alpha == 0)
                rs.DefaultTextColor = TerminalControl.DefaultTextColor;
            return rs;
        }

        /// <summary>
        /// Failures such as an unwritable directory are silently ignored, so the caller gets no
        /// sign that nothing was saved.
        /// </summary>
        public void Save()
        {
            try
            {
                string settingsDir = DataDirectory;
                Directory.CreateDirectory(settingsDir);
                using (FileStream fs = File.Create(Path.Combine(settingsDir, "Settings.xml")))
                    new XmlSerializer(typeof(GlobalSettings)).Serialize(fs, this);
            }
            catch
            {
            }
        }
    }
}
