using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using SollaNex.Properties;
using BwSDKHelper;
using BwSDKHelper.Config;
using BwSDKHelper.Logging;
using BwSDKHelper.Process;
using Genetec.Sdk;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Workflows;

namespace SollaNex
{
	[PluginProperty(typeof(SollaNexPluginDescriptor))]
	public class SollaNexPlugin : Genetec.Sdk.Plugin.Plugin
	{
		private const string PluginStateContext = "PluginState";
		private const string ConnectorExeName = "bws-live-connector.exe";

		private Version pluginVersion;
		private CancellationTokenSource cancellationTokenSource;

		private SollaNex.Services.BwEventHandler bwEventHandler;
		private PluginConfigurationLoader configurationLoader;
		private CertificateHandler certificateHandler;
		private IOrphanProcessCleaner orphanProcessCleaner;
		private string signalingServerPassword;

		// Guards against concurrent certificate fetch calls when the config is invalidated multiple times.
		private int certFetchInProgress;

		protected override void OnPluginLoaded()
		{
			try
			{
				AssemblyResolver.Register();

				Log.Init(new BwLiveLogger(false));

				pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;

				Log.Debug($"Load BwLive plugin version: {pluginVersion}");

				ModifyPluginState(new PluginStateEntry(PluginStateContext, "Plugin is starting")
				{
					IsWarning = true
				});

				Engine.EntitiesInvalidated += EngineOnEntitiesInvalidated;
				Engine.RequestManager.AddAsyncRequestHandler<RestrictedConfigurationValueChanged, VoidResponse>(
					OnRestrictedConfigurationValueChangedAsync);
			}
			catch (Exception e)
			{
				Log.Debug($"OnPluginLoaded bwLive failed {e}");
			}
		}

		protected override void OnPluginStart()
		{
			try
			{
				Log.Debug($"OnPluginStart");

				cancellationTokenSource = new CancellationTokenSource();

				ModifyPluginState(new PluginStateEntry(PluginStateContext, "Waiting for server")
				{
					IsWarning = true
				});

				configurationLoader = new PluginConfigurationLoader(Engine, PluginGuid);
				certificateHandler = new CertificateHandler(Engine, PluginGuid);

				// Kill any orphaned bws-live-connector process left over from a previous Server crash.
				string connectorExePath = Path.Combine(
					Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
					ConnectorExeName);
				orphanProcessCleaner = new OrphanProcessCleaner(new[] { connectorExePath });

				// Runs before any new handler starts, so only processes at this exact executable
				// path that predate this start are killed.
				if (orphanProcessCleaner.HasOrphanedProcesses())
				{
					Log.Error("Orphaned bws-live-connector process detected - killing it.");
					orphanProcessCleaner.KillOrphanedProcesses();
				}

				LoadPasswordFromRestrictedConfig();

				// Wait for the Archiver role to come online before starting.
				_ = StartEventHandlerWhenReadyAsync(cancellationTokenSource.Token);
			}
			catch (Exception e)
			{
				Log.Error($"OnPluginStart failed {e}");
			}
		}
		
		protected override void OnQueryReceived(ReportQueryReceivedEventArgs args)
		{
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					Log.Debug($"Dispose");

					if (cancellationTokenSource != null)
					{
						// Cancel before disposing the handler so the readiness poll cannot start a
						// new handler while this one is being torn down.
						cancellationTokenSource.Cancel();
						cancellationTokenSource.Dispose();
						cancellationTokenSource = null;
					}

					if (bwEventHandler != null)
					{
						bwEventHandler.Stop();
						bwEventHandler.Dispose();
						bwEventHandler = null;
					}

					Engine.EntitiesInvalidated -= EngineOnEntitiesInvalidated;
					Engine.RequestManager.RemoveAsyncRequestHandler<RestrictedConfigurationValueChanged, VoidResponse>(
						OnRestrictedConfigurationValueChangedAsync);
				}
			}
			catch (Exception e)
			{
				Log.Error($"Dispose failed {e}");
			}
		}

		private async Task StartEventHandlerWhenReadyAsync(CancellationToken ct)
		{
			try
			{
				var readinessWaiter = new RoleReadinessWaiter(
					Engine,
					getConfig: () => configurationLoader.Config,
					tryReloadConfig: () => configurationLoader.TryLoad(),
					reportState: (message, isWarning) => ModifyPluginState(
						new PluginStateEntry(PluginStateContext, message) {IsWarning = isWarning}));

				if (await readinessWaiter.WaitUntilReadyAsync(ct))
				{
					// Reload after the wait, because the configuration may have been written while
					// the roles were coming up.
					configurationLoader.TryLoad();
					var config = configurationLoader.Config;

					// Three outcomes: no certificate known yet, a fetched certificate still
					// awaiting approval (empty CertificatePem), or a stored one that must be
					// rechecked against the server.
					if (config.NeedsCertificateFetch())
						TryFetchAndStartWithCertificateFetch();
					else if (string.IsNullOrWhiteSpace(config.CertificatePem))
					{
						Log.Info("Certificate is pending user approval in Config Tool.");
						ReportWaitingForApproval();
					}
					else
						TryVerifyAndStart();
				}
			}
			catch (Exception e)
			{
				Log.Error("StartEventHandlerWhenReadyAsync failed: " + e.Message + " stack trace " + e.StackTrace);
			}
		}

		/// <summary>
		/// Fetches the server's TLS certificate, persists it, and attempts to start the event handler.
		/// Uses Interlocked to ensure only one fetch runs at a time, even if EntitiesInvalidated fires multiple times.
		/// </summary>
		private void TryFetchAndStartWithCertificateFetch()
		{
			// Only one caller wins the swap from 0 to 1; any concurrent caller returns at once
			// instead of queuing, so a second invalidation during a fetch is dropped rather than
			// replayed.
			if (Interlocked.CompareExchange(ref certFetchInProgress, 1, 0) != 0)
			{
				Log.Debug("Certificate fetch already in progress — skipping.");
				return;
			}

			try
			{
				Log.Error("Fetch Certificate");
				var updatedConfig = certificateHandler.TryFetchCertificate();
				// The fetch wrote certificate fields to the role, so the recorded XML must be
				// refreshed here or the echo of that write would look like a remote change and
				// trigger another fetch.
				configurationLoader.SyncLastKnownConfig();

				// Null covers both a missing role configuration and an untrusted certificate now
				// stored as pending; both are reported as waiting for approval.
				if (updatedConfig == null)
				{
					ReportWaitingForApproval();
					return;
				}

				// Only start if the certificate was auto-trusted.
				// If pending approval, the fetched PEM is stored so the user
				// can compare it against the config in ConfigTool before approving. 

				Log.Error("Certificate fetched");
				// Replace the loader's copy so later reads see the applied certificate, not the
				// config held before the fetch.
				configurationLoader.Config = updatedConfig;
				StartBwEventHandler(updatedConfig);
			}
			catch (Exception e)
			{
				Log.Error("Certificate fetch failed: " + e.Message + " stack trace " + e.StackTrace);
				ModifyPluginState(new PluginStateEntry(PluginStateContext, $"Certificate fetch failed: {e.Message}")
				{
					IsError = true
				});
			}
			finally
			{
				// Reset in finally so a thrown fetch does not leave the flag at 1 and block every
				// later fetch.
				Interlocked.Exchange(ref certFetchInProgress, 0);
			}
		}

		/// <summary>
		/// Verifies the existing stored certificate matches what the server is currently presenting.
		/// If it does not match, fetches the new certificate and applies the trust check.
		/// </summary>
		private void TryVerifyAndStart()
		{
			var config = configurationLoader.Config;

			try
			{
				// VerifyOrUpdate mutates config.PendingCertificatePem / CertificatePem
				// when a change is detected — we must call SyncLastKnownConfig after it
				// so that the EntitiesInvalidated echo is recognised as a local write
				// and not mistaken for a genuine remote update (which would reload the
				// stale in-memory config and restart the handler with old thumbprints).
				bool stillTrusted = certificateHandler.VerifyOrUpdate(config);
				configurationLoader.SyncLastKnownConfig();

				if (!stillTrusted)
				{
					// Change detected and stored as pending — wait for user approval.
					ReportWaitingForApproval();
					return;
				}
			}
			catch (Exception e)
			{
				Log.Error("Certificate verification failed: " + e.Message + " stack trace " + e.StackTrace);
				ModifyPluginState(new PluginStateEntry(PluginStateContext, $"Certificate verification failed: {e.Message}")
				{
					IsWarning = true
				});
				return;
			}

			StartBwEventHandler(config);
		}

		private void StartBwEventHandler(BwLiveConfig config)
		{
			Log.Info("Starting BwEventHandler.");

			// A handler still running, such as one started before a certificate fetch, is released
			// before it is replaced.
			bwEventHandler?.Dispose();
			bwEventHandler = new SollaNex.Services.BwEventHandler(
				Engine,
				config,
				signalingServerPassword,
				errorMessage =>
				{
					ModifyPluginState(new PluginStateEntry(PluginStateContext, errorMessage)
					{
						IsError = true
					});

					bwEventHandler?.Dispose();
					bwEventHandler = null;
				});

			ModifyPluginState(new PluginStateEntry(PluginStateContext, "Plugin started"));
		}

		private void ReportWaitingForApproval()
		{
			ModifyPluginState(new PluginStateEntry(PluginStateContext,
				"Certificate fetched — approve in Config Tool to continue")
			{
				IsWarning = true
			});
		}

		private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
		{
			try
			{
				// Our own role writes raise this event too; ignoring them avoids reloading and
				// restarting on every certificate persist.
				if (e.IsLocalUpdate)
					return;

				if (configurationLoader == null)
					return;

				if (!e.Entities.Any(x => x.EntityGuid == PluginGuid))
					return;

				// False when the role XML equals the last known XML, so a change that only echoes
				// a local write causes no restart.
				if (!configurationLoader.TryApplyChanges(e))
					return;

				// The password lives in restricted configuration, not the role XML, so it is
				// reread on every accepted configuration change.
				LoadPasswordFromRestrictedConfig();

				var config = configurationLoader.Config;

				if (config.NeedsCertificateFetch())
					TryFetchAndStartWithCertificateFetch();
				else if (string.IsNullOrWhiteSpace(config.CertificatePem))
				{
					Log.Debug("CertificatePem is empty — waiting for user approval.");
				}
				else
				{
					// The old handler is disposed before verification, so if verification fails or
					// is pending, no handler runs with the previous settings.
					bwEventHandler?.Dispose();
					bwEventHandler = null;

					Log.Debug("Configuration changed " +
						$"Archiver={config.Archiver}, " +
						$"SignalingServer={config.SignalingServerAddress}");

					TryVerifyAndStart();
				}
			}
			catch (Exception ex)
			{
				Log.Debug($"EngineOnEntitiesInvalidated failed: {ex}");
			}
		}

		#region Restricted Configuration — password read + change handler

		/// <summary>
		/// Reads the plugin password from RestrictedConfiguration and stores
		/// it in the local field.
		/// </summary>
		private void LoadPasswordFromRestrictedConfig()
		{
			string password = BwLiveRestrictedConfiguration.ReadPassword(
				Engine.GetEntity(PluginGuid) as Genetec.Sdk.Entities.Role);
			// A null read keeps the previous password rather than clearing it.
			if (password != null)
			{
				signalingServerPassword = password;
				Log.Debug("Loaded signaling server password from RestrictedConfiguration.");
			}
		}

		/// <summary>
		/// Receives RestrictedConfigurationValueChanged and updates the
		/// local password field if it was our password key that changed.
		/// </summary>
		private Task<VoidResponse> OnRestrictedConfigurationValueChangedAsync(
			RestrictedConfigurationValueChanged request, RequestManagerContext context)
		{
			if (BwLiveRestrictedConfiguration.IsPasswordChangeNotification(request))
			{
				LoadPasswordFromRestrictedConfig();
				Log.Info("Signaling server password updated via RestrictedConfiguration.");
			}

			return Task.FromResult(new VoidResponse());
		}

		#endregion
	}
}
