/*
 * Runs a WebSocket RPC server and client over loopback ports and checks calls end to end against
 * the ICalc contract. NewServer exposes Calc twice, once under the default service id and once as
 * one shared instance under "single", and NewClient registers matching proxies. Each test starts a
 * server, connects, and gets typed channels from the connection. Every awaited step is bounded by
 * Within, and blocking proxy calls run under Task.Run so that bound applies to them too.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.IO.Compression;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Threading.Channels;

    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Rpc;

    using Xunit;

    public class RpcTests
    {
        /// <summary>
        /// Carries both DataContract attributes and its own Serialize and Deserialize, so the same
        /// type can go through the Json, Xml and SelfSerializable encodings.
        /// </summary>
        [DataContract]
        public sealed class Point : ISelfSerializable
        {
            [DataMember]
            public int X { get; set; }

            [DataMember]
            public string Name { get; set; }

            /// <summary>
            /// Writes X and then Name; Deserialize must read them back in this same order.
            /// </summary>
            public void Serialize(ISelfSerializableWriter writer)
            {
                writer.Write(X);
                writer.Write(Name);
            }

            public void Deserialize(ISelfSerializableReader reader)
            {
                X = reader.ReadInt32();
                Name = reader.ReadString();
            }
        }

        [ServiceContract]
        public interface ICalc
        {
            [OperationContract]
            Point Scale(Point p, int factor);

            [OperationContract]
            Task<Point> ScaleAsync(Point p, int factor);

            [OperationContract]
            Task Record(Point p);

            [OperationContract(IsOneWay = true)]
            void Notify(Point p);

            [OperationContract]
            int Sum(int a, int b);

            /// <summary>
            /// The tests call this Begin/End pair on a client channel and expect EndSum to return
            /// Sum's result.
            /// </summary>
            [OperationContract(AsyncPattern = true)]
            IAsyncResult BeginSum(int a, int b, AsyncCallback callback, object state);

            int EndSum(IAsyncResult result);

            [OperationContract]
            int Next();

            [OperationContract]
            void Fail(string message);

            [OperationContract]
            Task FailWithDetailAsync(Point detail);
        }

        /// <summary>
        /// ICalc as an older or newer client sees it: with an operation the service lacks.
        /// </summary>
        [ServiceContract]
        public interface ICalcPlus : ICalc
        {
            [OperationContract]
            int Missing();
        }

        public class Calc : ICalc
        {
            /// <summary>
            /// Static, so every Calc instance, including both registered services, writes to the
            /// same unbounded channel, and the test can read a one-way notification after it
            /// arrives.
            /// </summary>
            public static readonly Channel<Point> Notified = Channel.CreateUnbounded<Point>();

            public Point Recorded;

            /// <summary>
            /// A per-instance counter, so Next shows which instance served a call: a fresh one
            /// returns 1, a shared one keeps counting.
            /// </summary>
            private int m_count;

            public Point Scale(Point p, int factor) => new Point { X = p.X * factor, Name = p.Name + "*" + factor };

            public Task<Point> ScaleAsync(Point p, int factor) => Task.Run(() => Scale(p, factor));

            public async Task Record(Point p)
            {
                await Task.Yield();
                Recorded = p;
            }

            public void Notify(Point p) => Notified.Writer.TryWrite(p);

            public int Sum(int a, int b) => a + b;

            /// <summary>
            /// The service never runs these; the client's BeginSum/EndSum pair still yields the sum
            /// in EveryKindOfCallReachesBothServices.
            /// </summary>
            public IAsyncResult BeginSum(int a, int b, AsyncCallback callback, object state) => throw new NotSupportedException();

            public int EndSum(IAsyncResult result) => throw new NotSupportedException();

            public int Next() => Interlocked.Increment(ref m_count);

            public void Fail(string message) => throw new InvalidOperationException(message);

            public async Task FailWithDetailAsync(Point detail)
            {
                await Task.Yield();
                // Throws after the first await, so the fault comes out through the returned Task
                // rather than from the call itself.
                throw new FaultException<Point>(detail, "with detail");
            }
        }

        /// <summary>
        /// The first service has no ServiceId set and is reached through nameof(ICalc). The second
        /// wraps one Calc built here, so that instance lives as long as the server.
        /// </summary>
        private static RpcServer NewServer(RpcOptions options = null) =>
            new RpcServer((options ?? new RpcOptions()).AddServices(new RpcService<ICalc, Calc>(), new RpcService<ICalc>(new Calc()) { ServiceId = "single" }));

        /// <summary>
        /// The proxies mirror the server's two services: one with no ServiceId and one for
        /// "single".
        /// </summary>
        private static RpcClient NewClient(RpcOptions options = null) =>
            new RpcClient((options ?? new RpcOptions()).AddProxies(new RpcProxy<ICalc>(), new RpcProxy<ICalc> { ServiceId = "single" }));

        [Theory]
        [InlineData(EncodingTypes.Json, CompressionLevel.NoCompression)]
        [InlineData(EncodingTypes.Xml, CompressionLevel.NoCompression)]
        [InlineData(EncodingTypes.SelfSerializable, CompressionLevel.NoCompression)]
        [InlineData(EncodingTypes.Json, CompressionLevel.Optimal)]
        [InlineData(EncodingTypes.SelfSerializable, CompressionLevel.Fastest)]
        public async Task EveryKindOfCallReachesBothServices(EncodingTypes encoding, CompressionLevel compression)
        {
            var port = TestPorts.GetFreePort();
            using var server = NewServer(new RpcOptions { EncodingType = encoding, CompressionLevel = compression });
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = NewClient(new RpcOptions { EncodingType = encoding, CompressionLevel = compression });
            var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();

            // Runs every call shape against both the per-connection service and the shared one.
            foreach (var calc in new[] { connection.GetChannel<ICalc>(), connection.GetChannel<ICalc>("single") })
            {
                var p = new Point { X = 3, Name = "p" };
                // Scale blocks until the reply arrives, so it runs on the thread pool where Within
                // can time it out.
                var scaled = await Task.Run(() => calc.Scale(p, 2)).Within();
                Assert.Equal((6, "p*2"), (scaled.X, scaled.Name));
                scaled = await calc.ScaleAsync(p, 5).Within();
                Assert.Equal((15, "p*5"), (scaled.X, scaled.Name));
                await calc.Record(p).Within();
                calc.Notify(new Point { X = 9, Name = "n" });
                // Notify is one-way and gives no reply, so the test waits for the service's write
                // to the static channel instead.
                Assert.Equal(9, (await Calc.Notified.Reader.ReadAsync().AsTask().Within()).X);
                // RunContinuationsAsynchronously keeps the rest of the test from running inline on
                // the thread that invokes the callback.
                var callbackDone = new TaskCompletionSource<IAsyncResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                // 200000000 + 5 = 200000005, which still fits in an int.
                var begun = calc.BeginSum(200000000, 5, r => callbackDone.TrySetResult(r), "state");
                // The state object given to BeginSum comes back unchanged on the IAsyncResult.
                Assert.Equal("state", begun.AsyncState);
                Assert.Equal(200000005, calc.EndSum(await callbackDone.Task.Within()));
            }
        }

        [Fact]
        public async Task EachConnectionHasItsOwnTargetBesideTheSingleton()
        {
            var port = TestPorts.GetFreePort();
            using var server = NewServer();
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = NewClient();
            // Connects twice. The per-connection target is new each time, so Next gives 1 both
            // times, while the shared "single" instance gives 1 and then 2.
            foreach (var expectedSingleton in new[] { 1, 2 })
            {
                var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
                Assert.Equal(1, await Task.Run(() => connection.GetChannel<ICalc>().Next()).Within());
                Assert.Equal(expectedSingleton, await Task.Run(() => connection.GetChannel<ICalc>("single").Next()).Within());
            }
        }

        [Fact]
        public async Task FaultsReachTheCallerAndTheConnectionStaysUsable()
        {
            var port = TestPorts.GetFreePort();
            using var server = NewServer();
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            // ServiceId nameof(ICalc) points the ICalcPlus proxy at the default service. Nothing
            // on the server is registered as "none".
            using var client = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<ICalcPlus> { ServiceId = nameof(ICalc) }, new RpcProxy<ICalc> { ServiceId = "none" }));
            var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
            var calc = connection.GetChannel<ICalcPlus>(nameof(ICalc));

            // The InvalidOperationException thrown by Fail reaches the client as
            // RpcForwardedException, and its message keeps the text.
            var forwarded = await Assert.ThrowsAsync<RpcForwardedException>(() => Task.Run(() => calc.Fail("boom")).Within());
            Assert.Contains("boom", forwarded.Message);
            // A FaultException<Point> keeps its type and its Detail across the wire; X = 7 comes
            // back as 7.
            var fault = await Assert.ThrowsAsync<FaultException<Point>>(() => calc.FailWithDetailAsync(new Point { X = 7 }).Within());
            Assert.Equal(7, fault.Detail.X);
            // Missing is declared only on ICalcPlus, so the service has no such operation.
            await Assert.ThrowsAsync<RpcOperationIdNotFoundException>(() => Task.Run(() => calc.Missing()).Within());
            await Assert.ThrowsAsync<RpcServiceIdNotFoundException>(() => connection.GetChannel<ICalc>("none").ScaleAsync(new Point(), 1).Within());

            // After four failed calls, the same connection still serves Sum: 1 + 2 = 3.
            Assert.Equal(3, await Task.Run(() => calc.Sum(1, 2)).Within());
        }

        [Fact]
        public async Task ConnectionsKeysAndValuesListTheCurrentConnections()
        {
            var port = TestPorts.GetFreePort();
            using var server = NewServer();
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = NewClient();
            var first = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
            var second = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
            // Both Keys and Values of Connections count the two open connections.
            Assert.Equal(2, client.Connections.Values.Count());
            Assert.Equal(2, client.Connections.Keys.Count());

            var third = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
            Assert.Equal(new[] { first, second, third }.Select(c => c.ConnectionId).Order(), client.Connections.Keys.Order());
            Assert.Contains(third, client.Connections.Values);

            // The handler is attached before DisconnectAsync so the event cannot be missed. The
            // checks run only after it fires, because the connection is expected to be gone from
            // Connections by then.
            var dropped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ClientDisconnectedAsync += e => Task.FromResult(dropped.TrySetResult(true));
            await first.DisconnectAsync().Within();
            await dropped.Task.Within();
            Assert.Equal(new[] { second, third }.Select(c => c.ConnectionId).Order(), client.Connections.Keys.Order());
            Assert.DoesNotContain(first, client.Connections.Values);
        }

        [Fact]
        public async Task AcceptRejectsOrPassesAcceptData()
        {
            var port = TestPorts.GetFreePort();
            using var server = NewServer();
            // Decides per request: a path ending in "/reject" gets 403, any other path is accepted
            // with "welcome" as accept data.
            server.ServerAcceptConnectionAsync += e =>
            {
                if (e.Context.Request.Url.AbsolutePath.EndsWith("/reject"))
                {
                    e.Reject(403, "not you");
                }
                else
                {
                    e.Accept("welcome");
                }
                return Task.CompletedTask;
            };
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = NewClient();

            var rejected = await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() => client.ConnectAsync(new Uri(TestPorts.WsUri(port), "reject")).Within());
            Assert.Contains("403", rejected.Message);
            // ConnectExAsync also returns the accept data the server handler passed to Accept.
            var (connection, accepted) = await client.ConnectExAsync(TestPorts.WsUri(port)).Within();
            Assert.Equal("welcome", accepted.AcceptData);
            Assert.Equal(3, await Task.Run(() => connection.GetChannel<ICalc>().Sum(1, 2)).Within());
        }

        [Fact]
        public async Task RestartAndStopDisconnectTheClient()
        {
            var port = TestPorts.GetFreePort();
            using var server = NewServer();
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            using var client = NewClient();
            // Collects each connection reported by ClientDisconnectedAsync, in order, for the loop
            // to check.
            var disconnected = Channel.CreateUnbounded<RpcConnection>();
            client.ClientDisconnectedAsync += e => Task.FromResult(disconnected.Writer.TryWrite(e.Connection));

            // RestartAsync runs first; the second pass can connect again only if the server
            // listens again after the restart.
            foreach (var stop in new Func<Task>[] { server.RestartAsync, server.StopAsync })
            {
                var connection = await client.ConnectAsync(TestPorts.WsUri(port)).Within();
                Assert.Equal(3, await Task.Run(() => connection.GetChannel<ICalc>().Sum(1, 2)).Within());
                await stop().Within();
                // The event hands back the very RpcConnection object that ConnectAsync returned.
                Assert.Same(connection, await disconnected.Reader.ReadAsync().AsTask().Within());
                // A call on a connection already disconnected fails at once, as on a disposed object.
                await Assert.ThrowsAsync<ObjectDisposedException>(() => connection.GetChannel<ICalc>().ScaleAsync(new Point(), 1).Within());
            }
        }
    }
}
