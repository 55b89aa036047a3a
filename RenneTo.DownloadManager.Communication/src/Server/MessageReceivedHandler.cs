/*
 * Server-side callback type for an incoming client notification.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;

namespace RenneTo.DownloadManager.Communication.Server
{
    public delegate void MessageReceivedHandler(IRemoteClientNotification notification);
}
