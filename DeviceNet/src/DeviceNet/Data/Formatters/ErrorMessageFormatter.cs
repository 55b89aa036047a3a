/*
 * Packs an error message into a 9-byte payload, with transaction ID at bytes 0–3, error code at
 * 4–7 and severity at 8, wraps it as an Error message, and reads the same layout back. One shared
 * instance is exposed through Default and DefaultMessageFormatter.
 */
using System;
using System.Text;
using DeviceNet.Messaging;
using DeviceNet.Data;

namespace DeviceNet.Data.Formatters
{
    internal class ErrorMessageFormatter : IMessageFormatter<ErrorMessageData>
    {
        public static IMessageFormatter<ErrorMessageData> DefaultMessageFormatter
        {
            get { return ErrorMessageFormatter.Default; }
        }

        public static readonly ErrorMessageFormatter Default =
            new ErrorMessageFormatter();

        /// <summary>
        /// 2 × 4 + 1 = 9 bytes.
        /// </summary>
        private const int DataLength = (2 * sizeof(UInt32) + 1);

        #region IMessageFormatter<ErrorMessageData> Members

        Message IMessageFormatter<ErrorMessageData>.Serialize(ErrorMessageData data)
        {
            byte[] payload = new byte[DataLength];
            // BitConverter writes in host byte order and Deserialize reads with the same
            // converter, so both ends must share byte order for codes to match.
            Buffer.BlockCopy(BitConverter.GetBytes(data.TransactionID), 0, payload, 0, sizeof(UInt32));
            Buffer.BlockCopy(BitConverter.GetBytes(data.ErrorCode), 0, payload, sizeof(UInt32), sizeof(UInt32));
            payload[sizeof(UInt32) * 2] = (byte)data.Severity;
            return new Message(MessageID.Error, payload);
        }

        ErrorMessageData IMessageFormatter<ErrorMessageData>.Deserialize(Message message)
        {
            ErrorMessageData data = new ErrorMessageData();

            byte[] payload = message.Payload;
            if (payload.Length < DataLength)
                throw new ArgumentException("The message payload is not long enough!", "payload");

            data.TransactionID = BitConverter.ToUInt32(payload, 0);
            data.ErrorCode = BitConverter.ToUInt32(payload, sizeof(UInt32));
            // The byte is cast straight to ErrorSeverity with no range check, so an undefined
            // value yields an unnamed enum value rather than an exception.
            data.Severity = (ErrorSeverity)payload[2 * sizeof(UInt32)];

            return data;
        }

        #endregion
    }
}
