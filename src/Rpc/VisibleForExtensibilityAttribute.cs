namespace Obrotro.Networking.WebSocket.Rpc
{
    using System;

    /// <summary>
    /// Marks a member that is visible only so that extensions can use it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class VisibleForExtensibilityAttribute : Attribute
    {
    }
}
