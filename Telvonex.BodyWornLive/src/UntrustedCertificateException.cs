using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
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
}
