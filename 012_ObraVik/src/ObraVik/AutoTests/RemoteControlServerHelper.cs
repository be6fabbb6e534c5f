using System;

namespace ObraVik.AutoTests
{
    /// <summary>
    /// Wrapper for Connecting to IRemoteControlServer through RemotingServices
    /// </summary>
    public class RemoteControlServerHelper : MarshalByRefObject
    {
        public IRemoteControlServer GetServer()
        {
            // Returns null until ActiveServer has been assigned in this assembly.
            return ActiveServer;
        }

        /// <summary>
        /// Name of the RemoteControlServerHelper endpoint
        /// </summary>
        public const string ChannelName = "VelmeNexTest_RemoteControlPipe";
        /// <summary>
        /// Static, so there is one server per AppDomain, shared by all helper instances.
        /// </summary>
        internal static IRemoteControlServer ActiveServer;
    }
}
