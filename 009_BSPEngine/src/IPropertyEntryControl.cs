/*
 * Contract for an editor control bound to a PropertyEntry, reading, writing and resetting its
 * value as text.
 */
namespace BSPEngine
{
    public interface IPropertyEntryControl
    {
        PropertyEntry Data
        {
            get;
        }

        bool SetValue(string value);
        bool SetDefaultValue();
        string GetValue();
        string GetValueWithPrefix();
    }
}
