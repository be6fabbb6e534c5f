/*
 * Describes a framework read from XML and turns its directory lists into absolute paths. Relative
 * entries resolve against the XML file's folder or against MainSourceDirectory. XMLFilePath is not
 * serialized and must be set before any Absolute property is read.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace ObraVik.Android.Frameworks
{
	public class AndroidFramework
	{
		public string Name;
		public string UniqueID;
		public string Version;
		public string MainSourceDirectory;
		public string[] JavaModuleDirectories;
		public string[] NDKModuleDirectories;
		public AdvancedProjectTemplate[] Samples;
		public WindowsPortSettings WindowsPort;

		[XmlIgnore]
		public string XMLFilePath;

		[XmlIgnore]
		string AbsoluteSourceRoot
		{
			// An empty MainSourceDirectory means the XML file's own folder. A rooted one is used
			// as it is; otherwise it is taken relative to that folder.
			get 
			{
				if (string.IsNullOrEmpty(MainSourceDirectory))
					return Path.GetDirectoryName(XMLFilePath);
				if (Path.IsPathRooted(MainSourceDirectory))
					return MainSourceDirectory;
				return Path.Combine(Path.GetDirectoryName(XMLFilePath), MainSourceDirectory);
			}
		}

		[XmlIgnore]
		public string[] AbsoluteNDKModuleDirectories
		{
			get
			{ 
				return ConvertDirectoriesToAbsolute(NDKModuleDirectories);
			}
		}

		/// <summary>
		/// With the XML at C:\fw\fw.xml and MainSourceDirectory src, the entries "", jni, $(X) and
		/// D:\y become C:\fw\src, C:\fw\src\jni, $(X) and D:\y. A null array returns null.
		/// </summary>
		public string[] ConvertDirectoriesToAbsolute(string[] dirs)
		{
			if (dirs == null)
				return null;

			string[] ret = new string[dirs.Length];
			string makeDir = this.AbsoluteSourceRoot;
			for (int i = 0; i < dirs.Length; i++)
			{
				if (string.IsNullOrEmpty(dirs[i]))
					ret[i] = makeDir;
				else if (dirs[i][0] == '$')						//This could be a macro, such as $(ANDROID_NDK_PATH)
					ret[i] = dirs[i];
				else if (Path.IsPathRooted(dirs[i]))
					ret[i] = dirs[i];
				else ret[i] = Path.Combine(makeDir, dirs[i]);
			}

			return ret;
		}

		[XmlIgnore]
		public string[] AbsoluteJavaReferenceDirectories
		{
			get
			{
				return ConvertDirectoriesToAbsolute(JavaModuleDirectories);
			}
		}

		public override string ToString()
		{
			return Name;
		}

		public class ReferencedProject
		{
			public string RelativePath;
			public int MinVSVersion;
			/// <summary>
			/// When the XML gives no value, the upper bound stays at int.MaxValue;
			/// WindowsPortSettings uses the same default.
			/// </summary>
			public int MaxVSVersion = int.MaxValue;
		}

		public class WindowsPortSettings
		{
			public string[] IncludeDirectories;
			public string[] PreprocessorMacros;
			public string AdditionalDependencies;
			public string[] AdditionalLibraryDirectories;
			public string InitFile;
			public ReferencedProject[] ReferencedProjects;
			public string DebugDirectoryName;
			public string ReleaseDirectoryName;
			public string LaunchSubdirectory;

			public int MinVSVersion;
			public int MaxVSVersion = int.MaxValue;
		}
	}
}
