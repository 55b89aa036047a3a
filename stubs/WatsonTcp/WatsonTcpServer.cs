// Stand-in for the WatsonTcp package (not served here): a server that accepts clients on a
// TcpListener and exchanges framed messages with them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WatsonTcp
{
    public class WatsonTcpServer : IDisposable
    {
        private readonly IPAddress _address;
        private readonly int _port;
        private readonly ConcurrentDictionary<string, Connection> _clients = new ConcurrentDictionary<string, Connection>();
        private TcpListener _listener;

        public WatsonTcpServerEvents Events { get; } = new WatsonTcpServerEvents();
        public Callbacks Callbacks { get; } = new Callbacks();
        public int Connections => _clients.Count;

        public WatsonTcpServer(string listenerIp, int port)
        {
            // IPAddress.Parse throws here on a null or "*" address, unlike the WatsonTcp server,
            // which takes either to mean listening on all addresses.
            _address = IPAddress.Parse(listenerIp);
            _port = port;
        }

        public void Start()
        {
            _listener = new TcpListener(_address, _port);
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            var listener = _listener;
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }

                var connection = new Connection(tcp, tcp.Client.RemoteEndPoint.ToString(),
                    (ipPort, data, metadata) => Events.OnMessage(this, ipPort, data, metadata),
                    () => Callbacks.SyncRequestReceived, OnClosed);
                _clients[connection.IpPort] = connection;
                Events.OnConnected(this, new ConnectionEventArgs { IpPort = connection.IpPort });
                connection.Start();
            }
        }

        private void OnClosed(Connection connection, DisconnectReason reason)
        {
            if (_clients.TryRemove(connection.IpPort, out _))
            {
                Events.OnDisconnected(this, new DisconnectionEventArgs { IpPort = connection.IpPort, Reason = reason });
            }
        }

        public IEnumerable<string> ListClients() => _clients.Keys.ToList();

        public void DisconnectClient(string ipPort)
        {
            if (_clients.TryGetValue(ipPort, out var connection))
            {
                connection.Close(DisconnectReason.Removed);
            }
        }

        public Task<bool> SendAsync(string ipPort, string data) => SendAsync(ipPort, Encoding.UTF8.GetBytes(data ?? string.Empty));

        public async Task<bool> SendAsync(string ipPort, byte[] data, Dictionary<object, object> metadata = null)
        {
            if (!_clients.TryGetValue(ipPort, out var connection))
            {
                return false;
            }

            try
            {
                await connection.SendMessage(data, metadata);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a request to one client and blocks until its answer; TimeoutException when none comes in time.
        /// </summary>
        public SyncResponse SendAndWait(int timeoutMs, string ipPort, byte[] data, Dictionary<object, object> metadata = null)
        {
            if (!_clients.TryGetValue(ipPort, out var connection))
            {
                throw new KeyNotFoundException("Client not connected: " + ipPort);
            }

            return connection.SendAndWait(timeoutMs, data, metadata);
        }

        public void Stop()
        {
            _listener?.Stop();
            foreach (var connection in _clients.Values)
            {
                connection.Close(DisconnectReason.Shutdown);
            }
        }

        public void Dispose() => Stop();
    }
}
