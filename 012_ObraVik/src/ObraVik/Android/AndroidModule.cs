/*
 * Plain data types for Android NDK builds: per-module tool flags, a module with its output type,
 * sources and a start/end line pair, application-wide flags, and platform info whose directory
 * names are built from its versions. Only the ToString overrides, the directory-name properties
 * and an obsolete conversion hold logic. The rest are public fields filled by callers or by XML
 * serialization.
 */
using System;
using System.Xml.Serialization;

namespace ObraVik.Android
{
	public class AndroidModuleToolFlags
	{
		public string[] IncludeDirectories;
		public string[] StaticLibraries;
		public string[] SharedLibraries;
		public string[] SystemLibraries;
		public string CFLAGS, CXXFLAGS, LDFLAGS;
		public string LOCAL_CPP_FEATURES;

		/// <summary>
		/// The obsolete attribute has its error flag set, so any code that uses this conversion
		/// fails to compile. Two nested Combine calls merge the static, shared and system libraries
		/// into one AdditionalLinkerInputs value, and LOCAL_CPP_FEATURES is not carried over.
		/// </summary>
		[Obsolete("Deprecated", true)]
		public static implicit operator BSPEngine.ToolFlags(AndroidModuleToolFlags androidFlags)
		{
			if (androidFlags == null)
				return null;

			return new BSPEngine.ToolFlags() { IncludeDirectories = androidFlags.IncludeDirectories, AdditionalLinkerInputs = BSPEngine.LoadedBSP.Combine(BSPEngine.LoadedBSP.Combine(androidFlags.StaticLibraries, androidFlags.SharedLibraries), androidFlags.SystemLibraries),
				CFLAGS = androidFlags.CFLAGS, CXXFLAGS = androidFlags.CXXFLAGS, LDFLAGS = androidFlags.LDFLAGS };
		}
	}

	public class AndroidModule
	{
		/// <summary>
		/// The parameterless constructor sets both to -1.
		/// </summary>
		public int StartLine, Endline;

		public string Name;
		public AndroidModuleType OutputType;
		public AndroidModuleToolFlags Flags = new AndroidModuleToolFlags();
		public string[] LocalSourceFiles;
		public string[] LocalExportIncludes;

		public AndroidModule(int start, int end)
		{
			StartLine = start;
			Endline = end;
		}

		public AndroidModule() : this(-1, -1)
		{ }

		/// <summary>
		/// Builds a type phrase, a space, then a name phrase. A BUILD_STATIC_LIBRARY named foo
		/// gives "static library called foo". An unlisted type with an empty name gives "unknown
		/// library type with unknown name".
		/// </summary>
		public override string ToString()
		{
			string ret = "";

			switch (OutputType)
			{
				case AndroidModuleType.BUILD_SHARED_LIBRARY:
					ret += "shared library";
					break;
				case AndroidModuleType.BUILD_STATIC_LIBRARY:
					ret += "static library";
					break;
				case AndroidModuleType.PREBUILT_SHARED_LIBRARY:
					ret += "prebuilt shared library";
					break;
				case AndroidModuleType.PREBUILT_STATIC_LIBRARY:
					ret += "prebuilt static library";
					break;
				case AndroidModuleType.BUILD_EXECUTABLE:
					ret += "executable";
					break;
				default:
					ret += "unknown library type";
					break;
			}

			ret += " ";

			if (string.IsNullOrEmpty(Name))
				ret += "with unknown name";
			else ret += "called " + Name;

			return ret;
		}
	}

	public class AndroidApplicationToolFlags
	{
		public string APP_ABI;
		public string NDK_TOOLCHAIN_VERSION;
		public string APP_STL;
		public string CFLAGS, CXXFLAGS, LDFLAGS;
		public string TestFlags;
	}

	public class AndroidPlatformInfo
	{
		public string ImageVersion;
		public int SDKVersion, NDKVersion;

		/// <summary>MatchedSDKDirectoryName will usually match the android-XX naming scheme, but on systems with multiple SDK versions available (e.g. android-14 and android-14-google) it will match the newer name</summary>
		[XmlIgnore]
		public bool MatchedByNewStyleDirectoryName;

		public override string ToString()
		{
			return string.Format("Android {0}", ImageVersion);
		}

		/// <summary>
		/// All three names use the android- prefix. With SDKVersion 19 and NDKVersion 9,
		/// DirectoryName is android-19 and NDKDirectoryName is android-9, while
		/// NewStyleDirectoryName appends ImageVersion as it is.
		/// </summary>
		public string DirectoryName { get { return string.Format("android-{0}", SDKVersion); } }
		public string NDKDirectoryName { get { return string.Format("android-{0}", NDKVersion); } }
		public string NewStyleDirectoryName { get { return string.Format("android-{0}", ImageVersion); } }

		public string MatchedSDKDirectoryName
		{
			get
			{
				if (MatchedByNewStyleDirectoryName)
					return NewStyleDirectoryName;
				else
					return DirectoryName;
			}
		}
	}
}
