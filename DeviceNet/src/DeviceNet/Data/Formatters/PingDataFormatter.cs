/*
 * Converts ping data to and from an 8-byte Ping payload: the ping type as a uint in bytes 0–3 and
 * the test data in bytes 4–7, both in the host's byte order.
 */
using DeviceNet.Data;
using DeviceNet.Messaging;
using System;

namespace DeviceNet.Data.Formatters
{
    internal class PingDataFormatter : IMessageFormatter<PingData>
    {
        public static readonly PingDataFormatter Default = new PingDataFormatter();
        public static IMessageFormatter<PingData> DefaultMessageFormatter => Default;
        private const int DataLength = 8;

        Message IMessageFormatter<PingData>.Serialize(PingData data)
        {
            var payload = new byte[DataLength];
            Buffer.BlockCopy(BitConverter.GetBytes((uint)data.PingType), 0, payload, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(data.TestData), 0, payload, 4, 4);
            return new Message(MessageID.Ping, payload);
        }

        PingData IMessageFormatter<PingData>.Deserialize(Message message)
        {
            var data = new PingData();
            var rawdata = message.Payload;
            // Payloads under 8 bytes throw ArgumentException; longer ones are read from their
            // first 8 bytes only.
            if (rawdata.Length < DataLength) throw new ArgumentException("The message payload is not long enough!", "payload");
            // The value is cast as read, so a number with no named PingType member still yields a
            // PingType.
            data.PingType = (PingType)BitConverter.ToUInt32(rawdata, 0);
            data.TestData = BitConverter.ToUInt32(rawdata, 4);
            return data;
        }
    }
}
