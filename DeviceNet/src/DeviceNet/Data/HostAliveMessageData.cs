/*
 * Holds the product name, target name, serial number and group number of a host-alive message;
 * strings start empty and the group at zero, and NetDeviceFinder broadcasts just such a default
 * instance.
 */
using DeviceNet.Messaging;
using DeviceNet.Data.Formatters;

namespace DeviceNet.Data
{
    [MessageFormatter(typeof(HostAliveMessageDataFormatter))]
    internal class HostAliveMessageData
    {
        public string ProductName { get; set; }
        public string TargetName { get; set; }
        public string SerialNumber { get; set; }
        public byte GroupNumber { get; set; }

        public HostAliveMessageData()
        {
            ProductName = string.Empty;
            TargetName = string.Empty;
            SerialNumber = string.Empty;
        }
    }
}
