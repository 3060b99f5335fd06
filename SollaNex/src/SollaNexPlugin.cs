/*
 * Runs the live-streaming role: OnPluginLoaded sets up logging and subscribes to entity
 * invalidations and restricted-configuration requests. OnPluginStart builds the configuration
 * loader and certificate handler, kills leftover connector processes, reads the password and
 * starts a background loop. That loop waits for a configuration, then on each pass reloads it and
 * probes the signaling server certificate. Once the certificate is verified, it waits for the
 * Archiver and Media Router and creates a BwEventHandler. After each pass it blocks on
 * probeRetrySignal, which EngineOnEntitiesInvalidated releases when an external change arrives
 * that is complete or needs the certificate fetched. Dispose cancels the loop and stops the handler.
 */
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using BwSDKHelper.Process;
using System.IO;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Workflows;
using SDKHelper;
using SollaNex.Properties;
using Telvonex.ApplicationTracking;
using SollaNex.Services;
using BwSDKHelper;
using BwSDKHelper.Certificates;
using BwSDKHelper.Config;
using BwSDKHelper.Logging;
using Telvonex.LoggerRegistryConfig;

namespace SollaNex
{
	/// <summary>
	/// Main plugin class for the BodyWorn Live plugin.
	/// </summary>
	[PluginPropertyAttribute(typeof (SollaNexPluginDescriptor))]
	public class SollaNexPlugin
		: Plugin
	{
		#region Fields

		/// <summary>
		/// Every state entry uses this one context, so all status messages of the plugin go through
		/// the same key.
		/// </summary>
		private const string PluginStateContext = "PluginState";
		/// <summary>
		/// Joined with the plugin assembly's folder in OnPluginStart, so the cleaner is given the
		/// full path of the connector next to the plugin.
		/// </summary>
		private const string ConnectorExeName = "bws-live-connector.exe";

		/// <summary>
		/// Upper bound of the wait between transient probe failures; the wait ends early if
		/// probeRetrySignal is released, and the log shows it as "retrying in 15 s".
		/// </summary>
		private static readonly TimeSpan ProbeRetryDelay = TimeSpan.FromSeconds(15);

		private Version pluginVersion;
		private CancellationTokenSource cancellationTokenSource;
		private BwEventHandler bwEventHandler;
		private PluginConfigurationLoader configurationLoader;
		private CertificateHandler certificateHandler;
		private IOrphanProcessCleaner orphanProcessCleaner;
		/// <summary>
		/// Kept between reads: LoadPasswordFromRestrictedConfig only overwrites it with a non-null
		/// value, so a failed or empty read keeps the previous password.
		/// </summary>
		private string signalingServerPassword;
		/// <summary>
		/// Starts unsignaled with a maximum count of 1, so several configuration changes before a
		/// wait collapse into a single wake-up; the same signal ends both the idle wait in the loop
		/// and the retry delay in ProbeWithRetryAsync.
		/// </summary>
		private readonly SemaphoreSlim probeRetrySignal = new SemaphoreSlim(0, 1);
		/// <summary>
		/// The same instance is handed to every BwEventHandler created, so its data outlives
		/// restarts of the handler.
		/// </summary>
		private readonly StreamUsageStatistics streamUsageStatistics = new StreamUsageStatistics();

		#endregion

		#region Plugin events overrides

		/// <summary>
		/// This method is called after constructor once singletons are initialized.
		/// </summary>
		protected override void OnPluginLoaded()
		{
			// Exceptions are tracked and swallowed, so a failure skips the remaining setup steps
			// without stopping the plugin from loading.
			try
			{
				Tracker.Init("BWL", true);
				Log.Init(new BwLiveLogger(false));
				AssemblyResolver.Register();

				this.pluginVersion = Assembly.GetExecutingAssembly().GetName().Version;
				Log.Debug(string.Format("Load BwLive plugin version: {0}", pluginVersion));

				// Warning state until OnPluginStart replaces it with the waiting message.
				this.ModifyPluginState(new PluginStateEntry(PluginStateContext, Resources.PluginStartingText) { IsWarning = true });

				// Removed again in Dispose; the handler ignores events until OnPluginStart has
				// created the configuration loader.
				this.Engine.EntitiesInvalidated += EngineOnEntitiesInvalidated;

				// Password changes arrive through this request rather than through the role
				// configuration, so they are handled separately from EngineOnEntitiesInvalidated.
				this.Engine.RequestManager.AddAsyncRequestHandler<RestrictedConfigurationValueChanged, VoidResponse>(
					OnRestrictedConfigurationValueChangedAsync);
			}
			catch (Exception ex)
			{
				Tracker.Instance.TrackException(ex, "OnPluginLoaded BodyWornLive Failed");
			}
		}

		/// <summary>
		/// This method is called when the plugin's task is started.
		/// </summary>
		protected override void OnPluginStart()
		{
			try
			{
				Log.Debug("SollaNex OnPluginStart");

				// A fresh token source per start; Dispose cancels it, which ends the background
				// loop through OperationCanceledException.
				this.cancellationTokenSource = new CancellationTokenSource();
				this.ModifyPluginState(new PluginStateEntry(PluginStateContext, Resources.WaitingForServerText) { IsWarning = true });
				this.configurationLoader = new PluginConfigurationLoader(
					this.Engine,
					this.PluginGuid);
				this.certificateHandler = new CertificateHandler(
					this.Engine,
					this.PluginGuid,
					new SignalingServer.SignalingServerProber());

				string connectorFullPath = Path.Combine(
					Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
					ConnectorExeName);
				this.orphanProcessCleaner = new OrphanProcessCleaner(connectorFullPath);

				// Done before any handler exists, so only connectors left from an earlier run are
				// removed.
				int killed = this.orphanProcessCleaner.KillOrphanedProcesses();
				if (killed > 0)
				{
					Log.Debug(string.Format(
						"Killed {0} orphaned bws-live-connector process(es).", killed));
				}

				// Read before the loop starts so the first certificate probe already has the
				// password.
				this.LoadPasswordFromRestrictedConfig();
				// Not awaited: OnPluginStart returns at once and the loop runs on its own,
				// reporting its failures through the tracker.
				this.StartEventHandlerWhenReadyAsync(this.cancellationTokenSource.Token);
			}
			catch (Exception ex)
			{
				// The exception message is formatted into the failure text and shown as an error
				// state.
				this.ModifyPluginState(new PluginStateEntry(PluginStateContext, string.Format(
					CultureInfo.CurrentCulture,
					Resources.PluginFailedToStartText,
					ex.Message)) { IsError = true });
				Tracker.Instance.TrackException(ex, "SollaNex OnPluginStart Failed");
			}
		}

		/// <summary>
		/// This method is triggered when the plugin receives a query from a client.
		/// </summary>
		protected override void OnQueryReceived(ReportQueryReceivedEventArgs args)
		{
		}

		/// <inheritdoc />
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Engine.EntitiesInvalidated -= this.EngineOnEntitiesInvalidated;
				this.Engine.RequestManager.RemoveAsyncRequestHandler<RestrictedConfigurationValueChanged, VoidResponse>(
					this.OnRestrictedConfigurationValueChangedAsync);

				if (this.cancellationTokenSource != null)
				{
					// Cancelling before disposing lets the pending waits in the loop observe
					// cancellation and end the loop.
					this.cancellationTokenSource.Cancel();
					this.cancellationTokenSource.Dispose();
					this.cancellationTokenSource = null;
				}

				BwEventHandler handler = Interlocked.Exchange(ref this.bwEventHandler, null);
				if (handler != null)
				{
					handler.Stop();
					handler.Dispose();
				}

				// Disposed last, after cancellation has been requested for the waits that use it.
				this.probeRetrySignal.Dispose();
			}
		}

		#endregion

		private async Task StartEventHandlerWhenReadyAsync(CancellationToken ct)
		{
			try
			{
				// Only the initial message depends on this; the loader's Config is still the
				// default from its constructor until a load succeeds.
				if (this.configurationLoader.Config.Archiver == Guid.Empty)
				{
					Log.Debug("Waiting for configuration.");
					this.ReportWaitingState(Resources.WaitingForConfigurationText, true);
				}

				// Both delegates go through the loader, so every poll sees the Config that the
				// latest successful TryLoad committed.
				ConfigurationWaiter configurationWaiter = new ConfigurationWaiter(
					() => this.configurationLoader.Config,
					() => this.configurationLoader.TryLoad());

				// False only when cancelled, in which case the loop is skipped.
				if (await configurationWaiter.WaitForConfigurationAsync(ct))
				{
					// One pass per wake-up: after a start, an error or a pending approval, the
					// loop idles at the semaphore until a configuration change releases it.
					while (!ct.IsCancellationRequested)
					{
						// A wake-up released before this pass, such as the change that completed
						// the configuration, is taken here: the pass reads that change itself.
						this.probeRetrySignal.Wait(0);
						this.configurationLoader.TryLoad();
						await this.EnsureCertificateAndStartAsync(ct);
						// Throws OperationCanceledException on cancellation, which ends the loop
						// through the catch below.
						await this.probeRetrySignal.WaitAsync(ct);
					}
				}
			}
			catch (OperationCanceledException)
			{
				Log.Debug("StartEventHandlerWhenReadyAsync cancelled.");
			}
			catch (Exception ex)
			{
				Tracker.Instance.TrackException(ex, "StartEventHandlerWhenReadyAsync Failed");
			}
		}

		private async Task StartBwEventHandlerAsync(CancellationToken ct)
		{
			RoleReadinessWaiter rolesWaiter = new RoleReadinessWaiter(
				this.Engine,
				() => this.configurationLoader.Config);

			// The waiting state is reported only when the roles are not ready at the first check.
			if (!rolesWaiter.AreRolesReady())
			{
				Log.Debug(string.Format(
					"Waiting for Archiver {0} and Media Router.",
					this.configurationLoader.Config.Archiver));
				this.ReportWaitingState(Resources.WaitingForRolesText, true);
			}

			// False only on cancellation; otherwise the wait has no time limit.
			if (!await rolesWaiter.WaitForRolesAsync(ct))
			{
				return;
			}

			// Reloaded because the configuration may have changed while the roles were being
			// awaited.
			this.configurationLoader.TryLoad();
			BwLiveConfig config = this.configurationLoader.Config;

			Log.Info("Starting BwEventHandler.");

			// Only one handler may exist, so any earlier one is stopped and disposed before its
			// replacement is built. The field is taken atomically, as the engine thread may drop
			// the handler at the same time; each handler is disposed by one thread only.
			BwEventHandler previous = Interlocked.Exchange(ref this.bwEventHandler, null);
			if (previous != null)
			{
				Log.Error(
					"StartBwEventHandlerAsync: previous BwEventHandler still running - disposing it.");
				previous.Stop();
				previous.Dispose();
			}

			// Evaluates to 0 when the cleaner was never created.
			int killed = this.orphanProcessCleaner?.KillOrphanedProcesses() ?? 0;
			if (killed > 0)
			{
				Log.Error(
					$"StartBwEventHandlerAsync: killed {killed} " +
					"orphaned bws-live-connector process(es).");
			}

			// The handler receives a snapshot of config and the current password; the error
			// callback shows the message as an error and drops whatever handler the field holds at
			// that moment.
			this.bwEventHandler = new BwEventHandler(
				this.Engine,
				config,
				this.signalingServerPassword,
				this.streamUsageStatistics,
				errorMessage =>
					{
						this.ModifyPluginState(new PluginStateEntry(PluginStateContext, errorMessage) { IsError = true });
						Interlocked.Exchange(ref this.bwEventHandler, null)?.Dispose();
					},
				this.ReportSignalingServerStatus);

			// Set as soon as the handler is built; later Connected and Reconnecting reports update
			// it.
			this.ModifyPluginState(new PluginStateEntry(PluginStateContext, Resources.PluginStartedText));
		}

		private void ReportSignalingServerStatus(SignalingServerStatus status)
		{
			try
			{
				// Only Connected and Reconnecting change the state; any other status is ignored.
				switch (status)
				{
					case SignalingServerStatus.Connected:
						this.ModifyPluginState(new PluginStateEntry(
							PluginStateContext,
							Resources.PluginStartedText));
						break;
					case SignalingServerStatus.Reconnecting:
						this.ModifyPluginState(new PluginStateEntry(
							PluginStateContext,
							Resources.LostConnectionReconnectingText) { IsWarning = true });
						break;
				}
			}
			catch (Exception ex)
			{
				Tracker.Instance.TrackException(ex, "ReportSignalingServerStatus Failed");
			}
		}

		private void ReportWaitingState(string message, bool isWarning)
		{
			this.ModifyPluginState(new PluginStateEntry(PluginStateContext, message) { IsWarning = isWarning });
		}

		private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
		{
			try
			{
				// Changes made by this application itself are ignored here.
				if (e.IsLocalUpdate)
				{
					return;
				}

				// The event can arrive before OnPluginStart has created the loader.
				if (this.configurationLoader == null)
				{
					return;
				}

				if (!e.Entities.Any(x => x.EntityGuid == this.PluginGuid))
				{
					return;
				}

				// False when the notification brings no new configuration XML, so unchanged or
				// self-written configurations do not wake the loop.
				if (!this.configurationLoader.TryApplyChanges(e))
				{
					return;
				}

				// Re-read on every applied change so the next probe uses the newest password.
				this.LoadPasswordFromRestrictedConfig();

				BwLiveConfig config = this.configurationLoader.Config;

				// While a certificate is pending and none is trusted yet, re-probing would only
				// fetch it again; the loop stays idle until CertificatePem is filled in.
				if (string.IsNullOrWhiteSpace(config.CertificatePem)
					&& !string.IsNullOrWhiteSpace(config.PendingCertificatePem))
				{
					Log.Debug("Certificate still pending user approval — not re-probing.");
					return;
				}

				// The running handler is dropped on every applied change, even one that leaves the
				// configuration incomplete. It is taken atomically, as the loop may replace it at the
				// same time.
				Interlocked.Exchange(ref this.bwEventHandler, null)?.Dispose();

				Log.Debug($"Configuration changed " +
				                $"Archiver={config.Archiver}, " +
				                $"SignalingServer={config.SignalingServerAddress}");

				// A configuration wakes the loop when it is complete or has all it needs to fetch
				// the certificate; any other incomplete one waits for a further change.
				if (!config.IsFullyConfigured() && !config.NeedsCertificateFetch())
				{
					Log.Debug("Configuration incomplete - not signalling worker.");
					this.ReportWaitingState(Resources.WaitingForConfigurationText, true);
					return;
				}

				// Releasing at count 1 would exceed the maximum and throw, so a release is made
				// only when no wake-up is pending.
				if (this.probeRetrySignal.CurrentCount == 0)
				{
					this.probeRetrySignal.Release();
				}
			}
			catch (Exception ex)
			{
				Tracker.Instance.TrackException(ex, "EngineOnEntitiesInvalidated Failed");
			}
		}

		private void LoadPasswordFromRestrictedConfig()
		{
			string rcValue = BwLiveRestrictedConfiguration.ReadPassword(
				this.Engine.GetEntity(this.PluginGuid) as Role);

			// A null read keeps the cached password.
			if (rcValue != null)
			{
				this.signalingServerPassword = rcValue;
				Log.Debug("Loaded signaling server password from RestrictedConfiguration.");
			}
		}

		private Task<VoidResponse> OnRestrictedConfigurationValueChangedAsync(
			RestrictedConfigurationValueChanged request,
			RequestManagerContext context)
		{
			try
			{
				// Other restricted values are ignored; a new password is used by the next probe
				// and the next BwEventHandler created.
				if (BwLiveRestrictedConfiguration.IsPasswordChangeNotification(request))
				{
					this.LoadPasswordFromRestrictedConfig();
					Log.Info("Signaling server password updated via RestrictedConfiguration.");
				}
			}
			catch (Exception ex)
			{
				Tracker.Instance.TrackException(ex, "OnRestrictedConfigurationValueChangedAsync Failed");
			}

			// A completed response is returned in every case, including after a tracked exception.
			return Task.FromResult(new VoidResponse());
		}

		private async Task EnsureCertificateAndStartAsync(CancellationToken ct)
		{
			try
			{
				this.ModifyPluginState(new PluginStateEntry(PluginStateContext, Resources.ConnectingToSignalingServerText) { IsWarning = true });

				// Returns only a non-retryable result; transient failures are retried inside.
				var probeResult = await this.ProbeWithRetryAsync(ct);

				// The probe may have written a pending certificate into the role; syncing records
				// that XML as already known, so TryApplyChanges does not treat the plugin's own
				// write as an external change and re-probe.
				this.configurationLoader.TryLoad();
				this.configurationLoader.SyncLastKnownConfig();

				// A non-retryable error is shown and the pass ends; the loop then waits for the
				// next configuration change.
				if (probeResult.ErrorMessage != null)
				{
					Log.Error(probeResult.ErrorMessage);
					this.ModifyPluginState(new PluginStateEntry(PluginStateContext, probeResult.ErrorMessage) { IsError = true });
					return;
				}

				// The certificate was stored as pending, so streaming does not start until it is
				// approved.
				if (probeResult.IsWaitingForApproval)
				{
					this.ReportWaitingState(Resources.CertificateFetchedApproveToContinueText, true);
					return;
				}

				// Avoids starting the handler when cancellation arrived during the probe.
				ct.ThrowIfCancellationRequested();
				await this.StartBwEventHandlerAsync(ct);
			}
			catch (OperationCanceledException)
			{
				Log.Debug("Certificate probe cancelled.");
			}
			catch (Exception ex)
			{
				this.ModifyPluginState(new PluginStateEntry(
					PluginStateContext,
					string.Format(
						CultureInfo.CurrentCulture,
						Resources.CertificateProbeFailedText,
						ex.Message)) { IsError = true });
				Tracker.Instance.TrackException(ex, "Certificate Probe Failed");
			}
		}

		private async Task<SignalingServer.CertificateResult> ProbeWithRetryAsync(CancellationToken ct)
		{
			while (true)
			{
				ct.ThrowIfCancellationRequested();

				// The cached password is read on every attempt, so a password change takes effect
				// on the next retry.
				var probe = await this.certificateHandler.ProbeAndApplyAsync(this.signalingServerPassword, ct);
				if (!probe.IsRetryable)
				{
					return probe;
				}

				Log.Info("Probe failed with a transient error (" + probe.ErrorMessage + ") " +
				         $"retrying in {ProbeRetryDelay.TotalSeconds:F0} s.");
				this.ModifyPluginState(new PluginStateEntry(PluginStateContext, Resources.NoContactWithSignalingServerText) { IsWarning = true });
				// Returns after 15 s or when a configuration change releases the signal; either
				// way the loop probes again, and a release taken here is not seen again by the
				// loop's idle wait.
				await this.probeRetrySignal.WaitAsync(ProbeRetryDelay, ct);
			}
		}
	}
}
