/*
 * Polls every 3 s until both the Archiver named in the configuration and the Media Router role
 * found by type are ready. The configuration is read through a delegate on every check, so a
 * changed Archiver GUID is used on the next poll. Exceptions during a check count as not ready.
 * The wait returns true with the elapsed time logged, and false when cancelled; otherwise it has
 * no time limit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper;

namespace SollaNex
{
	/// <summary>
	/// Waits until the Archiver and the Media Router are both ready.
	/// </summary>
	internal class RoleReadinessWaiter
	{
		/// <summary>
		/// 3000 ms between checks.
		/// </summary>
		private const int PollIntervalMs = 3000;

		private readonly IEngine engine;
		private readonly Func<BwLiveConfig> getConfig;

		/// <summary>
		/// Initializes a new instance of the <see cref="RoleReadinessWaiter"/> class.
		/// </summary>
		/// <param name="engine">Genetec SDK engine instance.</param>
		/// <param name="getConfig">Function that returns the current configuration snapshot.</param>
		public RoleReadinessWaiter(
			IEngine engine,
			Func<BwLiveConfig> getConfig)
		{
			this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
			this.getConfig = getConfig ?? throw new ArgumentNullException(nameof(getConfig));
		}

		/// <summary>
		/// Determines whether both required roles are currently ready.
		/// </summary>
		public bool AreRolesReady()
		{
			try
			{
				// The Archiver GUID is taken from the current configuration on each call.
				var archiverRole = this.engine.GetEntity(this.getConfig().Archiver) as ArchiverRole;
				var mediaRouterRole = RoleHelper.FindRoleByType(this.engine, RoleType.MediaRouter);

				return RoleHelper.IsRoleReady(archiverRole)
					&& RoleHelper.IsRoleReady(mediaRouterRole);
			}
			catch (Exception ex)
			{
				// Exceptions count as not ready, so the wait keeps polling.
				Log.Error($"Role readiness check failed: {ex}");
				return false;
			}
		}

		/// <summary>
		/// Waits until both roles are ready. Returns immediately if they already are.
		/// </summary>
		public async Task<bool> WaitForRolesAsync(CancellationToken ct)
		{
			// Measures the whole wait only for the log message.
			var sw = Stopwatch.StartNew();
			try
			{
				while (!this.AreRolesReady())
				{
					// Cancellation throws here and is turned into a false result below.
					await Task.Delay(PollIntervalMs, ct);
				}

				Log.Info($"Archiver and Media Router are online " +
					$"(waited {sw.Elapsed.TotalSeconds:F0}s).");
				return true;
			}
			catch (OperationCanceledException)
			{
				Log.Debug("WaitForRolesAsync cancelled.");
				return false;
			}
		}
	}
}
