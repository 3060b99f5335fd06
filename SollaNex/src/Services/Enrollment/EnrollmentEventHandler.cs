/*
 * Listens to the engine's enrollment status events and, for units at the plugin's loopback address
 * with an Added result, configures the new unit and then moves its camera into the monitoring
 * area. Subscribe must run before any event is handled, and Dispose detaches the handler and
 * clears the manager reference so that a second call does nothing. Other addresses, and results
 * such as NoAgentRunning or AlreadyExists, are only logged or ignored. Configuration is awaited
 * first, so the area move happens only after ConfigureNewUnitAsync completes without throwing.
 */
using System;
using System.Threading.Tasks;

using Genetec.Sdk;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Workflows;

using Telvonex.LoggerRegistryConfig;

using BwSDKHelper;

using SollaNex.Services.Areas;
using SollaNex.Services.Configuration;

namespace SollaNex.Services.Enrollment
{
	public sealed class EnrollmentEventHandler : IEnrollmentEventHandler, IDisposable
	{
		private readonly IEngine engine;
		private readonly IVideoUnitConfigurator configurator;
		private readonly IAreaManager areaManager;
		/// <summary>
		/// Kept so that Dispose unsubscribes from the same manager instance it subscribed to.
		/// </summary>
		private Genetec.Sdk.Workflows.VideoUnitManager videoUnitManager;

		public EnrollmentEventHandler(IEngine engine, IVideoUnitConfigurator configurator, IAreaManager areaManager)
		{
			this.engine = engine;
			this.configurator = configurator;
			this.areaManager = areaManager;
		}

		public void Subscribe()
		{
			this.videoUnitManager = this.engine.VideoUnitManager;
			this.videoUnitManager.EnrollmentStatusChanged += this.OnEnrollmentStatusChanged;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private static bool IsBodyWornUnit(string address) => string.Equals(address, EnrollmentRequestBuilder.UnitAddress, StringComparison.OrdinalIgnoreCase);
		private void Dispose(bool disposing)
		{
			if (!disposing || this.videoUnitManager == null)
			{
				return;
			}

			try
			{
				this.videoUnitManager.EnrollmentStatusChanged -= this.OnEnrollmentStatusChanged;
			}
			catch (Exception e)
			{
				Log.Debug($"Unsubscribing EnrollmentStatusChanged failed: {e.Message}");
			}
			finally
			{
				// Cleared even when unsubscribing throws, so a later Dispose returns early.
				this.videoUnitManager = null;
			}
		}

		// Fire-and-forget; the async handler catches and tracks its own exceptions.
		private void OnEnrollmentStatusChanged(object sender, UnitEnrolledEventArgs e)
			=> this.HandleEnrollmentStatusChangedAsync(e);

		private async Task HandleEnrollmentStatusChangedAsync(UnitEnrolledEventArgs e)
		{
			try
			{
				if (!IsBodyWornUnit(e.Address))
				{
					Log.Debug($"Ignoring enrollment status for other unit: address {e.Address} " +
						$"port {e.Port} Result={e.EnrollmentResult}");
					return;
				}

				Log.Debug($"Enrollment status changed: address {e.Address} port {e.Port} " +
					$"Unit={e.Unit} Result={e.EnrollmentResult}");

				if (e.EnrollmentResult == EnrollmentResult.NoAgentRunning)
				{
					Log.Debug($"NoAgentRunning return");
					return;
				}

				if (e.EnrollmentResult == EnrollmentResult.AlreadyExists) 
				{
					Log.Info($"Added unit already seems to exist in the system " +
						$"(address {e.Address} identityPort {e.Port}).");
					return;
				}

				if (e.EnrollmentResult != EnrollmentResult.Added)
				{
					return;
				}

				var videoUnit = this.engine.GetEntity<Genetec.Sdk.Entities.VideoUnit>(e.Unit);
				if (videoUnit == null)
				{
					Log.Debug($"VideoUnit entity not yet available for {e.Unit}.");
					return;
				}

				// A null username becomes empty, so Parse returns null and the event is ignored.
				string usernameRaw = videoUnit.Username ?? string.Empty;
				var unitUser = Models.UnitUser.Parse(usernameRaw);
				if (unitUser == null)
				{
					Log.Debug($"Ignoring Added event - could not parse username '{usernameRaw}'.");
					return;
				}

				// A wearer name "Ann" gives "Ann_LIVE", and a short-form username with no name
				// gives "_LIVE".
				string displayName = unitUser.WearerName + Globals.LiveSuffix;
				Log.Debug($"[{displayName}] Resolved wearerName for key '{unitUser.EnrollmentKey}'");

				await this.configurator.ConfigureNewUnitAsync(videoUnit, unitUser);

				// Do not move the VideoUnit - only camera.
				await this.areaManager.MoveToAreaAsync(videoUnit.Guid, unitUser.EnrollmentKey, displayName);
			}
			catch (Exception ex)
			{
				// The event handler discards the returned task, so exceptions must be caught here
				// or they would go unobserved.
				Tracker.Instance.TrackException(ex, "OnEnrollmentStatusChanged Failed", null, null);
			}
		}
	}
}
