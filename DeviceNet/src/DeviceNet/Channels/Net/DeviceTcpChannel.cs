/*
 * Keeps one TCP connection to a device and turns it into a stream of parsed messages and
 * request/response calls. The constructor starts one shared read loop on a new thread. The loop
 * waits for a connected client, reads one chunk at a time and posts each chunk to the message
 * processor, whose output is NetworkMessageObservable. Connect, Disconnect and the ConnectionInfo
 * setter change the client and its endpoints under one lock. Sends write straight to the stream,
 * and request/response calls match replies by message ID against a timeout. ConnectionInfo must be
 * set before Connect.
 */
using DeviceNet.Data;
using DeviceNet.Data.Formatters;
using DeviceNet.Messaging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using ChannelsNet.Net;
using ChannelsNet;

namespace DeviceNet.Channels.Net
{
    internal class DeviceTcpChannel : IDeviceTcpChannel
    {
        #region Properties
        public TcpClient Client { get; private set; }

        private readonly NetworkMessageProcessor messageProcessor;
        private readonly IObservable<NetworkReceiveResult> tcpReceiveObservable;
        private readonly IDisposable tcpReceiveSubscription;
        private readonly DeviceNet.Messaging.MessageSerializer messageSerializer;
        /// <summary>
        /// Read buffer reused by every pass of the read loop; each read is copied out before it is
        /// emitted, so the next read cannot change data already handed on.
        /// </summary>
        private readonly byte[] buffer;
        /// <summary>
        /// Remote endpoint of the last successful read, reported in the empty result emitted when a
        /// read fails.
        /// </summary>
        private IPEndPoint lastRemoteEndPoint;

        /// <summary>
        /// Guards Client and connectionInfo across Connect, Disconnect, the ConnectionInfo
        /// accessors and IsConnected.
        /// </summary>
        private readonly object connectLock = new object();
        public IObservable<NetworkReceiveResult> TcpReceiveObservable => tcpReceiveObservable;
        public IObservable<NetworkMessage> NetworkMessageObservable => messageProcessor.NetworkMessageObservable;

        private NetworkConnectionInfo connectionInfo;
        public NetworkConnectionInfo ConnectionInfo
        {
            get { lock (connectLock) { return connectionInfo; } }
            set
            {
                lock (connectLock)
                {
                    // Setting the same info again leaves a live connection or an absent client
                    // alone; only a client that exists but has dropped is torn down, and since
                    // Disconnect clears connectionInfo it is assigned again afterwards.
                    if (connectionInfo == value)
                    {
                        if (Client == null) return;
                        if (Client.Connected) return;
                        Disconnect();
                        connectionInfo = value;
                    }
                    else
                    {
                        // Different info always drops the current client first, so the next
                        // Connect uses the new endpoints.
                        Disconnect();
                        connectionInfo = value;
                    }
                }
            }
        }

        public bool IsConnected
        {
            get { lock (connectLock) { return Client?.Connected ?? false; } }
        }
        #endregion

        public DeviceTcpChannel()
        {
            messageSerializer = MessageSerializer.Default;
            buffer = new byte[1024];

            messageProcessor = new NetworkMessageProcessor();

            // One pass reads a single chunk and then completes; Repeat starts the next pass, and
            // Publish with RefCount shares that one loop among all subscribers, so only one read
            // is pending at a time.
            tcpReceiveObservable =
                Observable.Create<NetworkReceiveResult>(async (o, ct) =>
                {
                    try
                    {
                        // Polls every 10 ms until a connected client exists; cancelling the token
                        // when the last subscriber leaves ends the wait with an exception that the
                        // catch below turns into an empty result.
                        while (Client == null || !Client.Connected)
                        {
                            await Task.Delay(10, ct).ConfigureAwait(false);
                            ct.ThrowIfCancellationRequested();
                        }

                        // Local copy, so the rest of this pass keeps using the same client even if
                        // Connect or Disconnect replaces the property meanwhile.
                        var client = Client;

                        var localEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
                        var remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
                        var bytesRead = await client.GetStream().ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                        // A 0-byte read means the device closed the connection. The client is
                        // closed so it reads as disconnected and the loop waits for the next Connect.
                        if (bytesRead == 0) lock (connectLock) client.Close();
                        // Copies exactly bytesRead bytes, so a 37-byte read gives a 37-byte array
                        // and a 0-byte read gives an empty one.
                        var data = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, data, 0, data.Length);

                        o.OnNext(new NetworkReceiveResult(data, localEndPoint, remoteEndPoint));
                        lastRemoteEndPoint = remoteEndPoint;
                    }
                    catch
                    {
                        // Any failure, cancellation included, is emitted as a result with no data
                        // instead of an error, so the stream does not fault and Repeat starts the
                        // next pass.
                        o.OnNext(new NetworkReceiveResult(null, null, lastRemoteEndPoint));
                    }
                    o.OnCompleted();
                    return Disposable.Empty;
                })
                .Repeat()
                .Publish()
                .RefCount();

            // Keeps the shared loop running for the channel's lifetime; results with a null or
            // empty buffer are posted with the last argument true, all others with false.
            tcpReceiveSubscription = tcpReceiveObservable.SubscribeOn(NewThreadScheduler.Default).Subscribe(x =>
            {
                if (x.Buffer == null || x.Buffer.Length == 0)
                {
                    messageProcessor.Post(x.LocalEndPoint, x.RemoteEndPoint, x.Buffer, true);
                }
                else
                {
                    messageProcessor.Post(x.LocalEndPoint, x.RemoteEndPoint, x.Buffer, false);
                }
            });
        }

        public void Connect()
        {
            lock (connectLock)
            {
                // Throws NullReferenceException when no ConnectionInfo has been set.
                if (connectionInfo == null) throw new NullReferenceException("ConnectionInfo must not be null!");
                if (Client != null)
                {
                    // A client that is still connected makes Connect a no-op; a dropped one is
                    // released first, with the endpoints copied beforehand because Disconnect
                    // clears connectionInfo.
                    if (Client.Connected) return;
                    var savedConnInfo = new NetworkConnectionInfo(connectionInfo.LocalEndPoint, connectionInfo.RemoteEndPoint);
                    Disconnect();
                    connectionInfo = savedConnInfo;
                }


                // Binds to the configured local endpoint and connects synchronously while holding
                // the lock; reads and writes on this client time out after 5000 ms.
                Client = new TcpClient(connectionInfo.LocalEndPoint)
                {
                    ReceiveTimeout = 5000,
                    SendTimeout = 5000
                };
                Client.Connect(connectionInfo.RemoteEndPoint);
            }
        }

        public void Disconnect()
        {
            lock (connectLock)
            {
                // The stream is closed only while connected, because GetStream throws on a client
                // that is not connected; clearing connectionInfo means Connect needs new info
                // afterwards.
                if (Client?.Connected ?? false) Client?.GetStream()?.Close();
                Client?.Close();
                Client = null;
                connectionInfo = null;
            }
        }

        public void Send(Message message)
        {
            message.Serialize(out var data);
            Send(data);
        }

        public void Send(byte[] data)
        {
            // Throws InvalidOperationException unless a connected client exists; the bytes go out
            // as given, with no framing added here.
            if (Client == null || !Client.Connected) throw new InvalidOperationException("The TCP channel is not connected.");
            Client.GetStream().Write(data, 0, data.Length);
        }

        public async Task SendAsync(Message message)
        {
            message.Serialize(out var data);
            await SendAsync(data).ConfigureAwait(false);
        }

        public async Task SendAsync(byte[] data)
        {
            if (Client == null || !Client.Connected) throw new InvalidOperationException("The TCP channel is not connected.");
            await Client.GetStream().WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }

        public async Task<NetworkMessage> ReceiveAsync(ushort returnMessageId, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            // Takes the first message with the wanted ID and races it against a null emitted after
            // timeout_ms; Amb keeps whichever comes first, so null means the timeout won. Only
            // messages that arrive after the subscription starts are seen.
            var msg = await NetworkMessageObservable.SubscribeOn(NewThreadScheduler.Default).Where(x => x.Message.ID == returnMessageId).Take(1)
                .Amb(Observable.Return((NetworkMessage)null).Delay(TimeSpan.FromMilliseconds(timeout_ms))).GetAwaiter();
            if (msg == null) throw new TimeoutException($"Timed out attempting to receive message id {returnMessageId}.");
            return msg;
        }

        public Task<NetworkMessage> SendReceiveAsync(Message message, ushort returnMessageId, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            message.Serialize(out var data);
            return SendReceiveAsync(data, returnMessageId, timeout_ms);
        }

        public async Task<NetworkMessage> SendReceiveAsync(byte[] data, ushort returnMessageId, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            // Replay is connected before sending, so a reply that arrives before the await below
            // is buffered rather than lost. Disposing the connection stops listening. Both happen
            // on this thread: subscribing or leaving later, on another thread, let a quick reply
            // to the next request reach this finished subscription and be lost.
            var subject = NetworkMessageObservable.Where(x => x.Message.ID == returnMessageId).Replay();
            using (var scn = subject.Connect())
            {
                await SendAsync(data).ConfigureAwait(false);
                // Same timeout race as ReceiveAsync; the null from the delayed branch becomes a
                // TimeoutException.
                var msg = await subject.Take(1).Amb(Observable.Return((NetworkMessage)null).Delay(TimeSpan.FromMilliseconds(timeout_ms))).GetAwaiter();
                if (msg == null) throw new TimeoutException($"Timed out attempting to receive message id {returnMessageId}.");
                return msg;
            }
        }

        public async Task<DeviceInfo> GetDeviceInfo(double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            var msg = await SendReceiveAsync(new Message(MessageID.GetDeviceInfo, new byte[0]), MessageID.GetDeviceInfoResp, timeout_ms).ConfigureAwait(false);
            var device = messageSerializer.Deserialize<DeviceInfo>(msg.Message);
            return device;
        }

        public async Task<bool> ResetDevice(double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            var msg = await SendReceiveAsync(new Message(MessageID.FactoryReset, Array.Empty<byte>()), MessageID.FactoryResetResponse, timeout_ms).ConfigureAwait(false);
            // Reads the first four payload bytes as a uint in the host's byte order; only the
            // value 1 counts as success, and a payload shorter than four bytes throws.
            var result = BitConverter.ToUInt32(msg.Message.Payload, 0) == 1;
            return result;
        }

        public async Task SetAutoShotSavingMode(bool enabled)
        {
            // Sends a one-byte payload, 1 for enabled and 0 for disabled, without waiting for any
            // reply.
            await SendAsync(new Message(MessageID.SetAutoShotSaveMode, new byte[] { Convert.ToByte(enabled) })).ConfigureAwait(false);
        }

        public async Task<PingResponseData> Ping(PingData pingData, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            var sendMessage = messageSerializer.Serialize(pingData);
            var receiveMessage = await SendReceiveAsync(sendMessage, MessageID.PingResponse, timeout_ms);
            var pingResponseData = messageSerializer.Deserialize<PingResponseData>(receiveMessage.Message);
            return pingResponseData;
        }

        public async Task<bool> IsConnectedPing(double timeout_ms = DeviceNetConstants.IsConnectedPingTimeout)
        {
            try
            {
                // Returns false without sending anything when there is no connected client.
                if (!(Client?.Connected ?? false)) return false;
                var localEPHash = Client?.Client?.LocalEndPoint.GetHashCode() ?? 0;
                var remoteEPHash = Client?.Client?.RemoteEndPoint.GetHashCode() ?? 0;
                // The test word is the XOR of both endpoint hash codes, and the reply must carry
                // its bitwise inverse: for a test word of 0x0000000F the device must return
                // 0xFFFFFFF0, whose complement matches.
                var testWord = unchecked((uint)(localEPHash ^ remoteEPHash));
                var pingResponse = await Ping(new PingData(PingType.Ping, testWord), timeout_ms).ConfigureAwait(false);
                return (pingResponse.Result == PingResult.Success && testWord == ~pingResponse.TestDataInverse);
            }
            catch
            {
                // Any failure, a timeout or a short reply included, is reported as not connected.
                return false;
            }
        }

        private async Task<bool> CheckConnectionValid(string modelNumber, string serialNumber)
        {
            try
            {
                if (Client?.Connected != true) return false;
                // Requests the device info with a 2000 ms timeout and accepts the connection only
                // if model and serial number both match exactly; any exception counts as invalid.
                var devInfo = await GetDeviceInfo(2000).ConfigureAwait(false);
                if (devInfo.ModelNumber.Equals(modelNumber) && devInfo.SerialNumber.Equals(serialNumber)) return true;
                else return false;
            }
            catch
            {
                return false;
            }
        }

        #region IDisposable
        private bool disposed = false;

        ~DeviceTcpChannel()
        {
            // The finalizer path only marks the object disposed; the subscription and client are
            // released only through Dispose().
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                // Disposing this subscription lets the shared read loop stop once no other
                // subscriber holds it; Disconnect then closes the client.
                tcpReceiveSubscription?.Dispose();
                Disconnect();
            }

            disposed = true;
        }
        #endregion
    }
}
