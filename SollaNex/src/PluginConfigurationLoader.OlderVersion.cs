using System;
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities.Utilities;

namespace SollaNex
{
	/// <summary>
	/// Loads plugin configuration from the Entity Configuration (public)
	/// and serves it to the rest of the plugin.
	/// <para>
	/// <b>Does NOT access Restricted Configuration.</b> Passwords, tokens,
	/// and other secrets are loaded separately in <see cref="SollaNexPlugin"/>.
	/// </para>
	/// </summary>
	internal class PluginConfigurationLoader
	{
		private readonly IEngine engine;
		private readonly Guid pluginGuid;

		// Tracks the last raw XML that was successfully deserialized and assigned to Config.
		// This is compared directly against Role.SpecificConfiguration — no need for a
		// separate string in BwLiveConfig. Null means no config has been loaded yet.
		private string lastKnownConfigXml;

		private readonly object syncLock = new object();

		public PluginConfigurationLoader(IEngine engine, Guid pluginGuid)
		{
			this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
			this.pluginGuid = pluginGuid;
			Config = BwLiveConfig.GetDefaultConfig();
		}

		public BwLiveConfig Config { get; set; }

		/// <summary>
		/// Loads the configuration from the Role if it exists and is valid.
		/// Updates the current configuration only when the configuration is loaded and valid.
		/// Called at startup — always loads unconditionally.
		/// </summary>
		/// <returns><c>true</c> if a valid configuration was loaded; <c>false</c> if the configuration is missing or incomplete.</returns>
		public bool TryLoad()
		{
			// A missing role or empty XML returns false and leaves Config and lastKnownConfigXml
			// unchanged.
			var role = engine.GetEntity(pluginGuid) as Genetec.Sdk.Entities.Role;
			if (role == null)
				return false;

			if (string.IsNullOrWhiteSpace(role.SpecificConfiguration))
				return false;

			var loadedConfig = SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);

			// Reject configurations with empty required fields (e.g. old config without new properties)
			var validationError = loadedConfig.GetValidationError();
			// An incomplete configuration is not recorded as known, so a later invalidation
			// carrying the same XML is still treated as a change.
			if (validationError != null)
			{
				Log.Debug($"Configuration present but incomplete: {validationError}");
				return false;
			}

			// Always record the current role XML so EntitiesInvalidated echoes of this write are recognised as local updates.
			lock (syncLock)
			{
				Config = loadedConfig;
				lastKnownConfigXml = role.SpecificConfiguration;
			}

			Log.Debug($"Configuration loaded " +
			          $"Archiver={Config.Archiver}, " +
			          $"SignalingServer={Config.SignalingServerAddress}");

			return true;
		}

		/// <summary>
		/// Reads the current <see cref="Role.SpecificConfiguration"/> XML from the engine
		/// and stores it as <see cref="lastKnownConfigXml"/>.
		/// </summary>
		public void SyncLastKnownConfig()
		{
			var role = engine.GetEntity(pluginGuid) as Genetec.Sdk.Entities.Role;
			if (role != null && !string.IsNullOrWhiteSpace(role.SpecificConfiguration))
			{
				lock (syncLock)
				{
					lastKnownConfigXml = role.SpecificConfiguration;
				}
				Log.Debug("PluginConfigurationLoader: synced lastKnownConfigXml after local write.");
			}
		}

		/// <summary>
		/// Loads the configuration from the Role only when configuration has changed remotely. Updates the current configuration only when the configuration	
		/// has actually changed.
		/// Called from EntitiesInvalidated — skips update if triggered by our own write.
		/// </summary>
		/// <returns><c>true</c> if the configuration has changed remotely and a valid configuration was loaded;
		/// <c>false</c> if triggered by our own write, configuration not present, incomplete or unchanged.</returns>
		public bool TryApplyChanges(EntitiesInvalidatedEventArgs e)
		{
			if (e.IsLocalUpdate)
			{
				return false;
			}

			if (!e.Entities.Any(x => x.EntityGuid == pluginGuid))
				return false;

			var role = engine.GetEntity(pluginGuid) as Genetec.Sdk.Entities.Role;
			if (string.IsNullOrWhiteSpace(role?.SpecificConfiguration))
			{
				Log.Debug("PluginConfigurationLoader: no configuration on role — skipping");
				return false;
			}

			// Compare raw XML directly — no extra String field needed.
			// Every real config change (including cert fields) produces a different XML,
			// so null-XML also catches the initial-load case.
			lock (syncLock)
			{
				// Null means nothing has been loaded yet, so the first invalidation always
				// applies.
				if (lastKnownConfigXml != null && role.SpecificConfiguration == lastKnownConfigXml)
				{
					Log.Debug("PluginConfigurationLoader: raw XML unchanged — skipping");
					return false;
				}

				// Deserialize and record inside the lock so Config and lastKnownConfigXml always
				// describe the same XML. As in TryLoad, an incomplete configuration is not committed.
				var newConfig = SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);
				var validationError = newConfig.GetValidationError();
				if (validationError != null)
				{
					Log.Debug($"PluginConfigurationLoader: configuration present but incomplete: {validationError}");
					return false;
				}

				Config = newConfig;
				lastKnownConfigXml = role.SpecificConfiguration;
			}

			Log.Debug($"Configuration changed " +
			          $"Archiver={Config.Archiver}, " +
			          $"SignalingServer={Config.SignalingServerAddress}");
			return true;
		}
	}
}
