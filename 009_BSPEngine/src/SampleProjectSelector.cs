using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace BSPEngine
{
    /// <summary>
    /// A sample project selector provides a list of selectable sample projects
    /// </summary>
    public partial class SampleProjectSelector : UserControl
    {

        /// <summary>
        /// Creates the control
        /// </summary>
        public SampleProjectSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets the control and removes all samples
        /// </summary>
        public void Reset()
        {
            this.comboBox1.Items.Clear();
        }

        /// <summary>
        /// Adds some samples to the list.
        /// </summary>
        public void AddSamples(IEnumerable<LoadedBSP.LoadedSample> debugMethods)
        {
            if (debugMethods == null)
            {
                return;
            }

            foreach (LoadedBSP.LoadedSample sample in debugMethods)
            {
                this.comboBox1.Items.Add(sample);
            }

            // The list is enabled only with two or more samples. A single sample can still be
            // selected through SelectFirstAvailableSample.
            this.comboBox1.Enabled = this.comboBox1.Items.Count > 1;
        }

        /// <summary>
        /// Selects the first available sample if installed
        /// </summary>
        public void SelectFirstAvailableSample()
        {
            if (this.comboBox1.Items.Count > 0)
            {
                this.comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns the selected sample if available
        /// </summary>
        public LoadedBSP.LoadedSample SelectedSample
        {
            get { return this.comboBox1.SelectedItem as LoadedBSP.LoadedSample; }
        }

        /// <summary>
        /// Selected sample changed
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadedBSP.LoadedSample s = this.SelectedSample;
            if (s == null)
            {
                // The message depends on Enabled, i.e. on whether more than one sample was added.
                if (this.comboBox1.Enabled)
                {
                    this.label2.Text = "Please select a sample from the list";
                }
                else
                {
                    this.label2.Text = "No sample projects are available for this CPU";
                }
            }
            else
            {
                this.label2.Text = s.Sample.Description;
            }

            //Make properties OR special control
            if (s == null || s.Sample.ConfigurableProperties == null)
            {
                // A null template clears the editor when there is no sample or it has no
                // configurable properties.
                this.propertyListEditor1.SetTemplate(null);
            }
            else
            {
                this.propertyListEditor1.SetTemplate(s.Sample.ConfigurableProperties);
            }
            //Notify
            if (DebugMethodChanged != null)
            {
                DebugMethodChanged(this, e);
            }
        }

        /// <summary>
        /// Selected sample changed
        /// </summary>
        public event EventHandler DebugMethodChanged;

        /// <summary>
        /// Property changed
        /// </summary>
        public event PropertyListEditor.PropertyChangedHandler SampleProperyChanged;

        /// <summary>
        /// Builds the configured sample from the selections if any
        /// </summary>
        public ConfiguredSample BuildConfiguredSample()
        {
            if (this.SelectedSample == null)
            {
                return null;
            }
            ConfiguredSample s = new ConfiguredSample();
            s.Sample = this.SelectedSample;
            // Parameters are read from the editor at call time, not when the sample was selected.
            s.Parameters = this.propertyListEditor1.GetValues();
            return s;
        }

        /// <summary>
        /// List editor property changed
        /// </summary>
        private void propertyListEditor1_PropertyChanged(PropertyListEditor sender, PropertyEntry entry, string newValue)
        {
            if (this.SampleProperyChanged != null)
            {
                this.SampleProperyChanged(sender, entry, newValue);
            }
        }
    }
}
