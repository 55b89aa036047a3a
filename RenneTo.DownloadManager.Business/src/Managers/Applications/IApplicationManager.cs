/*
 * Contract for the component that tracks connected application clients and talks to them by public
 * app id. Connection methods take an IConnectedClient, the two request-command methods return the
 * reply as a string, and each package notification carries the app id, public package id and
 * download task Guid. The remaining members look up an application's path and process id and
 * update its version.
 */
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Applications
{
    /// <summary>
    /// Raised after a connect or disconnect with whether any app is connected.
    /// </summary>
    public delegate void AppConnectedDelegate(bool connected);
    /// <summary>
    /// Parameterless callback type; IApplicationStatusManager exposes an event of this type.
    /// </summary>
    public delegate void CloseAfterInstallerStartedDelegate();

    public interface IApplicationManager
    {
        /// <summary>
        /// Returns bool? rather than bool, so implementations have a third, null outcome that
        /// callers must handle apart from true and false.
        /// </summary>
        bool? ClientConnected(IConnectedClient client, SetPublicAppIdInfo info);
        bool ClientDisconnected(IConnectedClient client);

        bool IsValidClient(IConnectedClient client);

        /// <summary>
        /// Unlike the two Send...Command methods below, takes no app id and returns no reply value.
        /// </summary>
        Task RequestGameStatuses();

        Task<string> SendRequestGameStatusCommand(string publicAppId, string argument);

        Task<string> SendRequestFsTrackingCommand(string publicAppId, string argument);

        Task SendPackageDownloadedNotification(string publicAppId, string publicPackageId, Guid downloadTaskId);

        Task SendWaitApplicationReadyToInstallPackage(string publicAppId,
                                                      string publicPackageId,
                                                      Guid downloadTaskId);

        Task SendPackageInstalledNotification(string publicAppId,
                                              string publicPackageId,
                                              Guid downloadTaskId);

        Task SendPackageDownloadCanceledNotification(string publicAppId,
                                                     string publicPackageId,
                                                     Guid downloadTaskId);

        Task SendPackageDownloadStartedNotification(string publicAppId,
                                                    string publicPackageId,
                                                    Guid downloadTaskId);

        Task SendPackageDownloadPausedNotification(string publicAppId,
                                                   string publicPackageId,
                                                   Guid downloadTaskId);

        Task SendPackageDownloadResumedNotification(string publicAppId,
                                                   string publicPackageId,
                                                   Guid downloadTaskId);

        /// <summary>
        /// The only notification with an extra argument, the error message text.
        /// </summary>
        Task SendPackageDownloadErrorNotification(string publicAppId,
                                                  string publicPackageId,
                                                  Guid downloadTaskId,
                                                  string errorMessage);

        Task<string> GetApplicationPath(string publicAppId);

        Task<int> GetApplicationProcessId(string publicAppId);

        Task UpdateApplicationVersion(string publicAppId, string version);
    }
}
