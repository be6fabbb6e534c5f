// Stand-in for Visual Studio's Test Explorer API (the Microsoft.VisualStudio.TestWindow contracts), which no package
// registry serves: the test-container discoverer that a package exports through MEF, the containers it lists and the
// deployment data of an app container. Only the members that the container discoverer (025 ObraVikTestDiscoverer)
// fills. Test Explorer, a host, imports the discoverers, reads their containers, hands each container's source to the
// test platform adapter of the discoverer's executor and reads the containers again when they change; it is not
// rebuilt. The framework and platform values are the served test platform object model's.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;

namespace Microsoft.VisualStudio.TestWindow.Extensibility
{
    /// <summary>Lists the test containers of the open solution (exported through MEF as this contract).</summary>
    public interface ITestContainerDiscoverer
    {
        /// <summary>The executor (test platform adapter) that runs the tests of these containers.</summary>
        Uri ExecutorUri { get; }

        IEnumerable<ITestContainer> TestContainers { get; }

        /// <summary>Raised when the containers may have changed: Test Explorer reads them again.</summary>
        event EventHandler TestContainersUpdated;
    }

    /// <summary>A file whose tests the executor discovers and runs; ordered so that Test Explorer sees which containers
    /// changed since the last snapshot.</summary>
    public interface ITestContainer : IComparable<ITestContainer>
    {
        ITestContainerDiscoverer Discoverer { get; }

        /// <summary>The file handed to the test platform adapter.</summary>
        string Source { get; }

        /// <summary>The debug engines that debug this container's tests.</summary>
        IEnumerable<Guid> DebugEngines { get; }

        FrameworkVersion TargetFramework { get; }

        Architecture TargetPlatform { get; }

        bool IsAppContainerTestContainer { get; }

        IDeploymentData DeployAppContainer();

        /// <summary>An unchanging copy of the container, which Test Explorer compares with later ones.</summary>
        ITestContainer Snapshot();
    }
}

namespace Microsoft.VisualStudio.TestWindow.Extensibility.Model
{
    /// <summary>Where an app container was deployed to.</summary>
    public interface IDeploymentData
    {
    }
}
