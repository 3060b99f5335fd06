/*
 * Describes the plugin to the host: display name and description, its GUID, a single-instance
 * flag, default role configuration serialized with the same helper the loader later deserializes,
 * and its icons.
 */
using SollaNex.Properties;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk.Plugin;
using System;
using System.Drawing;

namespace SollaNex
{
	public class SollaNexPluginDescriptor : PluginDescriptor
	{
		public override string Description => "Plugin for Northwind body worn live";
		public override string Name => "Northwind body worn live";
		public override Guid PluginGuid => Globals.BwLivePluginGuid;
		public override bool IsSingleInstance => true;
		/// <summary>
		/// Computed on each read from the default config.
		/// </summary>
		public override string SpecificDefaultConfig
			=> Genetec.Sdk.Entities.Utilities.SerializationHelper.SerializeToString(BwLiveConfig.GetDefaultConfig());

		/// <summary>
		/// Each read creates a new Bitmap from the resource.
		/// </summary>
		public override Bitmap SmallImage => new Bitmap(Resources.TELVONEXAcceleratorSmall);
		public override Bitmap LargeImage => new Bitmap(Resources.TELVONEXAcceleratorLarge);
	}
}
