/*
 * A per-project settings struct whose shared Default only turns on HideErrorsInSystemHeaders,
 * leaving DiscoverySettings null.
 */
using System.Reflection;
using System.Xml.Serialization;

namespace GalleRio.CppEngine
{
    [Obfuscation(Exclude = true)]
    public struct PerProjectCodeSenseSettings
    {
        public static PerProjectCodeSenseSettings Default = new PerProjectCodeSenseSettings()
        {
            HideErrorsInSystemHeaders = true,
        };

        public bool HideErrorsInSystemHeaders;
        public HeaderDiscoverySettings DiscoverySettings;
    }
}
