namespace ObraVik.Linux_Packages
{
    /// <summary>
    /// A Linux package that a project needs on its build machine, with the checks that tell
    /// whether it is installed.
    /// </summary>
    public class TestableLinuxPackage
    {
        public string UserFriendlyName;
        public string DefaultPackageName;
        /// <summary>Package name on RPM-based distributions, where it differs</summary>
        public string AlternativeRPMPackageName;
        /// <summary>Program whose presence shows that the package is installed</summary>
        public string BinaryToCheck;
        /// <summary>Commands that must succeed when the package is installed</summary>
        public string[] CommandLineTests;
    }
}
