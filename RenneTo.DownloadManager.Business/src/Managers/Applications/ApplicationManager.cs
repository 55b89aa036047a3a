/*
 * Tracks the connected application clients by public app id and routes requests and notifications
 * to them. ClientConnected checks a client's announced id, version, path and process id against
 * the application repository, stores the path and process id, adds the client to the concurrent
 * map and informs the task dispatcher. ClientDisconnected removes the client again. Both raise
 * AppConnected with whether any client is still mapped. The request and notification methods
 * resolve their target through GetClient and send through an IApplicationServerManager. That
 * manager, the repository and the dispatcher are all resolved from the service provider at each
 * call, not held in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Common.Exceptions;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Repository.EntityFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RenneTo.DownloadManager.Business.Managers.Applications
{
    public class ApplicationManager : IApplicationManager, IApplicationStatusManager
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Matches clients by value when disconnecting or validating, since the map is keyed by app
        /// id rather than by client.
        /// </summary>
        private readonly ConnectedClientComparer _clientComparer = new ConnectedClientComparer();
        /// <summary>
        /// Holds one client per public app id; a second client announcing an id already present is
        /// refused by TryAdd in ClientConnected.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IConnectedClient> _publicAppIdToClientMap = new();

        public event AppConnectedDelegate AppConnected;
        public event CloseAfterInstallerStartedDelegate CloseAfterInstallerStarted;

        public ApplicationManager(ILogger<ApplicationManager> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Passes true while at least one client is mapped and false once the map is empty.
        /// </summary>
        public void NotifyAppConnected()
        {
            bool isAnyAppConnected = _publicAppIdToClientMap.Any();
            AppConnected?.Invoke(isAnyAppConnected);
        }

        public void NotifyCloseAfterInstallerStarted()
        {
            CloseAfterInstallerStarted?.Invoke();
        }

        /// <summary>
        /// Returns false for missing or invalid announce data or an id that is already mapped, null
        /// when the repository has no such application or its version differs, and true once the
        /// client is added. It blocks the calling thread on the repository tasks.
        /// </summary>
        public bool? ClientConnected(IConnectedClient client, SetPublicAppIdInfo info)
        {
            if (string.IsNullOrWhiteSpace(info.PublicAppId))
            {
                _logger.LogError("ClientConnected: PublicAppId is empty");
                return false;
            }

            if (string.IsNullOrWhiteSpace(info.PublicAppVersion))
            {
                _logger.LogError("ClientConnected: PublicAppVersion is empty");
                return false;
            }

            if (string.IsNullOrWhiteSpace(info.PublicAppPath))
            {
                _logger.LogError("ClientConnected: PublicAppPath is empty");
                return false;
            }

            // Rejects process ids below 1, including the default 0.
            if (info.PublicAppProcessId < 1)
            {
                _logger.LogError("ClientConnected: PublicAppProcessId is empty");
                return false;
            }

            var applicationRepository = _serviceProvider.GetRequiredService<IApplicationRepository>();

            var getApplicationTask = applicationRepository.GetApplicationEntity(info.PublicAppId);
            // This method is not async, so the repository result is taken by blocking; a fault in
            // the task surfaces as an AggregateException.
            Task.WaitAll(getApplicationTask);
            var applicationEntity = getApplicationTask.Result;

            if (applicationEntity == null)
            {
                _logger.LogError(
                    $"ClientConnected: PublicAppId is not exist in Database: PublicAppId={info.PublicAppId} Version={info.PublicAppVersion} Client={client.IpPort}");
                return null;
            }

            // Exact string comparison, so for example 1.2 against 1.2.0 counts as a mismatch.
            if (applicationEntity.Version != info.PublicAppVersion)
            {
                _logger.LogError(
                    $"ClientConnected: PublicAppVersion doesn't match in Database: PublicAppId={info.PublicAppId} Version={info.PublicAppVersion} Client={client.IpPort}");
                return null;
            }

            // The database is updated before the map insert, so a duplicate id still records the
            // new path and process id even though TryAdd then fails.
            applicationEntity.Path = info.PublicAppPath;
            applicationEntity.ProcessId = info.PublicAppProcessId;
            var updateTask = applicationRepository.UpdateApplication(applicationEntity);
            Task.WaitAll(updateTask);

            var result = _publicAppIdToClientMap.TryAdd(info.PublicAppId, client);

            if (result)
            {
                _logger.LogInformation(
                    $"ClientConnected: PublicAppId={info.PublicAppId} Client={client.IpPort} pair was added to the Map");
            }
            else
            {
                _logger.LogError($"ClientConnected: Can't add PublicAppId={info.PublicAppId}, key already exist");
            }

            // Only a newly added client is passed on to the dispatcher, which receives the
            // announce info.
            if (result)
            {
                // activate connection processor, for resolve old requests
                var taskDispatcher = _serviceProvider.GetRequiredService<ITaskDispatcher>();
                taskDispatcher.ApplicationConnected(info);
            }

            // Raised after both a successful add and a duplicate, but not after the earlier
            // validation returns.
            NotifyAppConnected();

            return result;
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException if more than one map entry matches the
        /// client.
        /// </summary>
        public bool ClientDisconnected(IConnectedClient client)
        {
            var entryToRemove =
                _publicAppIdToClientMap.SingleOrDefault(x => _clientComparer.Equals(x.Value, client));

            // A default KeyValuePair has a null key and value, which means no entry matched.
            if (entryToRemove.Key == null || entryToRemove.Value == null)
            {
                _logger.LogDebug(
                    $"ClientDisconnected: PublicAppId={entryToRemove.Key} Client={entryToRemove.Value?.IpPort} pair not found in the Map");
                return false;
            }

            // This KeyValuePair overload removes the entry only if the key still maps to that same
            // value, so a client added under the id in the meantime stays.
            var result = _publicAppIdToClientMap.TryRemove(entryToRemove);

            if (result)
            {
                _logger.LogInformation(
                    $"ClientDisconnected: PublicAppId={entryToRemove.Key} Client={entryToRemove.Value?.IpPort} pair was removed from the Map");
            }
            else
            {
                _logger.LogInformation(
                    $"ClientDisconnected: PublicAppId={entryToRemove.Key} Client={entryToRemove.Value?.IpPort} pair not found in the Map");
            }

            NotifyAppConnected();

            return result;
        }

        public bool IsValidClient(IConnectedClient client)
        {
            // Linear scan of every mapped client using the comparer.
            if (_publicAppIdToClientMap.Values.Any(x => _clientComparer.Equals(x, client)) == false)
            {
                _logger.LogError($"Can't find ConnectedClient: {client.IpPort}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns once every status request has completed; a failed request faults the returned
        /// Task.
        /// </summary>
        public async Task RequestGameStatuses()
        {
            // Snapshot of the ids at call time, so clients that connect later are not asked in
            // this round.
            var publicAppIds = _publicAppIdToClientMap.Keys.ToList();
            await System.Threading.Tasks.Parallel.ForEachAsync(publicAppIds, async (publicAppId, cancellationToken) =>
            {
                // The argument carries the current local time; the status each call returns is
                // discarded here.
                await SendRequestGameStatusCommand(publicAppId, $"RequestGameStatus-{DateTime.Now}");
            });
        }

        /// <summary>
        /// Returns the Status from the client's reply, or null when no client resolves, the reply
        /// reports failure, or its metadata cannot be read. SendAndWait is called synchronously, so
        /// the work is done before the Task is returned.
        /// </summary>
        public async Task<string> SendRequestGameStatusCommand(string publicAppId, string argument)
        {
            var client = GetClient(publicAppId);
            if (client == null)
            {
                _logger.LogError($"SendRequestGameStatusCommand: Client publicAppId={publicAppId} not connected");
                return null;
            }

            var command = client.CreateCommand(CommandType.RequestGameStatus)
                .AddMetadata(new RequestGameStatusInfo()
                {
                    Argument = argument
                });
            _logger.LogDebug($"SendRequestGameStatusCommand: {command.ToLogString()}");

            var manager = GetApplicationServerManager();

            // Blocks this thread until SendAndWait returns the reply notification.
            var notification = manager.SendAndWait(command);

            RequestGameStatusResult result = null;
            if (notification.Success())
            {
                if (notification.TryFromMetadata(out result))
                {
                    _logger.LogDebug($"Client {client.IpPort}: RequestGameStatusResult={result.Status}");
                }
            }
            else
            {
                _logger.LogDebug($"Client {client.IpPort}: Error={notification.Error()}");
            }

            return result?.Status;
        }

        /// <summary>
        /// Same flow as SendRequestGameStatusCommand, but sends the RequestFsTracking command and
        /// returns the FsTracking field of the reply.
        /// </summary>
        public async Task<string> SendRequestFsTrackingCommand(string publicAppId, string argument)
        {
            var client = GetClient(publicAppId);
            if (client == null)
            {
                _logger.LogError($"SendRequestFsTrackingCommand: Client publicAppId={publicAppId} not connected");
                return null;
            }

            var command = client.CreateCommand(CommandType.RequestFsTracking)
                .AddMetadata(new RequestFsTrackingInfo()
                {
                    Argument = argument
                });
            _logger.LogDebug($"SendRequestFsTrackingCommand: {command.ToLogString()}");

            var manager = GetApplicationServerManager();

            var notification = manager.SendAndWait(command);

            RequestFsTrackingResult result = null;
            if (notification.Success())
            {
                if (notification.TryFromMetadata(out result))
                {
                    _logger.LogDebug($"Client {client.IpPort}: RequestFsTrackingResult={result.FsTracking}");
                }
            }
            else
            {
                _logger.LogDebug($"Client {client.IpPort}: Error={notification.Error()}");
            }

            return result?.FsTracking;
        }

        /// <summary>
        /// Like the other Send*Notification methods below, it sends the package id and download
        /// task id through SendNotificationToClient and reads no reply.
        /// </summary>
        public async Task SendPackageDownloadedNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageDownloaded,
                new PackageDownloadedInfo()
                {
                    PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,
                });
        }

        public async Task SendWaitApplicationReadyToInstallPackage(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.WaitApplicationReadyToInstallPackage,
                new WaitApplicationReadyToInstallPackageInfo()
                {
                    PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,
                });
        }

        public async Task SendPackageInstalledNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageInstalled,
                new PackageInstalledInfo()
                    {PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,});
        }

        public async Task SendPackageDownloadCanceledNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageDownloadCanceled,
                new PackageDownloadCanceledInfo()
                {
                    PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,
                });
        }

        public async Task SendPackageDownloadStartedNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageDownloadStarted,
                new PackageDownloadStartedInfo()
                    {PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,});
        }

        public async Task SendPackageDownloadPausedNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageDownloadPaused,
                new PackageDownloadPausedInfo()
                    {PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,});
        }

        public async Task SendPackageDownloadResumedNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageDownloadResumed,
                new PackageDownloadResumedInfo()
                    {PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId,});
        }

        /// <summary>
        /// The only notification that also carries text, namely the error message.
        /// </summary>
        public async Task SendPackageDownloadErrorNotification(string publicAppId, string publicPackageId,
            Guid downloadTaskId, string errorMessage)
        {
            await SendNotificationToClient(publicAppId, CommandType.PackageDownloadError,
                new PackageDownloadErrorInfo()
                {
                    PublicPackageId = publicPackageId, DownloadTaskId = downloadTaskId, ErrorMessage = errorMessage
                });
        }

        /// <summary>
        /// CallerMemberName fills actionName with the calling method's name, so log lines read like
        /// "SendPackageInstalledNotification: ..."; the null fallback applies only when a caller
        /// passes null explicitly.
        /// </summary>
        private async Task SendNotificationToClient<TMetadata>(string publicAppId, CommandType commandType,
            TMetadata metadata, [System.Runtime.CompilerServices.CallerMemberName] string actionName = null)
            where TMetadata : IMetadataKey
        {
            actionName = actionName ?? "N/A";

            var client = GetClient(publicAppId);
            if (client == null)
            {
                _logger.LogError($"{actionName}: Client publicAppId={publicAppId} not connected");
                return;
            }

            // Sent with Send rather than SendAndWait, so no reply is read.
            var notification = client.CreateNotification(commandType)
                .AddMetadata(metadata);

            _logger.LogDebug($"{actionName}: {notification.ToLogString()}");

            var manager = GetApplicationServerManager();
            await manager.Send(notification);
        }

        /// <summary>
        /// Looks the id up in the map. If it is absent, logs and takes the first client the map
        /// enumerates, so null comes back only when no client is mapped at all.
        /// </summary>
        private IConnectedClient GetClient(string publicAppId)
        {
            var result = _publicAppIdToClientMap.TryGetValue(publicAppId, out var client);
            if (result == false)
            {
                _logger.LogError($"Can't find Client for PublicAppId={publicAppId}");
                client = _publicAppIdToClientMap.Values.FirstOrDefault();
            }

            return client;
        }

        private IApplicationServerManager GetApplicationServerManager()
        {
            return _serviceProvider.GetRequiredService<IApplicationServerManager>();
        }

        /// <summary>
        /// Reads the path that ClientConnected stored from the client's announce data.
        /// </summary>
        public async Task<string> GetApplicationPath(string publicAppId)
        {
            var applicationRepository = _serviceProvider.GetRequiredService<IApplicationRepository>();
            var application = await applicationRepository.GetApplicationEntity(publicAppId);
            return application.Path;
        }

        /// <summary>
        /// Reads the process id that ClientConnected stored from the client's announce data.
        /// </summary>
        public async Task<int> GetApplicationProcessId(string publicAppId)
        {
            var applicationRepository = _serviceProvider.GetRequiredService<IApplicationRepository>();
            var application = await applicationRepository.GetApplicationEntity(publicAppId);
            return application.ProcessId;
        }

        /// <summary>
        /// Loads, changes and writes back the entity; ClientConnected compares each announced
        /// version against this stored value, so a client still announcing the old version
        /// afterwards gets null.
        /// </summary>
        public async Task UpdateApplicationVersion(string publicAppId, string version)
        {
            var applicationRepository = _serviceProvider.GetRequiredService<IApplicationRepository>();
            var application = await applicationRepository.GetApplicationEntity(publicAppId);
            application.Version = version;
            await applicationRepository.UpdateApplication(application);
        }
    }
}
