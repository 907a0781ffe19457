/*
 * Creates one IRpcBytesReceiver per connection, either through a supplied factory or through a
 * delegate emitted from the receiver type's constructor each time the parameterless service
 * constructor runs. GetTarget ignores the accept data and tag and passes only the connection to
 * the factory. The emitted factory prefers a constructor taking an RpcConnection and hands the
 * connection on; otherwise it calls the parameterless constructor and drops the connection.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Represents a bytes service creating a <typeparamref name="TReceiver"/> per connection.
    /// </summary>
    public sealed class RpcBytesService<TReceiver> : RpcBytesService where TReceiver : class, IRpcBytesReceiver
    {
        /// <summary>
        /// Called once per connection by GetTarget; it is not checked for null here, so a null
        /// factory only fails when GetTarget runs.
        /// </summary>
        private readonly Func<RpcConnection, TReceiver> m_receiverFactory;

        /// <summary>
        /// Constructor taking the factory creating a receiver per connection.
        /// </summary>
        public RpcBytesService(Func<RpcConnection, TReceiver> receiverFactory)
        {
            m_receiverFactory = receiverFactory;
        }

        /// <summary>
        /// Constructor using the receiver's constructor taking a <see cref="RpcConnection"/>, or else its default one.
        /// </summary>
        public RpcBytesService() :
            this(CompileReceiverFactory())
        {
        }

        internal override IRpcBytesReceiver GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag)
        {
            return m_receiverFactory(rpcConnection);
        }

        private static Func<RpcConnection, TReceiver> CompileReceiverFactory()
        {
            var receiverType = typeof(TReceiver);
            // skipVisibility lets the emitted code call a non-public constructor of the receiver.
            var method = new DynamicMethod(receiverType.FullName + ".CreateInstance", receiverType, new Type[] { typeof(RpcConnection) }, receiverType, skipVisibility: true);
            var il = method.GetILGenerator();
            var ci = receiverType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(RpcConnection) }, null);
            // Null means there is no (RpcConnection) constructor, so the parameterless one is
            // tried next.
            if (ci == null)
            {
                ci = receiverType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // Thrown when the service is constructed, not when a connection arrives.
                if (ci == null)
                    throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Class: '{0}' should have either a default constructor or a constructor taking a RPC connection as parameter", receiverType.FullName));
            }
            else
            {
                // Only the RpcConnection constructor takes an argument; with the parameterless one
                // the delegate's argument stays unused.
                il.Emit(OpCodes.Ldarg_0);
            }
            il.Emit(OpCodes.Newobj, ci);
            il.Emit(OpCodes.Ret);
            return (Func<RpcConnection, TReceiver>)method.CreateDelegate(typeof(Func<RpcConnection, TReceiver>));
        }
    }
}
