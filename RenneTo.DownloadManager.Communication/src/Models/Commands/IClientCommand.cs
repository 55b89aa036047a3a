/*
 * Exposes the connected client that a command is tied to.
 */
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    public interface IClientCommand
    {
        IConnectedClient Client { get; }
    }
}
