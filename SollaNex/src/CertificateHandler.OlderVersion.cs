using System;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper.Certificates;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Plugin;

namespace SollaNex
{
	/// <summary>
	/// Handles TLS certificate lifecycle for the signaling server connection.
	/// <para>
	/// Either fetches the server certificate (first install) or
	/// verifies the stored certificate is still current.
	/// <para>
	/// If the PEM is already in the Windows store, config is updated directly.
	/// If the PEM is untrusted, the fetched cert is stored but not applied
	/// until the admin confirms in Config Tool.
	/// </para>
	/// </para>
	/// </summary>
	internal class CertificateHandler
	{
		private readonly IEngine engine;
		private readonly Guid pluginGuid;

		public CertificateHandler(IEngine engine, Guid pluginGuid)
		{
			this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
			this.pluginGuid = pluginGuid;
		}

		/// <summary>
		/// Fetches the certificate from the current configured signaling server address,
		/// persists it, and applies it if it is already trusted.
		/// </summary>
		/// <returns>
		/// The updated <see cref="BwLiveConfig"/> with a valid certificate,
		/// or <c>null</c> if the configuration could not be read or the certificate is pending approval.
		/// </returns>
		public BwLiveConfig TryFetchCertificate()
		{
			BwLiveConfig config = ReadLatestConfigFromRole();
			if (config == null)
				return null;

			Log.Info($"Fetching TLS certificate from {config.SignalingServerAddress}...");

			string pem = SignalingServerCertificateFetcher.FetchPem(config.SignalingServerAddress);

			Log.Debug($"Certificate fetched:\n{SignalingServerCertificateFetcher.GetCertificateSummary(pem)}");

			bool appliedImmediately = ApplyAndPersist(config, pem);

			return appliedImmediately ? config : null;
		}

		/// <summary>
		/// Checks if the stored cert still matches what the server is currently presenting.
		/// If not, fetches the new cert and applies it — same logic as <see cref="TryFetchCertificate"/>.
		/// </summary>
		/// <param name="config">Current plugin config (contains the stored PEM to compare against).</param>
		/// <returns><c>true</c> if the cert is verified/applied and the plugin can continue. <c>false</c> if the new cert is pending review.</returns>
		public bool VerifyOrUpdate(BwLiveConfig config)
		{
			string serverAddress = config.SignalingServerAddress;

			Log.Info("Verifying signaling server certificate...");

			// On a mismatch newPem holds the certificate the server now presents; it goes through
			// the same trust check as a first fetch.
			if (!SignalingServerCertificateFetcher.VerifyCertificateMatch(serverAddress, config.CertificatePem, out string newPem))
			{
				// Cert has changed — apply the same logic as a fresh fetch
				Log.Debug("Server certificate has changed.");
				return ApplyAndPersist(config, newPem);
			}

			Log.Info("Certificate verified.");
			return true;
		}

		/// <summary>
		/// Applies the fetched PEM: auto-trusts it if already in the Windows store,
		/// otherwise stores it as pending and waits for admin approval in Config Tool.
		/// Always persists the updated Role.
		/// </summary>
		/// <returns><c>true</c> if the cert was trusted and the connection can start;
		/// <c>false</c> if the cert is pending user approval.</returns>
		private bool ApplyAndPersist(BwLiveConfig config, string pem)
		{
			// Trusted certificates take effect at once; untrusted ones clear CertificatePem, so
			// the plugin stops connecting until an administrator approves PendingCertificatePem.
			bool trusted = SignalingServerCertificateFetcher.IsMachineTrusted(pem);
			if (trusted)
			{
				Log.Info("Certificate is trusted by the Windows certificate store — auto-approving.");
				config.CertificatePem               = pem;
				config.PendingCertificatePem        = null;
				// Any earlier acceptance of a name mismatch is reset in both branches, since it
				// applied to the previous certificate.
				config.AcceptedCnMismatch           = false;
			}
			else
			{
				Log.Info("Certificate is NOT machine-trusted — waiting for user approval in Config Tool.");
				config.CertificatePem               = null;
				config.PendingCertificatePem        = pem;
				config.AcceptedCnMismatch           = false;
			}

			PersistCertificateFields(config);
			return trusted;
		}

		private BwLiveConfig ReadLatestConfigFromRole()
		{
			var role = engine.GetEntity(pluginGuid) as Role;
			if (role == null)
			{
				Log.Error("CertificateHandler: role not found.");
				return null;
			}

			if (string.IsNullOrWhiteSpace(role.SpecificConfiguration))
			{
				Log.Error("CertificateHandler: no configuration on role.");
				return null;
			}

			return SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);
		}

		private void PersistCertificateFields(BwLiveConfig config)
		{
			var role = engine.GetEntity(pluginGuid) as Role;
			if (role == null)
			{
				Log.Error("PersistCertificateFields: role not found.");
				return;
			}

			// The role is read again just before writing so settings changed since the caller's
			// config was loaded are kept; only the three certificate fields are overwritten.
			BwLiveConfig roleConfig;
			if (!string.IsNullOrWhiteSpace(role.SpecificConfiguration))
			{
				roleConfig = SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);
			}
			else
			{
				// A role without configuration gets defaults plus the certificate fields rather
				// than skipping the write.
				roleConfig = BwLiveConfig.GetDefaultConfig();
			}

			// only the cert-related fields — never touch the user's settings
			roleConfig.CertificatePem            = config.CertificatePem;
			roleConfig.PendingCertificatePem     = config.PendingCertificatePem;
			roleConfig.AcceptedCnMismatch        = config.AcceptedCnMismatch;

			role.SpecificConfiguration = SerializationHelper.SerializeToString(roleConfig);

			Log.Info("Certificate fields persisted to role.");
		}
	}
}
