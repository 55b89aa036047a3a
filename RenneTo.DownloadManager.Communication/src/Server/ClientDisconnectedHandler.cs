/*
 * Callback type that receives a client whose connection ended and the reason why.
 */
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;

namespace RenneTo.DownloadManager.Communication.Server
{
    public delegate void ClientDisconnectedHandler(IConnectedClient client, ClientDisconnectReason reason);
}
