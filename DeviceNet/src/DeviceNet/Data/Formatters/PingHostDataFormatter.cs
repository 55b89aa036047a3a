/*
 * Converts ping-host data to and from a 4-byte payload holding the test word in the host's byte
 * order; the IsResponse flag travels in the message ID, not in the payload.
 */
using DeviceNet.Data;
using DeviceNet.Messaging;
using System;
using System.Text;

namespace DeviceNet.Data.Formatters
{
    internal class PingHostDataFormatter : IMessageFormatter<PingHostData>
    {
        public static readonly PingHostDataFormatter Default = new PingHostDataFormatter();
        public static IMessageFormatter<PingHostData> DefaultMessageFormatter => Default;

        private const int DataLength = 4;

        Message IMessageFormatter<PingHostData>.Serialize(PingHostData data)
        {
            var payload = new byte[DataLength];
            Buffer.BlockCopy(BitConverter.GetBytes(data.TestWord), 0, payload, 0, 4);

            // IsResponse picks PingHostResponse and otherwise PingHost; Deserialize reverses this
            // by checking the ID, so any other ID reads back as not a response.
            var id = data.IsResponse ? MessageID.PingHostResponse : MessageID.PingHost;
            return new Message(id, payload);
        }

        PingHostData IMessageFormatter<PingHostData>.Deserialize(Message message)
        {
            var data = new PingHostData();
            var rawdata = message.Payload;
            if (rawdata.Length < DataLength) throw new ArgumentException("The message payload is not long enough!", "payload");
            data.IsResponse = message.ID == MessageID.PingHostResponse;
            data.TestWord = BitConverter.ToUInt32(rawdata, 0);
            return data;
        }
    }
}
