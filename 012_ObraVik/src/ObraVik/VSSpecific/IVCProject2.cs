using VSVersionAdapter;

namespace ObraVik.VSSpecific
{
    /// <summary>
    /// A Visual Studio C++ project as the property pages change it: the project adapter, and saving the project
    /// file once a change is committed.
    /// </summary>
    public interface IVCProject2 : IVCProject
    {
        void Save();
    }

    /// <summary>
    /// A configuration of a Visual Studio C++ project as the property pages see it.
    /// </summary>
    public interface IVCConfiguration2 : IVCConfiguration
    {
    }
}
