/*
 * Exposes the fields of a settings object as properties on a Visual Studio options page. On first
 * access to AutomationObject it reflects over the fields of SettingsField's type and builds a
 * FieldPropertyDescriptor for each field not skipped by the settings object, optionally flattening
 * one level of nested structs. It then registers a TypeDescriptionProvider on this page instance
 * so that only those descriptors are reported as its properties. Saving delegates to the settings
 * object, and loading does nothing.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

public abstract partial class OptionsDialogPage : DialogPage
{
    /// <summary>
    /// Becomes true once the descriptors are built, so reflection and provider registration run
    /// once per page. It stays false when SettingsObject is null, so the next access tries again.
    /// </summary>
    private bool propertiesBuilt = false;

    protected abstract GalleRio.Settings.IReflectableSettings SettingsObject { get; }
    protected abstract bool ReflectNestedFields { get; }
    protected abstract FieldInfo SettingsField { get; }

    /// <summary>
    /// Returns the page itself, whose properties then come from the added provider; returns null
    /// while no settings object is available.
    /// </summary>
    public override object AutomationObject
    {
        get
        {
            if (!propertiesBuilt)
            {
                GalleRio.Settings.IReflectableSettings _settings = SettingsObject;
                if (_settings == null)
                    return null;

                object defaultSettings = _settings.GetDefaultSettings();
                FieldInfo nested = SettingsField;
                List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
                foreach (FieldInfo fi in nested.FieldType.GetFields())
                    if (!_settings.ShouldSkipReflectingField(fi))
                    {
                        if (ReflectNestedFields)
                        {                                
                            // A field is added directly when it is a reference type, an enum, or a
                            // value type from an assembly other than both the settings type's
                            // assembly and the StatementFormattingSettings assembly. Otherwise its
                            // own fields are expanded. Example: an int field comes from the core
                            // library and is added as one property, while a struct declared beside
                            // the settings type has each of its fields listed.
                            if (!fi.FieldType.IsValueType || (fi.FieldType.Assembly != nested.FieldType.Assembly &&  
                                fi.FieldType.Assembly != typeof(CppEngine.Statements.StatementFormattingSettings).Assembly) ||
                                 fi.FieldType.IsEnum)
                            {
                                FieldPropertyDescriptor px = FieldPropertyDescriptor.Create(this, fi, _settings, new FieldInfo[] { nested }, null, defaultSettings);
                                if(px != null)
                                    properties.Add(px);
                            }
                            else
                            {
                                foreach (FieldInfo fi2 in fi.FieldType.GetFields())
                                    if (!_settings.ShouldSkipReflectingField(fi2))
                                    {
                                        try
                                        {
                                            // The field path {nested, fi} lets the descriptor
                                            // reach the inner field through the outer struct
                                            // field.
                                            FieldPropertyDescriptor px = FieldPropertyDescriptor.Create(this, fi2, _settings, new FieldInfo[] { nested, fi }, fi, defaultSettings);
                                            if (px != null)
                                                properties.Add(px);
                                        }
                                        catch(Exception ex)
                                        {
                                            // A failing sub-field is logged and skipped so the
                                            // rest still appear. The top-level Create calls have
                                            // no such guard.
                                            ErrorReporter.LogException(ex);
                                        }
                                    }
                            }
                        }
                        else
                        {
                            FieldPropertyDescriptor px = FieldPropertyDescriptor.Create(this, fi, _settings, new FieldInfo[] { nested }, null, defaultSettings);
                            if (px != null)
                                properties.Add(px);
                        }
                    }

                // With no descriptors, no provider is added and the page keeps its ordinary
                // properties.
                if (properties.Count > 0)
                    TypeDescriptor.AddProvider(new ReflectionTypeDescriptionProvider(properties), this);
                propertiesBuilt = true;
        }

            return this;
        }
    }

    private class ReflectionTypeDescriptionProvider : TypeDescriptionProvider
    {
        private readonly List<PropertyDescriptor> reflectedProperties;
        public ReflectionTypeDescriptionProvider(List<PropertyDescriptor> properties)
        {
            reflectedProperties = properties;
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type type, object obj)
        {
            return new ExtraPropertiesDescriptor(base.GetTypeDescriptor(type, obj), reflectedProperties);
        }

        private class ExtraPropertiesDescriptor : CustomTypeDescriptor
        {
            private readonly List<PropertyDescriptor> extraProperties;

            public ExtraPropertiesDescriptor(ICustomTypeDescriptor parent, List<PropertyDescriptor> properties)
                : base(parent)
            {
                extraProperties = properties;
            }

            public override PropertyDescriptorCollection GetProperties()
            {
                // Only the reflected descriptors are returned, so the page's own public properties
                // are hidden.
                return new PropertyDescriptorCollection(extraProperties.ToArray());
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // The attribute filter is ignored and every reflected property is returned.
                return GetProperties();
            }
        }
    }

    public override void SaveSettingsToStorage()
    {
        GalleRio.Settings.IReflectableSettings _settings = SettingsObject;
        if (_settings != null)
            _settings.Save();
    }

    /// <summary>
    /// Empty, so the base class does not load values into the page's own properties.
    /// </summary>
    public override void LoadSettingsFromStorage()
    {
    }
}
