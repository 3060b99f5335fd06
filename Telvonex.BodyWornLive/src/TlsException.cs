using System;

namespace Telvonex.BodyWornLive
{
    /// <summary>The TLS handshake with the server failed.</summary>
    public class TlsException : Exception
    {
        public TlsException(string message) : base(message)
        {
        }
    }
}
