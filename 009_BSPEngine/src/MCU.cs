namespace BSPEngine
{
    /// <summary>
    /// A device as a BSP or the package catalog lists it. HierarchicalPath groups devices in the selector's tree
    /// (parts separated by backslashes).
    /// </summary>
    public class MCU
    {
        public string ID;
        public string UserFriendlyName;
        public string HierarchicalPath;
        public int RAMSize;
        public int FLASHSize;
        public ToolFlags CompilationFlags;
    }
}
