/*
 * Keeps the current BwLiveConfig parsed from the plugin role's SpecificConfiguration, together
 * with the raw XML it came from. TryLoad commits only configurations with complete connection
 * settings. TryApplyChanges commits any XML that differs from the last one seen.
 * SyncLastKnownConfig records XML the plugin wrote itself, so that write is not later applied as
 * an external change. syncLock keeps Config and the recorded XML updated together.
 */
using System;
using System.Linq;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Telvonex.LoggerRegistryConfig;

namespace SollaNex
{
	internal class PluginConfigurationLoader
	{
		private readonly IEngine engine;
		private readonly Guid pluginGuid;

		/// <summary>
		/// Null until the first commit; while null, any non-empty XML counts as changed.
		/// </summary>
		private string lastKnownConfigXml;
		private readonly object syncLock = new object();

		public PluginConfigurationLoader(IEngine engine, Guid pluginGuid)
		{
			this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
			this.pluginGuid = pluginGuid;
			// Default configuration until TryLoad or TryApplyChanges commits a parsed one.
			this.Config = BwLiveConfig.GetDefaultConfig();
		}

		public BwLiveConfig Config { get; set; }

		/// <summary>
		/// Initial load. Validates before committing — returns false without touching
		/// Config or lastKnownConfigXml if the configuration is incomplete or unparseable.
		/// The caller should retry until this returns true.
		/// </summary>
		public bool TryLoad()
		{
			try
			{
				var role = this.engine.GetEntity(this.pluginGuid) as Role;
				if (role == null)
				{
					return false;
				}

				if (string.IsNullOrWhiteSpace(role.SpecificConfiguration))
				{
					return false;
				}

				// A parse failure throws and is caught below, leaving Config unchanged.
				var candidate = SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);

				// Incomplete connection settings keep the previous Config and recorded XML.
				if (candidate.GetValidationError() != null)
				{
					Log.Debug($"Configuration present but incomplete: {candidate.GetValidationError()}");
					return false;
				}

				lock (this.syncLock)
				{
					this.Config = candidate;
					this.lastKnownConfigXml = role.SpecificConfiguration;
				}

				Log.Debug($"Configuration loaded Archiver={this.Config.Archiver}, " +
				          $"SignalingServer={this.Config.SignalingServerAddress}");
				return true;
			}
			catch (Exception ex)
			{
				// Every exception becomes false, so callers can keep polling.
				Log.Error("TryLoad failed: " + ex.Message + " stack trace " + ex.StackTrace);
				Tracker.Instance.TrackError("Plugin Configuration Load Failed");
				return false;
			}
		}

		/// <summary>
		/// Syncs <c>lastKnownConfigXml</c> from the role after the plugin itself writes to it.
		/// Must be called after any internal write.
		/// </summary>
		public void SyncLastKnownConfig()
		{
			var role = this.engine.GetEntity(this.pluginGuid) as Role;
			// Empty or missing configuration leaves the recorded XML as it was.
			if (role != null && !string.IsNullOrWhiteSpace(role.SpecificConfiguration))
			{
				lock (this.syncLock)
				{
					this.lastKnownConfigXml = role.SpecificConfiguration;
				}

				Log.Debug("Synced lastKnownConfigXml after local write.");
			}
		}

		/// <summary>
		/// Applies external configuration changes reported by an entities-invalidated notification.
		/// </summary>
		public bool TryApplyChanges(EntitiesInvalidatedEventArgs e)
		{
			// Same filters as the plugin's event handler, so the method stays correct when called
			// alone.
			if (e.IsLocalUpdate)
			{
				return false;
			}

			if (!e.Entities.Any(x => x.EntityGuid == this.pluginGuid))
			{
				return false;
			}

			var role = this.engine.GetEntity(this.pluginGuid) as Role;
			if (string.IsNullOrWhiteSpace(role?.SpecificConfiguration))
			{
				Log.Debug("No configuration on role — skipping");
				return false;
			}

			lock (this.syncLock)
			{
				// After the plugin writes a pending certificate and syncs, a notification carrying
				// that same XML returns false here and causes no re-probe.
				if (this.lastKnownConfigXml != null && role.SpecificConfiguration == this.lastKnownConfigXml)
				{
					Log.Debug("Raw XML unchanged - skipping");
					return false;
				}

				// Unlike TryLoad, nothing is validated before committing, so an incomplete
				// configuration replaces Config; parse exceptions reach the caller.
				this.Config = SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);
				this.lastKnownConfigXml = role.SpecificConfiguration;
			}

			// Only logged; the method still returns true, and the caller checks completeness
			// itself.
			if (!this.Config.IsFullyConfigured())
			{
				Log.Debug($"PluginConfigurationLoader: configuration incomplete after change: {this.Config.GetValidationError()}");
			}

			Log.Debug($"Configuration changed " +
			          $"Archiver={this.Config.Archiver}, " +
			          $"SignalingServer={this.Config.SignalingServerAddress}");

			return true;
		}
	}
}
