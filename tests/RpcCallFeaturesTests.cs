/*
 * Exercises per-call RPC features against a Work service: dynamic channels, interceptors on the
 * proxy and service sides, request and reply inspectors with headers, listing and cancelling or
 * failing calls in flight, remote cancellation, and on-demand channels that reconnect. StartAsync
 * resets Work's static state, starts a server on a free port and connects a client. It returns the
 * server, client, connection and URI, and the test disposes them. Work shares static state with
 * the tests: Held signals that HoldAsync is running, TokenCancelled signals that its registered
 * token fired, and RemoteCancel is set by the cancellation test. Synchronous operations are called
 * inside Task.Run so that they can be awaited through Within.
 */
namespace Obrotro.Networking.WebSocket.Tests
{
    using System.Collections.Concurrent;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;

    using Obrotro.Networking.WebSocket.Rpc;

    using Xunit;

    public class RpcCallFeaturesTests
    {
        [ServiceContract]
        public interface IWork
        {
            [OperationContract]
            string Echo(string text);

            [OperationContract]
            Task<string> EchoLaterAsync(string text);

            [OperationContract]
            Task<string> HoldAsync();
        }

        public class Work : IWork
        {
            /// <summary>
            /// Set only by the cancellation test. When it is null, HoldAsync waits on
            /// CancellationToken.None.
            /// </summary>
            public static RpcRemoteCancel RemoteCancel;

            /// <summary>
            /// Completed once HoldAsync is running, so a test knows the call is in flight before it
            /// lists or cancels it. The source is replaced by StartAsync and between calls, because
            /// a completed TaskCompletionSource cannot be reset.
            /// </summary>
            public static TaskCompletionSource<bool> Held = NewSignal();

            public static TaskCompletionSource<bool> TokenCancelled = NewSignal();

            public string Echo(string text)
            {
                // Sets the reply header "reply" to "r:" plus the received text and appends the
                // request header "request" to the result, so "x" with header "+h" returns "x+h".
                RpcContext.DispatchSide.SetOutboundReplyHeader("reply", "r:" + text);
                return text + RpcContext.DispatchSide.GetInboundRequestHeader("request");
            }

            public async Task<string> EchoLaterAsync(string text)
            {
                // Task.Yield makes the method finish asynchronously instead of returning an
                // already completed task.
                await Task.Yield();
                return "later:" + text;
            }

            public async Task<string> HoldAsync()
            {
                // Registers a fresh CancellationTokenSource with the remote cancel so that a
                // caller-side cancel can reach it. The using block disposes the registration when
                // the method ends.
                using var registration = RemoteCancel?.Register(new CancellationTokenSource());
                Held.TrySetResult(true);
                try
                {
                    // With no RemoteCancel the token is None, and this delay never ends on the
                    // service side.
                    await Task.Delay(Timeout.Infinite, registration?.Token ?? CancellationToken.None);
                }
                catch (OperationCanceledException)
                {
                    // Signals the test that the registered token fired, then rethrows so the
                    // service call ends cancelled.
                    TokenCancelled.TrySetResult(true);
                    throw;
                }
                return "released";
            }
        }

        /// <summary>
        /// Base of the interceptors on both sides: records each call, answers a call whose first
        /// argument names its side and passes the rest on to the target.
        /// </summary>
        public class Interceptor
        {
            /// <summary>
            /// Static and shared by the instances on both sides, so the entries record the call
            /// order across proxy and service. Tests clear it before they use it.
            /// </summary>
            public static readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>();

            private readonly IWork m_target;

            private readonly string m_side;

            /// <summary>
            /// Proxy-side constructor, told apart from the service-side one by its parameters; only
            /// the target is kept.
            /// </summary>
            public Interceptor(RpcProxy rpcProxy, IWork target, RpcConnection rpcConnection)
            {
                m_target = target;
                m_side = "proxy";
            }

            public Interceptor(IWork target)
            {
                m_target = target;
                m_side = "service";
            }

            public object Forward(MethodInfo method, object[] args)
            {
                Seen.Enqueue(m_side + ":" + method.Name + "(" + string.Join(",", args) + ")");
                // When the first argument equals the side name, the call is answered here and
                // never reaches the target. For example, Echo("proxy") stops at the proxy, while
                // Echo("service") passes the proxy and stops at the service. Any other call is
                // invoked on the target by reflection.
                return m_side.Equals(args[0]) ? "answered by " + m_side : method.Invoke(m_target, args);
            }
        }

        /// <summary>
        /// Continuations run asynchronously, so completing a signal does not run test code inline
        /// on the service's thread.
        /// </summary>
        private static TaskCompletionSource<bool> NewSignal() => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        private static async Task<(RpcServer server, RpcClient client, RpcConnection connection, Uri uri)> StartAsync(RpcOptions serverOptions = null, RpcOptions clientOptions = null, RpcProxy proxy = null, Action<RpcClient> prepare = null)
        {
            var port = TestPorts.GetFreePort();
            Work.Held = NewSignal();
            Work.TokenCancelled = NewSignal();
            Work.RemoteCancel = null;
            // The defaults are IWork served by Work on the server and RpcProxy<IWork> added to
            // whatever client options are given.
            var server = new RpcServer(serverOptions ?? new RpcOptions().AddServices(new RpcService<IWork, Work>()));
            await server.StartServerAsync(TestPorts.HttpPrefix(port)).Within();
            var client = new RpcClient((clientOptions ?? new RpcOptions()).AddProxies(proxy ?? new RpcProxy<IWork>()));
            // prepare runs before ConnectAsync, so anything attached to the client applies to the
            // first connection.
            prepare?.Invoke(client);
            return (server, client, await client.ConnectAsync(TestPorts.WsUri(port)).Within(), TestPorts.WsUri(port));
        }

        [Fact]
        public async Task DynamicChannelCallsByNameAndCastsToTheTypedProxy()
        {
            var (server, client, connection, _) = await StartAsync();
            using (server)
            using (client)
            {
                dynamic work = connection.GetDynamicChannel<IWork>();
                // Echo is synchronous, so through the dynamic channel it returns the string
                // directly.
                Assert.Equal("a", await Task.Run(() => (string)work.Echo("a")).Within());
                Assert.Equal("later:b", await ((Task<string>)work.EchoLaterAsync("b")).Within());
                // EchoAsync is not declared on IWork, yet the dynamic channel still answers by
                // name with a Task<string> carrying Echo's result.
                Assert.Equal("c", await ((Task<string>)work.EchoAsync("c")).Within());
                // The conversion from dynamic to IWork yields the same proxy instance that
                // GetChannel returns.
                IWork typed = work;
                Assert.Same(connection.GetChannel<IWork>(), typed);
            }
        }

        [Fact]
        public async Task InterceptorsOnBothSidesSeeCallsAndPassThemOnOrAnswer()
        {
            // RpcService.Intercept wraps each new Work in an Interceptor on the service side, and
            // RpcProxy.Intercept does the same on the proxy side.
            var serverOptions = new RpcOptions().AddServices(RpcService.Intercept(typeof(IWork), typeof(Interceptor), () => new Work()));
            var (server, client, connection, _) = await StartAsync(serverOptions, proxy: RpcProxy.Intercept<IWork, Interceptor>());
            using (server)
            using (client)
            {
                Interceptor.Seen.Clear();
                var work = connection.GetChannel<IWork>();
                Assert.Equal("later:x", await work.EchoLaterAsync("x").Within());
                Assert.Equal("answered by proxy", await Task.Run(() => work.Echo("proxy")).Within());
                Assert.Equal("answered by service", await Task.Run(() => work.Echo("service")).Within());
                // EchoLaterAsync passes both sides. Echo("proxy") is recorded only by the proxy.
                // Echo("service") is recorded by the proxy and then answered by the service
                // interceptor.
                Assert.Equal(new[] { "proxy:EchoLaterAsync(x)", "service:EchoLaterAsync(x)", "proxy:Echo(proxy)", "proxy:Echo(service)", "service:Echo(service)" }, Interceptor.Seen);
            }
        }

        private static void Inspect(IHaveRpcRequestReplyInspectors target)
        {
            // Each inspector appends a tag. Request args get "|out" on the caller and "|in" on the
            // service, and results get "|rout" on the service and "|rin" on the caller.
            target.RequestOutInspector = new RpcRequestOutInspector(e => e.SetArgs(new object[] { e.RequestInfo.Args[0] + "|out" }));
            target.RequestInInspector = new RpcRequestInInspector(e => e.SetArgs(new object[] { e.RequestInfo.Args[0] + "|in" }));
            target.ReplyOutInspector = new RpcReplyOutInspector(e => e.SetResult(e.ReplyInfo.Result + "|rout"));
            target.ReplyInInspector = new RpcReplyInInspector(e => e.SetResult(e.ReplyInfo.Result + "|rin"));
        }

        [Theory]
        [InlineData("options")]
        [InlineData("client")]
        [InlineData("connection")]
        public async Task InspectorsChangeArgumentsAndResultsAndHeadersTravel(string where)
        {
            var serverOptions = new RpcOptions().AddServices(new RpcService<IWork, Work>());
            var clientOptions = new RpcOptions();
            // where chooses the level the inspectors are set at: options before start, the client
            // and server objects, or the two live connections.
            if (where == "options")
            {
                Inspect(serverOptions);
                Inspect(clientOptions);
            }
            var (server, client, connection, uri) = await StartAsync(serverOptions, clientOptions);
            using (server)
            using (client)
            {
                if (where == "client")
                {
                    // Inspectors set on a client or server reach the connections made after.
                    Inspect(server);
                    Inspect(client);
                    connection = await client.ConnectAsync(uri).Within();
                }
                if (where == "connection")
                {
                    // The server holds only this test's one connection, taken from its Connections
                    // values.
                    Inspect(server.Connections.Values.Single());
                    Inspect(connection);
                }
                var work = connection.GetChannel<IWork>();
                var (result, replyHeader) = await Task.Run(() =>
                {
                    // The request header is set on the caller context just before the call, and
                    // the InboundReply created before the call is read afterwards for the reply
                    // header.
                    RpcContext.CallerSide.SetOutboundRequestHeader("request", "+h");
                    using var reply = new InboundReply();
                    return (work.Echo("x"), reply.Headers["reply"]);
                }).Within();
                // Trace: "x" becomes "x|out" on the caller and "x|out|in" at the service, Echo
                // appends "+h", and then "|rout" and "|rin" are added to the result.
                Assert.Equal("x|out|in+h|rout|rin", result);
                // Echo builds the reply header from the argument it received, after both request
                // inspectors but before any reply inspector, so it reads "r:x|out|in" with no
                // reply tags.
                Assert.Equal("r:x|out|in", replyHeader);
                Assert.Equal("later:y|out|in|rout|rin", await work.EchoLaterAsync("y").Within());
            }
        }

        [Fact]
        public async Task HeadersARequestOutInspectorSetsReachTheService()
        {
            var (server, client, connection, _) = await StartAsync();
            using (server)
            using (client)
            {
                var seen = new ConcurrentQueue<string>();
                // The server-side inspector records the operation id and the request header of
                // each call it receives.
                server.Connections.Values.Single().RequestInInspector = new RpcRequestInInspector(e => seen.Enqueue(e.RequestInfo.OperationId + e.RequestInfo.RequestHeaders["request"]));
                // The request-out inspector adds the header "request" with the value "+i" to each
                // outgoing call, and Echo appends that value to its result.
                connection.RequestOutInspector = new RpcRequestOutInspector(e => e.SetOutboundRequestHeaders(new Dictionary<string, string> { ["request"] = "+i" }));
                var work = connection.GetChannel<IWork>();
                Assert.Equal("x+i", await Task.Run(() => work.Echo("x")).Within());
                Assert.Equal("later:y", await work.EchoLaterAsync("y").Within());
                // EchoLaterAsync leaves the header out of its result, but the server inspector
                // still sees it on both calls.
                Assert.Equal(new[] { "Echo+i", "EchoLaterAsync+i" }, seen);
            }
        }

        [Fact]
        public async Task CallsInFlightAreListedCancelledAndFailed()
        {
            var (server, client, connection, _) = await StartAsync();
            using (server)
            using (client)
            {
                var cancelled = new TaskCompletionSource<RpcCallCancelledEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                var failed = new TaskCompletionSource<RpcCallFailedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                client.CallCancelled += (sender, e) => cancelled.TrySetResult(e);
                client.CallFailed += (sender, e) => failed.TrySetResult(e);
                var work = connection.GetChannel<IWork>();

                // HoldAsync stays in flight until it is cancelled or failed, which gives the
                // listing below exactly one call.
                var call = work.HoldAsync();
                await Work.Held.Task.Within();
                var listed = Assert.Single(connection.EnumerateCalls());
                Assert.Same(connection, listed.Connection);
                Assert.Equal("HoldAsync", listed.RequestInfo.OperationId);
                // The connection's list and the client's list hold the same call, matched by
                // MessageId.
                Assert.Equal(listed.RequestInfo.MessageId, Assert.Single(client.EnumerateCalls()).RequestInfo.MessageId);
                // CancelCalls returns the number of calls it cancelled. The reason becomes the
                // TaskCanceledException message, and CallCancelled reports ConnectionCancelCalls
                // as the source.
                Assert.Equal(1, connection.CancelCalls("enough"));
                Assert.Equal("enough", (await Assert.ThrowsAsync<TaskCanceledException>(() => call.Within())).Message);
                Assert.Equal(RpcCallCancellationSource.ConnectionCancelCalls, (await cancelled.Task.Within()).CancellationSource);

                Work.Held = NewSignal();
                call = work.HoldAsync();
                await Work.Held.Task.Within();
                var failure = new InvalidOperationException("failed here");
                // FailCalls completes the call with the exact exception instance given, and
                // CallFailed carries that same instance.
                Assert.Equal(1, connection.FailCalls(failure));
                Assert.Same(failure, await Assert.ThrowsAsync<InvalidOperationException>(() => call.Within()));
                Assert.Same(failure, (await failed.Task.Within()).Exception);
                Assert.Empty(connection.EnumerateCalls());
            }
        }

        /// <summary>
        /// NoInlining keeps this method's locals, including the captured event args, out of the
        /// caller's frame so they can be collected once it returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference CallCompletedUnder(RpcConnection connection, CancellationToken token)
        {
            WeakReference call = null;
            // Keeps only a weak reference to the request-out event args of the first Echo, so the
            // test can later check that nothing else holds them.
            connection.RequestOutInspector = new RpcRequestOutInspector(e => call = new WeakReference(e));
            var work = connection.GetChannel<IWork>();
            // Sets the caller-side cancellation token for the calls that follow.
            RpcContext.CallerSide.CancellationToken = token;
            work.Echo("x");
            connection.RequestOutInspector = null;
            // The pools may still hold the last call sent; another call takes its place.
            work.Echo("z");
            return call;
        }

        [Fact]
        public async Task CancellingACallCancelsTheTokenTheServiceRegistered()
        {
            var remoteCancel = new RpcRemoteCancel();
            var serverOptions = new RpcOptions().AddServices(new RpcService<IWork, Work>());
            // The server options and the client each get their own RpcRemoteCancel. The server's
            // instance is also handed to Work so that HoldAsync can register with it.
            remoteCancel.Attach(serverOptions);
            var (server, client, connection, _) = await StartAsync(serverOptions, prepare: c => new RpcRemoteCancel().Attach(c));
            using (server)
            using (client)
            {
                Work.RemoteCancel = remoteCancel;
                var work = connection.GetChannel<IWork>();
                using var cts = new CancellationTokenSource();

                // A call that completes under a token that lives on leaves nothing registered on it.
                var completed = await Task.Run(() => CallCompletedUnder(connection, cts.Token)).Within();
                // After a full collection the captured event args must be gone, which shows that
                // the still-live token keeps no reference to the finished call.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.False(completed.IsAlive);

                var call = Task.Run(() =>
                {
                    // The token is set inside the same Task.Run as the call, so it is in effect
                    // when HoldAsync is sent.
                    RpcContext.CallerSide.CancellationToken = cts.Token;
                    return work.HoldAsync();
                });
                await Work.Held.Task.Within();
                // Cancelling on the caller side ends the call with TaskCanceledException and also
                // reaches the service, where the registered token fires and TokenCancelled
                // completes.
                cts.Cancel();
                await Assert.ThrowsAsync<TaskCanceledException>(() => call.Within());
                await Work.TokenCancelled.Task.Within();
            }
        }

        [Fact]
        public async Task OnDemandChannelConnectsOnCallAndAgainAfterADrop()
        {
            var (server, client, _, uri) = await StartAsync();
            using (server)
            using (client)
            {
                var dropped = NewSignal();
                client.ClientDisconnectedAsync += e => Task.FromResult(dropped.TrySetResult(true));
                // GetChannel with a URI returns a channel that connects on its first call, and
                // onDemand exposes that connection's id.
                var work = client.GetChannel<IWork>(out var onDemand, uri);
                Assert.Equal("later:a", await work.EchoLaterAsync("a").Within());
                // The server drops the connection, and the next call reconnects without the test
                // doing anything.
                await server.Connections[onDemand.ConnectionId].DisconnectAsync().Within();
                await dropped.Task.Within();
                Assert.Equal("b", await Task.Run(() => work.Echo("b")).Within());

                // Nothing listens on a fresh free port, so the connect made by the first call
                // fails.
                var nowhere = client.GetChannel<IWork>(TestPorts.WsUri(TestPorts.GetFreePort()));
                await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() => Task.Run(() => nowhere.Echo("c")).Within());
                // An async call gets the connect error wrapped, as the task's Wait() rethrows it.
                var error = await Assert.ThrowsAsync<AggregateException>(() => nowhere.EchoLaterAsync("c").Within());
                Assert.IsType<System.Net.WebSockets.WebSocketException>(error.InnerException);
            }
        }

        [Fact]
        public async Task OnDemandChannelWithAutoReconnectConnectsAgainWithoutACall()
        {
            var (server, client, _, uri) = await StartAsync();
            using (server)
            using (client)
            {
                // The auto channel reconnects after 200 ms; the plain channel has no reconnect and
                // serves as the control.
                var auto = client.GetChannel<IWork>(out var autoConnection, uri, onDemandOptions: new OnDemandOptions { AutoReconnect = true, AutoReconnectDelay = TimeSpan.FromMilliseconds(200) });
                var plain = client.GetChannel<IWork>(out var plainConnection, uri);
                Assert.Equal("a", await Task.Run(() => auto.Echo("a")).Within());
                Assert.Equal("b", await Task.Run(() => plain.Echo("b")).Within());
                var (autoId, plainId) = (autoConnection.ConnectionId, plainConnection.ConnectionId);
                var plainDropped = NewSignal();
                var autoConnected = NewSignal();
                // The handlers check the connection, so an event from the other channel does not
                // complete the wrong signal.
                client.ClientDisconnectedAsync += e => Task.FromResult(e.Connection == plainConnection && plainDropped.TrySetResult(true));
                client.ClientConnectedAsync += e => Task.FromResult(e.Connection == autoConnection && autoConnected.TrySetResult(true));

                await server.Connections[plainId].DisconnectAsync().Within();
                await plainDropped.Task.Within();
                // Dropping the auto channel's connection is followed by a reconnect with no call
                // made, seen as ClientConnectedAsync and a new ConnectionId.
                await server.Connections[autoId].DisconnectAsync().Within();
                await autoConnected.Task.Within();
                Assert.NotEqual(autoId, autoConnection.ConnectionId);
                Assert.Contains(autoConnection.ConnectionId, client.Connections.Keys);
                // The plain channel's dropped connection is no longer listed among the client's
                // connections.
                Assert.DoesNotContain(plainConnection, client.Connections.Values);
                Assert.Equal("c", await Task.Run(() => auto.Echo("c")).Within());
            }
        }
    }
}
