/*
 * Immutable outcome of a certificate step that can only be built through its four factory methods,
 * so the waiting flag, error text and retry flag always come in a fixed combination; an Ok result
 * has no error and neither flag set.
 */
namespace SollaNex.SignalingServer
{
    internal class CertificateResult
    {
        private CertificateResult(bool isWaitingForApproval, string errorMessage, bool isRetryable)
        {
            IsWaitingForApproval = isWaitingForApproval;
            ErrorMessage = errorMessage;
            IsRetryable = isRetryable;
        }

        public bool IsWaitingForApproval { get; }
        public string ErrorMessage { get; }
        public bool IsRetryable { get; }

        public static CertificateResult Ok()
            => new CertificateResult(isWaitingForApproval: false, errorMessage: null, isRetryable: false);

        /// <summary>
        /// Waiting for approval carries no error message, so callers can tell it apart from Ok only
        /// by IsWaitingForApproval.
        /// </summary>
        public static CertificateResult WaitingForApproval()
            => new CertificateResult(isWaitingForApproval: true, errorMessage: null, isRetryable: false);

        public static CertificateResult Error(string message)
            => new CertificateResult(isWaitingForApproval: false, errorMessage: message, isRetryable: false);

        public static CertificateResult RetryableError(string message)
            => new CertificateResult(isWaitingForApproval: false, errorMessage: message, isRetryable: true);
    }
}
