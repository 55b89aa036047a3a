/*
 * Converts ping responses to and from an 8-byte PingResponse payload: the result as a uint in
 * bytes 0–3 and the inverted test data in bytes 4–7, both in the host's byte order.
 */
using DeviceNet.Data;
using DeviceNet.Messaging;
using System;

namespace DeviceNet.Data.Formatters
{
    public class PingResponseDataFormatter : IMessageFormatter<PingResponseData>
    {
        public static readonly PingResponseDataFormatter Default = new PingResponseDataFormatter();
        private const int DataLength = 8;

        Message IMessageFormatter<PingResponseData>.Serialize(PingResponseData data)
        {
            var payload = new byte[DataLength];
            Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Result), 0, payload, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(data.TestDataInverse), 0, payload, 4, 4);
            return new Message(MessageID.PingResponse, payload);
        }

        PingResponseData IMessageFormatter<PingResponseData>.Deserialize(Message message)
        {
            var data = new PingResponseData();
            var rawdata = message.Payload;
            // Payloads under 8 bytes throw ArgumentException; only the first 8 bytes are read, and
            // the result is cast as read, so an unnamed value still becomes a PingResult.
            if (rawdata.Length < DataLength) throw new ArgumentException("The message payload is not long enough!", "payload");
            data.Result = (PingResult)BitConverter.ToUInt32(rawdata, 0);
            data.TestDataInverse = BitConverter.ToUInt32(rawdata, 4);
            return data;
        }
    }
}
