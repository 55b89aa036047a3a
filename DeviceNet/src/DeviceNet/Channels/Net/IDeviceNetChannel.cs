/*
 * Declares the contracts for network channels to a device. A common base has connection state, an
 * observable stream of incoming messages, and calls that either send or send and then wait for a
 * reply. A TCP variant adds device commands, and a UDP variant can send to a given remote
 * endpoint. The timeouts default to the values in DeviceNetConstants.
 */
using System;
using System.Threading.Tasks;
using ChannelsNet;
using DeviceNet.Data;
using DeviceNet.Messaging;

namespace DeviceNet.Channels.Net
{
	/// <summary>
	/// Adds Connect and Disconnect with NetworkConnectionInfo details from IChannel, and disposal
	/// from IDisposable.
	/// </summary>
	internal interface IDeviceNetChannel : IChannel<NetworkConnectionInfo>, IDisposable
	{
		bool IsConnected { get; }

		/// <summary>
		/// Incoming messages are delivered to subscribers through this stream.
		/// </summary>
		IObservable<NetworkMessage> NetworkMessageObservable { get; }

        void Send(Message message);
        void Send(byte[] data);

        Task SendAsync(Message message);
        Task SendAsync(byte[] data);

        /// <summary>
        /// returnMessageId is the id of the reply to wait for. In MessageID, a reply id is often
        /// the request id plus 0x1000, for example Ping 0x0200 with PingResponse 0x1200.
        /// </summary>
        Task<NetworkMessage> SendReceiveAsync(Message message, ushort returnMessageId, double timeout_ms = DeviceNetConstants.DefaultTimeout);
        Task<NetworkMessage> SendReceiveAsync(byte[] data, ushort returnMessageId, double timeout_ms = DeviceNetConstants.DefaultTimeout);
    }

    internal interface IDeviceTcpChannel : IDeviceNetChannel
    {
        System.Net.Sockets.TcpClient Client { get; }

        /// <summary>
        /// Waits for a message with the given id without sending anything first.
        /// </summary>
        Task<NetworkMessage> ReceiveAsync(ushort returnMessageId, double timeout_ms = DeviceNetConstants.DefaultTimeout);

        /// <summary>
        /// Defaults to 5000 ms, ten times the 500 ms default used by the other calls.
        /// </summary>
        Task<bool> IsConnectedPing(double timeout_ms = DeviceNetConstants.IsConnectedPingTimeout);

        Task<PingResponseData> Ping(PingData pingData, double timeout_ms = DeviceNetConstants.DefaultTimeout);
        Task<DeviceInfo> GetDeviceInfo(double timeout_ms = DeviceNetConstants.DefaultTimeout);
        Task<bool> ResetDevice(double timeout_ms = DeviceNetConstants.DefaultTimeout);
    }

    internal interface IDeviceUdpChannel : IDeviceNetChannel
    {
        System.Net.Sockets.UdpClient Client { get; }

        /// <summary>
        /// These overloads take an explicit remote endpoint, which the base Send overloads do not.
        /// </summary>
        void Send(Message message, System.Net.IPEndPoint remoteEndPoint);
        void Send(byte[] data, System.Net.IPEndPoint remoteEndPoint);

        Task SendAsync(Message message, System.Net.IPEndPoint remoteEndPoint);
        Task SendAsync(byte[] data, System.Net.IPEndPoint remoteEndPoint);

        Task<NetworkMessage> SendReceiveAsync(Message message, ushort returnMessageId, System.Net.IPEndPoint remoteEndPoint, double timeout_ms = DeviceNetConstants.DefaultTimeout);
        Task<NetworkMessage> SendReceiveAsync(byte[] data, ushort returnMessageId, System.Net.IPEndPoint remoteEndPoint, double timeout_ms = DeviceNetConstants.DefaultTimeout);

        /// <summary>
        /// The remote endpoint is optional and defaults to null.
        /// </summary>
        void SendHostAlive(HostAliveMessageData hostAliveMessage, System.Net.IPEndPoint remoteEndPoint = null);
        Task SendHostAliveAsync(HostAliveMessageData hostAliveMessage, System.Net.IPEndPoint remoteEndPoint = null);
    }
}
