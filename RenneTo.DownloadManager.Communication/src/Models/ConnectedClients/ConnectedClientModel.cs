/*
 * Pairs a client's connection status with its disconnect reason, which is null when none applies.
 */
namespace RenneTo.DownloadManager.Communication.Models.ConnectedClients
{
    public class ConnectedClientModel
    {
        public ClientConnectionStatus ConnectionStatus { get; set; }

        public ClientDisconnectReason? DisconnectReason { get; set; }
    }

}
