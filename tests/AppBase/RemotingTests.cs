/*
 * Checks how the agent connects to the server: connection strings are parsed into a channel's URL
 * and security flag, unknown schemes are refused, and a channel registered under a name reaches a
 * server object. The last test publishes a stub registration factory on a free loopback TCP port
 * inside the test process. It then looks the stub up through the named channel and calls it, so a
 * correct answer shows that the URL built from the channel name and the service enum matches where
 * the stub was published.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using ZalleTor.App.Base.Registration;
using ZalleTor.App.Base.Remoting;
using ZalleTor.App.ServerAPI.Registration;
using ZalleTor.App.ServerAPI.Remoting;
using Xunit;

namespace ZalleTor.Tests.AppBase
{
    /// <summary>The agent's connection to the server, which every server call uses.</summary>
    public class RemotingTests
    {
        /// <summary>
        /// Stub factory for the channel test. Login returns the same fixed id both as its result
        /// and as the out token, so the caller can tell that the call reached this object.
        /// </summary>
        private class RegistrationServer : MarshalByRefObject, IRegistrationFactory
        {
            public static readonly Guid AgentId = Guid.NewGuid();
            public Guid Login(RegistrationRequest request, out Guid securityToken) { securityToken = AgentId; return AgentId; }
            public void Logout(Guid securityToken) { }
            public void Ping(Guid securityToken) { }
        }

        [Theory]
        [InlineData("tcp://server:8085/App;secure=true;username=u", "tcp://server:8085/App", true)]
        [InlineData("http://server/App", "http://server/App", false)]
        [InlineData("https://server/App", "https://server/App", true)]
        [InlineData("ipc://agent/App", "ipc://agent/App", false)]
        public void CreateChannel_ParsesConnectionString(string connection, string url, bool secured)
        {
            // Each row adds a new Guid to the channel name, so no two rows pass the same name.
            ChannelData channel = ChannelUtility.CreateChannel("parse-" + Guid.NewGuid(), connection, "test");
            Assert.Equal(url, channel.RemoteObjectsUrl);
            Assert.Equal(secured, channel.IsSecured);
        }

        [Theory]
        [InlineData("server:8085/App")]
        [InlineData("ftp://server/App")]
        public void CreateChannel_RejectsUnknownProtocol(string connection)
        {
            // A string with no scheme and one with ftp must both throw ArgumentException or a type
            // derived from it.
            Assert.ThrowsAny<ArgumentException>(() => ChannelUtility.CreateChannel("bad", connection, "test"));
        }

        [Fact]
        public void RegisteredChannel_ReachesServerFactory()
        {
            // Port 0 lets the OS choose a free loopback port. The listener is stopped at once so
            // the remoting server channel can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new TcpServerChannel("appbase-test-server", port);
            ChannelServices.RegisterChannel(server, false);
            // Publishes the stub at the relative location the client side derives for the
            // RegistrationFactory service, which is what the lookup below must resolve to.
            RemotingServices.Marshal(new RegistrationServer(), ServerFactoryCreator.GetRemoteServiceRelativeLocation(ServerServicesEnum.RegistrationFactory));
            try
            {
                // Scheme, host and port only. The call below succeeds only if the lookup appends
                // the path the stub was published under.
                string url = "tcp://127.0.0.1:" + port;
                // A second registration under the same name replaces the first, as on reconnect.
                RemotingConnections.Instance.RegisterNewChannel("AppBaseTests", url, "test");
                RemotingConnections.Instance.RegisterNewChannel("AppBaseTests", url, "test");

                var factory = (IRegistrationFactory)RemotingConnections.GetRemoteObject(
                    "AppBaseTests", ServerServicesEnum.RegistrationFactory, ServerFactoryCreator.GetInstance());
                // A null request still reaches the stub, which ignores it. The returned id and the
                // out token must both equal the stub's id.
                Assert.Equal(RegistrationServer.AgentId, factory.Login(null, out Guid token));
                Assert.Equal(RegistrationServer.AgentId, token);
                // Asking for a name that was never registered throws ArgumentException instead of
                // returning a proxy.
                Assert.Throws<ArgumentException>(() => RemotingConnections.GetRemoteObject(
                    "NotRegistered", ServerServicesEnum.RegistrationFactory, ServerFactoryCreator.GetInstance()));
            }
            finally
            {
                // Unregistering in finally frees the channel name and port even when an assert
                // fails.
                ChannelServices.UnregisterChannel(server);
            }
        }
    }
}
