// Stand-in for the WatsonTcp package (not served here): one TCP connection carrying framed
// messages. A frame is a 4-byte header length, a JSON header (type, conversation id, metadata,
// payload length) and the payload bytes.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WatsonTcp
{
    internal class Connection
    {
        private enum FrameType { Message, SyncRequest, SyncResponse }

        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<SyncResponse>> _pending = new ConcurrentDictionary<Guid, TaskCompletionSource<SyncResponse>>();
        private readonly Action<string, byte[], Dictionary<object, object>> _onMessage;
        private readonly Func<Func<SyncRequest, SyncResponse>> _syncHandler;
        private readonly Action<Connection, DisconnectReason> _onClosed;
        private DisconnectReason _reason = DisconnectReason.Normal;

        public string IpPort { get; }

        public Connection(TcpClient tcp, string ipPort, Action<string, byte[], Dictionary<object, object>> onMessage,
            Func<Func<SyncRequest, SyncResponse>> syncHandler, Action<Connection, DisconnectReason> onClosed)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
            IpPort = ipPort;
            _onMessage = onMessage;
            _syncHandler = syncHandler;
            _onClosed = onClosed;
        }

        public void Start() => Task.Run(ReadLoop);

        public void Close(DisconnectReason reason)
        {
            _reason = reason;
            _tcp.Close();
        }

        public Task SendMessage(byte[] data, Dictionary<object, object> metadata) =>
            Write(FrameType.Message, Guid.NewGuid(), data, metadata);

        public SyncResponse SendAndWait(int timeoutMs, byte[] data, Dictionary<object, object> metadata)
        {
            var guid = Guid.NewGuid();
            var answer = new TaskCompletionSource<SyncResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[guid] = answer;
            Write(FrameType.SyncRequest, guid, data, metadata).GetAwaiter().GetResult();
            if (!answer.Task.Wait(timeoutMs))
            {
                _pending.TryRemove(guid, out _);
                throw new TimeoutException($"No response from {IpPort} within {timeoutMs} ms");
            }

            return answer.Task.Result;
        }

        private async Task Write(FrameType type, Guid guid, byte[] data, Dictionary<object, object> metadata)
        {
            data ??= Array.Empty<byte>();
            var header = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Type = type, Guid = guid, Metadata = metadata, Length = data.Length }));
            var frame = new byte[4 + header.Length + data.Length];
            BitConverter.GetBytes(header.Length).CopyTo(frame, 0);
            header.CopyTo(frame, 4);
            data.CopyTo(frame, 4 + header.Length);
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(frame, 0, frame.Length);
                await _stream.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReadLoop()
        {
            try
            {
                while (true)
                {
                    var length = await ReadExactly(4);
                    if (length == null) break;
                    var headerBytes = await ReadExactly(BitConverter.ToInt32(length, 0));
                    if (headerBytes == null) break;
                    var header = JObject.Parse(Encoding.UTF8.GetString(headerBytes));
                    var data = await ReadExactly(header.Value<int>("Length"));
                    if (data == null) break;
                    Dispatch(header.Value<int>("Type"), Guid.Parse(header.Value<string>("Guid")), data, ToMetadata(header["Metadata"] as JObject));
                }
            }
            catch (Exception)
            {
                // A broken or closed socket ends the connection with the reason set so far.
            }

            _tcp.Close();
            foreach (var pending in _pending.Values)
            {
                pending.TrySetException(new IOException($"Connection to {IpPort} closed"));
            }

            _onClosed(this, _reason);
        }

        private void Dispatch(int type, Guid guid, byte[] data, Dictionary<object, object> metadata)
        {
            switch ((FrameType)type)
            {
                case FrameType.Message:
                    _onMessage(IpPort, data, metadata);
                    break;
                case FrameType.SyncRequest:
                    // Answered off the read loop, so the handler may itself send and wait.
                    var request = new SyncRequest { IpPort = IpPort, ConversationGuid = guid, Data = data, Metadata = metadata };
                    Task.Run(() =>
                    {
                        var response = _syncHandler()?.Invoke(request);
                        return Write(FrameType.SyncResponse, guid, response?.Data, response?.Metadata);
                    });
                    break;
                case FrameType.SyncResponse:
                    if (_pending.TryRemove(guid, out var answer))
                    {
                        answer.TrySetResult(new SyncResponse { ConversationGuid = guid, Data = data, Metadata = metadata });
                    }
                    break;
            }
        }

        private async Task<byte[]> ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = await _stream.ReadAsync(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }

            return buffer;
        }

        /// <summary>
        /// Plain values come back as themselves (string, long, bool...), objects and arrays as JSON tokens.
        /// </summary>
        private static Dictionary<object, object> ToMetadata(JObject json)
        {
            var metadata = new Dictionary<object, object>();
            if (json == null) return metadata;
            foreach (var property in json.Properties())
            {
                metadata[property.Name] = property.Value is JValue value ? value.Value : property.Value;
            }

            return metadata;
        }

        internal static void Deliver(object sender, string ipPort, byte[] data, Dictionary<object, object> metadata,
            EventHandler<StreamReceivedEventArgs> streamReceived, EventHandler<MessageReceivedEventArgs> messageReceived)
        {
            if (streamReceived != null)
            {
                // The payload is already fully read, so the stream handler always gets a
                // MemoryStream over it, unlike WatsonTcp, which passes larger messages on as the
                // live network stream.
                streamReceived(sender, new StreamReceivedEventArgs { IpPort = ipPort, ContentLength = data.Length, DataStream = new MemoryStream(data), Metadata = metadata });
            }
            else
            {
                messageReceived?.Invoke(sender, new MessageReceivedEventArgs { IpPort = ipPort, Data = data, Metadata = metadata });
            }
        }
    }
}
