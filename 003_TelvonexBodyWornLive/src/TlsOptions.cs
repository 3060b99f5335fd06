using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// How the signaling server's certificate is checked.
    /// </summary>
    public class TlsOptions
    {
        private TlsOptions(string caCertificatesPem, bool verifyServerName)
        {
            CaCertificatesPem = caCertificatesPem;
            VerifyServerName = verifyServerName;
        }

        /// <summary>PEM bundle trusted instead of the system store; null for the system store.</summary>
        internal string CaCertificatesPem { get; }

        internal bool VerifyServerName { get; }

        /// <summary>Trusts the system's certificate store and checks the server name.</summary>
        public static TlsOptions SystemCertificates() => new TlsOptions(null, true);

        /// <summary>Trusts exactly the given certificate, whatever name it carries.</summary>
        public static TlsOptions InsecurePinnedServerCertificate(string certificatePem)
        {
            if (string.IsNullOrWhiteSpace(certificatePem))
                throw new ArgumentException("A certificate PEM is required.", nameof(certificatePem));

            return new TlsOptions(certificatePem, false);
        }

        internal Dictionary<string, object> ToSelfHostedTlsMap()
        {
            return new Dictionary<string, object>
            {
                ["ca_certificates_pem"] = CaCertificatesPem,
                ["verify_server_name"] = VerifyServerName,
            };
        }
    }

    /// <summary>
    /// The video asked of the device.
    /// </summary>
    public class VideoOptions
    {
        private VideoOptions()
        {
        }

        /// <summary>The video as the device sends it.</summary>
        public static VideoOptions Original { get; } = new VideoOptions();

        public override string ToString() => "Original video requested";

        internal Dictionary<string, object> ToSelfHostedVideoRxMap()
        {
            return new Dictionary<string, object>
            {
                ["transcode"] = false
            };
        }
    }

    /// <summary>The server address could not be reached.</summary>
    public class AddressException : Exception
    {
        public AddressException(string message) : base(message)
        {
        }
    }

    /// <summary>The TLS handshake with the server failed.</summary>
    public class TlsException : Exception
    {
        public TlsException(string message) : base(message)
        {
        }
    }

    /// <summary>The server presented a certificate that is not trusted.</summary>
    public class UntrustedCertificateException : TlsException
    {
        public UntrustedCertificateException(string message, IReadOnlyList<string> certificatesPem) : base(message)
        {
            CertificatesPem = certificatesPem;
        }

        /// <summary>The certificates the server presented, server certificate first.</summary>
        public IReadOnlyList<string> CertificatesPem { get; }
    }

    /// <summary>The server refused the credentials.</summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }
}
