/*
 * Wraps a WatsonTcp client so it can connect once or keep retrying, reconnect after the server
 * drops it, and exchange messages. StartOnce and StartContinuous both go through
 * PrepareNewSession, which sets IsStarted and renews a cancelled token source; Stop cancels that
 * source and tears the socket down. Each connect attempt builds a fresh WatsonTcpClient and wires
 * its events. Received streams become MessageReceived notifications, and synchronous requests are
 * answered by the SyncRequestReceived handler. _client, _retryCount and _cancellationToken are
 * shared by callers, the background retry loop and the reconnect task.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.Settings;

using Microsoft.Extensions.Logging;

using WatsonTcp;

namespace RenneTo.DownloadManager.Communication.Client
{
    public class PribevioTcpClient : IPribevioTcpClient
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Counts failed connect attempts in the current session; from the fifth failure on,
        /// retries wait the long delay.
        /// </summary>
        private int _retryCount = 0;
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private WatsonTcp.WatsonTcpClient _client;
        /// <summary>
        /// Token of the current _cancellationTokenSource; both are replaced together when a
        /// cancelled session is restarted.
        /// </summary>
        private CancellationToken _cancellationToken;

        public event ConnectionChangedHandler ConnectionChanged;
        public event MessageReceivedHandler MessageReceived;
        public event SyncRequestReceivedHandler SyncRequestReceived;

        public bool IsStarted { get; private set; }
        public bool IsConnected { get; private set; }
        public SettingsTcpClient SettingsTcpClient { get; private set; }

        public PribevioTcpClient(ILogger<PribevioTcpClient> logger)
        {
            _logger = logger;
            _cancellationToken = _cancellationTokenSource.Token;
        }

        /// <summary>
        /// Makes a single synchronous connect attempt; returns false without trying when a session
        /// is already started.
        /// </summary>
        public bool StartOnce(SettingsTcpClient settingsTcpClient)
        {
            var prepareResult = PrepareNewSession(settingsTcpClient);
            if (prepareResult)
            {
                // A failed connect ends the session, so a later start may try again.
                IsStarted = CreateWatsonTcpClient();
                return IsStarted;
            }

            return prepareResult;
        }

        /// <summary>
        /// Returns at once, because the retry loop runs on the thread pool; success shows only
        /// through ConnectionChanged or IsConnected.
        /// </summary>
        public void StartContinuous(SettingsTcpClient settingsTcpClient)
        {
            var prepareResult = PrepareNewSession(settingsTcpClient);
            if (prepareResult)
            {
                _ = Task.Run(DoStart, _cancellationToken);
            }
        }

        /// <summary>
        /// Returns false if a session is running; otherwise it records the settings, marks the
        /// session started and resets the retry count.
        /// </summary>
        private bool PrepareNewSession(SettingsTcpClient settingsTcpClient)
        {
            if (IsStarted)
            {
                _logger.LogDebug("PribevioTcpClient is already started");
                return false;
            }

            SettingsTcpClient = settingsTcpClient;
            IsStarted = true;
            _retryCount = 0;

            // A source cancelled by Stop stays cancelled, so without a fresh one the new session's
            // loop and delays would end immediately.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
                _cancellationTokenSource = new CancellationTokenSource();
                _cancellationToken = _cancellationTokenSource.Token;
            }

            return true;
        }

        /// <summary>
        /// Cancels first, so the retry loop and any pending reconnect stop before the client is
        /// disposed.
        /// </summary>
        public void Stop()
        {
            if (!IsStarted)
            {
                _logger.LogDebug("PribevioTcpClient is already stopped");
                return;
            }

            IsStarted = false;
            _cancellationTokenSource?.Cancel();
            DoStop();
        }

        private async Task DoStart()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                // Ends the loop when an earlier attempt already holds a live connection.
                if (_client != null && _client.Connected)
                {
                    _logger.LogDebug("PribevioTcpClient is already connected");
                    break;
                }

                var success = CreateWatsonTcpClient();
                if (success)
                {
                    break;
                }

                if (_cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Example: failures one to four raise _retryCount to 1 through 4 and wait
                // ShortRetryConnectTimeInSeconds; from the fifth failure (count 5)
                // LongRetryConnectTimeInSeconds is used.
                var delay = ++_retryCount < 5 ? SettingsTcpClient.ShortRetryConnectTimeInSeconds : SettingsTcpClient.LongRetryConnectTimeInSeconds;
                // Cancelling during this wait throws out of the loop and ends the background task.
                await Task.Delay(TimeSpan.FromSeconds(delay), _cancellationToken);
            }
        }

        private bool CreateWatsonTcpClient()
        {
            try
            {
                // A new client for each attempt; handlers are attached before Connect so the
                // connect event reaches OnServerConnected.
                _client = new WatsonTcpClient(SettingsTcpClient.IpAddress, SettingsTcpClient.Port);

                _client.Events.ServerConnected += OnServerConnected;
                _client.Events.ServerDisconnected += OnServerDisconnected;
                _client.Events.StreamReceived += OnStreamReceived;
                _client.Callbacks.SyncRequestReceived += OnSyncRequestReceived;

                // A Stop that arrives while the client is being built disposes it instead of
                // connecting.
                if (_cancellationToken.IsCancellationRequested)
                {
                    DoStop();
                    return false;
                }

                _client.Connect();
                _logger.LogInformation($"PribevioTcpClient started: {SettingsTcpClient.IpAddress}:{SettingsTcpClient.Port}");

                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"PribevioTcpClient failed to start");
            }

            return false;
        }

        private void DoStop()
        {
            _logger.LogInformation("PribevioTcpClient is stopping...");

            // Only a live connection is disconnected; the client is disposed and cleared either
            // way, so DoStart's already-connected check starts fresh.
            if (_client?.Connected ?? false)
            {
                _client?.Disconnect();
                IsConnected = false;
            }

            _client?.Dispose();
            _client = null;
            _logger.LogInformation("PribevioTcpClient stopped");
        }
        private void OnServerConnected(object sender, ConnectionEventArgs args)
        {
            IsConnected = true;
            _logger.LogInformation($"PribevioTcpClient connected to Server: {args.IpPort}");
            ConnectionChanged?.Invoke(this, IsConnected);
        }

        /// <summary>
        /// Tears down the dropped client, then after a short delay reruns the retry loop with the
        /// count reset; passing the current token lets Stop prevent it.
        /// </summary>
        private void OnServerDisconnected(object sender, DisconnectionEventArgs args)
        {
            IsConnected = false;
            _logger.LogInformation("PribevioTcpClient disconnected from Server");
            ConnectionChanged?.Invoke(this, IsConnected);

            DoStop();

            _ = Task.Run(async () =>
            {
                _retryCount = 0;
                _logger.LogInformation("PribevioTcpClient trying to reconnect to Server");
                await Task.Delay(TimeSpan.FromSeconds(SettingsTcpClient.ShortRetryConnectTimeInSeconds));
                await DoStart();
            }, _cancellationToken);
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs args)
        {
            _logger.LogInformation("TCP Server message received: " + args.IpPort);
            var notification = new RemoteNotification(args.Data, args.Metadata);

            MessageReceived?.Invoke(notification);
        }

        /// <summary>
        /// Copies up to ContentLength bytes in 64 KiB chunks and ends early if the stream returns
        /// no data. Example: 100000 bytes can arrive as 65536 then 34464, leaving length 0.
        /// </summary>
        private void OnStreamReceived(object sender, StreamReceivedEventArgs args)
        {
            var length = args.ContentLength;
            int read = 0;
            var buffer = new byte[65536];

            using var ms = new MemoryStream();
            while (length > 0)
            {
                read = args.DataStream.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    ms.Write(buffer, 0, read);
                    length -= read;
                }
                else
                {
                    break;
                }
            }

            var notification = new RemoteNotification(ms.ToArray(), args.Metadata);

            MessageReceived?.Invoke(notification);
        }

        /// <summary>
        /// Converts the request to a RemoteCommand and asks the SyncRequestReceived handler for the
        /// reply; with several handlers, only the last return value is used.
        /// </summary>
        private SyncResponse OnSyncRequestReceived(SyncRequest args)
        {
            var command = new RemoteCommand(args.Data, args.Metadata);
            _logger.LogInformation("OnSyncRequestReceived: Command=" + command.Command);

            var response = SyncRequestReceived?.Invoke(command);
            // With no handler attached the reply carries no metadata and no data.
            return new SyncResponse(args, response?.Metadata, response?.Data);
        }

        /// <summary>
        /// Sends the notification's Command text as the message body along with its metadata, and
        /// returns the library's success flag.
        /// </summary>
        public async Task<bool> Send(IRemoteNotification notification)
        {
            _logger.LogDebug("Send === command=" + notification.Command);
            var data = notification.Command.ToString();
            var response = await _client.SendAsync(data, notification.Metadata, default);
            return response;
        }

        /// <summary>
        /// Blocks until the reply arrives or the timeout passes; settings hold seconds, so 10
        /// becomes 10000 ms for the library.
        /// </summary>
        public IRemoteNotification SendAndWait(IRemoteCommand command)
        {
            _logger.LogDebug("SendAndWait === command=" + command.Command);
            var response = _client.SendAndWait(SettingsTcpClient.SendAndWaitTimeoutSeconds * 1000, command.Data, command.Metadata);
            var notification = new RemoteNotification(response.Data, response.Metadata);
            return notification;
        }
    }
}
