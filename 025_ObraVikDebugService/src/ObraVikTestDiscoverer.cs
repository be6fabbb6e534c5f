/*
 * Exports a Test Explorer container discoverer that builds one test container for each project the
 * settings backend lists. Each time Containers is read, it loads every project's settings file and
 * skips any that yield null. For projects that can be executed, it writes a small mapping file
 * into the obj directory and points the container's Source at that file. The constructor
 * subscribes to the DTE build-done event, and every finished build raises the change event, which
 * lets listeners read Containers again. A failure in one project is logged and skipped. If a whole
 * pass takes longer than 500 ms, a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;
using System.IO;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using EnvDTE;
using ObraVik.TestEngine;
using System.Threading;
using Process = System.Diagnostics.Process;
using SysPath = System.IO.Path;

[Export(typeof(ITestContainerDiscoverer))]
public class ObraVikTestDiscoverer : ITestContainerDiscoverer
{
    readonly EnvDTE.DTE _DTE;
    /// <summary>
    /// Holds the BuildEvents object for the life of the discoverer; the OnBuildDone handler is
    /// attached to this instance.
    /// </summary>
    EnvDTE.BuildEvents _BuildEvents;

    /// <summary>Test Explorer creates the discoverer through MEF; Visual Studio's build events tell it that the
    /// containers changed.</summary>
    [ImportingConstructor]
    public ObraVikTestDiscoverer([Import(typeof(Microsoft.VisualStudio.Shell.SVsServiceProvider))] IServiceProvider serviceProvider)
    {
        _DTE = (EnvDTE.DTE)serviceProvider.GetService(typeof(EnvDTE.DTE));
        _BuildEvents = _DTE.Events.BuildEvents;
        _BuildEvents.OnBuildDone += OnBuildEvent;
    }

    /// <summary>
    /// A new Uri is built on every read.
    /// </summary>
    public Uri ExecutorUri => new Uri("executor://ObraVik/TestRunner");

    public IEnumerable<ITestContainer> Containers
    {
        get
        {
            var containers = new List<ITestContainer>();
            var startTime = DateTime.Now;
            foreach (ObraVikAddIn.VsProjectWrapper project in PackageHost.SettingsManager.GetBackend().AllProjects)
            {
                try
                {
                    // The loaded settings object is disposed at the end of each iteration. A null
                    // result means the project has no usable settings, and no container is added
                    // for it.
                    using (var exePath = TestContainer.LoadFromSettingsFile(project.GetSettingsFileInfo().SettingsFile, true))
                    {
                        if (exePath == null)
                            continue;
                        string mappingFile = null;
                        if (exePath.CanBeExecuted())
                        {
                            // The file holds two lines: the settings file path, then the project
                            // GUID. For example, "C:\p\a.settings" with GUID g gives
                            // "C:\p\a.settings\ng".
                            var settingsLocator = $"{exePath.SettingsFile}\n{exePath.GetProjectGuid()}";
                            mappingFile = SysPath.Combine(exePath.GetObjDir(), $"{project.ProjectName}.vgdbtestcontainer");

                            // The file is rewritten only when it is missing or its content
                            // differs, so an unchanged mapping file is left as it is.
                            if (!File.Exists(mappingFile) || File.ReadAllText(mappingFile) != settingsLocator)
                            {
                                // Creates the obj directory if it does not exist yet, so the write
                                // that follows has a folder to go into.
                                Directory.CreateDirectory(exePath.GetObjDir());
                                File.WriteAllText(mappingFile, settingsLocator);
                            }
                        }
                        // For projects that cannot be executed, mappingFile stays null, and the
                        // container's Source falls back to the settings file.
                        containers.Add(new ObraVikTestContainer(this, exePath.SettingsFile, exePath.BinaryFileTimeUtc, mappingFile));
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop moves on to the next project, so one
                    // bad project does not stop discovery for the others.
                    Logging.Logger.LogException(ex, $"Test dicovery for {project.ProjectName} failed");
                }
            }

            var elapsed = DateTime.Now - startTime;
            if (elapsed.TotalMilliseconds > 500)
                Logging.Logger.Log($"Warning: test discovery took {elapsed.TotalMilliseconds:F0} msec");
            return containers;
        }
    }

    IEnumerable<ITestContainer> ITestContainerDiscoverer.TestContainers => Containers;

    void OnBuildEvent(vsBuildScope Scope, vsBuildAction Action)
    {
        // Fires for every completed build, whatever its scope or action; nothing happens when
        // there are no subscribers.
        _TestContainersChanged?.Invoke(this, EventArgs.Empty);
    }

    EventHandler _TestContainersChanged;
    public event EventHandler ContainersChanged
    {
        add
        {
            // The handler is added without a lock. The loop reads the delegate, combines it with
            // the new handler and swaps it in only if no other thread changed it in the meantime;
            // otherwise it retries with the newer value.
            EventHandler snapshot, comparand;
            do
            {
                snapshot = _TestContainersChanged;
                var newValue = (EventHandler)Delegate.Combine(snapshot, value);
                comparand = Interlocked.CompareExchange(ref _TestContainersChanged, newValue, snapshot);
            } while (comparand != snapshot);
        }

        remove
        {
            // Works the same way as add, but uses Delegate.Remove; removing a handler that is not
            // subscribed leaves the delegate as it was.
            EventHandler snapshot, comparand;
            do
            {
                snapshot = _TestContainersChanged;
                var newValue = (EventHandler)Delegate.Remove(snapshot, value);
                comparand = Interlocked.CompareExchange(ref _TestContainersChanged, newValue, snapshot);
            } while (comparand != snapshot);
        }
    }

    /// <summary>
    /// Test Explorer's event is routed to ContainersChanged, so both names share one invocation
    /// list.
    /// </summary>
    event EventHandler ITestContainerDiscoverer.TestContainersUpdated
    {
        add { ContainersChanged += value; }
        remove { ContainersChanged -= value; }
    }

    class ObraVikTestContainer : ITestContainer
    {
        readonly ITestContainerDiscoverer _Discoverer;
        readonly string _LocationFile;
        readonly DateTime _BuildTime;
        readonly string _RemappedLocationFile;

        public ObraVikTestContainer(ITestContainerDiscoverer discoverer, string locationFile, DateTime buildTime, string remappedLocationFile)
        {
            _Discoverer = discoverer;
            _LocationFile = locationFile;
            _BuildTime = buildTime;
            _RemappedLocationFile = remappedLocationFile;
        }

        public IEnumerable<Guid> DebugEngines
        {
            get
            {
                return new Guid[] { ObraVik.GDBDebugEngine.engineId };
            }
        }

        public ITestContainerDiscoverer Discoverer => _Discoverer;

        public bool IsAppContainer
        {
            get
            {
                return false;
            }
        }

        bool ITestContainer.IsAppContainerTestContainer => IsAppContainer;

        public string Source
        {
            get { return _RemappedLocationFile ?? _LocationFile; }
        }

        public FrameworkVersion TargetFramework
        {
            get
            {
                return Microsoft.VisualStudio.TestPlatform.ObjectModel.FrameworkVersion.None;
            }
        }

        public Architecture TargetPlatform => Microsoft.VisualStudio.TestPlatform.ObjectModel.Architecture.Default;

        /// <summary>
        /// Containers are ordered first by Source, using culture-sensitive string comparison. When
        /// the Sources are equal, a container of another type sorts after this one (-1), and two
        /// containers of this type are ordered by build time, so the older build sorts first.
        /// </summary>
        public int CompareTo(ITestContainer other)
        {
            var cmp = Source.CompareTo(other.Source);
            if (cmp != 0)
                return cmp;
            if (!(other is ObraVikTestContainer o))
                return -1;
            return _BuildTime.CompareTo(o._BuildTime);
        }

        public IDeploymentData DeployAppContainer()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Every field is readonly, so the instance itself serves as its own snapshot.
        /// </summary>
        public ITestContainer Snapshot()
        {
            return this;
        }
    }
}
