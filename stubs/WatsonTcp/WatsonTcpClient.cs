// Stand-in for the WatsonTcp package (not served here): a client that connects with TcpClient and
// exchanges framed messages with the server.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WatsonTcp
{
    public class WatsonTcpClient : IDisposable
    {
        private readonly string _serverIp;
        private readonly int _port;
        private Connection _connection;
        private volatile bool _disconnecting;

        public WatsonTcpClientEvents Events { get; } = new WatsonTcpClientEvents();
        public Callbacks Callbacks { get; } = new Callbacks();
        public bool Connected { get; private set; }

        public WatsonTcpClient(string serverIp, int port)
        {
            _serverIp = serverIp;
            _port = port;
        }

        /// <summary>
        /// Throws SocketException when the server does not accept the connection.
        /// </summary>
        public void Connect()
        {
            var tcp = new TcpClient();
            tcp.Connect(_serverIp, _port);
            var ipPort = $"{_serverIp}:{_port}";
            _connection = new Connection(tcp, ipPort,
                (sender, data, metadata) => Events.OnMessage(this, ipPort, data, metadata),
                () => Callbacks.SyncRequestReceived, OnClosed);
            Connected = true;
            Events.OnConnected(this, new ConnectionEventArgs { IpPort = ipPort });
            _connection.Start();
        }

        private void OnClosed(Connection connection, DisconnectReason reason)
        {
            Connected = false;
            // Only a connection lost from the server's side is reported; our own Disconnect is not.
            if (!_disconnecting)
            {
                Events.OnDisconnected(this, new DisconnectionEventArgs { IpPort = connection.IpPort, Reason = reason });
            }
        }

        public void Disconnect()
        {
            _disconnecting = true;
            _connection?.Close(DisconnectReason.Normal);
            Connected = false;
        }

        public async Task<bool> SendAsync(string data, Dictionary<object, object> metadata = null, CancellationToken token = default)
        {
            if (!Connected)
            {
                return false;
            }

            try
            {
                await _connection.SendMessage(Encoding.UTF8.GetBytes(data ?? string.Empty), metadata);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a request to the server and blocks until its answer; TimeoutException when none comes in time.
        /// </summary>
        public SyncResponse SendAndWait(int timeoutMs, byte[] data, Dictionary<object, object> metadata = null)
        {
            if (!Connected)
            {
                throw new InvalidOperationException("Not connected");
            }

            return _connection.SendAndWait(timeoutMs, data, metadata);
        }

        public void Dispose() => Disconnect();
    }
}
