using DeviceNet.Channels.Net;

namespace DeviceNet.Devices
{
    /// <summary>
    /// Finds devices on the network; DeviceManager reads the endpoints it found.
    /// </summary>
    internal interface INetDeviceFinder : IDeviceFinder<NetworkConnectionInfo>
    {
    }
}
