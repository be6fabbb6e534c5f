/*
 * Presents one field of an options page to a property grid as a writable property whose type is
 * the field's type. The descriptor keeps the owning page, the field, a target object, a field
 * path, a default value and a converter, all set once by a private constructor. Resetting is not
 * offered, and the value is serialized unless it equals the stored default.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel;
using System.Reflection;

public abstract partial class OptionsDialogPage : DialogPage
{
    sealed partial class FieldPropertyDescriptor : System.ComponentModel.PropertyDescriptor
    {
        OptionsDialogPage data;
        FieldInfo field;
        object instance;
        FieldInfo[] fields;
        object defaultValue;
        PropertyConverter converter;

        private FieldPropertyDescriptor(OptionsDialogPage adata, FieldInfo fieldInfo, object target, FieldInfo[] fieldPath, string specialPropertyName, Attribute[] attributes, object defaultVal, PropertyConverter foundConverter) : base(specialPropertyName, attributes)
        {
            data = adata;
            field = fieldInfo;
            instance = target;
            fields = fieldPath;
            defaultValue = defaultVal;
            converter = foundConverter;
        }
        public override bool CanResetValue(object component)
        {
            // Reset is never offered, which matches ResetValue throwing NotSupportedException.
            return false;
        }
        public override Type ComponentType => data.GetType();
        public override bool IsReadOnly => false;
        public override Type PropertyType => this.field.FieldType;
        public override void ResetValue(object component)
        {
            throw new NotSupportedException();
        }
        public override bool ShouldSerializeValue(object o)
        {
            var val = GetValue(o);
            // When either the current value or the default is null, no comparison is made and the
            // value is always serialized.
            if (val == null || defaultValue == null)
                return true;
            return !val.Equals(defaultValue);
        }
    }
};
