/*
 * Describes a unit test framework for each project kind, as loaded from XML: common build inputs,
 * discoverers and hooks, plus platform-specific selection and reporting settings. The nested
 * MergeWith methods fold one platform description into another. They combine the arrays and let
 * the other side's non-null single settings win. GetProjectData picks the platform that matches a
 * toolchain type.
 */
using System;
using BSPEngine;
using System.Xml.Serialization;
using ObraVik.Backend;

namespace ObraVik.TestEngine
{
	public class TestFrameworkDefinition
	{
		public const string FrameworkDefinitionFileName = "TestFramework.xml";
		public const string ProjectFolderName = "Test Framework";
		public const string DefaultTestFrameworkSubdirectory = "TestFramework";
		
		public string ID;
		public string Name;
		public string Version;
		/// <summary>
		/// Stays true when the XML leaves the field out.
		/// </summary>
		public bool CPPOnly = true;

		public TestPlatformBuild Common;
		public EmbeddedTestPlatform Embedded;
		public TestPlatform Linux;
		public AndroidTestPlatform AndroidCommandLine, AndroidApp;

		public class TestPlatformBuild
		{
			public string[] AdditionalSourceFiles, AdditionalHeaderFiles, AdditionalIncludeDirs, AdditionalPreprocessorMacros, AdditionalLibraries;
			public PropertyList ConfigurableProperties;
			public TestFrameworkSample[] Samples;
			public string[] IncludeLines, InitializationLines;
			public string[] RequiredFunctions;
			public TestDiscoverer[] TestDiscoverers;
			public TestDiscoverer[] AdvancedTestDiscoverers;
			public TestHook[] TestHooks;
			public string ProjectSubdirectory;


			/// <summary>
			/// The arrays are combined through LoadedBSP.Combine. The other side's
			/// InitializationLines replace these only when they are non-empty.
			/// ConfigurableProperties are taken over when this side has none, and imported
			/// otherwise. A null other leaves this object unchanged.
			/// </summary>
			public void MergeWith(TestPlatformBuild other)
			{
				if (other == null)
					return;
				this.AdditionalSourceFiles = LoadedBSP.Combine(AdditionalSourceFiles, other.AdditionalSourceFiles);
				this.AdditionalHeaderFiles = LoadedBSP.Combine(AdditionalHeaderFiles, other.AdditionalHeaderFiles);
				this.AdditionalIncludeDirs = LoadedBSP.Combine(AdditionalIncludeDirs, other.AdditionalIncludeDirs);
				this.AdditionalPreprocessorMacros = LoadedBSP.Combine(AdditionalPreprocessorMacros, other.AdditionalPreprocessorMacros);
				this.AdditionalLibraries = LoadedBSP.Combine(AdditionalLibraries, other.AdditionalLibraries);
				this.Samples = LoadedBSP.Combine(Samples, other.Samples);
				this.IncludeLines = LoadedBSP.Combine(IncludeLines, other.IncludeLines);
				if (other.InitializationLines != null && other.InitializationLines.Length != 0)
					this.InitializationLines = other.InitializationLines;
				this.RequiredFunctions = LoadedBSP.Combine(RequiredFunctions, other.RequiredFunctions);
				this.TestDiscoverers = LoadedBSP.Combine(TestDiscoverers, other.TestDiscoverers);
				this.TestHooks = LoadedBSP.Combine(TestHooks, other.TestHooks);
				// ProjectSubdirectory is passed to Combine with a space as the extra separator
				// argument.
				this.ProjectSubdirectory = LoadedBSP.Combine(ProjectSubdirectory, other.ProjectSubdirectory, " ");
				this.AdvancedTestDiscoverers = LoadedBSP.Combine(AdvancedTestDiscoverers, other.AdvancedTestDiscoverers);
				if (other.ConfigurableProperties != null)
				{
					if (this.ConfigurableProperties == null)
						this.ConfigurableProperties = other.ConfigurableProperties;
					else
						ConfigurableProperties.Import(other.ConfigurableProperties);
				}
			}
		}

		public class TestPlatform : TestPlatformBuild
		{
			public TestSelectionModeBase TestSelection;
			public TestReportChannelBase TestReportChannel;
			
			/// <summary>
			/// This method and the derived MergeWith methods are overloads, not overrides, so the
			/// one called depends on the argument's compile-time type. Each one runs its base merge
			/// first.
			/// </summary>
			public void MergeWith(TestPlatform other)
			{
				base.MergeWith(other);
				// The other side wins when it sets a value; otherwise the current value is kept.
				TestSelection = other.TestSelection ?? this.TestSelection;
				TestReportChannel = other.TestReportChannel ?? this.TestReportChannel;
			}
		}

		public class EmbeddedTestPlatform : TestPlatform
		{
			public string[] RequiredFrameworks;
			public void MergeWith(EmbeddedTestPlatform other)
			{
				base.MergeWith(other);
				RequiredFrameworks = LoadedBSP.Combine(RequiredFrameworks, other.RequiredFrameworks);
			}
		}

		/// <summary>
		/// Combines the specifics of both Android command-line and Android app frameworks
		/// </summary>
		public class AndroidTestPlatform : TestPlatform
		{
			public bool InheritsFromLinux;
			public bool UsesSTL;
			public bool UsesExceptions;
			public void MergeWith(AndroidTestPlatform other)
			{
				base.MergeWith(other);
				// These flags are copied from other unconditionally, even when they are false.
				InheritsFromLinux = other.InheritsFromLinux;
				UsesSTL = other.UsesSTL;
				UsesExceptions = other.UsesExceptions;
			}
		}

		/// <summary>
		/// What the framework has for projects of the given kind; null when it does not support them.
		/// </summary>
		public TestPlatform GetProjectData(ToolchainType projectType)
		{
			switch (projectType)
			{
				case ToolchainType.Embedded: return Embedded;
				case ToolchainType.Linux: return Linux;
				// Android maps to the command-line platform; AndroidApp is never returned here.
				case ToolchainType.Android: return AndroidCommandLine;
				default: return null;
			}
		}

		public class TestFrameworkSample
		{
			public string UserFriendlyName;
			public string[] Files;
		}

	}

}
