/*
 * Device type for GCH100 models, and the base class of Falcon. It owns Gch-specific UDP and TCP
 * channels in place of the generic ones and exposes them both as their concrete Gch types and as
 * the IDevice channel interfaces. It takes product and model type from its caller rather than
 * deriving them. Disposal follows the same pattern as Device: the channels are released once, and
 * only on an explicit Dispose.
 */
using System;
using DeviceNet.Channels.Net;
using DeviceNet.Channels.Net.Gch;
using DeviceNet.Data;

namespace DeviceNet.Devices
{
    internal class GCHawk : IDevice, IDisposable
    {
        private readonly GchUdpChannel udpChannel;
        private readonly GchTcpChannel tcpChannel;

        public DeviceInfo DeviceInfo { get; }
        public DeviceProductType ProductType { get; }
        public DeviceModelType ModelType { get; }


        public virtual bool IsFalcon => false;


        public GchUdpChannel Udp => udpChannel;
        IDeviceUdpChannel IDevice.Udp => udpChannel;

        public GchTcpChannel Tcp => tcpChannel;
        IDeviceTcpChannel IDevice.Tcp => tcpChannel;

        internal GCHawk(DeviceInfo deviceInfo, DeviceProductType productType, DeviceModelType modelType)
        {
            DeviceInfo = deviceInfo;
            ProductType = productType;
            ModelType = modelType;

            udpChannel = new GchUdpChannel();
            tcpChannel = new GchTcpChannel();
        }


        private bool disposed = false;

        ~GCHawk()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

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
}
