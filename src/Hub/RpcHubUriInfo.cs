using System;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides information about a remote host endpoint.
    /// </summary>
    public class RpcHubUriInfo
    {
        /// <summary>
        /// The Service Address URL.
        /// </summary>
        public Uri Uri { get; set; }

        /// <summary>
        /// The remote host ID, if specified. Otherwise <c>null</c>.
        /// </summary>
        public String HostId { get; set; }

        /// <summary>
        /// Other properties of that <see cref="Uri"/> endpoint.
        /// </summary>
        public DynamicProperties Properties { get; set; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Every field value is placed inside double quotes, so each branch below must close
            // the quote left open by the value before it.
            var sb = ThreadStaticStringBuilder.Acquire()
                .Append(@"Uri=""").Append(Uri)
                ;
            if (HostId != null)
            {
                // Closes the Uri quote and opens the HostId quote in a single append.
                sb.Append(@""", HostId=""");
                sb.Append(HostId);
            }


            // With properties present, the closing quote comes before the property list; without
            // them, only the closing quote is added.
            if (Properties != null)
            {
                sb.Append(@""", ");
                Properties.ToString(sb, delimiter: ", ");
            }
            else
                sb.Append('"');
            return sb.ReleaseToString();
        }
    }
}
