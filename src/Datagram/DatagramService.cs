using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    /// Represents a service hosting the service type
    /// </summary>
    public sealed class DatagramService<TService> : DatagramService where TService : class, IDatagramReceiver
    {
        /// <summary>
        /// Called once per connection; each connection gets its own receiver instance.
        /// </summary>
        private readonly Func<DatagramConnection, IDatagramReceiver> m_serviceInstanceFactory;

        /// <summary>
        /// Constructor with access to <see cref="DatagramConnection"/> object. It supplies the Func
        /// that can be invoked to create a <typeparamref name="TService"/> instance.
        /// </summary>
        /// <param name="serviceInstanceFactory">Factory creating a service instance per connection</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DatagramService(Func<DatagramConnection, IDatagramReceiver> serviceInstanceFactory)
        {
            m_serviceInstanceFactory = serviceInstanceFactory;
        }

        /// <summary>
        /// Constructor with default parameter
        /// </summary>
        /// <seealso cref="DatagramConnection" />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DatagramService() :
            this(CompileServiceInstanceFactory())
        {
        }

        /// <summary>
        /// The type of the <see cref="IDatagramReceiver"/> derived class that has an ctor taking a <see cref="DatagramConnection"/>
        /// parameter. A <see cref="Func{TResult}"/> will be compiled that will instantiate a new instance per connection.
        /// </summary>
        /// <remarks>
        /// The service type must have a constructor taking a single parameter of
        /// type <see cref="DatagramConnection"/>.
        /// </remarks>
        public override Type ServiceType { get { return typeof(TService); } }

        internal override IDatagramReceiver GetTarget(DatagramConnection datagramConnection)
        {
            return m_serviceInstanceFactory(datagramConnection);
        }

        /// <summary>
        /// Builds the per-connection factory once with IL, so new connections avoid
        /// reflection-based construction. A constructor taking a DatagramConnection is preferred
        /// over a parameterless one; with neither, construction of the service fails.
        /// </summary>
        private static Func<DatagramConnection, IDatagramReceiver> CompileServiceInstanceFactory()
        {
            var serviceType = typeof(TService);

            // Lets create a method body
            var method = new DynamicMethod(serviceType.FullName + ".CreateInstance", typeof(IDatagramReceiver), new Type[] { typeof(DatagramConnection) }, serviceType, skipVisibility: true);
            var il = method.GetILGenerator();

            ConstructorInfo ci = serviceType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(DatagramConnection) }, null);

            // We now need to test whether the object has a constructor that takes a DatagramConnection
            if (ci == null)
            {
                // First test if the type has a default constructor
                ci = serviceType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, Array.Empty<Type>(), null);
                if (ci == null)
                {
                    // Thrown from the parameterless DatagramService constructor, so the missing
                    // constructor is reported when the service is created rather than on the first
                    // connection.
                    throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Class: '{0}' should have either a default constructor or a constructor taking a datagram connection as parameter", serviceType.FullName));
                }
            }
            else
            {
                // Load the datagram connection onto the stack so it can be passed as an argument to the constructor
                il.Emit(OpCodes.Ldarg_0);
            }

            // Call the default or 1 arg constructor - if it is a 1 arg with DatagramConnection, args were loaded onto the stack above.
            il.Emit(OpCodes.Newobj, ci);

            // Load the result from the stack and return
            il.Emit(OpCodes.Ret);

            // return the delegate
            return (Func<DatagramConnection, IDatagramReceiver>)method.CreateDelegate(typeof(Func<DatagramConnection, IDatagramReceiver>));
        }
    }

    /// <summary>
    /// Represents a service hosting the service type
    /// </summary>
    public abstract class DatagramService
    {
        /// <summary>
        /// The type of the <see cref="IDatagramReceiver"/> derived class that has an ctor taking a <see cref="DatagramConnection"/> 
        /// parameter, or a default empty ctor.
        /// A <see cref="Func{TResult}"/> will be compiled that will instantiate a new instance per connection.
        /// </summary>
        /// <remarks>
        /// The service type must have a constructor taking a single parameter of
        /// type <see cref="DatagramConnection"/>.
        /// </remarks>
        public abstract Type ServiceType { get; }

        /// <summary>
        /// Get the actual target service from the DatagramConnection.
        /// </summary>
        /// <param name="datagramConnection">The datagram connection</param>
        /// <returns>Target service</returns>
        internal abstract IDatagramReceiver GetTarget(DatagramConnection datagramConnection);
    }
}
