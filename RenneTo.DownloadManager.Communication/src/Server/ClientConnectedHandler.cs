/*
 * Callback type that receives a newly connected client.
 */
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;

namespace RenneTo.DownloadManager.Communication.Server
{
    public delegate void ClientConnectedHandler(IConnectedClient client);
}
