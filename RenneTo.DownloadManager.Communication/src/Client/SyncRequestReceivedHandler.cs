/*
 * Client-side callback that answers a command with a returned notification.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;

namespace RenneTo.DownloadManager.Communication.Client
{
    public delegate IRemoteNotification SyncRequestReceivedHandler(IRemoteCommand command);
}
