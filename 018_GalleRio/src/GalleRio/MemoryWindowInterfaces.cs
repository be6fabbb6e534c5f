/*
 * Defines saved preferences for a memory window, including a default display format. It also
 * defines live memory settings whose setters all raise PropertyChanged for data binding.
 */
using GalleRio.CppEngine;
using System.Reflection;
using System.ComponentModel;

namespace GalleRio
{
    /// <summary>
    /// Controls the format of the data window, as used by the MemoryWindowPreferences class
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum MemoryWindowDataFormat
    {
        /// <summary>
        /// Hexadecimal has the value 0, so it is also the value of an unset field of this type.
        /// </summary>
        Hexadecimal = 0,
        Signed,
        Unsigned
    }
    [Obfuscation(Exclude = true)]
    public class MemoryWindowPreferences
    {
        public string[] ExpressionHistory;
        /// <summary>
        /// Only SymbolicMode has an initializer, so TakeAddressMode starts false and SymbolicMode
        /// starts true.
        /// </summary>
        public bool TakeAddressMode, SymbolicMode = true;
        public MemoryWindowFormat Format = new MemoryWindowFormat
        {
            DataWidth = MemoryWindowDataWidth.OneByte,
            DataFormat = MemoryWindowDataFormat.Hexadecimal,
            TextFormat = MemoryWindowTextFormat.ANSI,
        };
        /// <summary>
        /// ShowStatusBar starts true and DisplaySymbols false. LiveMemorySettings starts null, so
        /// readers must handle a missing object.
        /// </summary>
        public bool ShowStatusBar = true, DisplaySymbols;
        public LiveMemoryWindowSettings LiveMemorySettings;
    }
    [Obfuscation(Exclude = true)]
    public class LiveMemoryWindowSettings : INotifyPropertyChanged
    {
        bool m_Enabled, m_BreakOnChanges, m_AutoRefresh;
        int m_RefreshTimeout;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Enabled
        {
            get { return m_Enabled; }
            // Raises the event even when the value is unchanged, and nameof keeps the event name
            // in step with the property name.
            set { m_Enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); }
        }
        public bool BreakOnChanges
        {
            get { return m_BreakOnChanges; }
            set { m_BreakOnChanges = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BreakOnChanges))); }
        }
        public bool AutoRefresh
        {
            get { return m_AutoRefresh; }
            set { m_AutoRefresh = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoRefresh))); }
        }
        public int RefreshTimeout
        {
            get { return m_RefreshTimeout; }
            set { m_RefreshTimeout = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshTimeout))); }
        }
    }
}
