/*
 * Immutable result of one signaling server probe, created only through its factory methods. The
 * connected state is not stored; it is derived from both text fields being null, so the
 * constructor arguments alone decide which of the four outcomes a result represents.
 */
namespace SollaNex.SignalingServer
{
    /// <summary>
    /// Outcome of probing a signaling server configuration.
    /// </summary>
    internal class ProbeResult
    {
        private ProbeResult(string certificatePem, string errorMessage, bool isRetryable)
        {
            CertificatePem = certificatePem;
            ErrorMessage = errorMessage;
            IsRetryable = isRetryable;
        }

        /// <summary>
        /// True when credentials and TLS were accepted.
        /// </summary>
        public bool IsConnected => CertificatePem == null && ErrorMessage == null;

        /// <summary>
        /// Set when the server presented a certificate we do not trust yet.
        /// </summary>
        public string CertificatePem { get; }

        /// <summary>
        /// Non-null when the probe failed for a reason that requires user action.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// True when the failure may succeed after a delay (for example no peers).
        /// </summary>
        public bool IsRetryable { get; }

        public static ProbeResult Connected()
            => new ProbeResult(null, null, false);

        /// <summary>
        /// A null pem here would make the result read as connected, because IsConnected checks only
        /// that both fields are null; the prober passes only non-blank text.
        /// </summary>
        public static ProbeResult UntrustedCertificate(string pem)
            => new ProbeResult(pem, null, false);

        public static ProbeResult Failed(string message)
            => new ProbeResult(null, message, false);

        public static ProbeResult RetryableFailure(string message)
            => new ProbeResult(null, message, true);
    }
}
