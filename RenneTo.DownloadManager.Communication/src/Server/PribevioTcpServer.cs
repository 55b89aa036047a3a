/*
 * Wraps a WatsonTcp server and turns its connection, stream and synchronous-request events into
 * client models and command objects for subscribers. Connected clients are tracked in a concurrent
 * dictionary keyed by IpPort. An entry is added on connect and removed on disconnect, and the
 * dictionary is checked before each receive dispatch and each client send, so traffic from unknown
 * endpoints is logged and dropped. Start must run before any send or Stop, since these use the
 * server and settings it creates. Stop disconnects tracked clients, waits briefly for them to go,
 * then disposes the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Communication.Models.Settings;
using Microsoft.Extensions.Logging;
using WatsonTcp;

namespace RenneTo.DownloadManager.Communication.Server
{
    public class PribevioTcpServer : IPribevioTcpServer
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by the IpPort text with the default ordinal, case-sensitive comparison; this
        /// registry decides whether a client is known.
        /// </summary>
        protected internal readonly ConcurrentDictionary<string, IConnectedClient> Clients = new ConcurrentDictionary<string, IConnectedClient>();
        private WatsonTcpServer _server;

        public event ClientConnectedHandler ClientConnected;
        public event ClientDisconnectedHandler ClientDisconnected;

        public event MessageReceivedHandler MessageReceived;
        public event SyncRequestReceivedHandler SyncRequestReceived;

        public SettingsTcp SettingsTcp { get; private set; }

        public bool IsStarted { get; private set; }

        public PribevioTcpServer(ILogger<PribevioTcpServer> logger)
        {
            _logger = logger;
        }

        public async Task Start(SettingsTcp settingsTcp)
        {
            _logger.LogInformation($"{nameof(PribevioTcpServer)} is starting...");
            SettingsTcp = settingsTcp;

            _server = new WatsonTcpServer(SettingsTcp.IpAddress, SettingsTcp.Port);
            
            _server.Events.ClientConnected += OnClientConnected;
            _server.Events.ClientDisconnected  += OnClientDisconnected;
            _server.Events.StreamReceived  += OnStreamReceived;
            // Sync requests use a callback rather than an event because the callback's return
            // value is sent back to the requesting client as the reply.
            _server.Callbacks.SyncRequestReceived += OnSyncRequestReceived;

            _server.Start();

            IsStarted = true;
            _logger.LogInformation($"{nameof(PribevioTcpServer)} started: {SettingsTcp.IpAddress}:{SettingsTcp.Port}");
        }

        private void ServerLogger(Severity severity, string message)
        {
            _logger.LogDebug($"WatsonTcpServer: {severity}: {message}");
        }

        public async Task Stop()
        {
            _logger.LogInformation($"{nameof(PribevioTcpServer)} is stopping...");
            // Disconnects are requested for every tracked client first; the loop below then polls
            // the server's own client list.
            foreach (var client in Clients.Values)
            {
                _logger.LogInformation("Disconnecting the TCP Client... " + client.IpPort);
                _server.DisconnectClient(client.IpPort);
            }

            // Polls every 500 ms and gives up after the eleventh wait, about 5.5 seconds in total,
            // then stops the server whether or not clients remain.
            var attempt = 0;
            while (_server.ListClients().Any())
            {
                attempt++;
                _logger.LogInformation($"Waiting for all clients have been disconnected... (attempt #{attempt})");
                await Task.Delay(TimeSpan.FromMilliseconds(500));
                if (attempt > 10)
                {
                    break;
                }
            }

            _server.Stop();
            _server.Dispose();
            _server = null;

            IsStarted = false;
            _logger.LogInformation($"{nameof(PribevioTcpServer)} stopped");
        }

        private void OnClientConnected(object sender, ConnectionEventArgs args)
        {
            var client = new ConnectedClient
            {
                IpPort = args.IpPort,
            };
            // A reconnect from the same IpPort replaces the old entry instead of failing.
            Clients.AddOrUpdate(client.IpPort, client, (key, oldValue) => client);

            _logger.LogInformation("TCP Client connected: " + client.IpPort);

            ClientConnected?.Invoke(client);
        }

        private void OnClientDisconnected(object sender, DisconnectionEventArgs args)
        {
            // TryRemove returns the stored instance, so ClientDisconnected receives the same
            // object that ClientConnected handed out.
            if (!Clients.TryRemove(args.IpPort, out IConnectedClient client))
            {
                _logger.LogInformation($"Unknown TCP Client disconnected: {args.IpPort} ({args.Reason})");
                return;
            }

            _logger.LogInformation($"TCP Client disconnected: {client.IpPort} ({args.Reason})");
            // The reason is converted by its numeric value, so both enums must keep matching
            // member values.
            ClientDisconnected?.Invoke(client, (ClientDisconnectReason)args.Reason);
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs args)
        {
            if (!Clients.TryGetValue(args.IpPort, out IConnectedClient client))
            {
                _logger.LogError("Unknown TCP Client message received: " + args.IpPort);
                return;
            }

            _logger.LogInformation("TCP Client message received: " + args.IpPort);

            var notification = new RemoteClientNotification(client, args.Data, args.Metadata);
            MessageReceived?.Invoke(notification);
        }

        private void OnStreamReceived(object sender, StreamReceivedEventArgs args)
        {
            if (!Clients.TryGetValue(args.IpPort, out IConnectedClient client))
            {
                _logger.LogError("OnStreamReceived: Unknown TCP Client message received: " + args.IpPort);
                return;
            }

            // Copies at most 65536 bytes per read until ContentLength bytes are in; when every
            // read fills the buffer, a 150000-byte message takes reads of 65536, 65536 and 18928.
            // A read of 0 ends the loop early and leaves a shorter payload.
            long bytesRemaining = args.ContentLength;
            int read = 0;
            byte[] buffer = new byte[65536];

            using var ms = new MemoryStream();
            while (bytesRemaining > 0)
            {
                read = args.DataStream.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    ms.Write(buffer, 0, read);
                    bytesRemaining -= read;
                }
                else
                {
                    break;
                }
            }

            // The incoming metadata carries the command name under its key, so the notification's
            // Command reads that name back without SetCommand.
            var notification = new RemoteClientNotification(client, ms.ToArray(), args.Metadata);
            MessageReceived?.Invoke(notification);
        }

        private SyncResponse OnSyncRequestReceived(SyncRequest args)
        {
            if (!Clients.TryGetValue(args.IpPort, out IConnectedClient client))
            {
                _logger.LogError("OnSyncRequestReceived: Unknown TCP Client sync request: " + args.IpPort);
                // An unknown sender is still answered, with a reply carrying no metadata or data.
                return new SyncResponse(args, null, null);
            }

            var request = new RemoteClientCommand(client, args.Data, args.Metadata);
            _logger.LogInformation("OnSyncRequestReceived: command=" + request.Command);

            // With no subscriber, or a subscriber that returns null, the reply likewise carries
            // null metadata and data.
            var notification = SyncRequestReceived?.Invoke(request);

            // return server response
            return new SyncResponse(args, notification?.Metadata, notification?.Data);
        }

        public int GetClientsCount()
        {
            // Counts the server's own connections, not the tracked Clients dictionary.
            return _server.Connections;
        }

        public IEnumerable<IConnectedClient> GetClients()
        {
            return Clients.Values;
        }

        #region --- Send ---

        /// <summary>
        /// Sends text to an IpPort without checking the tracked clients. A faulted send is rethrown
        /// when task.Result is read, wrapped in an AggregateException.
        /// </summary>
        public async Task<bool> Send(string ipPort, string data)
        {
            return await _server.SendAsync(ipPort, data)
                .ContinueWith(task =>
                {
                    if (task!=null && task.IsFaulted)
                    {
                        var ex = task.Exception;
                    }

                    return task.Result;
                });
        }

        public async Task<bool> Send(IRemoteClientNotification notification)
        {
            _logger.LogDebug($"Send === command={notification.Command} client={notification.Client.IpPort}");

            // Only clients still in the registry are sent to; a departed client returns false
            // without any network call.
            if (!Clients.ContainsKey(notification.Client.IpPort))
            {
                _logger.LogError("Send: TCP Client not found: " + notification.Client.IpPort);
                return false;
            }


            var response = await _server.SendAsync(notification.Client.IpPort, notification.Data, notification.Metadata)
                .ContinueWith(task =>
                {
                    if (task!=null && task.IsFaulted)
                    {
                        var ex = task.Exception;
                    }

                    return task.Result;
                });
            return response;
        }

        /// <summary>
        /// Blocks the calling thread for up to SendAndWaitTimeoutSeconds (15000 ms at the default)
        /// until the client replies. The reply's data and metadata become a RemoteNotification
        /// whose Command comes from the reply metadata. Returns null for an untracked client.
        /// </summary>
        public IRemoteNotification SendAndWait(IRemoteClientCommand command)
        {
            _logger.LogDebug($"SendAndWait === command={command.Command} client={command.Client.IpPort}");

            if (!Clients.ContainsKey(command.Client.IpPort))
            {
                _logger.LogError("SendAndWait: TCP Client not found: " + command.Client.IpPort);
                return null;
            }

            var response = _server.SendAndWait( SettingsTcp.SendAndWaitTimeoutSeconds * 1000, command.Client.IpPort, command.Data, command.Metadata);
            var notification = new RemoteNotification(response.Data, response.Metadata);
            return notification;
        }

        #endregion
    }
}
