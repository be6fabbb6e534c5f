namespace ObraVik
{
    /// <summary>
    /// Features available only in some licensed editions. No edition is registered on this
    /// installation, so none of them is available.
    /// </summary>
    public static class EditionFeatures
    {
        public enum Feature
        {
            CustomProjectSettings,
            CustomProjects,
            EmbeddedProjects,
        }

        public static bool IsAvailable(Feature feature)
        {
            return false;
        }
    }
}
