/*
 * A command tied to the connected client it came from or is sent to.
 */
using System.Collections.Generic;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <inheritdoc cref="IRemoteClientCommand"/>
    public class RemoteClientCommand : BaseCommand, IRemoteClientCommand
    {
        public IConnectedClient Client { get; private set; }

        public RemoteClientCommand(IConnectedClient client, byte[] data, Dictionary<object, object> metadata)
            : base(data, metadata)
        {
            Client = client;
        }

        /// <summary>
        /// Chains to the other constructor so the client and metadata are in place before
        /// SetCommand writes the name; a blank name is stored as the empty marker.
        /// </summary>
        public RemoteClientCommand(IConnectedClient client, string command, byte[] data = null, Dictionary<object, object> metadata = null)
            : this(client, data, metadata)
        {
            SetCommand(command);
        }
    }
}
