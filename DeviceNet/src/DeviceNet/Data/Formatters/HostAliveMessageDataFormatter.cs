/*
 * Converts host-alive data to and from a fixed 49-byte HostAlive payload: the ASCII product name
 * in bytes 0–19, the target name in 20–39, the serial number in 40–47 and the group number in byte
 * 48.
 */
using DeviceNet.Data;
using DeviceNet.Messaging;
using System;

namespace DeviceNet.Data.Formatters
{
    internal class HostAliveMessageDataFormatter : IMessageFormatter<HostAliveMessageData>
    {
        public static readonly IMessageFormatter<HostAliveMessageData> Default = new HostAliveMessageDataFormatter();
        public static IMessageFormatter<HostAliveMessageData> DefaultMessageFormatter => Default;
        private const int DataLength = 49;

        Message IMessageFormatter<HostAliveMessageData>.Serialize(HostAliveMessageData data)
        {
            var payload = new byte[DataLength];
            // A null or whitespace-only name leaves its field all zeros; longer names are cut to
            // the field width and shorter ones stay zero-padded, so a 5-character product name
            // fills bytes 0–4 and leaves 5–19 zero.
            if (!string.IsNullOrWhiteSpace(data.ProductName))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(data.ProductName);
                Buffer.BlockCopy(bytes, 0, payload, 0, Math.Min(20, bytes.Length));
            }
            if (!string.IsNullOrWhiteSpace(data.TargetName))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(data.TargetName);
                Buffer.BlockCopy(bytes, 0, payload, 20, Math.Min(20, bytes.Length));
            }
            if (!string.IsNullOrWhiteSpace(data.SerialNumber))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(data.SerialNumber);
                Buffer.BlockCopy(bytes, 0, payload, 40, Math.Min(8, bytes.Length));
            }
            payload[48] = data.GroupNumber;
            return new Message(MessageID.HostAlive, payload);
        }

        HostAliveMessageData IMessageFormatter<HostAliveMessageData>.Deserialize(Message message)
        {
            var data = new HostAliveMessageData();
            var rawdata = message.Payload;
            // Payloads shorter than 49 bytes throw ArgumentException; bytes after the first 49 are
            // ignored.
            if (rawdata.Length < DataLength) throw new ArgumentException("The message payload is not long enough!", "payload");
            // Trim removes the zero padding from both ends, so a name that fills its whole field
            // comes back unchanged.
            data.ProductName = System.Text.Encoding.ASCII.GetString(rawdata, 0, 20).Trim('\0');
            data.TargetName = System.Text.Encoding.ASCII.GetString(rawdata, 20, 20).Trim('\0');
            data.SerialNumber = System.Text.Encoding.ASCII.GetString(rawdata, 40, 8).Trim('\0');
            data.GroupNumber = rawdata[48];
            return data;
        }
    }
}
