using System;
using System.Linq;
using System.Net;
using System.Threading;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using SollaNex;
using Xunit;

namespace BackEnd.Tests
{
	// Not run beside SelfHostedTests: the plug-in kills leftover connector processes at start.
	[Collection("connector")]
	public class SollaNexPluginTests : IClassFixture<SignalingServerFixture>
	{
		private readonly SignalingServerFixture server;

		public SollaNexPluginTests(SignalingServerFixture server) => this.server = server;

		[Fact]
		public void LiveEventEnrollsAUnitOnTheArchiverAndMovesItIntoTheArea()
		{
			// Joined as stubs/PluginHost joins it.
			var engine = new Engine();
			var servers = new[] { Guid.NewGuid() }.ToList().AsReadOnly();
			var archiver = engine.Add(new ArchiverRole { RoleServers = servers });
			engine.Add(new MediaRouterRole());
			engine.Add(new Role { SubType = Globals.BwRtspServerPluginGuid, RoleServers = servers });
			var area = engine.Add(new Area());
			area.SetName("Body Worn Live");
			var descriptor = new SollaNexPluginDescriptor();
			var role = engine.Add(new Role { SubType = descriptor.PluginGuid });
			var config = SerializationHelper.DeserializeFromString<BwLiveConfig>(descriptor.SpecificDefaultConfig);
			config.Archiver = archiver.Guid;
			config.SignalingServerAddress = server.Address;
			config.SignalingServerUserName = "bridge";
			config.CertificatePem = server.CertificatePem;
			role.SpecificConfiguration = SerializationHelper.SerializeToString(config);
			BwLiveRestrictedConfiguration.WritePassword(role, new NetworkCredential(string.Empty, "secret").SecurePassword);

			using (var plugin = new SollaNexPlugin())
			{
				plugin.Initialize(engine, role.Guid);
				plugin.Load();
				plugin.Start();
				for (int i = 0; i < 200 && area.Members.Count == 0; i++)
				{
					Thread.Sleep(100);
				}
			}

			var unit = engine.Entities.OfType<VideoUnit>().Single();
			Assert.Equal("Officer Lee_LIVE", unit.Name);
			Assert.Contains(area.Members, guid => engine.GetEntity(guid) is Camera);
		}
	}
}
