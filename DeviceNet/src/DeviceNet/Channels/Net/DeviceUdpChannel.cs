using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;
using DeviceNet.Data;
using System.Diagnostics;

namespace DeviceNet.Channels.Net
{
    /// <summary>
    /// UDP channel that keeps one eager subscription feeding every received datagram into a message
    /// processor, so replies that arrive between two waits can still be picked up by a later wait.
    /// </summary>
    internal class DeviceUdpChannel : IDeviceUdpChannel, IDeviceNetChannel, ChannelsNet.IChannel<NetworkConnectionInfo>, IDisposable
    {
        /// <summary>
        /// Guards client, ctsConnect, connectionInfo and isConnected together; Connect, Disconnect
        /// and the ConnectionInfo setter all take it.
        /// </summary>
        private readonly object connectLock = new object();
        private readonly NetworkMessageProcessor messageProcessor;
        private readonly IObservable<ChannelsNet.Net.NetworkReceiveResult> udpReceiveObservable;
        private readonly IObservable<NetworkMessage> netMessageObservable;
        private bool disposed = false;

        // Need to dispose this subscription
        // it is subscribed to eagerly to collect messages as soon as they come in (otherwise they can be lost)
        private readonly IDisposable udpReceiveSubscription;

        private UdpClient client;
        private CancellationTokenSource ctsConnect;
        private NetworkConnectionInfo connectionInfo;
        private bool isConnected;
        public UdpClient Client { get { return client; } }

        public IObservable<ChannelsNet.Net.NetworkReceiveResult> UdpReceiveObservable { get { return udpReceiveObservable; } }
        public IObservable<NetworkMessage> NetworkMessageObservable { get { return netMessageObservable; } }

        public NetworkConnectionInfo ConnectionInfo
        {
            get
            {
                lock (connectLock)
                    return connectionInfo;
            }
            set
            {
                lock (connectLock)
                {
                    // Equality here is the custom one, which may ignore a zero local port, so
                    // re-setting an equivalent value leaves an open socket alone. Disconnect
                    // clears connectionInfo, so the new value must be stored after it.
                    if (connectionInfo == value)
                        return;

                    Disconnect();
                    connectionInfo = value;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                lock (connectLock)
                    return isConnected;
            }
        }

        public DeviceUdpChannel()
        {
            messageProcessor = new NetworkMessageProcessor();

            ctsConnect = new CancellationTokenSource();

            // Each run polls every 10 ms until a client exists, receives exactly one datagram, and
            // emits it only when it is non-empty and has a sender. Then it completes, and Repeat
            // starts the next receive. Errors, such as the socket being closed by Disconnect, are
            // logged and swallowed so the loop survives and waits for the next client.
            // Publish().RefCount() shares one receive loop among all subscribers.
            udpReceiveObservable = Observable.Create<ChannelsNet.Net.NetworkReceiveResult>(async (o, ct) =>
            {
                try
                {
                    while (client == null)
                    {
                        await Task.Delay(10, ct).ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                    }
                    // Read once so the endpoint and the receive use the same socket even if
                    // Disconnect nulls the field meanwhile.
                    var cli = client;
                    var localEndPoint = (IPEndPoint)cli.Client.LocalEndPoint;
                    var res = await cli.ReceiveAsync().ConfigureAwait(false);

                    if (res.Buffer != null && res.Buffer.Length > 0 && res.RemoteEndPoint != null)
                        o.OnNext(new ChannelsNet.Net.NetworkReceiveResult(res.Buffer, localEndPoint, res.RemoteEndPoint));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Udp receive observable error: " + ex, "DeviceUdpChannel");
                }
                o.OnCompleted();
                return Disposable.Empty;
            })
            .Repeat()
            .Publish()
            .RefCount();

            // Each run yields at most one processed message, or ends when either the subscriber's
            // token or the current connection's token is cancelled. Failures are swallowed and the
            // run completes, so Repeat always starts another.
            netMessageObservable = Observable.Create<NetworkMessage>(async (ob, ct) =>
            {
                try
                {
                    CancellationTokenSource cts;
                    // Connect replaces ctsConnect, so it is read under the lock to link to the
                    // current connection's token.
                    lock (connectLock)
                        cts = CancellationTokenSource.CreateLinkedTokenSource(ct, ctsConnect.Token);

                    using (cts)
                    {
                        var cancellationObservable = Observable.Create<NetworkMessage>(o =>
                        {
                            cts.Token.Register(() =>
                            {
                                // This callback runs only once the token is cancelled, so the
                                // throw always happens and the outer observer gets OnError, never
                                // OnCompleted.
                                try
                                {
                                    cts.Token.ThrowIfCancellationRequested();
                                    ob.OnCompleted();
                                }
                                catch (Exception ex)
                                {
                                    ob.OnError(ex);
                                }
                            });
                            return Disposable.Empty;
                        });

                        // With no client there is nothing to wait for; the run completes without a
                        // message and Repeat starts another.
                        if (client != null)
                        {
                            var receiveTask = Observable.Amb(messageProcessor.NetworkMessageObservable.Take(1), cancellationObservable).GetAwaiter();
                            // NOTE: do not add .ConfigureAwait(false) - breaks synchronization context (and Unity doesn't support it...)

                            // Complete when single message received, or connection closed (connection closed throws exception)
                            var msg = await receiveTask;

                            ob.OnNext(msg);
                        }
                    }
                }
                catch
                {
                }
                ob.OnCompleted();
                return Disposable.Empty;
            })
            .Repeat()
            .Publish()
            .RefCount();

            // This is a hot observable that will always be running, collecting udp messages as they come in even faster than specifically turning on/off
            // a wait for the receive would.  Also, will collect messages as they come in in the scenario where user is not waiting for a specific message.
            // Those can then later be retreived by using the message processor's process method and message observable.
            // Note: if we don't have this subscription, we will likely lose responses that came in very quick after previously awaited responses - especially unity... :(
            udpReceiveSubscription = udpReceiveObservable
                .SubscribeOn(NewThreadScheduler.Default)
                .Subscribe(x =>
                {
                    // Exceptions, such as client being null after Disconnect, are dropped so one
                    // failed post does not end this subscription.
                    try
                    {
                        // we need to post these results into our processor so we can internally keep track of what responses have already come in
                        messageProcessor.Post((IPEndPoint)client.Client.LocalEndPoint, x.RemoteEndPoint, x.Buffer, true);
                    }
                    catch
                    {
                    }
                });
        }

        /// <summary>
        /// Throws when ConnectionInfo is unset and does nothing if a client already exists. A fresh
        /// token source per connection lets waits linked to an earlier connection stay cancelled.
        /// </summary>
        public void Connect()
        {
            lock (connectLock)
            {
                if (connectionInfo == null)
                    throw new NullReferenceException("ConnectionInfo must not be null!");

                if (client != null)
                    return;

                client = new UdpClient(connectionInfo.LocalEndPoint);
                ctsConnect = new CancellationTokenSource();

                isConnected = true;
            }
        }

        /// <summary>
        /// Cancelling ends pending waits on NetworkMessageObservable, and closing the socket makes
        /// a pending receive fail inside the receive loop. connectionInfo is cleared, so a new
        /// ConnectionInfo is required before Connect.
        /// </summary>
        public void Disconnect()
        {
            lock (connectLock)
            {
                if (ctsConnect != null)
                {
                    ctsConnect.Cancel();
                    ctsConnect.Dispose();
                    ctsConnect = null;
                }

                if (client != null)
                    client.Close();

                client = null;
                connectionInfo = null;
                isConnected = false;
            }
        }

        public void Send(Message message) { Send(message, null); }

        public void Send(byte[] data) { Send(data, null); }

        public void Send(Message message, IPEndPoint remoteEndPoint)
        {
            byte[] data;
            message.Serialize(out data);
            Send(data, remoteEndPoint);
        }

        /// <summary>
        /// A null remote falls back to ConnectionInfo's remote endpoint. Throws when not connected.
        /// </summary>
        public void Send (byte[] data, IPEndPoint remoteEndPoint)
        {
            remoteEndPoint = remoteEndPoint ?? ConnectionInfo?.RemoteEndPoint;
            if (Client == null)
                throw new NullReferenceException("The UDP channel is not connected.");
            Client.Send(data, data.Length, remoteEndPoint);
        }

        public Task SendAsync(Message message) { return SendAsync(message, null); }

        public Task SendAsync (byte[] data) { return SendAsync(data, null); }

        public Task SendAsync(Message message, IPEndPoint remoteEndPoint)
        {
            byte[] data;
            message.Serialize(out data);
            return SendAsync(data, remoteEndPoint);
        }

        /// <summary>
        /// Same endpoint fallback and connection check as Send.
        /// </summary>
        public Task SendAsync (byte[] data, IPEndPoint remoteEndPoint)
        {
            remoteEndPoint = remoteEndPoint ?? ConnectionInfo?.RemoteEndPoint;
            if (Client == null)
                throw new NullReferenceException("The UDP channel is not connected.");
            return Client.SendAsync(data, data.Length, remoteEndPoint);
        }

        /// <summary>
        /// Messages from other senders are skipped and the first from remoteEndPoint wins. There is
        /// no timeout: only ct ends the wait, with an OperationCanceledException. If no endpoint is
        /// given and ConnectionInfo is unset, nothing matches.
        /// </summary>
        public async Task<NetworkMessage> ReceiveAsync(CancellationToken ct, IPEndPoint remoteEndPoint = null)
        {
            remoteEndPoint = remoteEndPoint ?? ConnectionInfo?.RemoteEndPoint;

            var receiveTask = Observable.Amb(
                NetworkMessageObservable.SubscribeOn(NewThreadScheduler.Default)
                .SkipWhile(x => !x.RemoteEndPoint.Equals(remoteEndPoint))
                .Take(1),
                CreateCancellationObservable(ct))
            .GetAwaiter();
            // NOTE: do not add .ConfigureAwait(false) - breaks synchronization context (and Unity doesn't support it...)

            // Complete when single message received, or cancelled (cancellation throws exception)
            return await receiveTask;
        }

        public Task<NetworkMessage> SendReceiveAsync(Message message, ushort returnMessageID, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            return SendReceiveAsync(message, returnMessageID, null, timeout_ms);
        }

        public Task<NetworkMessage> SendReceiveAsync(byte[] data, ushort returnMessageID, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            return SendReceiveAsync(data, returnMessageID, null, timeout_ms);
        }

        public Task<NetworkMessage> SendReceiveAsync(Message message, ushort returnMessageID, IPEndPoint remoteEndPoint, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            byte[] data;
            message.Serialize(out data);
            return SendReceiveAsync(data, returnMessageID, remoteEndPoint, timeout_ms);
        }

        /// <summary>
        /// Waits for the first message with returnMessageID from remoteEndPoint. Disposing the
        /// connection at the end of the using block stops the filtered subscription.
        /// </summary>
        public async Task<NetworkMessage> SendReceiveAsync(byte[] data, ushort returnMessageID, IPEndPoint remoteEndPoint, double timeout_ms = DeviceNetConstants.DefaultTimeout)
        {
            remoteEndPoint = remoteEndPoint ?? ConnectionInfo?.RemoteEndPoint;

            IConnectableObservable<NetworkMessage> receiveTask = NetworkMessageObservable
                .SubscribeOn(NewThreadScheduler.Default)
                .Where(x => x.Message.ID == returnMessageID && x.RemoteEndPoint.Equals(remoteEndPoint))
                .Replay (); // the subject will cache the value sent here (i.e. will not miss response
                            // if it comes too early!)

            // Connect the receive prior to sending so that we are ready for the UDP response so it will not be lost on the light network (it chould happen too fast for us to be ready)
            using (var connectSubscription = receiveTask.Connect())
            {
                await SendAsync(data, remoteEndPoint).ConfigureAwait(false);

                // Amb follows whichever source signals first. The timer emits null after
                // timeout_ms, 500 ms by default, and null can only come from the timer, so it
                // means the wait timed out.
                var timeoutTask = Observable.Amb(
                    receiveTask.Take(1), // be careful about this version in taking messages that could erroneously slip through (response for the wrong things...)
                    Observable.Return<NetworkMessage>(null).Delay(TimeSpan.FromMilliseconds(timeout_ms)))
                    .GetAwaiter();
                // NOTE: do not add .ConfigureAwait(false) - breaks synchronization context (and Unity doesn't support it...)
                var result = await timeoutTask;
                if (result == null)
                    throw new TimeoutException(string.Format("Timed out attempting to receive message id {0} through UDP.", returnMessageID));

                return result;
            }
        }

		/// <summary>
		/// The remote endpoint defaults as in Send.
		/// </summary>
		public void SendHostAlive(HostAliveMessageData hostAliveMessage, IPEndPoint remoteEndPoint = null)
        {
            // Convert the message into a network *friendly* serialized message
            var serializedMessage = HostAliveMessageDataFormatter.Default.Serialize(hostAliveMessage);

            // Now convert the serialized message to bytes without the rest of the CPF babbystuffs
            Send(new Message(serializedMessage.ID, serializedMessage.Payload), remoteEndPoint);
        }

        public Task SendHostAliveAsync(HostAliveMessageData hostAliveMessage, IPEndPoint remoteEndPoint = null)
        {
            // Convert the message into a network *friendly* serialized message
            var serializedMessage = HostAliveMessageDataFormatter.Default.Serialize(hostAliveMessage);

            // Now convert the serialized message to bytes without the rest of the CPF babbystuffs
            return SendAsync(new Message(serializedMessage.ID, serializedMessage.Payload), remoteEndPoint);
        }

        #region Dispose methods
        ~DeviceUdpChannel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The receive subscription is disposed before Disconnect so nothing posts to the processor
        /// while the socket closes. The finalizer path, disposing false, touches no managed
        /// members.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (udpReceiveSubscription != null)
                    udpReceiveSubscription.Dispose();

                Disconnect();

                if (ctsConnect != null)
                    ctsConnect.Dispose();
            }

            disposed = true;
        }
        #endregion

        /// <summary>
        /// Never emits a value. It errors with OperationCanceledException once the token is
        /// cancelled, because the callback only runs after cancellation. Used as the cancelling
        /// side of an Amb.
        /// </summary>
        internal static IObservable<NetworkMessage> CreateCancellationObservable(CancellationToken token)
        {
            return Observable.Create<NetworkMessage>(ob =>
            {
                return token.Register(() =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        ob.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        ob.OnError(ex);
                    }
                });
            });
        }
    }
}
