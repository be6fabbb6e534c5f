namespace ObraVikBuildServer
{
    /// <summary>
    /// Handles a notification posted from a command while it is running
    /// </summary>
    /// <param name="sender">Command that generated the notification</param>
    internal delegate void CommandNotificationHandler(IAsyncCommand sender, CommandNotification msg);

}
