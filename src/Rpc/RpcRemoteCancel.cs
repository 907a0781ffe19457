using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// The reentrancy and symmetric nature of RPC, as a full-duplex communications protocol,
    /// means that a caller can cancel its outbound request even while the request is being received and handled by the service.
    /// </summary>
    public class RpcRemoteCancel
    {
        /// <summary>
        /// Creates a cancellation context.
        /// </summary>
        /// <param name="serviceId">The service ID to used by RPC exchanges of cancellation requests. This identifier SHOULD be unique.</param>
        public RpcRemoteCancel(string serviceId = null)
        {
            // The factory creates one service per connection, and every one of them shares this
            // instance's registry.
            Inbound = new RpcService<IRpcRemoteCancel, RpcRemoteCancelService>(connection => new RpcRemoteCancelService(this, connection));
            Outbound = new RpcProxy<IRpcRemoteCancel>();

            // Without an explicit id, the service and the proxy each keep their own default
            // ServiceId.
            if (serviceId != null)
            {
                Inbound.ServiceId = Outbound.ServiceId = serviceId;
            }

            // Outbound channel lookups use the inbound id, so both peers must agree on it.
            m_serviceId = Inbound.ServiceId;
        }

        protected RpcService Inbound { get; }

        protected RpcProxy Outbound { get; }

        readonly string m_serviceId;

        /// <summary>
        /// Comparison is ordinal, so ids that differ only in case are separate registrations.
        /// </summary>
        internal readonly ConcurrentDictionary<string, Registration> m_ctsById = new ConcurrentDictionary<string, Registration>(StringComparer.Ordinal);

        /// <summary>
        /// This methods allow the call within the registration to be remotely cancelled.
        /// Attach it at the same time as attaching other RPC objects such as proxies and services, for example:
        /// customRpcRemoteCancel.Attach(options);
        /// </summary>
        /// <param name="rpcOptions">RpcOptions.</param>
        public void Attach(RpcOptions rpcOptions)
        {
            if (rpcOptions == null)
            {
                throw new ArgumentNullException(nameof(rpcOptions));
            }

            // Proxies and services can only be added while the options are still writable.
            if (rpcOptions.IsReadOnly)
            {
                throw new InvalidOperationException($"{nameof(Attach)} must be called before {nameof(RpcOptions)} object is in use.");
            }

            // Adding both lets this side send cancellations and also receive them.
            rpcOptions.AddProxies(Outbound);
            rpcOptions.AddServices(Inbound);
        }

        /// <summary>
        /// This methods allow the call within the registration to be remotely cancelled.
        /// Attach it at the same time as attaching other RPC objects such as proxies and services, for example:
        /// customRpcRemoteCancel.Attach(client);
        /// </summary>
        /// <param name="owner">RpcClient</param>
        public void Attach(RpcClient owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            Attach(owner.Options);

            // A handler is added on each call, so attaching the same client twice sends every
            // cancellation twice.
            owner.CallCancelled += (sender, e) =>
            {
                try
                {
                    //ConnectionDisconnected cancellation need not be shared:
                    if (e.CancellationSource == RpcCallCancellationSource.ConnectionDisconnected)
                    {
                        return;
                    }

                    // The peer finds the call only if it registered under the same MessageId, as
                    // Register(IRpcRequestInfo) does.
                    var remoteCancel = e.Connection.GetChannel<IRpcRemoteCancel>(m_serviceId);
                    var cancelCallRequest = new RpcCancelCallRequest { Id = e.RpcRequestInfo.MessageId, ServiceId = e.RpcRequestInfo.ServiceId, OperationId = e.RpcRequestInfo.OperationId, Message = e.Message, CancellationSource = e.CancellationSource };
                    // This is one-way, so no reply is awaited. Failures surface only in the trace
                    // below.
                    remoteCancel.CancelCallOneWay(cancelCallRequest);
                }
                catch (Exception ex)
                {
                    // Exceptions are swallowed so that a failed forward never propagates into
                    // whatever raised CallCancelled.
                    Log.Rpc.TraceError($"{nameof(RpcRemoteCancel)}.{nameof(owner.CallCancelled)} - Error: {ex}");
                }
            };
        }

        /// <summary>
        /// Registers a <see cref="CancellationTokenSource" /> as a means to remotely cancel. An ID is assigned.
        /// </summary>
        /// <returns>A disposable registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Registration Register() => Register(new CancellationTokenSource());

        /// <summary>
        /// Registers a <see cref="CancellationTokenSource" /> as a means to remotely cancel. The ID provided has no significance to any other GUIDs used indirectly by RPC in packets, etc.
        /// If the ID is not unique, the away from the properly scoped GUIDs from calls.
        /// This extension allows a custom sequence of requests to support remote cancellation solely on the client side.
        /// </summary>
        /// <param name="id">The ID that identified what should be cancelled on the server side. A uniquely identity is known by both caller and service, for instance, an identity assigned to a discrete data downloading session. This value MUST be a GUID.</param>
        /// <returns>A disposable registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Registration Register(string id) => Register(id, new CancellationTokenSource());

        /// <summary>
        /// Registers a <see cref="CancellationTokenSource" /> as a means to remotely cancel. The ID provided has no significance to any other GUIDs used indirectly by RPC in packets, etc.
        /// If the ID is not unique, the away from the properly scoped GUIDs from calls.
        /// This extension allows a custom sequence of requests to support remote cancellation solely on the client side.
        /// </summary>
        /// <param name="id">The ID that identifies what should be cancelled on the server side. A uniquely identity is known by both caller and service, for instance, an identity assigned to a discrete data downloading session. This value MUST be a GUID.</param>
        /// <param name="cts"><see cref="CancellationTokenSource" /></param>
        /// <param name="isOwner">Indicates whether this instance owns the <see cref="CancellationTokenSource" /></param>
        /// <returns>A disposable registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Registration Register(string id, CancellationTokenSource cts, bool isOwner = true)
        {
            // Without request info, the registration's ServiceId and OperationId stay null.
            return Create(id, null, cts, isOwner);
        }

        /// <summary>
        /// Registers a <see cref="CancellationTokenSource" /> as a means to remotely cancel. The ID provided has no significance to any other GUIDs used indirectly by RPC in packets, etc.
        /// If the ID is not unique, the away from the properly scoped GUIDs from calls.
        /// This extension allows a custom sequence of requests to support remote cancellation solely on the client side.
        /// </summary>
        /// <param name="requestInfo">Request information of the current call.</param>
        /// <returns>A disposable registration.</returns>
        public Registration Register(IRpcRequestInfo requestInfo) => Register(requestInfo, new CancellationTokenSource());

        /// <summary>
        /// Registers a <see cref="CancellationTokenSource" /> as a means to remotely cancel. The ID provided has no significance to any other GUIDs used indirectly by RPC in packets, etc.
        /// If the ID is not unique, the away from the properly scoped GUIDs from calls.
        /// This extension allows a custom sequence of requests to support remote cancellation solely on the client side.
        /// </summary>
        /// <param name="requestInfo">Request information of the current call.</param>
        /// <param name="cts"><see cref="CancellationTokenSource" /></param>
        /// <param name="isOwner">Indicates whether this instance owns the <see cref="CancellationTokenSource" /></param>
        /// <returns>A disposable registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Registration Register(IRpcRequestInfo requestInfo, CancellationTokenSource cts, bool isOwner = true)
        {
            // Keying by MessageId matches the id that CallCancelled and
            // SendRemoteCancellationFor(Task) put in the request.
            return Create(requestInfo.MessageId, requestInfo, cts, isOwner);
        }

        /// <summary>
        /// Registers a <see cref="CancellationTokenSource" /> as a means to remotely cancel if currently inside an inbound call dispatch context.
        /// </summary>
        /// <param name="cts"><see cref="CancellationTokenSource" /></param>
        /// <param name="isOwner">Indicates whether this instance owns the <see cref="CancellationTokenSource" /></param>
        /// <returns>A disposable registration.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Registration Register(CancellationTokenSource cts, bool isOwner = true)
        {
            // A null source is rejected before the dispatch check, so it never reaches the
            // registry.
            if (cts == null)
            {
                throw new ArgumentNullException(nameof(cts));
            }

            // This works only while the current dispatch context implements IRpcRequestInfo.
            if (RpcContext.DispatchSide is IRpcRequestInfo requestInfo)
            {
                return Create(requestInfo.MessageId, requestInfo, cts, isOwner);
            }

            throw new InvalidOperationException("Currently not in a dispatch context.");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        Registration Create(string id, IRpcRequestInfo requestInfo, CancellationTokenSource cts, bool isOwner)
        {
            // `created` is non-null only if this call's factory ran. A null id makes GetOrAdd
            // throw ArgumentNullException.
            Registration created = null;
            var registration = m_ctsById.GetOrAdd(id, i => created = new Registration(this, i, requestInfo, cts, isOwner));
            // If the id already exists, `created` stays null and the existing entry comes back. If
            // a concurrent caller wins the race, its instance comes back instead. Either way the
            // comparison fails, and the stored entry is never replaced.
            if (!ReferenceEquals(registration, created))
            {
                // An owned source would otherwise leak when registration fails. A caller-owned
                // source is left to the caller.
                if (isOwner)
                {
                    cts.Dispose();
                }

                throw new InvalidOperationException("Unexpected: " + nameof(id) + " '" + id + "' is already registered.");
            }

            return registration;
        }

        /// <summary>
        /// Retrieves remote <see cref="CancellationTokenSource"/> registrations in a another connection.
        /// </summary>
        /// <param name="connection">The connection where registrations are being retrieved from a remote process.</param>
        /// <returns>Registrations.</returns>
        public async Task<IEnumerable<RegistrationInfo>> GetRemoteRegistrationsAsync(RpcConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // The request is null because GetRemoteRegistrationsRequest carries no fields.
            var remoteRegistrations = await connection.GetChannel<IRpcRemoteCancel>(m_serviceId).GetRemoteRegistrationsAsync(null).ConfigureAwait(false);
            // An empty remote registry arrives as null Registrations and yields an empty sequence.
            // The projection is lazy, so each enumeration builds new RegistrationInfo objects that
            // carry this connection for routing.
            return remoteRegistrations.Registrations?.Select(r => new RegistrationInfo(r.Id, r.ServiceId, r.OperationId, connection)) ?? Array.Empty<RegistrationInfo>();
        }

        /// <summary>
        /// Sends a remote cancellation by RPC for the call for a specified registration
        /// </summary>
        /// <param name="registrationInfo"><see cref="RegistrationInfo" /> where the cancellation should be sent to.</param>
        /// <param name="message">An optional message to send in a remote cancellation request.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SendRemoteCancellationFor(RegistrationInfo registrationInfo, string message = null)
        {
            if (registrationInfo == null)
            {
                throw new ArgumentNullException(nameof(registrationInfo));
            }

            // The request goes back over the connection the registration was listed from.
            var remoteCancel = registrationInfo.Connection.GetChannel<IRpcRemoteCancel>(m_serviceId);
            var cancelCallRequest = new RpcCancelCallRequest { Id = registrationInfo.Id, ServiceId = registrationInfo.ServiceId, OperationId = registrationInfo.OperationId, Message = message ?? $"Triggered by {nameof(RpcRemoteCancel)}.{nameof(SendRemoteCancellationFor)}", CancellationSource = RpcCallCancellationSource.RpcRemoteCancel };
            // There is no confirmation. An unknown id only produces a "not found" trace on the
            // peer.
            remoteCancel.CancelCallOneWay(cancelCallRequest);
        }

        /// <summary>
        /// Sends a remote cancellation by RPC for the call for a specified task.
        /// </summary>
        /// <param name="task">The task <see cref="AsyncState"/> for the <see cref="IRpcCall"/> starting the task.</param>
        /// <param name="message">An optional message to send in a remote cancellation request.</param>
        /// <returns>True if information was found in task.AsyncState, false if insufficient context information was available in the task.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool SendRemoteCancellationFor(Task task, string message = null)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // Only tasks whose AsyncState is an IRpcCall can be targeted. Any other task returns
            // false and sends nothing.
            if (task.AsyncState is IRpcCall call)
            {
                var requestInfo = call.RequestInfo;
                var remoteCancel = call.Connection.GetChannel<IRpcRemoteCancel>(m_serviceId);
                var cancelCallRequest = new RpcCancelCallRequest { Id = requestInfo.MessageId, ServiceId = requestInfo.ServiceId, OperationId = requestInfo.OperationId, Message = message ?? $"Triggered by {nameof(RpcRemoteCancel)}.{nameof(SendRemoteCancellationFor)}", CancellationSource = RpcCallCancellationSource.RpcRemoteCancel };
                remoteCancel.CancelCallOneWay(cancelCallRequest);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets local registrations of the call there the process can be remotely cancelled.
        /// </summary>
        /// <returns>Registrations.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IReadOnlyDictionary<string, Registration> GetLocalRegistrations() => new ReadOnlyDictionary<string, Registration>(m_ctsById);

        /// <summary>
        /// The entry is removed before cancelling, so a repeated request for the same id returns
        /// false. If Cancel throws, the entry is already gone and false is returned.
        /// </summary>
        internal bool TryCancelCall(string id)
        {
            try
            {
                if (m_ctsById.TryRemove(id, out var registration))
                {
                    // Cancel runs token callbacks synchronously on the thread handling the inbound
                    // request.
                    registration.Cts.Cancel();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceError($"{nameof(RpcRemoteCancel)}.CancelCall - Error: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Receives the registration instance when RpcRemoteCancel.Register was called.
        /// </summary>
        public sealed class RegistrationInfo : IRpcRemoteCancelRegistrationInfo
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal RegistrationInfo(string id, string serviceId, string operationId, RpcConnection connection)
            {
                Id = id;
                ServiceId = serviceId;
                OperationId = operationId;
                Connection = connection;
            }

            RegistrationInfo()
            {
                Id = null;
                Connection = null;
            }

            public string Id { get; }
            public string ServiceId { get; }
            public string OperationId { get; }
            public RpcConnection Connection { get; }
        }

        /// <summary>
        /// Receives the registration instance when RpcRemoteCancel.Register was called.
        /// </summary>
        public sealed class Registration : IRpcRemoteCancelRegistrationInfo, IDisposable
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal Registration(RpcRemoteCancel remoteCancel, string id, IRpcRequestInfo requestInfo, CancellationTokenSource cts, bool isOwner = true)
            {
                m_remoteCancel = remoteCancel;
                m_id = id;
                // Without request info, both ids stay null and are serialized as nullable.
                if (requestInfo != null)
                {
                    m_serviceId = requestInfo.ServiceId;
                    m_operationId = requestInfo.OperationId;
                }

                Cts = cts;
                IsOwner = isOwner;
            }

            internal readonly CancellationTokenSource Cts;
            internal readonly bool IsOwner;
            /// <summary>
            /// Once an owned source is disposed, reading Token throws ObjectDisposedException.
            /// </summary>
            public CancellationToken Token => Cts.Token;
            readonly string m_id;
            readonly string m_serviceId;
            readonly string m_operationId;
            readonly RpcRemoteCancel m_remoteCancel;

            /// <summary>
            /// These members are reachable only through the interface, as the service does.
            /// </summary>
            string IRpcRemoteCancelRegistrationInfo.Id => m_id;
            string IRpcRemoteCancelRegistrationInfo.ServiceId => m_serviceId;
            string IRpcRemoteCancelRegistrationInfo.OperationId => m_operationId;

            void IDisposable.Dispose()
            {
                // Removal is by id only and does nothing if TryCancelCall already took the entry.
                // An owned source is still disposed.
                m_remoteCancel.m_ctsById.TryRemove(m_id, out _);
                if (IsOwner)
                {
                    Cts.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// The contract namespace is part of the wire identity for both peers.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcRemoteCancelRegistration : DataContract, ISelfSerializable
    {
        public RpcRemoteCancelRegistration()
        {
        }

        public RpcRemoteCancelRegistration(string id)
        {
            Id = id;
        }

        public RpcRemoteCancelRegistration(string id, string serviceId, string operationId)
        {
            Id = id;
            ServiceId = serviceId;
            OperationId = operationId;
        }

        /// <summary>
        /// A <see cref="Guid"/> that identifies a specific cancellable activity, which is the same as the <see cref="RpcRequestHandler"/>
        /// ID when an activity is cancelled by unmatched RPC reply or transport connection loss.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public string Id { get; set; }

        /// <summary>
        /// The proxy service ID on the server side.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string ServiceId { get; set; }

        /// <summary>
        /// The proxy operation (method) ID on the server side.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string OperationId { get; set; }

        /// <summary>
        /// The write order must match Deserialize exactly. Only the two trailing ids are written as
        /// nullable.
        /// </summary>
        public virtual void Serialize(ISelfSerializableWriter writer)
        {
            writer.Write(Id);
            writer.WriteNullable(ServiceId);
            writer.WriteNullable(OperationId);
        }

        public virtual void Deserialize(ISelfSerializableReader reader)
        {
            // Fields are read in the same order Serialize wrote them.
            Id = reader.ReadString();
            ServiceId = reader.ReadNullableString();
            OperationId = reader.ReadNullableString();
        }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class RpcCancelCallRequest : RpcRemoteCancelRegistration, ISelfSerializable
    {
        public RpcCancelCallRequest()
        { }

        public RpcCancelCallRequest(string id, string message, RpcCallCancellationSource cancellationSource) : base(id)
        {
            Message = message;
            CancellationSource = cancellationSource;
        }

        public RpcCancelCallRequest(string id, string serviceId, string operationId, string message, RpcCallCancellationSource cancellationSource) : base(id, serviceId, operationId)
        {
            Message = message;
            CancellationSource = cancellationSource;
        }

        /// <summary>
        /// The reason for cancellation.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Message { get; set; }

        /// <summary>
        /// The source of cancellation.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public RpcCallCancellationSource CancellationSource { get; set; }

        public override void Serialize(ISelfSerializableWriter writer)
        {
            // Base fields come first, so this layout extends the base one.
            base.Serialize(writer);
            writer.WriteNullable(Message);
            // The source is written as 16 bits, so every RpcCallCancellationSource value must fit
            // in a short.
            writer.Write((short)CancellationSource);
        }

        public override void Deserialize(ISelfSerializableReader reader)
        {
            base.Deserialize(reader);
            Message = reader.ReadNullableString();
            // The cast does no range check, so unknown values pass through as raw numbers.
            CancellationSource = (RpcCallCancellationSource)reader.ReadInt16();
        }
    }

    /// <summary>
    /// A request to get remote registrations for registered call cancellation tokens.
    /// <see cref="CancellationTokenSource"/>
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class GetRemoteRegistrationsRequest : DataContract, ISelfSerializable
    {
        /// <summary>
        /// The body is empty because the request has no fields and writes zero bytes.
        /// </summary>
        public void Serialize(ISelfSerializableWriter writer)
        {
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
        }
    }

    /// <summary>
    /// A reply with remote registrations of registered call cancellation tokens.
    /// <see cref="CancellationTokenSource"/>
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public class GetRemoteRegistrationsReply : DataContract, ISelfSerializable
    {
        public GetRemoteRegistrationsReply()
        { }

        public GetRemoteRegistrationsReply(RpcRemoteCancelRegistration[] registrations)
        {
            Registrations = registrations;
        }

        /// <summary>
        /// Received remote registrations.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public RpcRemoteCancelRegistration[] Registrations { get; set; }

        public void Serialize(ISelfSerializableWriter writer)
        {
            if (Registrations == null)
            {
                // A single 0 byte is also the 7-bit encoding of a count of 0. Null and empty
                // arrays therefore look the same on the wire.
                writer.Write((byte)0);
                return;
            }

            writer.Write7BitEncodedInt(Registrations.Length);
            foreach (var registration in Registrations)
            {
                registration.Serialize(writer);
            }
        }

        public void Deserialize(ISelfSerializableReader reader)
        {
            // A count of 0 leaves Registrations null, so an empty array comes back as null.
            var count = reader.Read7BitEncodedInt();
            if (count > 0)
            {
                var registrations = new List<RpcRemoteCancelRegistration>();
                for (var i = 0; i < count; i++)
                {
                    var registration = new RpcRemoteCancelRegistration();
                    registration.Deserialize(reader);
                    registrations.Add(registration);
                }

                Registrations = registrations.ToArray();
            }
        }
    }

    /// <summary>
    /// Remote call cancellation service implementation.
    /// </summary>
    internal class RpcRemoteCancelService : IRpcRemoteCancel
    {
        private readonly RpcRemoteCancel m_rpcRemoteCancel;
        private readonly RpcConnection m_connection;

        internal RpcRemoteCancelService(RpcRemoteCancel rpcRemoteCancel, RpcConnection connection)
        {
            m_rpcRemoteCancel = rpcRemoteCancel;
            m_connection = connection;
        }

        public void CancelCallOneWay(RpcCancelCallRequest request)
        {
            // Only Id selects the registration. ServiceId, OperationId and Message are used just
            // for logging.
            var result = m_rpcRemoteCancel.TryCancelCall(request.Id);
            Log.Rpc.TraceInformation($"Call cancellation for: [MessageId={request.Id}, ServiceId='{request.ServiceId}', OperationId='{request.OperationId}', Message='{request.Message}', CancellationSource={request.CancellationSource}] received from: [ConnectionId={m_connection.ConnectionId}] Result: {(result ? "Succeeded" : "not found")}");
        }

        public Task<GetRemoteRegistrationsReply> GetRemoteRegistrationsAsync(GetRemoteRegistrationsRequest request)
        {
            // Enumerating the concurrent dictionary is allowed during concurrent changes but is
            // not a point-in-time snapshot.
            var registrations = m_rpcRemoteCancel.m_ctsById.Select(i =>
                {
                    // The interface cast is needed to reach the explicitly implemented ServiceId
                    // and OperationId.
                    IRpcRemoteCancelRegistrationInfo registrationInfo = i.Value;
                    return new RpcRemoteCancelRegistration(i.Key, serviceId: registrationInfo.ServiceId, operationId: registrationInfo.OperationId);
                }
            );

            // The reply is built synchronously, and the task is returned already completed.
            return Task.FromResult(new GetRemoteRegistrationsReply(registrations.EnumerableToVector<RpcRemoteCancelRegistration>()));
        }
    }
}
