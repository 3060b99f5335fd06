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
}
