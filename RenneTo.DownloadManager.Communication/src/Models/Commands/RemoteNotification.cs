/*
 * A notification without a client; the server wraps synchronous replies in it, and success and
 * error replies to client-less commands use it.
 */
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    public class RemoteNotification : BaseCommand, IRemoteNotification
    {
        public RemoteNotification(byte[] data, Dictionary<object, object> metadata) : base(data, metadata)
        {
        }

        public RemoteNotification(string command, byte[] data = null, Dictionary<object, object> metadata = null)
            : base(data, metadata)
        {
            SetCommand(command);
        }
    }
}
