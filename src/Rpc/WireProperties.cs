/*
 * Holds the XML namespace used by the wire data contracts.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    static class WireProperties
    {
        public const string CONTRACTNAMESPACE = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket";
    }
}
