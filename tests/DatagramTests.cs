/*
 * Exercises the datagram server and client over real loopback WebSocket connections: echoing text
 * and binary, dropping a connection whose message exceeds the size limit, raising connect and
 * disconnect events across a stop and restart, and refusing a connection in the accept hook. Each
 * test takes a free port and starts a DatagramServer under an HTTP prefix. It then connects a
 * DatagramClient to the matching ws URI and awaits each step through Within. NewClient pairs a
 * client with an unbounded channel that its DatagramReceived handler fills, so a test reads
 * replies in the order they arrive.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.IO;
    using System.Text;
    using System.Threading.Channels;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Datagram;

    using Xunit;

    /// <summary>
    /// Membership here matters to OversizedDatagramDisconnectsAndGivesItsSegmentsBack, which
    /// compares ArraySegmentPool.AvailableSegments before and after a connection ends and would see
    /// other tests' segments otherwise.
    /// </summary>
    [Collection(nameof(SegmentPoolCollection))]
    public class DatagramTests
    {
        /// <summary>The segment pool is shared by the process, so the tests that count it run alone.</summary>
        [CollectionDefinition(nameof(SegmentPoolCollection), DisableParallelization = true)]
        public sealed class SegmentPoolCollection
        {
        }

        /// <summary>
        /// Receiver that answers each datagram on the connection it was built with: text comes back
        /// prefixed with "echo:", and binary comes back with its bytes reversed, so 1,2,3 returns
        /// as 3,2,1.
        /// </summary>
        public sealed class EchoReceiver : DatagramReceiver
        {
            private readonly DatagramConnection m_connection;

            public EchoReceiver(DatagramConnection connection)
            {
                m_connection = connection;
            }

            public override void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
            {
                // The whole payload is copied out of the stream first, so the reply is built from
                // the complete datagram rather than from a partial read.
                var data = new MemoryStream();
                stream.CopyTo(data);
                if (isText)
                {
                    m_connection.Send("echo:" + Encoding.UTF8.GetString(data.ToArray()));
                }
                else
                {
                    // Reverse yields a sequence, so a second ToArray turns it back into the byte
                    // array that Send takes.
                    m_connection.Send(data.ToArray().Reverse().ToArray());
                }
            }
        }

        /// <summary>
        /// The handler copies IsText and the blob into a record when the event is raised, so the
        /// channel holds plain values that do not depend on the event args afterwards.
        /// </summary>
        private static (DatagramClient client, Channel<DatagramConnectionEventArgsCopy> received) NewClient()
        {
            var client = new DatagramClient();
            var received = Channel.CreateUnbounded<DatagramConnectionEventArgsCopy>();
            client.DatagramReceived += (sender, e) => received.Writer.TryWrite(new DatagramConnectionEventArgsCopy(e.IsText, e.GetBlob()));
            return (client, received);
        }

        /// <summary>
        /// Snapshot of one received datagram: its text flag and its bytes.
        /// </summary>
        public sealed record DatagramConnectionEventArgsCopy(bool IsText, byte[] Data);

        [Fact]
        public async Task ServiceAnswersTextAndBinary()
        {
            var port = TestPorts.GetFreePort();
            // Setting Inbound to DatagramService<EchoReceiver> routes the server's incoming
            // datagrams to EchoReceiver instead of a DatagramReceived handler.
            using var server = new DatagramServer(new DatagramOptions { Inbound = new DatagramService<EchoReceiver>() });
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            var (client, received) = NewClient();
            using (client)
            {
                var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
                connection.Send("hello");
                // The text reply must be the first item in the channel, because the binary send
                // happens only after it is read.
                var text = await received.Reader.ReadAsync().AsTask().Within();
                Assert.True(text.IsText);
                Assert.Equal("echo:hello", Encoding.UTF8.GetString(text.Data));

                connection.Send(new byte[] { 1, 2, 3 });
                var blob = await received.Reader.ReadAsync().AsTask().Within();
                Assert.False(blob.IsText);
                Assert.Equal(new byte[] { 3, 2, 1 }, blob.Data);
            }
        }

        [Fact]
        public async Task OversizedDatagramDisconnectsAndGivesItsSegmentsBack()
        {
            var port = TestPorts.GetFreePort();
            // The limit is eight segments' worth of bytes and the datagram sent below is nine, so
            // with a segment size of S the limit is 8S and the message is 9S, one segment over.
            using var server = new DatagramServer(new DatagramOptions { MaxMessageSize = 8 * ArraySegmentPoolSettings.SegmentByteSize });
            var serverDisconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.DisconnectedAsync += e => { serverDisconnected.TrySetResult(true); return Task.CompletedTask; };
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = new DatagramClient();
            var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
            // Baseline taken while the connection is up. The wait below only needs the count to
            // get back to at least this value, and it can end higher because the pumps also return
            // their own segments.
            var available = ArraySegmentPool.AvailableSegments;

            connection.Send(new byte[9 * ArraySegmentPoolSettings.SegmentByteSize]);
            // The server ends the connection instead of delivering the oversized datagram; this
            // waits for its DisconnectedAsync.
            await serverDisconnected.Task.Within();
            // Both receive pumps end and give back their own segment as well.
            await Task.Run(async () =>
            {
                // Segments come back after the disconnect event, so the count is polled every 10
                // ms until it reaches the baseline.
                while (ArraySegmentPool.AvailableSegments < available)
                    await Task.Delay(10);
            }).Within();
        }

        [Fact]
        public async Task EventReceivesAndRestartServesAgain()
        {
            var port = TestPorts.GetFreePort();
            using var server = new DatagramServer();
            // RunContinuationsAsynchronously keeps the test's continuation from running inline on
            // the thread that raises the server event.
            var serverConnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var serverDisconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.ConnectedAsync += e => { serverConnected.TrySetResult(true); return Task.CompletedTask; };
            server.DisconnectedAsync += e => { serverDisconnected.TrySetResult(true); return Task.CompletedTask; };
            // Replies with the upper-cased text on the connection that sent it, so "abc" comes
            // back as "ABC".
            server.DatagramReceived += (sender, e) => e.Connection.Send(e.GetText().ToUpperInvariant());
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();

            var (client, received) = NewClient();
            using (client)
            {
                var clientDisconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var clientConnected = false;
                client.ConnectedAsync += e => { clientConnected = true; return Task.CompletedTask; };
                client.DisconnectedAsync += e => { clientDisconnected.TrySetResult(true); return Task.CompletedTask; };
                var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
                // Checked without waiting: the client's ConnectedAsync handler has already run by
                // the time ConnectAsync returns.
                Assert.True(clientConnected);
                await serverConnected.Task.Within();
                connection.Send("abc");
                Assert.Equal("ABC", Encoding.UTF8.GetString((await received.Reader.ReadAsync().AsTask().Within()).Data));

                // Stopping the server must end the connection on both sides, which the two awaits
                // confirm before the restart.
                await server.StopAsync().Within();
                await clientDisconnected.Task.Within();
                await serverDisconnected.Task.Within();

                // The server restarts on the same port and the same client object connects again,
                // so both must be reusable after a full stop.
                await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
                connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
                connection.Send("again");
                Assert.Equal("AGAIN", Encoding.UTF8.GetString((await received.Reader.ReadAsync().AsTask().Within()).Data));
                await connection.DisconnectAsync().Within();
                Assert.False(connection.IsConnected);
            }
        }

        [Fact]
        public async Task RejectedConnectionFails()
        {
            var port = TestPorts.GetFreePort();
            using var server = new DatagramServer();
            var received = false;
            // A 403 reject in AcceptConnectionAsync makes the client's ConnectAsync throw, and the
            // server then lists no connection and raises no datagram event.
            server.AcceptConnectionAsync += e => { e.Reject(403, "Go away"); return Task.CompletedTask; };
            server.DatagramReceived += (sender, e) => received = true;
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = new DatagramClient();
            await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync(TestPorts.WsUri(port)).Within());
            Assert.Empty(server.Connections);
            Assert.False(received);
        }
    }
}
