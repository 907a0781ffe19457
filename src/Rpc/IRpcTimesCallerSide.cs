using System;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Those timings will not tell how much time is spent in the systems . They will tell how long each of the parts of the system and network take
    /// </summary>
    public interface IRpcTimesCallerSide
    {
        /// <summary>
        /// How long the server was inside the method call
        /// </summary>
        TimeSpan MethodTime { get; }

        /// <summary>
        /// How long the server took to translate the incoming request and send back the reply
        /// </summary>
        TimeSpan DispatchTime { get; }

        /// <summary>
        /// DispatchLatency plus NetworkLatency is one-way transit, while TotalLatency covers both
        /// directions. All three are derived from caller-side and dispatch-side clocks.
        /// </summary>
        TimeSpan DispatchLatency { get; } // how long the request takes to arrive at the target once it is formatted properly and sent
        TimeSpan LocalElapsed { get; } // elapsed real time observed by the caller

        /// <summary>
        /// For example, LocalElapsed 50 ms with DispatchTime 12 ms gives 38 ms counted as network,
        /// since time outside dispatch is taken to be transit.
        /// </summary>
        TimeSpan TotalLatency { get; } // The time in between the total request and total reply that the method wasnt doing stuff. Assume this time is network
        TimeSpan NetworkLatency { get; } // how long the reply takes to arrive at the caller once it is sent by the target
    }

    /// <summary>
    /// Those timings will not tell how much time is spent in the systems . They will tell how long each of the parts of the system and network take
    /// </summary>
    public interface IRpcTimesDispatchSide
    {
        /// <summary>
        /// How long the server was inside the method call
        /// </summary>
        TimeSpan MethodTime { get; }

        /// <summary>
        /// How long the server took to translate the incoming request and serialize the reply
        /// </summary>
        TimeSpan DispatchTime { get; }

        /// <summary>
        /// How long the request took to arrive here
        /// </summary>
        TimeSpan DispatchLatency { get; }
    }
}
