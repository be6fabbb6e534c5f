namespace ObraVik.Wrappers
{
    public static class SettingsObjectWrappers
    {
        /// <summary>
        /// The current settings of the given kind in the settings object that a controller page loads or stores
        /// (the newer page API's name for SettingsObjectExtensions.As).
        /// </summary>
        public static T GetCurrentSettings<T>(this object settingsObject) where T : class
        {
            return settingsObject.As<T>();
        }
    }
}
