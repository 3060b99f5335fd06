/*
 * Turns a PEM certificate into display text and checks its host name against the host of a server
 * address. GetDisplayInfo and GetCommonName each parse the PEM with
 * PemCertificateConverter.FromPem and dispose the certificate afterwards; a parse failure gives
 * the raw PEM or null instead of an exception. ValidateCommonName compares the results of
 * GetExpectedHost and GetCommonName, HasCommonNameMismatch wraps it with an exemption for a blank
 * PEM, and GetCommonNameMismatchMessage builds the warning text on top of that, parsing the PEM
 * again at each step.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BwSDKHelper.Certificates;

namespace EllaRel.ConfigPageLive
{
    /// <summary>
    /// Helper class for certificate operations in the configuration UI
    /// </summary>
    internal static class CertificateHelper
    {
        /// <summary>
        /// Get certificate information for display
        /// </summary>
        public static string GetDisplayInfo(string pem)
        {
            // A null or whitespace PEM yields an empty string rather than null.
            if (string.IsNullOrWhiteSpace(pem))
                return string.Empty;

            try
            {
                using (X509Certificate2 cert = PemCertificateConverter.FromPem(pem))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine($"Subject: {cert.Subject}");
                    sb.AppendLine($"Issuer: {cert.Issuer}");
                    sb.AppendLine($"Valid From: {cert.NotBefore:yyyy-MM-dd}");
                    sb.AppendLine($"Valid To: {cert.NotAfter:yyyy-MM-dd}");
                    sb.AppendLine($"Thumbprint: {cert.Thumbprint}");
                    sb.AppendLine($"Serial: {cert.SerialNumber}");
                    // TrimEnd removes the line break that the last AppendLine adds.
                    return sb.ToString().TrimEnd();
                }
            }
            catch
            {
                // Return the raw PEM text if the certificate cannot be parsed
                return pem;
            }
        }

        /// <summary>
        /// Extract the Common Name (CN) from certificate subject
        /// </summary>
        public static string GetCommonName(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem))
                return null;

            try
            {
                using (X509Certificate2 cert = PemCertificateConverter.FromPem(pem))
                {
                    // A DnsName lookup on the subject (false means not the issuer) can return a
                    // subject alternative DNS name, so the result is not always the CN itself.
                    string commonName = cert.GetNameInfo(X509NameType.DnsName, false);
                    if (!string.IsNullOrWhiteSpace(commonName))
                        return commonName;

                    // Fallback to subject line parsing
                    string subject = cert.Subject;
                    if (string.IsNullOrWhiteSpace(subject))
                        return null;

                    // For example, the subject "CN=srv.local, O=Org" splits into "CN=srv.local"
                    // and " O=Org", and the first trimmed part that starts with CN= gives
                    // "srv.local".
                    string[] parts = subject.Split(',');
                    foreach (string part in parts)
                    {
                        string trimmed = part.Trim();
                        if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(3) removes the three characters "CN=".
                            return trimmed.Substring(3).Trim();
                        }
                    }

                    // A subject with no CN component yields null.
                    return null;
                }
            }
            catch
            {
                // Any parse failure yields null, so the validation treats it the same as a
                // certificate with no name.
                return null;
            }
        }

        /// <summary>
        /// Extract the expected host from server address
        /// </summary>
        public static string GetExpectedHost(string serverAddress)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
                return null;

            if (Uri.TryCreate(serverAddress, UriKind.Absolute, out Uri uri))
            {
                return uri.Host;
            }

            return null;
        }

        /// <summary>
        /// Validate certificate common name against expected host
        /// </summary>
        public static bool ValidateCommonName(string pem, string serverAddress)
        {
            string expectedHost = GetExpectedHost(serverAddress);
            string commonName = GetCommonName(pem);

            // If either the host or the name is missing, the check fails instead of passing.
            if (string.IsNullOrWhiteSpace(expectedHost) || string.IsNullOrWhiteSpace(commonName))
                return false;

            // Compare (case-insensitive)
            return string.Equals(commonName, expectedHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if pending certificate has CN mismatch
        /// </summary>
        public static bool HasCommonNameMismatch(string pendingPem, string serverAddress)
        {
            // With no pending certificate there is nothing to warn about, whereas
            // ValidateCommonName returns false for the same blank input.
            if (string.IsNullOrWhiteSpace(pendingPem))
                return false;

            // An unparsable PEM or an unusable server address therefore also counts as a mismatch.
            return !ValidateCommonName(pendingPem, serverAddress);
        }

        /// <summary>
        /// Get warning message for CN mismatch
        /// </summary>
        public static string GetCommonNameMismatchMessage(string pendingPem, string serverAddress)
        {
            if (!HasCommonNameMismatch(pendingPem, serverAddress))
                return null;

            // The placeholders cover mismatches caused by a parse failure or a bad address, where
            // the host or the name could not be found.
            string expectedHost = GetExpectedHost(serverAddress) ?? "(unknown)";
            string commonName = GetCommonName(pendingPem) ?? "(unknown)";

            return $"⚠ Certificate CN \"{commonName}\" does not match server hostname \"{expectedHost}\".";
        }
    }
}
