namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A proxy factory and its slot in RpcConnection.m_proxies.
    /// </summary>
    internal sealed class ProxyFactoryAndServiceIndex
    {
        public ProxyFactoryAndServiceIndex(IRpcProxyFactory<object> factory, int serviceIndex)
        {
            Factory = factory;
            ServiceIndex = serviceIndex;
        }

        public IRpcProxyFactory<object> Factory { get; }

        public int ServiceIndex { get; }
    }
}
