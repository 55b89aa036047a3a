/*
 * Holds the fields of a device-alive message, which the formatter named in the attribute packs
 * into and reads from fixed payload offsets. Strings start empty rather than null, and
 * PortsAvailable is a fixed array created once, so callers fill its slots instead of replacing it.
 */
using DeviceNet.Data.Formatters;
using DeviceNet.Messaging;
using System;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(DeviceAliveMessageDataFormatter))]
    internal class DeviceAliveMessageData
    {
        /// <summary>
        /// Sets both the array size and the formatter's port loop: 16 slots × 2 bytes from offset
        /// 51 end at byte 83.
        /// </summary>
        internal const int MaxPorts = 16;

        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public string ModelNumber { get; set; }
        public string DateOfManufacture { get; set; }
        public string HWVersion { get; set; }
        public byte ChannelType { get; set; }
        public byte PortCount { get; set; }
        public ushort[] PortsAvailable { get; }

        public DeviceAliveMessageData()
        {
            ProductName = string.Empty;
            SerialNumber = string.Empty;
            ModelNumber = String.Empty;
            DateOfManufacture = String.Empty;
            HWVersion = String.Empty;
            PortsAvailable = new ushort[MaxPorts];
        }
    }
}
