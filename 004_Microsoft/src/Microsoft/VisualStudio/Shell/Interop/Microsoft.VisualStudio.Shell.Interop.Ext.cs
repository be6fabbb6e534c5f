/*
 * Local declarations of two Visual Studio shell interop types that describe how an app package is
 * launched. TypeIdentifier lets each stand in for the matching interop type.
 */
namespace Microsoft.VisualStudio.Shell.Interop
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsAppPackagePlatform")]
    public enum VsAppPackagePlatform
    {
        APPPLAT_WindowsAppx,
        APPPLAT_WindowsPhoneXAP,
    }
    /// <summary>
    /// Sequential layout with 8-byte packing and BSTR strings define the unmanaged shape this
    /// struct takes when passed across COM.
    /// </summary>
    [TypeIdentifier("89304C43-8901-444E-A12A-A6126883BB09", "Microsoft.VisualStudio.Shell.Interop.VsAppPackageLaunchInfo")]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct VsAppPackageLaunchInfo
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string PackageMoniker;
        [MarshalAs(UnmanagedType.BStr)]
        public string AppUserModelID;
        public VsAppPackagePlatform AppPlatform;
    }
}
