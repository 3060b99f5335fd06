/*
 * Polls every 3 s until the configuration has a non-empty Archiver GUID, asking the supplied
 * delegate to reload before each check. It returns true as soon as that holds, at once if it
 * already does, and false when cancelled. Exceptions during a check count as not present, so
 * polling goes on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BwSDKHelper.Config;
using Telvonex.LoggerRegistryConfig;

namespace SollaNex
{
	/// <summary>
	/// Waits until the plugin has a usable connection configuration.
	/// </summary>
	internal class ConfigurationWaiter
	{
		/// <summary>
		/// 3000 ms between checks, so a configuration saved 7 s after start is seen on the third
		/// check.
		/// </summary>
		private const int PollIntervalMs = 3000;

		private readonly Func<BwLiveConfig> getConfig;
		private readonly Func<bool> tryReloadConfig;

		/// <summary>
		/// Initializes a new instance of the <see cref="ConfigurationWaiter"/> class.
		/// </summary>
		/// <param name="getConfig">Function that returns the current configuration snapshot.</param>
		/// <param name="tryReloadConfig">Function that attempts to reload configuration. Returns true when reload succeeded.</param>
		public ConfigurationWaiter(
			Func<BwLiveConfig> getConfig,
			Func<bool> tryReloadConfig)
		{
			this.getConfig = getConfig ?? throw new ArgumentNullException(nameof(getConfig));
			this.tryReloadConfig = tryReloadConfig ?? throw new ArgumentNullException(nameof(tryReloadConfig));
		}

		/// <summary>
		/// Determines whether configuration is present and usable.
		/// </summary>
		public bool IsConfigurationPresent()
		{
			try
			{
				// The result is ignored; if the reload fails, the last committed snapshot decides.
				this.tryReloadConfig();
				var config = this.getConfig();
				// Only the Archiver is tested here; the loader commits only configurations whose
				// connection settings are complete.
				return config.Archiver != Guid.Empty;
			}
			catch (Exception ex)
			{
				Log.Error($"Configuration check failed: {ex}");
				return false;
			}
		}

		/// <summary>
		/// Waits until configuration is available. Returns immediately if it already is.
		/// </summary>
		public async Task<bool> WaitForConfigurationAsync(CancellationToken ct)
		{
			try
			{
				while (!this.IsConfigurationPresent())
				{
					// Cancellation throws here and is turned into a false result below.
					await Task.Delay(PollIntervalMs, ct);
				}

				return true;
			}
			catch (OperationCanceledException)
			{
				Log.Debug("WaitForConfigurationAsync cancelled.");
				return false;
			}
		}
	}
}
