/*
 * Wraps a discovered device description in an object that owns one generic UDP channel and one
 * generic TCP channel, and also pairs a device description with its connection details for
 * discovery results. Device works out its product and model type from the description once, at
 * construction. It exposes its channels both as concrete types and through the IDevice interface.
 * Dispose releases both channels once, while the finalizer path only marks the object as disposed.
 */
using System;
using DeviceNet.Channels.Net;
using DeviceNet.Data;

namespace DeviceNet.Devices
{
    internal class Device : IDevice, IDisposable
    {
        private readonly DeviceUdpChannel udpChannel;
        private readonly DeviceTcpChannel tcpChannel;

        public DeviceInfo DeviceInfo { get; }
        public DeviceProductType ProductType { get; }
        public DeviceModelType ModelType { get; }

        public DeviceUdpChannel Udp => udpChannel;
        IDeviceUdpChannel IDevice.Udp => udpChannel;

        public DeviceTcpChannel Tcp => tcpChannel;
        IDeviceTcpChannel IDevice.Tcp => tcpChannel;

        internal Device(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            ProductType = deviceInfo.GetDeviceProductType();
            ModelType = deviceInfo.GetDeviceModelType();

            udpChannel = new DeviceUdpChannel();
            tcpChannel = new DeviceTcpChannel();
        }

        private bool disposed = false;

        ~Device()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Channels are released only when
        /// disposing is true, because a finalizer must not touch other managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                udpChannel.Dispose();
                tcpChannel.Dispose();
            }

            disposed = true;
        }
    }

    internal class DeviceConnectionInfo<TConnectionInfo> where TConnectionInfo : class
    {
        public DeviceInfo DeviceInfo { get; }
        public TConnectionInfo ConnectionInfo { get; }

        public DeviceConnectionInfo(DeviceInfo deviceInfo, TConnectionInfo connectionInfo)
        {
            // Both values are required, and a null in either throws before any property is set.
            if (deviceInfo == null) throw new ArgumentNullException(nameof(deviceInfo));
            if (connectionInfo == null) throw new ArgumentNullException(nameof(connectionInfo));

            DeviceInfo = deviceInfo;
            ConnectionInfo = connectionInfo;
        }
    }
}
