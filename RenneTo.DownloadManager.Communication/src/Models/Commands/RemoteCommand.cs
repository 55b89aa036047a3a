/*
 * A command with no client attached, built either from received data and metadata or from a name
 * that SetCommand stores in the metadata.
 */
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    /// <inheritdoc cref="IRemoteCommand"/>
    public class RemoteCommand : BaseCommand, IRemoteCommand
    {
        public RemoteCommand(byte[] data, Dictionary<object, object> metadata) 
            : base(data, metadata)
        {
        }

        public RemoteCommand(string command, byte[] data = null, Dictionary<object, object> metadata = null)
            : base(data, metadata)
        {
            SetCommand(command);
        }
    }
}
