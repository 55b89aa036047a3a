/*
 * Tests the TCP link between the client and server classes over loopback, with one server per test
 * instance. InitializeAsync picks a free port, routes the server's connect and disconnect events
 * into blocking collections, and starts the server. Tests then take from those collections with a
 * timeout, to wait for events that are raised on other threads. The tests cover connecting,
 * request and reply in both directions, one-way notifications, reconnecting after the server was
 * down, and the reason given for each disconnect.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using RenneTo.DownloadManager.Communication.Client;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Communication.Models.Settings;
using RenneTo.DownloadManager.Communication.Server;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using Xunit;

namespace RenneTo.DownloadManager.Communication.Tests
{
    /// <summary>
    /// A partner app (PribevioTcpClient) and the download manager (PribevioTcpServer) on 127.0.0.1.
    /// </summary>
    public class TcpLinkTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own server and
        /// its own event collections.
        /// </summary>
        private readonly PribevioTcpServer _server = new PribevioTcpServer(NullLogger<PribevioTcpServer>.Instance);
        /// <summary>
        /// TryTake with a millisecond timeout lets a test wait for an event without polling or
        /// sleeping.
        /// </summary>
        private readonly BlockingCollection<IConnectedClient> _connected = new BlockingCollection<IConnectedClient>();
        private readonly BlockingCollection<(IConnectedClient, ClientDisconnectReason)> _disconnected = new BlockingCollection<(IConnectedClient, ClientDisconnectReason)>();
        private SettingsTcpClient _settings;

        public async Task InitializeAsync()
        {
            // Port 0 makes the OS assign a free port. The probe listener is stopped at once so
            // that the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _settings = new SettingsTcpClient { IpAddress = "127.0.0.1", Port = port, SendAndWaitTimeoutSeconds = 5 };
            // Handlers are attached before Start, so a connection made right after startup is not
            // missed.
            _server.ClientConnected += client => _connected.Add(client);
            _server.ClientDisconnected += (client, reason) => _disconnected.Add((client, reason));
            await _server.Start(_settings);
        }

        public async Task DisposeAsync()
        {
            // Some tests stop the server themselves, so Stop runs only if the server is still
            // running.
            if (_server.IsStarted) await _server.Stop();
        }

        /// <summary>
        /// StartOnce only reports whether the connect worked. The server-side view of the client
        /// comes from the ClientConnected event, so the helper waits up to 5 s for that event and
        /// returns both ends.
        /// </summary>
        private PribevioTcpClient Connect(out IConnectedClient serverSide)
        {
            var client = new PribevioTcpClient(NullLogger<PribevioTcpClient>.Instance);
            Assert.True(client.StartOnce(_settings));
            Assert.True(_connected.TryTake(out serverSide, 5000));
            return client;
        }

        [Fact]
        public void ClientConnects_ServerReportsIt()
        {
            var connectionChanged = new ManualResetEventSlim();
            var client = new PribevioTcpClient(NullLogger<PribevioTcpClient>.Instance);
            // ConnectionChanged can fire on another thread, so the test sets an event object and
            // waits on it instead of checking IsConnected at once.
            client.ConnectionChanged += (sender, isConnected) => { if (isConnected) connectionChanged.Set(); };

            Assert.True(client.StartOnce(_settings));

            Assert.True(_connected.TryTake(out var serverSide, 5000));
            Assert.True(connectionChanged.Wait(5000));
            Assert.True(client.IsConnected);
            // The server's own list must hold exactly one client, with the same ip:port that the
            // event reported.
            Assert.Equal(serverSide.IpPort, Assert.Single(_server.GetClients()).IpPort);
            Assert.Equal(1, _server.GetClientsCount());
            // A second start of a started client is refused.
            Assert.False(client.StartOnce(_settings));
        }

        [Fact]
        public void SendAndWait_IsAnsweredByTheOtherSide_WithMetadataIntact()
        {
            var client = Connect(out var serverSide);
            // The server's handler returns the reply itself: a success notification for the same
            // command, with a result derived from the request. Version 1.2.3 therefore comes back
            // as 1.2.3-dm.
            _server.SyncRequestReceived += command =>
            {
                Assert.True(command.TryFromMetadata(out SetPublicAppIdInfo info));
                return command.NotificationSuccess().AddMetadata(new SetPublicAppIdResult { DMVersion = info.PublicAppVersion + "-dm" });
            };
            // This client handler answers any server request by echoing the command name under an
            // Echo metadata key. The reverse check below relies on it.
            client.SyncRequestReceived += command => new RemoteNotification(command.Command, metadata: new() { ["Echo"] = command.Command });

            var request = new RemoteCommand(CommandType.SetPublicAppId.ToString()).AddMetadata(new SetPublicAppIdInfo { PublicAppId = "Game", PublicAppVersion = "1.2.3", PublicAppProcessId = 42 });
            var reply = client.SendAndWait(request);

            Assert.Equal(CommandType.SetPublicAppId.ToString(), reply.Command);
            Assert.True(reply.Success());
            Assert.Null(reply.Error());
            Assert.True(reply.TryFromMetadata(out SetPublicAppIdResult result));
            Assert.Equal("1.2.3-dm", result.DMVersion);

            // The server waits on the client the same way.
            var ask = _server.SendAndWait(serverSide.CreateCommand(CommandType.WaitApplicationReadyToInstallPackage));
            Assert.Equal(CommandType.WaitApplicationReadyToInstallPackage.ToString(), ask.Command);
            Assert.True(ask.TryFromMetadata("Echo", out string echo));
            Assert.Equal(CommandType.WaitApplicationReadyToInstallPackage.ToString(), echo);
        }

        [Fact]
        public async Task Notification_ArrivesAsMessageReceived()
        {
            var client = Connect(out var serverSide);
            var atServer = new BlockingCollection<IRemoteClientNotification>();
            var atClient = new BlockingCollection<IRemoteNotification>();
            _server.MessageReceived += notification => atServer.Add(notification);
            client.MessageReceived += notification => atClient.Add(notification);

            // A notification gets no reply. Send returns whether it went out, and the server sees
            // it through MessageReceived, tagged with the client it came from.
            Assert.True(await client.Send(new RemoteNotification(CommandType.ApplicationPerformDisconnect.ToString()).AddMetadata("Reason", "exit")));
            Assert.True(atServer.TryTake(out var received, 5000));
            Assert.Equal(CommandType.ApplicationPerformDisconnect.ToString(), received.Command);
            Assert.Equal(serverSide.IpPort, received.Client.IpPort);
            Assert.True(received.TryFromMetadata("Reason", out string reason));
            Assert.Equal("exit", reason);

            var info = new PackageDownloadStartedInfo { PublicPackageId = "course-1" };
            // A typed info object goes in as metadata, and the receiving side reads it back by
            // type.
            Assert.True(await _server.Send(serverSide.CreateNotification(CommandType.PackageDownloadStarted).AddMetadata(info)));
            Assert.True(atClient.TryTake(out var pushed, 5000));
            Assert.Equal(CommandType.PackageDownloadStarted.ToString(), pushed.Command);
            Assert.True(pushed.TryFromMetadata(out PackageDownloadStartedInfo started));
            Assert.Equal("course-1", started.PublicPackageId);

            // A notification for a client the server does not know is not sent.
            Assert.False(await _server.Send(new ConnectedClient { IpPort = "127.0.0.1:1" }.CreateNotification(CommandType.PackageInstalled)));
        }

        [Fact]
        public async Task StartContinuous_BeforeTheServer_ConnectsOnceItStarts()
        {
            await _server.Stop();
            var client = new PribevioTcpClient(NullLogger<PribevioTcpClient>.Instance);
            // A 1 s retry interval lets the client keep retrying while the server is down and
            // connect soon after it starts. The settings object belongs to this test instance, so
            // other tests keep their own values.
            _settings.ShortRetryConnectTimeInSeconds = 1;
            client.StartContinuous(_settings);
            await Task.Delay(1500);

            await _server.Start(_settings);
            Assert.True(_connected.TryTake(out _, 5000));
            client.Stop();
        }

        [Fact]
        public async Task StartOnce_AfterAFailedConnect_CanStartAgain()
        {
            await _server.Stop();
            var client = new PribevioTcpClient(NullLogger<PribevioTcpClient>.Instance);
            // With the server down StartOnce returns false. That failure does not count as
            // started, because the later StartOnce succeeds, unlike the second start of a
            // connected client.
            Assert.False(client.StartOnce(_settings));

            await _server.Start(_settings);
            Assert.True(client.StartOnce(_settings));
            Assert.True(_connected.TryTake(out _, 5000));
        }

        [Fact]
        public void SendAndWait_ToAClientWithNoHandler_IsAnsweredEmpty()
        {
            Connect(out var serverSide);

            // This client has no SyncRequestReceived handler. SendAndWait still returns a reply,
            // but without the Echo key.
            var ask = _server.SendAndWait(serverSide.CreateCommand(CommandType.WaitApplicationReadyToInstallPackage));

            Assert.False(ask.TryFromMetadata("Echo", out string _));
        }

        [Fact]
        public async Task Disconnects_RaiseClientDisconnected_WithTheirReason()
        {
            var leaving = Connect(out var leavingSide);
            // A client that stops on its own is reported with the reason Normal.
            leaving.Stop();
            Assert.True(_disconnected.TryTake(out var left, 5000));
            Assert.Equal((leavingSide.IpPort, ClientDisconnectReason.Normal), (left.Item1.IpPort, left.Item2));
            Assert.False(leaving.IsConnected);

            Connect(out var removedSide);
            // Stopping the server drops its remaining clients with the reason Removed and leaves
            // GetClients empty. The first client has already left, so only one more event is
            // expected.
            await _server.Stop();
            Assert.True(_disconnected.TryTake(out var removed, 5000));
            Assert.Equal((removedSide.IpPort, ClientDisconnectReason.Removed), (removed.Item1.IpPort, removed.Item2));
            Assert.Empty(_server.GetClients());
        }
    }
}
