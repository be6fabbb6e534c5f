using System.ComponentModel;
using System.Windows.Forms;

namespace BSPEngine
{
    /// <summary>
    /// The OK/Cancel dialog around SelectedCommandLinePropertyListEditControl: pick entries of a property list and
    /// edit their values, kept in step with the command line.
    /// </summary>
    public partial class SelectedCommandLinePropertyListEditForm : Form
    {
        /// <summary>
        /// Set this before CommandLine, so the command line can be matched against the entries.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public PropertyList AllProperties
        {
            set { sclpleProperties.AllProperties = value; }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string CommandLine
        {
            get { return sclpleProperties.CommandLine; }
            set { sclpleProperties.CommandLine = value; }
        }

        public SelectedCommandLinePropertyListEditForm()
        {
            InitializeComponent();
        }
    }
}
