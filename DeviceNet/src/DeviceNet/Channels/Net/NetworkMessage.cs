/*
 * Holds one received Message with the local and remote endpoints it travelled between; the UDP
 * channel matches replies by RemoteEndPoint and Message.ID.
 */
using System.Net;
using DeviceNet.Messaging;

namespace DeviceNet.Channels.Net
{
    internal class NetworkMessage
    {
        public IPEndPoint LocalEndPoint { get; }
        public IPEndPoint RemoteEndPoint { get; }
        public Message Message { get; }

        public NetworkMessage(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, Message message)
        {
            LocalEndPoint = localEndPoint;
            RemoteEndPoint = remoteEndPoint;
            Message = message;
        }
    }
}
