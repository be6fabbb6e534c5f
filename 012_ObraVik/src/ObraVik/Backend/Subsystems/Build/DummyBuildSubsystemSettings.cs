namespace ObraVik.Backend.Subsystems.Build
{
    /// <summary>
    /// No build: the settings of a program that is debugged as it is (a process being attached to).
    /// </summary>
    public class DummyBuildSubsystemSettings : BasicCustomBuildSubsystemSettings
    {
    }
}
