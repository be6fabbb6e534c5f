/*
 * Adds three things to AndroidFrameworkPackage: a package type, a license text kept out of XML,
 * and a tool subdirectory name built from the type and PackageVersion.
 */
using System;
using ObraVik.Wizard.Toolchains.Installation;
using System.Xml.Serialization;

namespace ObraVik.Android
{
    public class AndroidToolPackage : AndroidFrameworkPackage
    {
		[XmlIgnore]
		public string ToolSubdirectory
		{
			// An NDK package with version r10 gives android-ndk-r10. HAXM has no subdirectory and
			// yields null, and Unknown throws.
			get
			{
				switch(PackageType)
				{
					case AndroidPackageType.SDK:
						return "android-sdk-" + PackageVersion;
					case AndroidPackageType.NDK:
						return "android-ndk-" + PackageVersion;
					case AndroidPackageType.JDK:
						return "jdk-" + PackageVersion;
					case AndroidPackageType.ANT:
						return "ant-" + PackageVersion;
					case AndroidPackageType.HAXM:
						return null;
					default:
						throw new Exception("Unknown Android package type");
				}
			}
		}

		public AndroidPackageType PackageType;

		[XmlIgnore]
		public string LicenseText;

		public enum AndroidPackageType
		{
			Unknown,
			SDK,
			NDK,
			JDK,
			ANT,
			HAXM,
		}
    }
}
