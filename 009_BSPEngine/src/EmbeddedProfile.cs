using ObraVikProjectHelpers;

namespace BSPEngine
{
    /// <summary>
    /// The board profile of an embedded project (the MCU .xml file beside the project that its settings name): the
    /// BSP and device it is built for and the frameworks it references, with their parameters.
    /// </summary>
    public class EmbeddedProfile
    {
        public string ToolchainID;
        public string BspID;
        public string BspVersion;
        public string MCUID;
        /// <summary>
        /// Set for a BSP kept inside the project (the in-place BSP): its folder under the project directory.
        /// </summary>
        public string BSPSubdirectory;
        public string[] ReferencedFrameworks;
        public PropertyDictionary FrameworkProperties;
        public string TestFrameworkID;
        public PropertyDictionary TestFrameworkProperties;
    }
}
