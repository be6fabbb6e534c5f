/*
 * Android module kinds: built or prebuilt libraries, or executables.
 */
namespace ObraVik.Android
{
	public enum AndroidModuleType { BUILD_SHARED_LIBRARY, BUILD_STATIC_LIBRARY, PREBUILT_SHARED_LIBRARY, PREBUILT_STATIC_LIBRARY , 
		BUILD_EXECUTABLE}
}
