using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

public abstract partial class OptionsDialogPage : DialogPage
{
    sealed partial class FieldPropertyDescriptor : System.ComponentModel.PropertyDescriptor
    {
        /// <summary>
        /// Describes one settings field. The shown name and help text come from the field's
        /// ReflectableSetting, SettingDescription or UserFriendlyName attribute (the field name when
        /// the attribute gives no name); the category is the shown name of the group field it was
        /// taken out of. Static and read-only fields hold no setting: null.
        /// </summary>
        public static FieldPropertyDescriptor Create(OptionsDialogPage page, FieldInfo fieldInfo, GalleRio.Settings.IReflectableSettings settings, FieldInfo[] fieldPath, FieldInfo category, object defaultSettings)
        {
            if (fieldInfo.IsStatic || fieldInfo.IsInitOnly)
                return null;

            string name, description;
            GetUserFriendlyName(fieldInfo, out name, out description);
            List<Attribute> attributes = new List<Attribute> { new DisplayNameAttribute(name) };
            if (description != null)
                attributes.Add(new DescriptionAttribute(description));

            string propertyName = fieldInfo.Name;
            if (category != null)
            {
                string categoryName, categoryDescription;
                GetUserFriendlyName(category, out categoryName, out categoryDescription);
                attributes.Add(new CategoryAttribute(categoryName));
                propertyName = category.Name + "." + fieldInfo.Name;
            }

            Type type = fieldInfo.FieldType;
            PropertyConverter converter = null;
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
                converter = new PropertyConverter(page, fieldInfo, settings, fieldPath, defaultSettings);

            object defaultValue = defaultSettings == null ? null : ReadField(defaultSettings, fieldPath, fieldInfo);
            return new FieldPropertyDescriptor(page, fieldInfo, settings, fieldPath, propertyName, attributes.ToArray(), defaultValue, converter);
        }

        static void GetUserFriendlyName(FieldInfo fieldInfo, out string name, out string description)
        {
            name = description = null;
            foreach (object attr in fieldInfo.GetCustomAttributes(true))
            {
                if (attr is ObraVik.SettingsAttribute)
                {
                    name = ((ObraVik.SettingsAttribute)attr).Name;
                    description = ((ObraVik.SettingsAttribute)attr).Description;
                }
                else if (attr is SettingDescriptionAttribute)
                {
                    name = ((SettingDescriptionAttribute)attr).Name;
                    description = ((SettingDescriptionAttribute)attr).Description;
                }
                else if (attr is CppEngine.Statements.UserFriendlyNameAttribute)
                {
                    name = ((CppEngine.Statements.UserFriendlyNameAttribute)attr).Name;
                    description = ((CppEngine.Statements.UserFriendlyNameAttribute)attr).Description;
                }
            }
            if (name == null)
                name = fieldInfo.Name;
        }

        static object ReadField(object settings, FieldInfo[] fieldPath, FieldInfo fieldInfo)
        {
            object obj = settings;
            foreach (FieldInfo fi in fieldPath)
                obj = fi.GetValue(obj);
            return fieldInfo.GetValue(obj);
        }

        /// <summary>
        /// The groups on the path are structs: each is changed in a boxed copy that is then stored
        /// back into its parent, up to the settings object.
        /// </summary>
        static void WriteField(object parent, FieldInfo[] fieldPath, int index, FieldInfo fieldInfo, object value)
        {
            if (index == fieldPath.Length)
            {
                fieldInfo.SetValue(parent, value);
                return;
            }
            object boxed = fieldPath[index].GetValue(parent);
            WriteField(boxed, fieldPath, index + 1, fieldInfo, value);
            fieldPath[index].SetValue(parent, boxed);
        }

        /// <summary>
        /// The value is always read from the settings object; the component (the page, or the
        /// group's value for the entries under an expanded group) only identifies the entry.
        /// </summary>
        public override object GetValue(object component)
        {
            return ReadField(instance, fields, field);
        }

        /// <summary>
        /// Writes into the settings object. The options grid then stores an edited group's value
        /// back through the group's own entry, so that value is changed as well.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            WriteField(instance, fields, 0, field, value);
            if (component != null && component.GetType() == field.DeclaringType)
                field.SetValue(component, value);
            OnValueChanged(component, EventArgs.Empty);
        }

        public override TypeConverter Converter => converter ?? base.Converter;
    }

    /// <summary>
    /// Shows a settings group held in one field (a struct that the page does not flatten) as an
    /// expandable entry whose sub-entries edit the group's fields in the settings object.
    /// </summary>
    sealed class PropertyConverter : ExpandableObjectConverter
    {
        readonly PropertyDescriptorCollection properties;

        public PropertyConverter(OptionsDialogPage page, FieldInfo groupField, GalleRio.Settings.IReflectableSettings settings, FieldInfo[] fieldPath, object defaultSettings)
        {
            FieldInfo[] path = new FieldInfo[fieldPath.Length + 1];
            fieldPath.CopyTo(path, 0);
            path[fieldPath.Length] = groupField;

            List<PropertyDescriptor> list = new List<PropertyDescriptor>();
            foreach (FieldInfo fi in groupField.FieldType.GetFields())
                if (!settings.ShouldSkipReflectingField(fi))
                {
                    FieldPropertyDescriptor px = FieldPropertyDescriptor.Create(page, fi, settings, path, null, defaultSettings);
                    if (px != null)
                        list.Add(px);
                }
            properties = new PropertyDescriptorCollection(list.ToArray());
        }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            return properties;
        }
    }
}
