/*
 * Converts device-alive data to and from an 83-byte payload with fixed slots: product name 0–19,
 * serial 20–27, model 28–35, manufacture date 36–44, hardware version 45–48, channel type 49, port
 * count 50, and sixteen 2-byte ports from 51. Serialize starts from a zero-filled buffer, copies
 * each string cut to its slot, and wraps the bytes in a DeviceAlive message. Deserialize reads the
 * same slots back and strips the NUL padding. One shared instance is exposed through Default and
 * DefaultMessageFormatter.
 */
using System;
using System.Linq;
using System.Text;
using DeviceNet.Messaging;

namespace DeviceNet.Data.Formatters
{
    internal sealed class DeviceAliveMessageDataFormatter : IMessageFormatter<DeviceAliveMessageData>
    {
        public static IMessageFormatter<DeviceAliveMessageData> DefaultMessageFormatter
        {
            get { return DeviceAliveMessageDataFormatter.Default; }
        }

        public static readonly DeviceAliveMessageDataFormatter Default =
            new DeviceAliveMessageDataFormatter();

        /// <summary>
        /// 51 + 16 × 2 = 83, the end of the last port slot.
        /// </summary>
        private const int DataLength = 83;

        #region IMessageFormatter<DeviceAliveMessageData> Members

        Message IMessageFormatter<DeviceAliveMessageData>.Serialize(DeviceAliveMessageData data)
        {
            byte[] payload = new byte[DataLength];

            //Serialize the strings first
            if (!String.IsNullOrWhiteSpace(data.ProductName))
            {
                byte[] str = Encoding.ASCII.GetBytes(data.ProductName);
                // Non-ASCII characters become '?', bytes past 20 are dropped, and shorter names
                // leave trailing zeros that serve as padding.
                Buffer.BlockCopy(str, 0, payload, 0, Math.Min(20, str.Length));
            }
            if (!String.IsNullOrWhiteSpace(data.SerialNumber))
            {
                byte[] str = Encoding.ASCII.GetBytes(data.SerialNumber);
                Buffer.BlockCopy(str, 0, payload, 20, Math.Min(8, str.Length));
            }
            if (!String.IsNullOrWhiteSpace(data.ModelNumber))
            {
                byte[] str = Encoding.ASCII.GetBytes(data.ModelNumber);
                Buffer.BlockCopy(str, 0, payload, 28, Math.Min(8, str.Length));
            }
            if (!String.IsNullOrWhiteSpace(data.DateOfManufacture))
            {
                byte[] str = Encoding.ASCII.GetBytes(data.DateOfManufacture);
                Buffer.BlockCopy(str, 0, payload, 36, Math.Min(9, str.Length));
            }
            if (!String.IsNullOrWhiteSpace(data.HWVersion))
            {
                byte[] str = Encoding.ASCII.GetBytes(data.HWVersion);
                Buffer.BlockCopy(str, 0, payload, 45, Math.Min(4, str.Length));
            }

            payload[49] = data.ChannelType;
            payload[50] = data.PortCount;

            for (int i = 0; i < DeviceAliveMessageData.MaxPorts; ++i)
            {
                // BitConverter uses host byte order, so on a little-endian machine port 5000
                // (0x1388) is written as 88 13; Deserialize reads with the same converter.
                byte[] ports = BitConverter.GetBytes(data.PortsAvailable[i]);
                Buffer.BlockCopy(ports, 0, payload, (51 + i * 2), 2);
            }                        

            //Wrap the payload in a device alive message.
            return new Message(MessageID.DeviceAlive, payload);
        }

        DeviceAliveMessageData IMessageFormatter<DeviceAliveMessageData>.Deserialize(Message message)
        {
            DeviceAliveMessageData data = new DeviceAliveMessageData();

            byte[] str = message.Payload;
            // Longer payloads are accepted and bytes past 83 ignored; shorter ones throw before
            // any field is read.
            if (str.Length < DataLength)
                throw new ArgumentException("The message payload is not long enough!", "payload");

            // Trim removes NULs only at the ends, so a full 20-byte name with no padding comes
            // back whole and inner NULs stay.
            data.ProductName = Encoding.ASCII.GetString(str, 0, 20).Trim(new char[] { '\0' });
            data.SerialNumber = Encoding.ASCII.GetString(str, 20, 8).Trim(new char[] { '\0' });
            data.ModelNumber = Encoding.ASCII.GetString(str, 28, 8).Trim(new char[] { '\0' });
            data.DateOfManufacture = Encoding.ASCII.GetString(str, 36, 9).Trim(new char[] { '\0' });
            data.HWVersion = Encoding.ASCII.GetString(str, 45, 4).Trim(new char[] { '\0' });            
            
            data.ChannelType = str[49];
            data.PortCount = str[50];
            // Runs over all 16 slots regardless of PortCount, so unused slots come back as
            // whatever the device sent, usually zero.
            for (int i = 0; i < data.PortsAvailable.Length; ++i)
            {
                data.PortsAvailable[i] = BitConverter.ToUInt16(str, 51 + i * 2);
            }
            
            return data;
        }

        #endregion
    }
}
