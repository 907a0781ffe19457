namespace Obrotro.Networking.WebSocket.Hub
{
    using System;
    using Obrotro.Networking.WebSocket.Tracing;

    public partial class RpcHubClient
    {
        /// <summary>
        /// True when <paramref name="uri"/> is an absolute ws or wss uri, the only kind a hub connects to.
        /// </summary>
        internal static bool ValidateUri(Uri uri)
        {
            if (uri != null && uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeWs || uri.Scheme == Uri.UriSchemeWss))
            {
                return true;
            }

            Log.Hub.TraceWarning("RpcHubClient.ValidateUri - Ignoring invalid uri: '{0}'", uri);
            return false;
        }

        /// <summary>
        /// True when <paramref name="uriInfo"/> has a valid uri and a HostId to match the connection against.
        /// </summary>
        internal static bool ValidateUri(RpcHubUriInfo uriInfo)
        {
            if (uriInfo == null || !ValidateUri(uriInfo.Uri))
            {
                return false;
            }

            if (string.IsNullOrEmpty(uriInfo.HostId))
            {
                Log.Hub.TraceWarning("RpcHubClient.ValidateUri - Ignoring uri without HostId: '{0}'", uriInfo.Uri);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when <paramref name="uriInfo"/> has a valid uri. Its HostId is cleared, since a batch with
        /// any uri lacking a HostId is connected without HostId matching.
        /// </summary>
        internal static bool ValidateAndRemoveHostId(RpcHubUriInfo uriInfo)
        {
            if (uriInfo == null || !ValidateUri(uriInfo.Uri))
            {
                return false;
            }

            uriInfo.HostId = null;
            return true;
        }
    }
}
