using System;
using System.Security;

namespace BwSDKHelper.Config
{
    /// <summary>
    /// Non-sensitive BwLive config.
    /// CertificatePem is public info (the cert bytes, not the key).
    /// </summary>
    public class BwLiveConfig
    {
        /// <summary>Signaling server address.</summary>
        public string SignalingServerAddress { get; set; }

        /// <summary>Username for signaling server authentication.</summary>
        public string SignalingServerUserName { get; set; }

        /// <summary>
        /// Approved certificate of the signaling server, stored as a PEM string.
        /// </summary>
        public string CertificatePem { get; set; }

        /// <summary>
        /// Newly-fetched certificate PEM pending approval.
        /// Empty/null when no approval is in flight.
        /// </summary>
        public string PendingCertificatePem { get; set; }

        /// <summary>
        /// Set to true when the user has explicitly accepted a mismatch between
        /// the configured signaling server address and the approved certificate.
        /// </summary>
        public bool AcceptedCnMismatch { get; set; }

        /// <summary>
        /// GUID of the archiver this config belongs to.
        /// </summary>
        public Guid Archiver { get; set; }

        /// <summary>
        /// Indicates whether a signaling server password has been stored.
        /// The actual password value is never in this config - it is stored
        /// through <see cref="BwLiveRestrictedConfiguration"/>.
        /// </summary>
        public bool HasPassword { get; set; }

        /// <summary>
        /// Version of the stored signaling server password, used to detect password
        /// changes. The actual password value is never exposed here.
        /// </summary>
        public int PasswordVersion { get; set; }

        /// <summary>
        /// Every field starts at its default: null strings, false flags, Guid.Empty archiver and
        /// version 0.
        /// </summary>
        public static BwLiveConfig GetDefaultConfig() => new BwLiveConfig();

        /// <summary>
        /// Returns true if all required fields are populated, meaning
        /// the plugin can connect to the signaling server.
        /// </summary>
        public bool IsFullyConfigured()
        {
            // Requires the approved certificate on top of the fields GetValidationError checks; a
            // pending certificate alone is not enough.
            return GetValidationError() == null
                && !string.IsNullOrWhiteSpace(CertificatePem);
        }

        /// <summary>
        /// Returns a human-readable validation error if any required field
        /// is missing, or null if the config is valid for cert fetching.
        /// </summary>
        public string GetValidationError()
        {
            // Checks run in a fixed order and only the first missing field is reported.
            if (string.IsNullOrWhiteSpace(SignalingServerAddress))
                return "SignalingServerAddress is not configured.";
            if (string.IsNullOrWhiteSpace(SignalingServerUserName))
                return "SignalingServerUserName is not configured.";
            if (Archiver == Guid.Empty)
                return "Archiver is not configured.";
            return null;
        }

        /// <summary>
        /// Returns true if the config has everything needed to fetch the
        /// certificate from the signaling server, but the cert is not yet set.
        /// </summary>
        public bool NeedsCertificateFetch()
        {
            // False while a pending certificate awaits approval, so a fetch is not repeated during
            // approval.
            return GetValidationError() == null
                && string.IsNullOrWhiteSpace(CertificatePem)
                && string.IsNullOrWhiteSpace(PendingCertificatePem);
        }


        /// <summary>
        /// Compares every property, strings by ordinal value; null and empty strings count as
        /// different.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as BwLiveConfig;
            if (other == null) return false;
            return SignalingServerAddress == other.SignalingServerAddress
                && SignalingServerUserName == other.SignalingServerUserName
                && CertificatePem == other.CertificatePem
                && PendingCertificatePem == other.PendingCertificatePem
                && AcceptedCnMismatch == other.AcceptedCnMismatch
                && Archiver == other.Archiver
                && HasPassword == other.HasPassword
                && PasswordVersion == other.PasswordVersion;
        }

        /// <summary>
        /// Combines the same fields as Equals so that equal configs hash alike; unchecked lets the
        /// multiplications wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (SignalingServerAddress?.GetHashCode() ?? 0);
                hash = hash * 31 + (SignalingServerUserName?.GetHashCode() ?? 0);
                hash = hash * 31 + (CertificatePem?.GetHashCode() ?? 0);
                hash = hash * 31 + (PendingCertificatePem?.GetHashCode() ?? 0);
                hash = hash * 31 + AcceptedCnMismatch.GetHashCode();
                hash = hash * 31 + Archiver.GetHashCode();
                hash = hash * 31 + HasPassword.GetHashCode();
                hash = hash * 31 + PasswordVersion.GetHashCode();
                return hash;
            }
        }
    }
}
