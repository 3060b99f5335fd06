/*
 * Probes the signaling server with configuration read fresh from the plugin role and maps the
 * outcome to a CertificateResult. A connected probe gives Ok. A presented certificate is written
 * back into the role as pending, with the trusted certificate cleared, and gives
 * WaitingForApproval. Anything else becomes a retryable or non-retryable error as the prober
 * reports it. Writes read the role's XML, change only the two certificate fields, clear an earlier
 * acceptance of a name mismatch (it was given for another certificate) and serialize it back.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using BwSDKHelper.Certificates;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Telvonex.LoggerRegistryConfig;
using SollaNex.Properties;

namespace SollaNex
{
	/// <summary>
	/// Owns plugin-side certificate lifecycle operations.
	/// </summary>
	internal class CertificateHandler
	{
		private readonly IEngine engine;
		private readonly Guid pluginGuid;
		private readonly SignalingServer.ISignalingServerProber prober;

		public CertificateHandler(
			IEngine engine,
			Guid pluginGuid,
			SignalingServer.ISignalingServerProber prober)
		{
			this.engine     = engine   ?? throw new ArgumentNullException(nameof(engine));
			// Not validated; an unknown GUID makes GetRole return null and log an error.
			this.pluginGuid = pluginGuid;
			this.prober     = prober   ?? throw new ArgumentNullException(nameof(prober));
		}

		/// <summary>
		/// Probes the signaling server. Classifies the outcome as connected,
		/// waiting for approval (the presented certificate is stored as pending), or a (retryable) error.
		/// </summary>
		public async Task<SignalingServer.CertificateResult> ProbeAndApplyAsync(
			string password,
			CancellationToken cancellationToken)
		{
			// Read from the role rather than the loader, so a configuration not yet applied by the
			// loader is still used.
			var config = this.ReadLatestConfigFromRole();
			if (config == null)
			{
				// A missing role or empty configuration is a non-retryable error, so the retry
				// loop stops at once.
				return SignalingServer.CertificateResult.Error(Resources.PluginConfigurationReadFailedText);
			}

			Log.Info($"Probing signaling server {config.SignalingServerAddress}...");

			var probeResult = await this.prober.ProbeAsync(config, password, cancellationToken);
			if (probeResult.IsConnected)
			{
				Log.Info("Signaling server certificate verified.");
				return SignalingServer.CertificateResult.Ok();
			}

			// A presented certificate takes precedence over the retryable flag.
			if (probeResult.CertificatePem != null)
			{
				Log.Debug($"Certificate presented by server:\n{SignalingServerCertificateFetcher.GetCertificateSummary(probeResult.CertificatePem)}");
				this.StoreAsPending(probeResult.CertificatePem);
				return SignalingServer.CertificateResult.WaitingForApproval();
			}

			return probeResult.IsRetryable
				? SignalingServer.CertificateResult.RetryableError(probeResult.ErrorMessage)
				: SignalingServer.CertificateResult.Error(probeResult.ErrorMessage);
		}

		private static BwLiveConfig ReadConfig(Role role)
		{
			// Empty configuration yields null; deserialization exceptions propagate to the caller.
			if (string.IsNullOrWhiteSpace(role.SpecificConfiguration))
			{
				return null;
			}

			return SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);
		}

		private void StoreAsPending(string pem)
		{
			Log.Debug("Certificate is not trusted, waiting for user approval.");
			// Clearing CertificatePem while setting the pending one creates the state in which the
			// plugin skips re-probing until approval.
			this.PersistCertificateFields(certificatePem: null, pendingCertificatePem: pem);
		}

		private Role GetRole()
		{
			var role = this.engine.GetEntity(this.pluginGuid) as Role;
			if (role == null)
			{
				Log.Error($"CertificateHandler: plugin role {this.pluginGuid} not found.");
			}

			return role;
		}

		private BwLiveConfig ReadLatestConfigFromRole()
		{
			var role = this.GetRole();
			if (role == null)
			{
				return null;
			}

			var config = ReadConfig(role);
			if (config == null)
			{
				Log.Error("CertificateHandler: no configuration on role.");
			}

			return config;
		}

		private void PersistCertificateFields(string certificatePem, string pendingCertificatePem)
		{
			var role = this.GetRole();
			if (role == null)
			{
				return;
			}

			// When the role has no configuration, the defaults are written together with the
			// certificate fields.
			var config = ReadConfig(role)
				?? BwLiveConfig.GetDefaultConfig();

			config.CertificatePem = certificatePem;
			config.PendingCertificatePem = pendingCertificatePem;
			config.AcceptedCnMismatch = false;
			role.SpecificConfiguration = SerializationHelper.SerializeToString(config);

			Log.Info("Certificate fields persisted to role.");
		}
	}
}
