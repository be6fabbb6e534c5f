/*
 * One include directory as the build reports it, with its local mapping; only absolute cached or
 * missing directories can be reloaded.
 */
namespace ObraVik.Common_GUI.WPF
{
    public class MSBuildIncludeDirectory
    {
        public string RawPath { get; set; }
        public string MappedPath { get; set; }
        public MSBuildDirectoryState State { get; set; }

        public bool CanReload
        {
            get
            {
                return State == MSBuildDirectoryState.AbsoluteCached || State == MSBuildDirectoryState.AbsoluteMissing;
            }
        }
    }
}
