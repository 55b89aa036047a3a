/*
 * Client-side callback type for a notification arriving from the server.
 */
using RenneTo.DownloadManager.Communication.Models.Commands;

namespace RenneTo.DownloadManager.Communication.Client
{
    public delegate void MessageReceivedHandler(IRemoteNotification notification);
}
