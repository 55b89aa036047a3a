/*
 * Converts an error-acknowledgement message to and from a 4-byte payload that carries only the
 * transaction ID; the error-message formatter puts that ID at the same offset.
 */
using System;
using System.Text;
using DeviceNet.Messaging;

namespace DeviceNet.Data.Formatters
{
    internal class ErrorMessageAckFormatter : IMessageFormatter<ErrorMessageAckData>
    {
        public static IMessageFormatter<ErrorMessageAckData> DefaultMessageFormatter
        {
            get { return ErrorMessageAckFormatter.Default; }
        }

        /// <summary>
        /// Shared stateless instance. DefaultMessageFormatter returns it typed as the interface,
        /// which callers need because both methods are explicit implementations.
        /// </summary>
        public static readonly ErrorMessageAckFormatter Default =
            new ErrorMessageAckFormatter();

        /// <summary>
        /// 4 bytes: just the transaction ID.
        /// </summary>
        private const int DataLength = sizeof(UInt32);

        #region IMessageFormatter<ErrorMessageAckData> Members

        Message IMessageFormatter<ErrorMessageAckData>.Serialize(ErrorMessageAckData data)
        {
            byte[] payload = new byte[DataLength];
            // Machine byte order, the same as the ToUInt32 call on the read side.
            Buffer.BlockCopy(BitConverter.GetBytes(data.TransactionID), 0, payload, 0, DataLength);
            // Wrapped with the ErrorAck ID. Deserialize does not check the ID of the message it is
            // given.
            return new Message(MessageID.ErrorAck, payload);
        }

        ErrorMessageAckData IMessageFormatter<ErrorMessageAckData>.Deserialize(Message message)
        {
            ErrorMessageAckData data = new ErrorMessageAckData();

            byte[] payload = message.Payload;
            // Throws on fewer than 4 bytes; extra bytes are ignored.
            if (payload.Length < DataLength)
                throw new ArgumentException("The message payload is not long enough!", "payload");

            // Reads bytes 0-3. For example, ID 1 written on a little-endian machine as 01 00 00 00
            // reads back as 1.
            data.TransactionID = BitConverter.ToUInt32(payload, 0);            

            return data;
        }

        #endregion
    }
}
