/*
 * Identifies a connected client solely by its IP and port text.
 */
namespace RenneTo.DownloadManager.Communication.Models.ConnectedClients
{
    public class ConnectedClient : IConnectedClient
    {
        public string IpPort { get; set; }
    }

}
