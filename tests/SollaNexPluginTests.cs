/*
 * Runs SollaNexPlugin against an in-memory Engine and the fixture's signaling server, then checks
 * plug-in states, entities and the log for enrollment, certificate approval, password and address
 * changes, session tracking and the removal of a leftover connector. For each test the constructor
 * builds a new engine with an archiver, a media router, an RTSP server role, the Body Worn Live
 * area and the plug-in role, whose configuration points at the fixture and pins its certificate.
 * Start follows the host's order of Initialize, Load and Start. Until polls a condition for about
 * twenty seconds. Tests change the stored configuration either directly before Start or as an
 * outside edit while the plug-in runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Plugin;
using SollaNex;
using SollaNex.Properties;
using SollaNex.Services.Enrollment;
using SollaNex.Services.Models;
using Telvonex.LoggerRegistryConfig;
using Xunit;

namespace BackEnd.Tests
{
	// Not run beside SelfHostedTests: the plug-in kills leftover connector processes at start.
	[Collection("connector")]
	public class SollaNexPluginTests : IClassFixture<SignalingServerFixture>
	{
		private readonly SignalingServerFixture server;
		private readonly Engine engine = new Engine();
		private readonly Area area;
		private readonly Role role;
		/// <summary>
		/// Holds every state the plug-in reports, in order; tests search all of it for a message
		/// rather than looking at the latest one.
		/// </summary>
		private readonly ConcurrentQueue<PluginStateEntry> states = new ConcurrentQueue<PluginStateEntry>();

		// Joined as stubs/PluginHost joins it: an approved certificate and the right password.
		public SollaNexPluginTests(SignalingServerFixture server)
		{
			this.server = server;
			// A separate settings folder for each test keeps each test's log and usage-data
			// settings apart.
			Environment.SetEnvironmentVariable("TELVONEX_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "bwtests-" + Guid.NewGuid().ToString("N")));
			var servers = new[] { Guid.NewGuid() }.ToList().AsReadOnly();
			var archiver = engine.Add(new ArchiverRole { RoleServers = servers });
			engine.Add(new MediaRouterRole());
			engine.Add(new Role { SubType = Globals.BwRtspServerPluginGuid, RoleServers = servers });
			area = engine.Add(new Area());
			area.SetName("Body Worn Live");
			var descriptor = new SollaNexPluginDescriptor();
			role = engine.Add(new Role { SubType = descriptor.PluginGuid });
			// Starts from the descriptor's default configuration and adds the archiver, the
			// fixture's address and user, and its certificate as already approved.
			role.SpecificConfiguration = Edit(SerializationHelper.DeserializeFromString<BwLiveConfig>(descriptor.SpecificDefaultConfig), c =>
			{
				c.Archiver = archiver.Guid;
				c.SignalingServerAddress = server.Address;
				c.SignalingServerUserName = "bridge";
				c.CertificatePem = server.CertificatePem;
			});
			// The password goes into the restricted configuration, as the host does, and not into
			// the XML.
			SetPassword("secret");
		}

		[Fact]
		public void LiveEventEnrollsAUnitOnTheArchiverAndMovesItIntoTheArea()
		{
			using (Start())
			{
				// Waits until the enrolled camera is in the area; the plug-in is disposed before
				// the unit is checked.
				Until(() => area.Members.Count > 0);
			}

			var unit = engine.Entities.OfType<VideoUnit>().Single();
			// The unit's name is the wearer name from the event with _LIVE appended.
			Assert.Equal("Officer Lee_LIVE", unit.Name);
			Assert.Contains(area.Members, guid => engine.GetEntity(guid) is Camera);
		}

		[Fact]
		public void LiveEventForAnExistingUnitRenamesItInsteadOfEnrollingAnother()
		{
			// The Username is system id, wearer id and wearer name; only the first two form the
			// enrollment key, so this unit matches the event's device even though its wearer name
			// is older.
			var unit = engine.Add(new VideoUnit { Username = "sys-1,w-17,Officer Li" });
			using (Start())
			{
				Until(() => unit.Name == "Officer Lee_LIVE");
			}

			// The stored wearer name is updated in place, and no second unit is created.
			Assert.Equal("sys-1,w-17,Officer Lee", unit.Username);
			Assert.Single(engine.Entities.OfType<VideoUnit>());
		}

		[Fact]
		public void StreamStopIsTrackedAsASessionDuration()
		{
			// The stream starts on the second event line and stops on the fourth, one second apart each.
			using var paced = new SignalingServerFixture(1);
			// Points this test's role at its own paced server rather than the class fixture.
			role.SpecificConfiguration = Edit(Config(), c => (c.SignalingServerAddress, c.CertificatePem) = (paced.Address, paced.CertificatePem));
			string log = Path.GetTempFileName();
			// Log.Settings does nothing while Log has no writer; it is set here between Load and
			// Start so the started plug-in logs to this file.
			using (Start(() => Log.Settings = new LogSettings(log, true)))
			{
				Until(() => File.ReadAllText(log).Contains("[Tracking Event] BWLStream Session Ended DurationSeconds="));
			}

			// The pattern needs a first digit from 1 to 9, so a duration of zero seconds fails the
			// test.
			Assert.Matches("Session Ended DurationSeconds=[1-9]", File.ReadAllText(log));
		}

		[Fact]
		public void UntrustedCertificateIsStoredAsPendingUntilApproved()
		{
			// A name mismatch accepted for an earlier certificate does not carry over to the new one.
			role.SpecificConfiguration = Edit(Config(), c => (c.CertificatePem, c.AcceptedCnMismatch) = (null, true));
			using (Start())
			{
				Until(() => States(Resources.CertificateFetchedApproveToContinueText));
				var pending = Config();
				// While approval is pending, the fetched certificate sits only in
				// PendingCertificatePem and the mismatch flag is cleared.
				Assert.Null(pending.CertificatePem);
				Assert.False(pending.AcceptedCnMismatch);
				Assert.Equal(server.CertificatePem.Trim(), pending.PendingCertificatePem.Trim());

				// Approval moves the pending certificate into CertificatePem and clears the
				// pending one; it is sent as an outside edit so the plug-in gets the change
				// notification.
				role.SetSpecificConfigurationFromOutside(Edit(pending, c => (c.CertificatePem, c.PendingCertificatePem) = (c.PendingCertificatePem, null)));
				Until(() => States(Resources.PluginStartedText));
			}
		}

		[Fact]
		public void AddressChangeWithoutACertificateFetchesTheNewServersCertificate()
		{
			using (Start())
			{
				Until(() => States(Resources.PluginStartedText));
				// localhost reaches the same server under a new address; with CertificatePem
				// cleared, the plug-in is expected to fetch the certificate again and wait for
				// approval.
				role.SetSpecificConfigurationFromOutside(Edit(Config(), c =>
					(c.SignalingServerAddress, c.CertificatePem) = (server.Address.Replace("127.0.0.1", "localhost"), null)));
				Until(() => States(Resources.CertificateFetchedApproveToContinueText));
				Assert.Equal(server.CertificatePem.Trim(), Config().PendingCertificatePem.Trim());
			}
		}

		[Fact]
		public void WrongPasswordIsAnErrorUntilThePasswordIsChanged()
		{
			SetPassword("wrong");
			string log = Path.GetTempFileName();
			using (Start(() => Log.Settings = new LogSettings(log, true)))
			{
				// A refused password must give an error state and not the no-contact state checked
				// next.
				Until(() => states.Any(s => s.IsError && s.Message.StartsWith("Access denied for user 'bridge'")));
				Assert.False(States(Resources.NoContactWithSignalingServerText));

				SetPassword("secret");
				// Wait makes sure the notification has been handled before the log is polled.
				engine.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(
					role.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification()).Wait();
				Until(() => File.ReadAllText(log).Contains("Signaling server password updated via RestrictedConfiguration."));
				// A PasswordVersion increment sent as an outside edit; after it, the plug-in is
				// expected to start with the new password.
				role.SetSpecificConfigurationFromOutside(Edit(Config(), c => c.PasswordVersion++));
				Until(() => States(Resources.PluginStartedText));
			}
		}

		[Fact]
		public void NoServerIsRetriedAndTheRetryTakesTheNewAddress()
		{
			// Port 1 on loopback leaves the server unreachable, which gives the no-contact state.
			role.SpecificConfiguration = Edit(Config(), c => c.SignalingServerAddress = "https://127.0.0.1:1");
			using (Start())
			{
				Until(() => States(Resources.NoContactWithSignalingServerText));
				// The new address is a host and port without a scheme; the probe and the events take it as it is.
				role.SetSpecificConfigurationFromOutside(Edit(Config(), c => c.SignalingServerAddress = new Uri(server.Address).Authority.Replace("127.0.0.1", "localhost")));
				Until(() => States(Resources.PluginStartedText));
				Until(() => area.Members.Count > 0);
			}

			// An unreachable server and the retry must not be reported as errors at any point.
			Assert.DoesNotContain(states, s => s.IsError);
		}

		[Fact]
		public void ConnectorLeftBesideThePluginIsKilledAtStart()
		{
			// A native program in the connector's file, under the process name the Windows connector has.
			string connector = Path.Combine(AppContext.BaseDirectory, "bws-live-connector.exe");
			// Overwrites any earlier copy; the finally block deletes the file whatever the
			// outcome.
			File.Copy("/bin/sleep", connector, true);
			try
			{
				// exec -a runs the copied sleep for 60 seconds under the process name
				// bws-live-connector.
				using var orphan = System.Diagnostics.Process.Start("bash", new[] { "-c", $"exec -a bws-live-connector '{connector}' 60" });
				// Waits until bash has replaced itself, seen in the name at the start of /proc
				// cmdline, before the plug-in starts.
				Until(() => File.ReadAllText($"/proc/{orphan.Id}/cmdline").StartsWith("bws-live-connector"));
				using (Start())
				{
					// The plug-in is expected to kill the process while it starts.
					Until(() => orphan.HasExited);
				}
			}
			finally
			{
				// Else the connector tests would start this file in place of the connector stand-in.
				File.Delete(connector);
			}
		}

		[Fact]
		public void UnitPortAndNamesFollowTheEnrollmentKey()
		{
			// The wearer name is not part of the key, so a renamed wearer keeps the unit's port.
			var user = new UnitUser("sys-1", "w-17", "Doe, Ann");
			// The pending user name ends in toBeConfigured; Parse also accepts it in upper case,
			// and a name without the comma-separated parts gives null.
			Assert.Equal("sys-1,w-17,Doe, Ann,toBeConfigured", user.UserNamePending);
			var parsed = UnitUser.Parse("sys-1,w-17,Doe, Ann,TOBECONFIGURED");
			Assert.Equal(("sys-1,w-17", "Doe, Ann"), (parsed.EnrollmentKey, parsed.WearerName));
			Assert.Null(UnitUser.Parse("admin"));

			// The port comes from the enrollment key alone: the parsed key gives the same port,
			// another wearer id gives a different one, and all ports fall within 1024 to 65534.
			int port = EnrollmentRequestBuilder.GenerateUniquePort(user.EnrollmentKey);
			Assert.InRange(port, 1024, 65534);
			Assert.Equal(port, EnrollmentRequestBuilder.GenerateUniquePort(parsed.EnrollmentKey));
			Assert.NotEqual(port, EnrollmentRequestBuilder.GenerateUniquePort("sys-1,w-18"));
			// Each id becomes one escaped path segment, so the slash in w/17 becomes %2F and does
			// not split the path.
			Assert.Equal("rtsp://127.0.0.1:8554/sys%201/w%2F17", new EnrollmentRequestBuilder(engine).BuildStreamUri("sys 1", "w/17"));
		}

		/// <summary>
		/// Same order as the host, with the optional hook between Load and Start; each test
		/// disposes of the returned plug-in in its using block.
		/// </summary>
		private SollaNexPlugin Start(Action afterLoad = null)
		{
			var plugin = new SollaNexPlugin();
			plugin.StateChanged += states.Enqueue;
			plugin.Initialize(engine, role.Guid);
			plugin.Load();
			afterLoad?.Invoke();
			plugin.Start();
			return plugin;
		}

		/// <summary>
		/// Compares the whole message with every state reported so far, earlier ones included.
		/// </summary>
		private bool States(string message) => states.Any(s => s.Message == message);

		private BwLiveConfig Config() => SerializationHelper.DeserializeFromString<BwLiveConfig>(role.SpecificConfiguration);

		private void SetPassword(string password) =>
			BwLiveRestrictedConfiguration.WritePassword(role, new NetworkCredential(string.Empty, password).SecurePassword);

		/// <summary>
		/// Changes the given object in place and returns its serialized XML for the role.
		/// </summary>
		private static string Edit(BwLiveConfig config, Action<BwLiveConfig> edit)
		{
			edit(config);
			return SerializationHelper.SerializeToString(config);
		}

		/// <summary>
		/// Polls every 100 ms for up to 200 tries, about twenty seconds, then asserts the condition
		/// once more so that a late success still passes.
		/// </summary>
		private static void Until(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++)
			{
				Thread.Sleep(100);
			}

			Assert.True(condition());
		}
	}
}
