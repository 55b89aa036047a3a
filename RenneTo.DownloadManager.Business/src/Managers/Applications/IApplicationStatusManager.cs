/*
 * Carries two events, AppConnected and CloseAfterInstallerStarted, each with a matching Notify
 * method, so code holding only this interface can both subscribe and call the notifiers.
 */
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;

namespace RenneTo.DownloadManager.Business.Managers.Applications
{
    public interface IApplicationStatusManager
    {
        event AppConnectedDelegate AppConnected;
        event CloseAfterInstallerStartedDelegate CloseAfterInstallerStarted;

        void NotifyAppConnected();

        void NotifyCloseAfterInstallerStarted();
    }
}
