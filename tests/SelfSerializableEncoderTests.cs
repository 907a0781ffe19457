/*
 * Checks the self-serializable binary format by writing values and reading them back from a new
 * stream over the written bytes. One test sends a whole request packet through the factory's
 * encoder and decoder pair. The other two drive the binary writer and reader directly for zigzag
 * ints and nullable strings. Each test calls Init on the factory before using it.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Rpc;

    using Xunit;

    public class SelfSerializableEncoderTests
    {
        [Fact]
        public void RequestPacketRoundTrips()
        {
            var factory = new SelfSerializableRpcEncodersFactory();
            factory.Init();
            var encoders = factory.Create();
            var guid = Guid.NewGuid();
            var when = new DateTime(2026, 12, 14, 3, 4, 5, DateTimeKind.Utc);
            var packet = new RpcPacket
            {
                Items = new List<RpcItem>
                {
                    new RpcItem
                    {
                        ItemType = RpcItemType.Request,
                        MessageId = "17",
                        ServiceId = "svc",
                        OperationId = "op",
                        Headers = new Dictionary<string, string> { ["h"] = "v" },
                        Args = new object[] { 42, "text", -5000000000L, true, 2.5, new byte[] { 1, 2, 3 }, guid, when, TimeSpan.FromSeconds(3), null },
                    },
                },
            };

            var stream = new MemoryStream();
            encoders.Encoder.Encode(stream, packet);
            // Decodes from a fresh stream over the bytes, since the written stream's position sits
            // at its end.
            var decoded = encoders.Decoder.Decode<RpcPacket>(new MemoryStream(stream.ToArray()));

            var item = Assert.Single(decoded.Items);
            Assert.Equal(RpcItemType.Request, item.ItemType);
            Assert.Equal("17", item.MessageId);
            Assert.Equal("svc", item.ServiceId);
            Assert.Equal("op", item.OperationId);
            Assert.Equal("v", item.Headers["h"]);
            // The arrays are compared element by element, so each argument must come back as its
            // own type; a boxed 42 read back as a long would not equal the int.
            Assert.Equal(packet.Items[0].Args, item.Args);
        }

        [Fact]
        public void ZigZagIntsRoundTripUpToFiveBytes()
        {
            var factory = new SelfSerializableRpcEncodersFactory();
            factory.Init();
            // Zero, minus one, a large positive value and both ends of the int range.
            var values = new[] { 0, -1, 200000000, int.MaxValue, int.MinValue };
            var stream = new MemoryStream();
            var writer = new SelfSerializableBinaryWriter(stream, Encoding.UTF8, factory);
            foreach (var value in values)
            {
                writer.WriteZigZagEncodedInt(value);
            }
            // Flushes before ToArray so no written bytes are left in the writer.
            writer.Flush();

            var reader = new SelfSerializableBinaryReader(new MemoryStream(stream.ToArray()), Encoding.UTF8, factory);
            // Select calls the reader once per value, in order, so the reads match the writes one
            // for one.
            Assert.Equal(values, values.Select(_ => reader.ReadZigZagEncodedInt()));
        }

        [Fact]
        public void NullableStringsRoundTripWithTheEmptyOneApartFromNull()
        {
            var factory = new SelfSerializableRpcEncodersFactory();
            factory.Init();
            // The empty string must come back as empty and not as null, and null must stay null.
            var values = new[] { null, "", "text" };
            var stream = new MemoryStream();
            var writer = new SelfSerializableBinaryWriter(stream, Encoding.UTF8, factory);
            foreach (var value in values)
            {
                writer.WriteNullable(value);
            }
            writer.Flush();

            var reader = new SelfSerializableBinaryReader(new MemoryStream(stream.ToArray()), Encoding.UTF8, factory);
            Assert.Equal(values, values.Select(_ => reader.ReadNullableString()));
        }
    }
}
