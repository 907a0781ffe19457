using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// This class defines an instance that will serve the JSON-RPC service defined by
    /// the specified service contract type.
    /// </summary>
    public sealed class RpcService<TContract, TService> : RpcService
        where TContract : class
        where TService : class, TContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcService{TContract, TService}"/> class.
        /// </summary>
        public RpcService()
            : base(typeof(TContract), typeof(TService))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcService{TContract, TService}"/> class.
        /// </summary>
        /// <param name="serviceInstanceFactory">Function to create instance to serve the requests.</param>
        public RpcService(Func<object> serviceInstanceFactory)
            : base(typeof(TContract), typeof(TService), serviceInstanceFactory)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcService{TContract, TService}"/> class.
        /// </summary>
        /// <param name="serviceInstanceFactory">Function to create instance to serve the requests.</param>
        // ReSharper disable once ConstraintIsStricterThanBaseConstraint
        public RpcService(Func<RpcConnection, object> serviceInstanceFactory)
            : base(typeof(TContract), typeof(TService), serviceInstanceFactory)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcService{TContract, TService}"/> class.
        /// </summary>
        /// <param name="serviceInstanceFactory">Function to create instance to serve the requests.</param>
        // ReSharper disable once ConstraintIsStricterThanBaseConstraint
        public RpcService(Func<RpcConnection, object, object, object> serviceInstanceFactory)
            : base(typeof(TContract), typeof(TService), serviceInstanceFactory)
        {
        }
    }

    /// <summary>
    /// This class defines an instance that will serve the JSON-RPC service defined by
    /// the specified service contract type.
    /// </summary>
    public sealed class RpcService<TContract> : RpcService
        where TContract : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpcService{TContract}"/> class.
        /// </summary>
        /// <param name="shareTargetFrom">Specify a key: targets created for incoming
        /// connections with the same value of AcceptTag - will the same target.</param>
        public RpcService(string shareTargetFrom)
            : base(typeof(TContract), false)
        {
            // Null is rejected; a null share key would make this service indistinguishable from
            // one with no key.
            if (shareTargetFrom == null)
                throw new ArgumentNullException(nameof(shareTargetFrom));

            m_shareTargetFrom = shareTargetFrom;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcService{TContract}"/> class.
        /// </summary>
        /// <param name="serviceInstance">Instance to serve all requests.</param>
        public RpcService(TContract serviceInstance)
            : base(typeof(TContract), false)
        {
            if (serviceInstance == null)
                throw new ArgumentNullException(nameof(serviceInstance));

            // ServiceType records the runtime type of the instance, not TContract, so a derived
            // implementation is described by its own type.
            ServiceType = serviceInstance.GetType(); 
            m_serviceInstance = serviceInstance;
        }

        /// <summary>
        /// Gets the key used to share targets between connections.
        /// </summary>
        // ReSharper disable once ConvertToAutoPropertyWhenPossible
        public string? ShareTargetFrom
        {
            get
            {
                return m_shareTargetFrom;
            }
        }

        /// <summary>
        /// Gets the target that serves the requests of a connection.
        /// </summary>
        /// <param name="rpcConnection">The RPC connection.</param>
        /// <param name="acceptData">The accept data.</param>
        /// <param name="acceptTag">The accept tag.</param>
        /// <returns>RPC target instance.</returns>
        // ReSharper disable once PossibleNullReferenceException
        internal override object GetTarget(RpcConnection rpcConnection, object? acceptData, object? acceptTag)
        {
            // The single instance is returned for every connection, so it serves concurrent
            // connections and must tolerate that. When built with a share key there is no instance
            // and this returns null.
            return m_serviceInstance!;
        }
    }
}
