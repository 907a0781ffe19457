namespace Obrotro.Networking.WebSocket.Core
{
    using System;

    /// <summary>
    /// A shared object whose every user takes a reference with <see cref="AddRef"/> and gives it
    /// back with <see cref="IDisposable.Dispose"/>; the last Dispose releases it.
    /// </summary>
    public interface IRefCountedDisposable : IDisposable
    {
        void AddRef();
    }
}
