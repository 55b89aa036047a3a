/*
 * Processes one IRemoteNotification asynchronously with no reply, the notification counterpart of
 * IRemoteCommandHandler.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base
{
    public interface IRemoteNotificationHandler
    {
        Task ProcessNotification(IRemoteNotification notification);
    }
}
