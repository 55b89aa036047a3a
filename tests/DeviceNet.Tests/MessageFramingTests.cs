/*
 * Checks that NetworkMessageProcessor rebuilds messages that arrive split across posts, including
 * an empty one, and that round-trip number strings parse back exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using CommonNet.Math;
using DeviceNet.Channels.Net;
using DeviceNet.Messaging;
using Xunit;

namespace DeviceNet.Tests
{
    public class MessageFramingTests
    {
        [Fact]
        public void Split_and_empty_messages_are_framed()
        {
            var processor = new NetworkMessageProcessor();
            var received = new List<Message>();
            // Messages may be delivered on another thread, so the list is locked.
            using var subscription = processor.NetworkMessageObservable.Subscribe(m => { lock (received) received.Add(m.Message); });
            var remote = new IPEndPoint(IPAddress.Loopback, 5000);
            new Message(0x1203, new byte[] { 1, 2, 3, 4, 5 }).Serialize(out var first);
            new Message(0x3D, new byte[0]).Serialize(out var empty);

            // The first post holds only four bytes of the first message; the second completes it
            // and carries the whole empty message after it.
            processor.Post(null, remote, first.Take(4).ToArray(), false);
            processor.Post(null, remote, first.Skip(4).Concat(empty).ToArray(), false);

            // Waits up to five seconds for both messages to be delivered.
            var end = DateTime.UtcNow.AddSeconds(5);
            while (received.Count < 2 && DateTime.UtcNow < end) Thread.Sleep(10);
            Assert.Equal(new ushort[] { 0x1203, 0x3D }, received.Select(m => m.ID));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received[0].Payload);
            Assert.Empty(received[1].Payload);
        }

        [Fact]
        public void Round_trip_strings_parse_back_to_the_same_value()
        {
            // A tiny value such as 1.5e-20 must survive formatting and invariant-culture parsing
            // unchanged.
            Assert.Equal(1.5e-20, double.Parse(1.5e-20.ToRoundTripString(), CultureInfo.InvariantCulture));
            Assert.Equal(1.5e-20f, float.Parse(1.5e-20f.ToRoundTripString(), CultureInfo.InvariantCulture));
        }
    }
}
