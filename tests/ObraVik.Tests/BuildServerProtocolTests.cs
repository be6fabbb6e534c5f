/*
 * Checks ServerFinder.ParseDiscoveryReply on packets made with BinaryFormatter. A serialized
 * DiscoveryReply comes back with its host name, OS name and session GUID. A DiscoveryRequest,
 * three arbitrary bytes or null each give null rather than an exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ObraVikBuildServer;
using Xunit;

namespace ObraVik.Tests
{
    public class BuildServerProtocolTests
    {
        /// <summary>
        /// Produces a packet's bytes with BinaryFormatter, the form the parser is fed here.
        /// </summary>
        static byte[] Serialize(object obj)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            return stream.ToArray();
        }

        [Fact]
        public void DiscoveryReplyIsParsedBackFromItsWireForm()
        {
            var session = Guid.NewGuid();
            var reply = ServerFinder.ParseDiscoveryReply(Serialize(new DiscoveryReply { HostName = "buildhost", OSName = "Linux", ClientVersion = "5.4", SessionGUID = session }));
            Assert.Equal("buildhost", reply.HostName);
            Assert.Equal("Linux", reply.OSName);
            Assert.Equal(session, reply.SessionGUID);
        }

        [Fact]
        public void OtherPacketsAndGarbageAreNoReply()
        {
            Assert.Null(ServerFinder.ParseDiscoveryReply(Serialize(new DiscoveryRequest { GUID = Guid.NewGuid(), BackPort = 1234 })));
            Assert.Null(ServerFinder.ParseDiscoveryReply(new byte[] { 1, 2, 3 }));
            Assert.Null(ServerFinder.ParseDiscoveryReply(null));
        }
    }
}
