/*
 * Lists the debug methods offered for the configured MCU and lets the user pick one and edit its
 * settings. Selecting a method shows either the property list editor, filled from the method's GDB
 * server arguments and additional properties, or a custom configurator control from the method's
 * extension. That configurator is created once per method, placed over the editor and reused on
 * later selections. ConfiguredMethod reads parameters from whichever of the two is active, and its
 * setter selects the method by ID before pushing parameters into it. MCU should be set before a
 * method with an extension is first selected, because _MCU is captured when the configurator is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BSPEngine
{
    /// <summary>
    /// A settings editor for debug information. It must be supplied with the MCU that is currently loaded / configured such that it can determine what debug methods are possible
    /// </summary>
    public partial class EmbeddedDebugSettingsControl : UserControl
    {
        /// <summary>
        /// Internal wrapper
        /// </summary>
        private class DebugMethodWrapper
        {
            public LoadedBSP.LoadedDebugMethod Method;
            public ICustomBSPConfigurator CustomConfigurator;
            /// <summary>
            /// Set after the first creation attempt, even if there was no extension or
            /// CreateConfigurator returned null, so CreateConfigurator runs at most once per
            /// wrapper.
            /// </summary>
            public bool CustomConfiguratorCreationAttempted;
            public override string ToString()
            {
                // The combo box shows items through ToString, so each entry's text is the loaded
                // method's own ToString.
                return this.Method.ToString();
            }
        }

        /// <summary>
        /// Only passed to CreateConfigurator; replacing it later does not affect configurators that
        /// already exist.
        /// </summary>
        LoadedBSP.ConfiguredMCU _MCU;
        /// <summary>
        /// The configurator whose control is currently shown over the editor, kept so the next
        /// selection change can hide it.
        /// </summary>
        ICustomBSPConfigurator _LastActiveCustomConfigurator;
        public LoadedBSP.ConfiguredMCU MCU
        {
            set { this._MCU = value; }
        }

        /// <summary>
        /// Holds all added methods
        /// </summary>
        Dictionary<string, DebugMethodWrapper> _AddedMethods = new Dictionary<string, DebugMethodWrapper>();

        /// <summary>
        /// Sets up the control
        /// </summary>
        public EmbeddedDebugSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets the control and removes all debug methods
        /// </summary>
        public void Reset()
        {
            this.cbDebugMethods.Items.Clear();
            this._AddedMethods.Clear();
        }

        /// <summary>
        /// Adds some debug methods to the list. If skipIfAlreadyAdded is true, methods that were already added are skipped.
        /// </summary>
        public void AddDebugMethods(IEnumerable<LoadedBSP.LoadedDebugMethod> debugMethods, bool skipIfAlreadyAdded = false)
        {
            // A null sequence adds nothing and leaves the current list untouched.
            if (debugMethods == null)
            {
                return;
            }

            foreach (LoadedBSP.LoadedDebugMethod method in debugMethods)
            {
                // Entries are keyed by method.Method.ID. With skipIfAlreadyAdded false, a repeated
                // ID adds a second combo entry, and the dictionary keeps only the later wrapper.
                if (skipIfAlreadyAdded && this._AddedMethods.ContainsKey(method.Method.ID))
                {
                    continue; // Skipped
                }
                DebugMethodWrapper wrapper = new DebugMethodWrapper();
                wrapper.Method = method;
                this.cbDebugMethods.Items.Add(wrapper);
                // The indexer is used rather than Add, so a duplicate ID overwrites the entry
                // instead of throwing.
                this._AddedMethods[method.Method.ID] = wrapper;
            }
        }

        /// <summary>
        /// Returns the selected method wrapper if present
        /// </summary>
        private DebugMethodWrapper SelectedDebugMethodWrapper
        {
            // The cast gives null when nothing is selected (SelectedIndex -1).
            get { return this.cbDebugMethods.SelectedItem as DebugMethodWrapper; }
        }

        /// <summary>
        /// Returns the selected debug method of null if none is selected
        /// </summary>
        public LoadedBSP.LoadedDebugMethod SelectedDebugMethod
        {
            get 
            {
                DebugMethodWrapper wrapper = this.SelectedDebugMethodWrapper;
                if (wrapper == null)
                {
                    return null;
                }
                return wrapper.Method;
            }
        }

        /// <summary>
        /// Selected debug method changed
        /// </summary>
        private void cbDebugMethods_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The previous custom control is hidden first so that only one overlay is visible;
            // this also runs when the selection is cleared.
            if (this._LastActiveCustomConfigurator != null)
            {
                this._LastActiveCustomConfigurator.Control.Visible = false;
                this._LastActiveCustomConfigurator = null;
            }


            DebugMethodWrapper wrapper = this.SelectedDebugMethodWrapper;
            if (wrapper == null)
            {
                return;
            }

            //Test for extension
            if (!wrapper.CustomConfiguratorCreationAttempted)
            {
                if (wrapper.Method.Extension != null)
                {
                    // Gets the extension's editor for this MCU and method; a null result means the
                    // property list editor is used instead.
                    wrapper.CustomConfigurator = wrapper.Method.Extension.CreateConfigurator(this._MCU, wrapper.Method.Method);
                    if (wrapper.CustomConfigurator != null)
                    {
                        //Set it up
                        System.Windows.Forms.Control form = wrapper.CustomConfigurator.Control; //Extension already creates a correct control and hides it by default
                        // The control is given the editor's bounds and anchors so it covers the
                        // same area and resizes with it.
                        form.Parent = this;
                        form.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                        form.Top = this.propertyListEditor1.Top;
                        form.Left = this.propertyListEditor1.Left;
                        form.Width = this.propertyListEditor1.Width;
                        form.Height = this.propertyListEditor1.Height;

                        // Only ICustomBSPConfigurator2 exposes SettingsChanged; it is routed to
                        // DebugMethodChanged through SettingsChangedHandler.
                        if (wrapper.CustomConfigurator is ICustomBSPConfigurator2)
                        {
                            (wrapper.CustomConfigurator as ICustomBSPConfigurator2).SettingsChanged += new EventHandler(SettingsChangedHandler);
                        }
                    }
                }
                //Stop trying
                wrapper.CustomConfiguratorCreationAttempted = true;
            }

            //Make properties OR special control
            DebugMethod m = wrapper.Method.Method;
            // The list is built on every selection but is used only when the method has no custom
            // configurator.
            PropertyList list = new PropertyList();
            if (m != null)
            {
                //Set the GDBServerArguments as the outline
                if (m.GDBServerArguments != null)
                {
                    if (m.GDBServerArguments.Properties != null)
                    {
                        // GDB server argument properties are imported first, then the additional
                        // properties are appended after them.
                        list.Import(m.GDBServerArguments.Properties);
                    }
                }
            }
            if (m.AdditionalProperties != null)
            {
                //Add the external additional properties
                list.Import(m.AdditionalProperties);
            }

            if (wrapper.CustomConfigurator == null)
            {
                this.propertyListEditor1.Visible = true;
                this.propertyListEditor1.SetTemplate(list);
            }
            else
            {
                this.propertyListEditor1.Visible = false;
                this._LastActiveCustomConfigurator = wrapper.CustomConfigurator;
                this._LastActiveCustomConfigurator.Control.Visible = true;
            }

            // The warning appears on every selection of this method, including programmatic ones
            // from the ConfiguredMethod setter and AutoselectDebugMethod, since both set
            // SelectedIndex.
            if (m.DeprecatedWarning != null)
            {
                MessageBox.Show(m.DeprecatedWarning, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            //Notify
            if (DebugMethodChanged != null)
            {
                // Raised only after the editor or custom control is set up, so handlers that read
                // ConfiguredMethod see the new method's state.
                DebugMethodChanged(this, e);
            }
        }

        /// <summary>
        /// Debug method changed
        /// </summary>
        public event EventHandler DebugMethodChanged;

        /// <summary>
        /// Property changed
        /// </summary>
        public event PropertyListEditor.PropertyChangedHandler DebugProperyChanged;

        /// <summary>
        /// Gets and sets the configured method
        /// </summary>
        public ConfiguredDebugMethod ConfiguredMethod
        {
            get
            {
                if (this.SelectedDebugMethod == null)
                {
                    return null;
                }
                else
                {
                    Dictionary<string, string> parameters;
                    DebugMethodWrapper wrapper = this.SelectedDebugMethodWrapper;
                    if (wrapper == null)
                    {
                        return null;
                    }
                    if (wrapper.CustomConfigurator == null)
                    {
                        // Without a configurator, the parameters are whatever the property list
                        // editor currently holds.
                        parameters = this.propertyListEditor1.GetValues();
                    }
                    else
                    {
                        parameters = wrapper.CustomConfigurator.Configuration;
                    }
                    return new ConfiguredDebugMethod(wrapper.Method, parameters);
                }
            }
            set
            {
                // Clearing the selection fires SelectedIndexChanged, which hides any custom
                // control and returns early.
                if (value == null)
                {
                    this.cbDebugMethods.SelectedIndex = -1;
                    return;
                }
                for (int temp = 0; temp < this.cbDebugMethods.Items.Count; temp++)
                {
                    DebugMethodWrapper wrapper = this.cbDebugMethods.Items[temp] as DebugMethodWrapper;
                    // Methods are matched by ID, and the first matching item wins.
                    if (wrapper.Method.Method.ID == value.Method.ID)
                    {
                        // Selecting first runs the change handler when the index actually changes,
                        // which creates the configurator for a method never selected before.
                        // Without it, CustomConfigurator could still be null and the values would
                        // go to the editor.
                        this.cbDebugMethods.SelectedIndex = temp;
                        if (wrapper.CustomConfigurator == null)
                        {
                            this.propertyListEditor1.SetValues(value.Parameters, true);
                        }
                        else
                        {
                            wrapper.CustomConfigurator.Configuration = value.Parameters;
                        }
                        // When no item matches the ID, the selection stays as it was and the
                        // parameters are dropped.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Informs the debug method has changed
        /// </summary>
        private void SettingsChangedHandler(object sender, EventArgs e)
        {
            // The sender passed on is the configurator that raised SettingsChanged, not this
            // control.
            if (this.DebugMethodChanged != null)
            {
                this.DebugMethodChanged(sender, e);
            }
        }

        /// <summary>
        /// List editor property changed
        /// </summary>
        private void propertyListEditor1_PropertyChanged(PropertyListEditor sender, PropertyEntry entry, string newValue)
        {
            // Forwards the editor's property edits unchanged to DebugProperyChanged subscribers.
            if (this.DebugProperyChanged != null)
            {
                this.DebugProperyChanged(sender, entry, newValue);
            }
        }

        /// <summary>
        /// Autoselects a method from the list
        /// </summary>
        public void AutoselectDebugMethod()
        {
            // Because score starts at 0, methods scoring 0 or less are never picked. The
            // comparison is strict, so the first of several equal top scores wins; for example,
            // scores 0, 5, 5, 3 select index 1.
            int score = 0;
            int selectIndex = -1;
            for (int temp = 0; temp < this.cbDebugMethods.Items.Count; temp++)
            {
                LoadedBSP.LoadedDebugMethod m = ((DebugMethodWrapper)this.cbDebugMethods.Items[temp]).Method;
                if (m.Method.AutoSelectScore > score)
                {
                    score = m.Method.AutoSelectScore;
                    selectIndex = temp;
                }
            }
            // When no method scores above 0, the current selection is left unchanged.
            if (selectIndex != -1)
            {
                this.cbDebugMethods.SelectedIndex = selectIndex;
            }
        }

        /// <summary>
        /// Returns how many vertical pixels this GUI needs as primary.
        /// </summary>
        public int MaximumRequiredHeight
        {
            // Adds the editor's top offset to its height without scrollbar; with the designer
            // offset of 27 and a height of 200, it returns 227.
            get { return this.propertyListEditor1.Top + this.propertyListEditor1.HeightWithoutScrollbar; }
        }
    }
}
