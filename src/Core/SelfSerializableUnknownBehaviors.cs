using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Choices for how WriteUnknown/ReadUnknown encode numbers; both peers must use the same flags.
    /// </summary>
    [Flags]
    public enum SelfSerializableUnknownBehaviors
    {
        None = 0,
        CompressInt32 = 1,
        CompressInt64 = 2,
        CompressUInt32 = 4,
        CompressUInt64 = 8,
        CompressTimeSpan = 16
    }
}
