/*
 * Server-side callback that takes a client command and returns a notification as its answer.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;

namespace RenneTo.DownloadManager.Communication.Server
{
    public delegate IRemoteClientNotification SyncRequestReceivedHandler(IRemoteClientCommand command);
}
