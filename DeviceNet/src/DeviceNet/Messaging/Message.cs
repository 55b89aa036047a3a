/*
 * Holds a message ID and payload and packs them into a byte array.
 */
using System;

namespace DeviceNet.Messaging
{
    internal class Message
    {
        public ushort ID { get; }
        public int PayloadSize => Payload.Length;
        public byte[] Payload { get; }

        public Message(ushort id, byte[] payload)
        {
            ID = id;
            Payload = payload;
        }

        /// <summary>
        /// The layout is a 2-byte ID, a 4-byte payload length, then the payload, with numbers in
        /// the machine's byte order from BitConverter. For example, a 3-byte payload yields 9
        /// bytes.
        /// </summary>
        public void Serialize(out byte[] data)
        {
            byte[] bytes = new byte[PayloadSize + 6];
            
            Buffer.BlockCopy(BitConverter.GetBytes(ID), 0, bytes, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(PayloadSize), 0, bytes, 2, 4);
            Buffer.BlockCopy(Payload, 0, bytes, 6, PayloadSize);

            data = bytes;
        }
    }
}
