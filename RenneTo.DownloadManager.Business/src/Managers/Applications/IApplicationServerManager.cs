/*
 * Sends client notifications asynchronously with a bool result, or sends a client command and
 * synchronously returns the reply notification.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.Applications
{
    public interface IApplicationServerManager
    {
        Task<bool> Send(IRemoteClientNotification notification);

        IRemoteNotification SendAndWait(IRemoteClientCommand command);
    }
}
