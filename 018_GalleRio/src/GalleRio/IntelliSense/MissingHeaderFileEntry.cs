/*
 * Bindable row for a missing header: a file name plus a resolved location that switches the
 * display between a browse button and a found message.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace GalleRio.IntelliSense
{
    [Obfuscation(Exclude = true)]
    public class MissingHeaderFileEntry : INotifyPropertyChanged
    {
        string _FileName;
        string _ResolvedLocation;

        public System.Windows.Visibility BrowseButtonVisibility
        {
            // Exactly one of the two visibilities is Visible. The browse button shows while the
            // location is null or empty, and the found message shows otherwise.
            get { return String.IsNullOrEmpty(_ResolvedLocation) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;  }
        }

        public System.Windows.Visibility FoundMessageVisibility
        {
            get { return !String.IsNullOrEmpty(_ResolvedLocation) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public string ResolvedLocation
        {
            // Write-only: the location can be observed only through the two visibility properties,
            // so both of their change events are raised here.
            set 
            { 
                
                _ResolvedLocation = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("BrowseButtonVisibility"));
                    PropertyChanged(this, new PropertyChangedEventArgs("FoundMessageVisibility"));
                }
            }
        }

        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("FileName")); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
