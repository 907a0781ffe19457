namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// How a set of hub properties reached the receiver.
    /// </summary>
    public enum PropertiesReceivedScenario
    {
        SingleTarget,
        Multicast,
        OnConnected
    }
}
