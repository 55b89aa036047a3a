/*
 * Rebuilds whole messages from byte chunks that may split or join them. Post queues each chunk, a
 * TransformManyBlock runs FrameMessages on it, and completed messages go to messageQueue, which
 * NetworkMessageObservable exposes. FrameMessages fills one shared MessageFrame: a 6-byte header
 * of ushort type and int length, then that many payload bytes. A message split across chunks is
 * therefore finished by a later call. With default options the transform block handles one chunk
 * at a time, so the shared frame is only touched by one call at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks.Dataflow;

namespace DeviceNet.Channels.Net
{
    /// <summary>
    /// Framer which receives byte arryays of data and constructs network messages from
    /// that stream of bytes.
    /// </summary>
    internal class NetworkMessageProcessor
    {
        private enum FrameMessageState
        {
            Header,
            Payload,
        }

        /// <summary>
        /// One received chunk; Reset asks the framer to drop any partial frame first.
        /// </summary>
        private class RawMessage
        {
            public IPEndPoint LocalEndPoint { get; }
            public IPEndPoint RemoteEndPoint { get; }
            public byte[] Data { get; }
            public bool Reset { get; }

            public RawMessage(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, byte[] data, bool reset)
            {
                LocalEndPoint = localEndPoint;
                RemoteEndPoint = remoteEndPoint;
                Data = data;
                Reset = reset;
            }
        }

        private class MessageFrame
        {
            public IPEndPoint RemoteEndPoint { get; set; }

            public byte[] HeaderBuffer { get; }
            public int HeaderBufferOffset { get; set; }
            public byte[] PayloadBuffer { get; set; }
            public int PayloadBufferOffset { get; set; }
            public FrameMessageState State { get; set; }

            /// <summary>
            /// PayloadBuffer stays null until a header completes, so the payload members are read
            /// only in Payload state.
            /// </summary>
            public int RemainingHeaderByteCount => HeaderBuffer.Length - HeaderBufferOffset;
            public bool HeaderFinished => HeaderBufferOffset >= HeaderBuffer.Length;
            public int RemainingPayloadByteCount => PayloadBuffer.Length - PayloadBufferOffset;
            public bool PayloadFinished => PayloadBufferOffset >= PayloadBuffer.Length;

            public MessageFrame(int headerLength)
            {
                // Any:0 makes the first real sender count as new, so FrameMessages resets the
                // frame and records it.
                RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                HeaderBuffer = new byte[headerLength];
                State = FrameMessageState.Header;
            }

            // returns true if completed a message
            public bool NextState()
            {
                // True comes back both when a header has just been parsed and when a payload
                // completes; FrameMessages treats only a true from Payload state as a finished
                // message.
                switch (State)
                {
                case FrameMessageState.Header:
                    if (HeaderFinished)
                    {
                        // Header format: <ushort message type> <int payload length>
                        var payloadLength = BitConverter.ToInt32(HeaderBuffer, 2);
                        // Discarded header bytes are not rescanned; the next header starts after
                        // them.
                        if (payloadLength < 0)
                        {
                            // Not a valid header, discard it and start over
                            Reset();
                            return false;
                        }
                        try
                        {
                            // Length 0 gives an empty array that is finished at once; each message
                            // gets a new array, so a handed-out payload is never overwritten.
                            PayloadBuffer = new byte[payloadLength];
                        }
                        catch (OutOfMemoryException)
                        {
                            // Too large to hold, so not a valid header either
                            Reset();
                            return false;
                        }
                        State = FrameMessageState.Payload;
                        return true;
                    }
                    break;
                case FrameMessageState.Payload:
                    if (PayloadFinished)
                    {
                        // Only offsets and state are cleared, so both buffers still hold the
                        // completed message when FrameMessages reads them.
                        Reset();
                        return true;
                    }
                    break;
                }

                return false;
            }

            public void Reset()
            {
                HeaderBufferOffset = 0;
                PayloadBufferOffset = 0;
                State = FrameMessageState.Header;
            }
        }

        public IObservable<NetworkMessage> NetworkMessageObservable { get; }

        private readonly BufferBlock<NetworkMessage> messageQueue;
        private readonly BufferBlock<RawMessage> rawMessageQueue;
        private readonly TransformManyBlock<RawMessage, NetworkMessage> rawMessageProcessor;
        private readonly MessageFrame messageFrame;

        public NetworkMessageProcessor()
        {
            // 6 = 2-byte message type + 4-byte payload length.
            messageFrame = new MessageFrame(6);

            rawMessageQueue = new BufferBlock<RawMessage>();
            rawMessageProcessor = new TransformManyBlock<RawMessage, NetworkMessage>(FrameMessages);
            messageQueue = new BufferBlock<NetworkMessage>();

            rawMessageQueue.LinkTo(rawMessageProcessor);

            // Items failing the null filter fall through to the NullTarget link, which accepts and
            // drops them so they do not stall the output.
            rawMessageProcessor.LinkTo(messageQueue, x => x != null);
            rawMessageProcessor.LinkTo(DataflowBlock.NullTarget<NetworkMessage>());

            NetworkMessageObservable = DataflowBlock.AsObservable(messageQueue);
        }

        /// <summary>
        /// Returns once the chunk is queued; framing and publishing happen later on the dataflow
        /// blocks.
        /// </summary>
        public void Post(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, byte[] data, bool reset)
        {
            rawMessageQueue.Post(new RawMessage(localEndPoint, remoteEndPoint, data, reset));
        }

        private IEnumerable<NetworkMessage> FrameMessages(RawMessage msg)
        {
            // Returns before the Reset flag is checked, so such a chunk leaves a partial frame
            // untouched.
            if (msg.RemoteEndPoint == null || msg.Data == null)
            {
                return Enumerable.Empty<NetworkMessage>();
            }

            var endpoint = msg.RemoteEndPoint;
            byte[] data = msg.Data;
            MessageFrame frame = messageFrame;

            if (msg.Reset)
            {
                frame.Reset();
            }

            // framing parsing code
            int dataIndex = 0;

            // IPEndPoint compares address and port; only one sender's partial frame is held, so a
            // chunk from another sender drops it.
            if (!frame.RemoteEndPoint.Equals(endpoint))
            {
                // The last message finished without being completed (we got a message from a different end point)
                frame.Reset();
                frame.RemoteEndPoint = endpoint;
            }

            int bytesRemaining;
            var msgs = new List<NetworkMessage>();
            while ((bytesRemaining = data.Length - dataIndex) > 0)
            {
                if (frame.State == FrameMessageState.Header)
                {
                    // Copies only what the header still needs: a 4-byte first chunk leaves the
                    // header at offset 4, and a following 10-byte chunk supplies 2 header bytes
                    // and leaves 8 for the payload.
                    var byteCount = Math.Min(frame.RemainingHeaderByteCount, bytesRemaining);
                    Buffer.BlockCopy(data, dataIndex, frame.HeaderBuffer, frame.HeaderBufferOffset, byteCount);
                    dataIndex += byteCount;
                    frame.HeaderBufferOffset += byteCount;
                    // Result ignored; a rejected length returns the state to Header and the loop
                    // reads the remaining bytes as a new header.
                    frame.NextState();
                }
                // Runs straight after a finished header too, so an empty payload completes at once.
                if (frame.State == FrameMessageState.Payload)
                {
                    // Recomputed because the header step may have used bytes; it can be 0, and
                    // then only a zero-length payload completes.
                    var byteCount = Math.Min(frame.RemainingPayloadByteCount, data.Length - dataIndex);
                    Buffer.BlockCopy(data, dataIndex, frame.PayloadBuffer, frame.PayloadBufferOffset, byteCount);
                    dataIndex += byteCount;
                    frame.PayloadBufferOffset += byteCount;
                    var frameComplete = frame.NextState();
                    if (frameComplete)
                    {
                        // The payload array is handed over as is, without copying.
                        msgs.Add(new NetworkMessage(
                            msg.LocalEndPoint, frame.RemoteEndPoint,
                            new Messaging.Message(BitConverter.ToUInt16(frame.HeaderBuffer, 0), frame.PayloadBuffer)));
                    }
                }
            }

            // Zero, one or several messages per chunk; a trailing partial frame stays in
            // messageFrame for the next call.
            return msgs;
        }
    }
}
