using System;
using System.IO;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Class providing the settings that will be used when creating a Ssl stream within <see cref="WebSocketListener"/>.
    /// </summary>
    public class SslServerOptions
    {
        private X509Certificate m_certificate;
        private bool m_clientCertificateRequired;
        private bool m_checkCertificateRevocation;
        /// <summary>
        /// Only TLS 1.2 is accepted unless this is changed.
        /// </summary>
        private SslProtocols m_enabledSslProtocols = SslProtocols.Tls12;
        private DynamicProperties m_customProperties;

        /// <summary>
        /// Gets or sets the X509 certificate used for authentication.
        /// </summary>
        public X509Certificate Certificate
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_certificate;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_certificate = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies whether the <see cref="StreamHookAsync"/> requires the client to supply a certificate for authentication.
        /// </summary>
        public bool ClientCertificateRequired
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_clientCertificateRequired;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_clientCertificateRequired = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies whether the certificate revocation list is checked.
        /// </summary>
        public bool CheckCertificateRevocation
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_checkCertificateRevocation;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_checkCertificateRevocation = value;
            }
        }

        /// <summary>
        /// Gets or sets an enumeration value that represents the protocol used for authentication. The defualt is TLS 1.2.
        /// </summary>
        public SslProtocols EnabledSslProtocols
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_enabledSslProtocols;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_enabledSslProtocols = value;
            }
        }

        /// <summary>
        /// Gets custom properties for later use by stream hook routines.
        /// <para>
        /// Lazily initialized on first access
        /// </para>
        /// </summary>
        public DynamicProperties CustomProperties
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (m_customProperties == null)
                {
                    m_customProperties = new DynamicProperties();
                }

                return m_customProperties;
            }
        }

        /// <summary>
        /// Gets or sets a delegate callback to hook the underlying network stream for decrypting network packets.
        /// </summary>
        public Func<SslServerOptions, Stream, Task<Stream>> StreamHookAsync
        {
            // Copied from the static default when the instance is built; changing
            // DefaultStreamHookAsync later does not affect existing options.
            get;
            set;
        } = DefaultStreamHookAsync;

        /// <summary>
        /// A delegate callback to hook the underlying network stream for decrypting network packets.
        /// </summary>
        public static Func<SslServerOptions, Stream, Task<Stream>> DefaultStreamHookAsync
        {
            // Replacing this changes the hook only for options created afterwards.
            get;
            set;
        } = DefaultSslStreamHookAsync;

        private static async Task<Stream> DefaultSslStreamHookAsync(SslServerOptions sslOptions, Stream stream)
        {
            var sslStream = new SslStream(stream);

            // The handshake finishes before the wrapped stream is returned, and handshake failures
            // propagate to the caller. The certificate needs its private key for server
            // authentication.
            await sslStream.AuthenticateAsServerAsync(sslOptions.Certificate, sslOptions.ClientCertificateRequired, sslOptions.EnabledSslProtocols, sslOptions.CheckCertificateRevocation).ConfigureAwait(false);

            // Callers read and write through this wrapper. It was built without
            // leaveInnerStreamOpen, so disposing it also disposes the inner stream.
            return sslStream;
        }

        /// <summary>
        /// Convenience method to exercise the X509Store APIs to lookup an certificate for use with TLS.
        /// </summary>
        public static X509Certificate RetrieveCertificate(string findValue, bool validOnly = true, X509FindType findType = X509FindType.FindBySubjectName, StoreName storeName = StoreName.My, StoreLocation storeLocation = StoreLocation.LocalMachine)
        {
            var store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                // With validOnly true, certificates that fail chain validation are left out, so a
                // self-signed certificate is found only with validOnly false.
                var certificates = store.Certificates.Find(findType, findValue, validOnly);

                if (certificates.Count == 0)
                {
                    // No match throws ArgumentException whatever findType was used.
                    throw new ArgumentException("subjectName");
                }

                // When several certificates match, the first one in store order is returned.
                return certificates[0];
            }
            finally
            {
                // Closed in finally so the store handle is released even when Find throws.
                store.Close();
            }
        }
    }
}
