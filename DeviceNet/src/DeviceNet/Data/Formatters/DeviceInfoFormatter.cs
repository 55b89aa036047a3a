/*
 * Reads device identity from a payload laid out like the first 49 bytes of the device-alive
 * message: name 0–19, serial 20–27, model 28–35, date 36–44, hardware version 45–48. Only the read
 * direction exists, and one shared instance is exposed through Default.
 */
using System;
using System.Text;
using DeviceNet.Messaging;

namespace DeviceNet.Data.Formatters
{
    internal class DeviceInfoFormatter : IMessageFormatter<DeviceInfo>
    {
        public static IMessageFormatter<DeviceInfo> DefaultMessageFormatter
        {
            get { return DeviceInfoFormatter.Default; }
        }

        public static readonly DeviceInfoFormatter Default =
            new DeviceInfoFormatter();

        private const int DataLength = 49;

        #region IMessageFormatter<DeviceInfo> Members

        Message IMessageFormatter<DeviceInfo>.Serialize(DeviceInfo data)
        {
            // Any caller that sends a DeviceInfo through this formatter gets
            // NotSupportedException.
            throw new NotSupportedException("Serializing DeviceInfo is not supported.");
        }

        DeviceInfo IMessageFormatter<DeviceInfo>.Deserialize(Message message)
        {
            DeviceInfo data = new DeviceInfo();

            byte[] str = message.Payload;

            // 49 is the end of the hardware-version slot (45 + 4); extra bytes, such as a channel
            // type or port list, are ignored.
            if (str.Length < DataLength)
                throw new ArgumentException("The message payload is not long enough to deserialize into DeviceInfo", "Payload");

            data.ProductName = Encoding.ASCII.GetString(str, 0, 20).Trim(new char[] { '\0' });
            data.SerialNumber = Encoding.ASCII.GetString(str, 20, 8).Trim(new char[] { '\0' });
            data.ModelNumber = Encoding.ASCII.GetString(str, 28, 8).Trim(new char[] { '\0' });
            data.DateOfManufacture = Encoding.ASCII.GetString(str, 36, 9).Trim(new char[] { '\0' });
            data.HWVersion = Encoding.ASCII.GetString(str, 45, 4).Trim(new char[] { '\0' });

            return data;
        }

        #endregion
    }
}
