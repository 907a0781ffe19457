/*
 * Tells whether an endpoint's address is a loopback address or one of this machine's interface
 * unicast addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Obrotro.Networking.WebSocket.Core
{
  public static class IPEndPointExtensions
  {
    /// <summary>
    /// The address list is read once, when the class initializes. It is sorted with the same
    /// default string ordering that Array.BinarySearch uses below.
    /// </summary>
    private static readonly string[] s_localIPs = NetworkInterface.GetAllNetworkInterfaces()
      .SelectMany(ni => ni.GetIPProperties().UnicastAddresses).Select(ua => ua.Address.ToString()).OrderBy(a => a).ToVector();

    public static bool IsLocalEndPoint(this IPEndPoint endPoint)
    {
      return IPAddress.IsLoopback(endPoint.Address) || Array.BinarySearch(s_localIPs, endPoint.Address.ToString()) >= 0;
    }
  }
}
