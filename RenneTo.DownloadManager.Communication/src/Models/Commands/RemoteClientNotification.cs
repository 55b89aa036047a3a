/*
 * A notification tied to a connected client; the server builds these from received streams, and
 * client replies are built from them.
 */
using System.Collections.Generic;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <inheritdoc cref="IRemoteClientNotification"/>
    public class RemoteClientNotification : BaseCommand, IRemoteClientNotification
    {
        public IConnectedClient Client { get; private set; }

        /// <summary>
        /// Used for received data, where any command name already sits in the incoming metadata, so
        /// SetCommand is not called.
        /// </summary>
        public RemoteClientNotification(IConnectedClient client, byte[] data, Dictionary<object, object> metadata)
            : base(data, metadata)
        {
            Client = client;
        }

        public RemoteClientNotification(IConnectedClient client, string command, byte[] data = null, Dictionary<object, object> metadata = null)
            : this(client, data, metadata)
        {
            SetCommand(command);
        }
    }
}
