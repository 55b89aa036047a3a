/*
 * Identifies a connected client by a settable IP-and-port string.
 */
namespace RenneTo.DownloadManager.Communication.Models.ConnectedClients
{
    public interface IConnectedClient
    {
        string IpPort { get; set; }
    }
}
