/*
 * Hosts the TCP server that client applications talk to and runs a background loop that works
 * through the task queue. StartAsync wires the server's connect, disconnect, message and
 * synchronous-request events to handlers here and starts the server with the TCP settings. Only
 * then does the base class launch ExecuteAsync. A client must first register with a SetPublicAppId
 * request, which is validated and handed to the application manager; after that its commands go to
 * the command processor and are answered synchronously. Send and SendAndWait let other code push
 * messages through the same server.
 */
using RenneTo.DownloadManager.Business;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Communication.Models.Settings;
using RenneTo.DownloadManager.Communication.Server;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Utils.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.HostedServices
{
    public class ApplicationServerHostedService : BackgroundService, IApplicationServerManager
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly SettingsTcp _settingsTcp;
        private readonly IPribevioTcpServer _pribevioTcpServer;
        private readonly IRemoteCommandProcessor _commandProcessor;
        private readonly IApplicationManager _applicationManager;

        public ApplicationServerHostedService(ILogger<ApplicationServerHostedService> logger, IServiceProvider serviceProvider, IOptions<SettingsTcp> settingsTcpOptions, IPribevioTcpServer pribevioTcpServer, IRemoteCommandProcessor commandProcessor, IApplicationManager applicationManager)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            // Value is read once, so the settings present at construction are the ones passed to
            // Start.
            _settingsTcp = settingsTcpOptions.Value;
            _pribevioTcpServer = pribevioTcpServer;
            _commandProcessor = commandProcessor;
            _applicationManager = applicationManager;
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"StartAsync - Worker running at: {DateTime.Now}");
            
            // The handlers are attached before the server starts, so a client that connects at
            // once is registered and answered.
            _pribevioTcpServer.ClientConnected += OnClientConnected;
            _pribevioTcpServer.ClientDisconnected += OnClientDisconnected;
            _pribevioTcpServer.MessageReceived += OnMessageReceived;
            _pribevioTcpServer.SyncRequestReceived += OnSyncRequestReceived;
            // Awaited before base.StartAsync, so the queue loop starts only after the server has
            // started; if Start throws, the loop never begins.
            await _pribevioTcpServer.Start(_settingsTcp);
            
            await base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"StopAsync - Worker stopping at: {DateTime.Now}");

            _pribevioTcpServer.ClientConnected -= OnClientConnected;
            _pribevioTcpServer.ClientDisconnected -= OnClientDisconnected;
            _pribevioTcpServer.MessageReceived -= OnMessageReceived;
            _pribevioTcpServer.SyncRequestReceived -= OnSyncRequestReceived;
            
            // The handlers are detached first, so nothing the server raises while stopping is
            // handled here.
            await _pribevioTcpServer.Stop();
            
            // Awaited, so the queue loop has ended when this method returns.
            await base.StopAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Task.Delay below also watches the token and throws OperationCanceledException,
            // ending the loop without waiting out the five seconds.
            while (!stoppingToken.IsCancellationRequested)
            {
                var taskDispatcher = _serviceProvider.GetRequiredService<ITaskDispatcher>();
                // No token is passed, so a running task finishes before stopping is noticed; an
                // exception from it leaves ExecuteAsync and ends the loop.
                await taskDispatcher.ProcessNextTaskInQueue();

                // One queued task is taken per pass, so 12 waiting tasks need at least 60 seconds
                // of delay on top of their own run time.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }

        private void OnClientConnected(IConnectedClient client)
        {
            // Only logged; a client counts as registered after its SetPublicAppId request
            // succeeds.
            _logger.LogInformation("OnClientConnected: " + client.IpPort);
        }

        private void OnClientDisconnected(IConnectedClient client, ClientDisconnectReason reason)
        {
            _logger.LogInformation($"OnClientDisconnected: {client.IpPort} ({reason})");

            // This lets the application manager forget the client's app mapping, so a reconnect
            // must send SetPublicAppId again.
            _applicationManager.ClientDisconnected(client);
        }
        
        private void OnMessageReceived(IRemoteClientNotification notification)
        {
            // Logged before the validity check, so messages from unregistered clients still reach
            // the log.
            _logger.LogInformation("OnMessageReceived: " + notification.Client.IpPort + " / " + notification.Command + Environment.NewLine + notification.ToLogString());

            // Unknown client app, ignore
            if (!_applicationManager.IsValidClient(notification.Client))
            {
                // Notifications get no reply, so the sender receives no answer when its message is
                // dropped.
                return;
            }

            // Execute notification
            _commandProcessor.ProcessNotification(notification)
                .LogIfError(_logger, false, "_commandProcessor.ProcessNotification(command=" + notification.Command + ")");
        }

        /// <summary>
        /// Answers a synchronous request; SetPublicAppId is the only command accepted before
        /// the client is registered.
        /// </summary>
        private IRemoteClientNotification OnSyncRequestReceived(IRemoteClientCommand command)
        {
            _logger.LogInformation("OnSyncRequestReceived: " + command.Client.IpPort + " / " + command.Command + Environment.NewLine + command.ToLogString());

            IRemoteClientNotification result;

            // First command to set AppId (other command will be accepted only after this)
            if (command.Command == CommandType.SetPublicAppId.ToString())
            {
                // Tested before IsValidClient so an unregistered client can register; a registered
                // client may send it again, and ClientConnected decides the outcome.
                result = SetPublicAppId(command);
            }
            // Unknown client app
            else if (!_applicationManager.IsValidClient(command.Client))
            {
                // Any other command from a client that has not registered gets this error reply
                // instead of being executed.
                result = command.NotificationError("Invalid client");
            }
            // Execute command
            else
            {
                // The processor works asynchronously, but this handler must return the reply
                // directly, so the task is waited on below.
                var task = _commandProcessor.ProcessCommand(command)
                    .LogIfError(_logger, false, "_commandProcessor.ProcessCommand(command=" + command.Command + ")");

                // Blocks the server thread that raised the request until the command ends; if the
                // task faults, WaitAll throws an AggregateException out of this handler.
                Task.WaitAll(task);
                
                // The task has completed by now, so Result returns without waiting.
                result = task.Result;
            }
            
            // Return notification
            return result;
        }

        /// <summary>
        /// Checks the request in a fixed order and stops at the first failure, which sets both the
        /// error text and the ConnectionResult sent back. The order is: metadata parse, empty
        /// PublicAppId, the reserved name, empty PublicAppVersion, empty DllVersion, unparseable
        /// DllVersion, then a DllVersion newer than Constants.ApplicationVersion. Only a request
        /// that passes every check reaches the application manager.
        /// </summary>
        private IRemoteClientNotification SetPublicAppId(IRemoteClientCommand command)
        {
            IRemoteClientNotification result;
            
            // Validate
            string error = null;
            ConnectionResult? connectionResult = null;
            if (!command.TryFromMetadata(out SetPublicAppIdInfo info))
            {
                error = "Can't parse SetPublicAppIdInfo metadata: " + command.ToLogString();
                connectionResult = ConnectionResult.InvalidMetadataError;
            }
            // Empty PublicAppId
            else if (string.IsNullOrWhiteSpace(info.PublicAppId))
            {
                error = "SetPublicAppIdInfo.PublicAppId is empty";
                connectionResult = ConnectionResult.InvalidApplicationIdError;
            }
            // Invalid PublicAppId
            else if (string.Equals(info.PublicAppId, "DownloadManager", StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so "downloadmanager" is rejected too.
                error = "SetPublicAppIdInfo.PublicAppId can't be 'DownloadManager'";
                connectionResult = ConnectionResult.InvalidApplicationIdError;
            }
            // Empty AppVersion
            else if (string.IsNullOrWhiteSpace(info.PublicAppVersion))
            {
                error = "SetPublicAppIdInfo.PublicAppVersion is empty";
                connectionResult = ConnectionResult.InvalidApplicationVersionError;
            }
            // Empty AppBuild
            else if (string.IsNullOrWhiteSpace(info.DllVersion))
            {
                error = "SetPublicAppIdInfo.DllVersion is empty";
                connectionResult = ConnectionResult.InvalidDllVersionError;
            }
            // Invalid version of AppBuild
            else
            {
                var adapterBuildVersion = info.DllVersion.ParseToVersion();
                if (adapterBuildVersion == null)
                {
                    // ParseToVersion reports a bad format by returning null.
                    error = "SetPublicAppIdInfo.DllVersion has invalid format: " + info.DllVersion;
                    connectionResult = ConnectionResult.InvalidDllVersionError;
                }
                else
                {
                    var supportedVersion = Constants.ApplicationVersion.ParseToVersion();
                    // Only a newer DLL is refused: with an application version of 2.0.5, a
                    // DllVersion of 2.1.0 fails, while 2.0.5 or 1.9.0 passes.
                    if (adapterBuildVersion > supportedVersion)
                    {
                        error = $"SetPublicAppIdInfo.DllVersion not supported: AppVersion={supportedVersion}";
                        connectionResult = ConnectionResult.InvalidDllVersionError;
                    }
                }
            }
            
            // Error
            if (!string.IsNullOrWhiteSpace(error))
            {
                // Every branch that sets error also sets connectionResult, so GetValueOrDefault
                // yields that specific code; the reply also carries this application's version.
                _logger.LogError("SetPublicAppId: " + error);
                result = command.NotificationError(error)
                    .AddMetadata(new SetPublicAppIdResult {ConnectionResult = connectionResult.GetValueOrDefault(), DMVersion = Constants.ApplicationVersion});
                return result;
            }
            
            // Save mapping ClientPort -> PublicAppId/AppVersion
            var added = _applicationManager.ClientConnected(command.Client, info);
            // ClientConnected answers in three ways: null when the app and version don't exist,
            // true when the client was recorded, and false when the key already exists. Null and
            // false both reply with InvalidApplicationIdError.
            if (added == null)
            {
                error = "PublicAppId=" + info.PublicAppId + " Version=" + info.PublicAppVersion + " is not exist in Database";
                result = command.NotificationError(error)
                    .AddMetadata(new SetPublicAppIdResult { ConnectionResult = ConnectionResult.InvalidApplicationIdError, DMVersion = Constants.ApplicationVersion });
            }
            // Success
            else if (added.Value)
            {
                result = command.NotificationSuccess()
                    .AddMetadata(new SetPublicAppIdResult { ConnectionResult = ConnectionResult.Success, DMVersion = Constants.ApplicationVersion });
            }
            // Key already exist in dictionary
            else
            {
                error = "Can't add PublicAppId=" + info.PublicAppId + ", key already exist";
                result = command.NotificationError(error)
                    .AddMetadata(new SetPublicAppIdResult { ConnectionResult = ConnectionResult.InvalidApplicationIdError, DMVersion = Constants.ApplicationVersion });
            }
            
            // Return
            return result;
        }

        public async Task<bool> Send(IRemoteClientNotification notification)
        {
            return await _pribevioTcpServer.Send(notification);
        }

        /// <summary>
        /// Blocks until the server's SendAndWait returns a reply, unlike the asynchronous Send
        /// above.
        /// </summary>
        public IRemoteNotification SendAndWait(IRemoteClientCommand command)
        {
            return _pribevioTcpServer.SendAndWait(command);
        }
    }
}
