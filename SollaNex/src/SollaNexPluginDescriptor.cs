using System;
using System.Drawing;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Plugin;
using SollaNex.Properties;

namespace SollaNex
{
	/// <summary>
	/// Descriptor class for the BodyWorn Live plugin.
	/// </summary>
	public class SollaNexPluginDescriptor
		: PluginDescriptor
	{
		#region Overridden properties

		/// <inheritdoc />
		public override string Description => Resources.PluginDescriptionText;

		/// <inheritdoc />
		public override string Name => Resources.PluginNameText;

		/// <inheritdoc />
		public override Guid PluginGuid => Globals.BwLivePluginGuid;

		/// <inheritdoc />
		public override bool IsSingleInstance => true;

		/// <inheritdoc />
		public override string SpecificDefaultConfig => SerializationHelper.SerializeToString(BwLiveConfig.GetDefaultConfig());

		/// <inheritdoc />
		public override Bitmap SmallImage => new Bitmap(Resources.TELVONEXAcceleratorSmall);

		/// <inheritdoc />
		public override Bitmap LargeImage => new Bitmap(Resources.TELVONEXAcceleratorLarge);

		#endregion
	}
}
