// Stand-in for the WatsonTcp package (not served here): the event arguments, sync request/response
// and enums that the download manager's TCP layer uses.
using System;
using System.Collections.Generic;
using System.IO;

namespace WatsonTcp
{
    /// <summary>
    /// Severity stops at Error in this stub, while the WatsonTcp enum also has Alert, Critical and
    /// Emergency.
    /// </summary>
    public enum Severity { Debug, Info, Warn, Error }

    /// <summary>Why a connection ended; the members follow the callers' ClientDisconnectReason.</summary>
    public enum DisconnectReason { Normal, Removed, Timeout, Shutdown }

    public class ConnectionEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
    }

    public class DisconnectionEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public DisconnectReason Reason { get; internal set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public byte[] Data { get; internal set; }
        public Dictionary<object, object> Metadata { get; internal set; }
    }

    public class StreamReceivedEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public long ContentLength { get; internal set; }
        public Stream DataStream { get; internal set; }
        public Dictionary<object, object> Metadata { get; internal set; }
    }

    /// <summary>A request the peer waits on; its answer is matched to it by ConversationGuid.</summary>
    public class SyncRequest
    {
        public string IpPort { get; internal set; }
        public Guid ConversationGuid { get; internal set; }
        public byte[] Data { get; internal set; }
        public Dictionary<object, object> Metadata { get; internal set; }
    }

    public class SyncResponse
    {
        public Guid ConversationGuid { get; internal set; }
        public byte[] Data { get; internal set; }
        public Dictionary<object, object> Metadata { get; internal set; }

        public SyncResponse(SyncRequest request, Dictionary<object, object> metadata, byte[] data)
        {
            ConversationGuid = request.ConversationGuid;
            Metadata = metadata;
            Data = data;
        }

        internal SyncResponse() { }
    }

    public class Callbacks
    {
        public Func<SyncRequest, SyncResponse> SyncRequestReceived { get; set; }
    }

    public class WatsonTcpServerEvents
    {
        public event EventHandler<ConnectionEventArgs> ClientConnected;
        public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<StreamReceivedEventArgs> StreamReceived;

        internal void OnConnected(object sender, ConnectionEventArgs args) => ClientConnected?.Invoke(sender, args);
        internal void OnDisconnected(object sender, DisconnectionEventArgs args) => ClientDisconnected?.Invoke(sender, args);
        internal void OnMessage(object sender, string ipPort, byte[] data, Dictionary<object, object> metadata) =>
            Connection.Deliver(sender, ipPort, data, metadata, StreamReceived, MessageReceived);
    }

    public class WatsonTcpClientEvents
    {
        public event EventHandler<ConnectionEventArgs> ServerConnected;
        public event EventHandler<DisconnectionEventArgs> ServerDisconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<StreamReceivedEventArgs> StreamReceived;

        internal void OnConnected(object sender, ConnectionEventArgs args) => ServerConnected?.Invoke(sender, args);
        internal void OnDisconnected(object sender, DisconnectionEventArgs args) => ServerDisconnected?.Invoke(sender, args);
        internal void OnMessage(object sender, string ipPort, byte[] data, Dictionary<object, object> metadata) =>
            Connection.Deliver(sender, ipPort, data, metadata, StreamReceived, MessageReceived);
    }
}
