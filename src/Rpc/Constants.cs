namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Shared time spans and the reflected <see cref="RpcConnection"/> send methods that the generated proxy stubs call.
    /// </summary>
    public static class Constants
    {
        public static readonly TimeSpan TimeSpanOneSecond = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan TimeSpanTenSeconds = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan TimeSpanThirtySeconds = TimeSpan.FromSeconds(30);

        // Generic definitions of the internal RpcConnection.Send<T>, SendAsync<T> and BeginSend<T>
        // (TimeSpan, string, string, object[]) and of SendOneWay(string, string, object[]).
        internal static readonly MethodInfo SendMethodInfo = GetSendMethod(nameof(RpcConnection.Send));
        internal static readonly MethodInfo SendAsyncMethodInfo = GetSendMethod(nameof(RpcConnection.SendAsync));
        internal static readonly MethodInfo BeginSendMethodInfo = GetSendMethod(nameof(RpcConnection.BeginSend));
        internal static readonly MethodInfo SendOneWayMethodInfo = GetSendMethod(nameof(RpcConnection.SendOneWay));

        private static MethodInfo GetSendMethod(string name)
        {
            return typeof(RpcConnection).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
