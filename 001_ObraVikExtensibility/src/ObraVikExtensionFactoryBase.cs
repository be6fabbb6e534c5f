using System;
using System.Collections.Generic;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Base class provider for ObraVik extensions.
	/// </summary>
	/// <example>
	/// [Guid(GuidList.strExtensibilityDLL)]
	/// public class ObraVikExampleExtension : ObraVikExtensionFactoryBase
	/// {
	/// 	public override IObraVikBuildExtension CreateBuildExtension(IObraVikProjectContext project)
	///		{ 
	///			return new ExampleBuild(project);
	///		}
	/// }
	/// </example>
	public class ObraVikExtensionFactoryBase : IObraVikExtensionFactory
	{
		/// <summary>
		/// Override this to construct a new build extension object.
		/// </summary>
		public virtual IObraVikBuildExtension CreateBuildExtension(IObraVikProjectContext project) { return null; }

		/// <summary>
		/// Optional method to construct a design extension object.
		/// </summary>
		public virtual IObraVikDesignExtension CreateDesignExtension(IObraVikProjectContext project) { return null; }


		/// <summary>
		/// Optional method to construct a debug extension object.
		/// </summary>
		public virtual IObraVikDebugExtension CreateDebugExtension(IObraVikProjectContext project) { return null; }
	}

	/// <summary>
	/// Base class for build extensions with empty default implementations.
	/// </summary>
	public class ObraVikBuildExtensionBase : IObraVikBuildExtension, IDisposable
	{
		/// <summary>
		/// Leaving bypassNormalBuildCommands unchanged keeps the normal build commands, so this
		/// default never suppresses the build.
		/// </summary>
		public virtual void OnProjectBuildStarting(BuildMode buildMode, ref bool bypassNormalBuildCommands) { }

		/// <summary>
		/// Called for both finished and cancelled builds, so successful is false after a cancel as
		/// well as after a failure.
		/// </summary>
		public virtual void OnProjectBuildDone(BuildMode buildMode, bool successful) { }

		/// <summary>
		/// Returning null tells the caller that this extension supports no custom Makefile format
		/// for the given project file.
		/// </summary>
		public virtual IMakeFileUpdater TryCreateMakefileUpdaterIfSupported(string prjFileFullPath) { return null; }

		/// <summary>
		/// Nothing is held by the base class, so the default Dispose has nothing to release;
		/// subclasses that own resources must override it.
		/// </summary>
		public virtual void Dispose() { }
	}

	/// <summary>
	/// Base class for debug extensions with empty default implementations.
	/// </summary>
	public class ObraVikDebugExtensionBase : IObraVikDebugExtension, IDisposable
	{
		/// <summary>
		/// All three values are passed by ref, so an override can replace the executable, its
		/// arguments or the working directory before the debug tool is started.
		/// </summary>
		public virtual void AdjustToolCommandLine(DebugTool debugTool, ref string executable, ref string arguments, ref string workingDirectory) { }

		/// <summary>
		/// Setting bypassNormalStartupCommands to true in an override skips the usual startup
		/// commands, so the override must then send everything the session needs.
		/// </summary>
		public virtual void OnGDBSessionStarting(IGDBSession gdbSession, ref bool bypassNormalStartupCommands) { }

		public virtual void Dispose() { }
	}

	/// <summary>
	/// Base class for design extensions with empty default implementations.
	/// </summary>
	public class ObraVikDesignExtensionBase : IObraVikDesignExtension
	{
		/// <summary>
		/// The default returns null rather than an empty sequence, so callers reading
		/// CustomShortcuts must treat null as meaning no shortcuts.
		/// </summary>
		public virtual IEnumerable<IObraVikCustomShortcut> CustomShortcuts
		{
			get { return null; }
		}
	}
}
