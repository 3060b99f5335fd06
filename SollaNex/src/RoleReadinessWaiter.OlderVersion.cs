using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;

namespace SollaNex
{
	/// <summary>
	/// Polls the Archiver and Media Router roles until they report Ready.
	/// Loads config if needed, retries on any failure, and respects cancellation.
	/// Plugin is the sole consumer of the result.
	/// </summary>
	internal class RoleReadinessWaiter
	{
		private const string MediaRouterRoleName = "Media Router";
		private const int PollIntervalMs = 3000;

		private readonly IEngine engine;
		private readonly Func<BwLiveConfig> getConfig;
		private readonly Func<bool> tryReloadConfig;
		private readonly Action<string, bool> reportState;

		public RoleReadinessWaiter(
			IEngine engine,
			Func<BwLiveConfig> getConfig,
			Func<bool> tryReloadConfig,
			Action<string, bool> reportState)
		{
			this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
			this.getConfig = getConfig ?? throw new ArgumentNullException(nameof(getConfig));
			this.tryReloadConfig = tryReloadConfig ?? throw new ArgumentNullException(nameof(tryReloadConfig));
			this.reportState = reportState ?? throw new ArgumentNullException(nameof(reportState));
		}

		/// <summary>
		/// Blocks until the Archiver and Media Router roles are both ready,
		/// or <paramref name="ct"/> is cancelled.
		/// <returns>
		/// <c>true</c> if both roles became ready before cancellation; <c>false</c> on cancellation.
		/// </returns>
		/// </summary>
		public async Task<bool> WaitUntilReadyAsync(CancellationToken ct)
		{
			var sw = Stopwatch.StartNew();
			bool archiverLoggedOnce = false;

			try
			{
				while (!ct.IsCancellationRequested)
				{
					try
					{
						// Guard against Server having not written or serialised config to memory yet
						var config = getConfig();
						// An empty Archiver GUID means the configuration has not been loaded or
						// set yet; the loop reloads and waits rather than looking up an empty
						// entity.
						if (config.Archiver == Guid.Empty)
						{
							if (!tryReloadConfig())
							{
								LogConfigWaiting(sw);
								await Task.Delay(PollIntervalMs, ct);
								continue;
							}

							config = getConfig();
							if (config.Archiver == Guid.Empty)
							{
								LogConfigWaiting(sw);
								await Task.Delay(PollIntervalMs, ct);
								continue;
							}

							Log.Debug($"Archiver GUID resolved to " +
							          $"{config.Archiver} after config reload.");
						}

						if (!archiverLoggedOnce)
						{
							Log.Debug($"Waiting for Archiver {config.Archiver} to be ready...");
							archiverLoggedOnce = true;
						}

						var archiverRole = engine.GetEntity(config.Archiver) as ArchiverRole;
						bool archiverReady = RoleHelper.IsRoleReady(archiverRole);
						// Both roles must be ready in the same poll; either one missing restarts
						// the wait after the poll interval.
						bool mediaRouterReady = RoleHelper.IsRoleReady(
							RoleHelper.FindRoleByType(engine, RoleType.MediaRouter));

						if (archiverReady && mediaRouterReady)
						{
							Log.Info($"Archiver '{archiverRole?.Name}' and " +
							         $"Media Router are online " +
							         $"(waited {sw.Elapsed.TotalSeconds:F0}s).");
							return true;
						}

						reportState("Waiting for Archiver and Media Router roles to come online", false);
						Log.Debug($"Waiting for roles -- " +
						          $"(waited {sw.Elapsed.TotalSeconds:F0}s), " +
						          $"retrying in {PollIntervalMs}ms...");
					}
					catch (Exception ex)
					{
						Log.Debug($"Readiness check failed: {ex}");
					}

					await Task.Delay(PollIntervalMs, ct);
				}

				Log.Debug("Wait cancelled.");
			}
			catch (OperationCanceledException)
			{
				Log.Debug("WaitUntilReadyAsync cancelled.");
			}
			catch (Exception ex)
			{
				Log.Error($"WaitUntilReadyAsync failed: {ex}");
			}

			return false;
		}

		private void LogConfigWaiting(Stopwatch sw)
		{
			// Logs only in the first poll interval of each 30 seconds, e.g. at 31 s (31000 % 30000
			// = 1000 < 3000) but not at 34 s, so a 3 s poll logs about every tenth time.
			if (sw.ElapsedMilliseconds % 30000 < PollIntervalMs)
			{
				var config = getConfig();
				string reason = config.GetValidationError() ?? "Archiver GUID is not configured yet";

				Log.Debug($"{reason}, " +
				          $"retrying in {PollIntervalMs}ms...");

				reportState("Waiting for configuration - please configure the plugin in Config Tool", true);
			}
		}
	}
}
