namespace ObraVikBuildServer
{
    /// <summary>
    /// Handle of a command that is running on a build server; its notifications are reported through it.
    /// </summary>
    internal interface IAsyncCommand
    {
    }
}
