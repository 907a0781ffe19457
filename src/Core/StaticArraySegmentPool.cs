namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A global array segment pool which can be used to re-use allocated network buffer.
    /// </summary>
    public static class StaticArraySegmentPool
    {
        /// <summary>
        /// An instance of <see cref="ArraySegmentPool"/>.
        /// </summary>
        public static readonly Core.ArraySegmentPool Instance = new ArraySegmentPool();
    }
}
