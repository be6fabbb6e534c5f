/*
 * Bindable row for a discovered directory that can use either of two paths, chosen by
 * UseSensePath. IsEnabled, IsChecked and DirPath are computed from the stored fields. For that
 * reason, each path or selector setter raises change events for all three.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace GalleRio.IntelliSense
{
    public class DiscoveredDirEntry : INotifyPropertyChanged
    {
        public bool IsEnabled
        {
            // Only the selected path counts here; RawPath is ignored even though DirPath falls
            // back to it.
            get { return _UseSensePath ? !String.IsNullOrEmpty(_SenseDirPath) : !String.IsNullOrEmpty(BuildDirPath); }
        }

        bool _IsChecked = true;
        bool _UseSensePath = true;
        string _SenseDirPath;
        string _BuildDirPath;
        public string RawPath;

        public bool IsChecked
        {
            // The stored flag survives while the row is disabled. A row that reads unchecked
            // because its path is empty reads checked again once that path is set, if the flag was
            // true.
            get { return _IsChecked && IsEnabled; }
            set { _IsChecked = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsChecked")); }
        }

        public string DirPath
        {
            // Example: UseSensePath true, SenseDirPath null and RawPath "." return
            // "$(ProjectDir)". With RawPath "inc" it returns "inc", while IsEnabled stays false.
            get { var rv = (_UseSensePath ? _SenseDirPath : _BuildDirPath) ?? RawPath; if (rv == ".") rv = "$(ProjectDir)"; return rv; }
        }

        public string SenseDirPath
        {
            get { return _SenseDirPath; }
            set
            {
                _SenseDirPath = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DirPath"));
                    PropertyChanged(this, new PropertyChangedEventArgs("IsEnabled"));
                    PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
                }
            }
        }

        public string BuildDirPath
        {
            get { return _BuildDirPath; }
            set
            {
                _BuildDirPath = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("DirPath"));
                    PropertyChanged(this, new PropertyChangedEventArgs("IsEnabled"));
                    PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
                }
            }
        }

        public bool UseSensePath
        {
            get { return _UseSensePath; }
            set { _UseSensePath = value; if (PropertyChanged != null)  { PropertyChanged(this, new PropertyChangedEventArgs("DirPath")); PropertyChanged(this, new PropertyChangedEventArgs("IsEnabled")); PropertyChanged(this, new PropertyChangedEventArgs("IsChecked")); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
