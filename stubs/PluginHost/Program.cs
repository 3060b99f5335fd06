/*
 * Stand-in for the video-management host server that loads the SollaNex role plug-in; the host itself
 * is not rebuilt. It fills the in-memory engine with what the plug-in waits for, creates the
 * plug-in role from SollaNexPluginDescriptor, loads and starts SollaNexPlugin as the host does and
 * prints each plug-in state and each entity change. The role's configuration is kept in the XML
 * file given on the command line: written when the plug-in writes it, and an edit of the file from
 * outside raises the configuration-changed notification a real edit would.
 * A line "password <new password>" on the input changes the password as the configuration tool does.
 * Usage: PluginHost <config.xml> <signaling-server password> [signaling-server address]
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using SollaNex;

if (args.Length < 2)
{
	Console.Error.WriteLine("Usage: PluginHost <config.xml> <signaling-server password> [signaling-server address]");
	return 1;
}

string configFile = Path.GetFullPath(args[0]);
var engine = new Engine();
var servers = new[] { Guid.NewGuid() }.ToList().AsReadOnly();
var archiver = engine.Add(new ArchiverRole { RoleServers = servers });
archiver.SetName("Archiver");
engine.Add(new MediaRouterRole()).SetName("Media Router");
engine.Add(new Role { SubType = Globals.BwRtspServerPluginGuid, RoleServers = servers }).SetName("RTSP Server");
engine.Add(new Area()).SetName("Body Worn Live");

var descriptor = new SollaNexPluginDescriptor();
var config = SerializationHelper.DeserializeFromString<BwLiveConfig>(
	File.Exists(configFile) ? File.ReadAllText(configFile) : descriptor.SpecificDefaultConfig);
config.Archiver = archiver.Guid;
if (args.Length > 2)
{
	config.SignalingServerAddress = args[2];
}

string written = SerializationHelper.SerializeToString(config);
File.WriteAllText(configFile, written);
// The role has its stored configuration before it joins the engine, so no change is raised for it.
var role = engine.Add(new Role { SubType = descriptor.PluginGuid, SpecificConfiguration = written });
role.SetName(descriptor.Name);
BwLiveRestrictedConfiguration.WritePassword(role, new NetworkCredential(string.Empty, args[1]).SecurePassword);

var gate = new object();
engine.EntityChanged += (entity, what) =>
{
	Console.WriteLine($"entity {what}: {entity}");
	if (entity == role && what == nameof(Role.SpecificConfiguration))
	{
		lock (gate)
		{
			written = role.SpecificConfiguration;
			File.WriteAllText(configFile, written);
		}
	}
};

using var watcher = new FileSystemWatcher(Path.GetDirectoryName(configFile), Path.GetFileName(configFile));
FileSystemEventHandler edited = (_, _) =>
{
	Thread.Sleep(100);
	lock (gate)
	{
		string text;
		try
		{
			text = File.ReadAllText(configFile);
		}
		catch (IOException)
		{
			return;
		}

		if (text == written)
		{
			return;
		}

		written = text;
		Console.WriteLine("configuration edited outside");
		role.SetSpecificConfigurationFromOutside(text);
	}
};
watcher.Changed += edited;
watcher.Created += edited;
watcher.Renamed += (sender, e) => edited(sender, e);
watcher.EnableRaisingEvents = true;

var plugin = new SollaNexPlugin();
plugin.StateChanged += s => Console.WriteLine($"state{(s.IsError ? " error" : s.IsWarning ? " warning" : string.Empty)}: {s.Message}");
plugin.Initialize(engine, role.Guid);
plugin.Load();
plugin.Start();

// A line "password <new password>" on the input stands for a password change made in the
// configuration tool: the password goes into RestrictedConfiguration and the role is notified.
new Thread(() =>
{
	string line;
	while ((line = Console.ReadLine()) != null)
	{
		if (line.StartsWith("password ", StringComparison.Ordinal))
		{
			BwLiveRestrictedConfiguration.WritePassword(role, new NetworkCredential(string.Empty, line.Substring(9)).SecurePassword);
			engine.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(
				role.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification());
			Console.WriteLine("password changed");
		}
	}
}) { IsBackground = true }.Start();

var stop = new ManualResetEventSlim();
Action<PosixSignalContext> onSignal = context =>
{
	context.Cancel = true;
	stop.Set();
};
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
stop.Wait();
plugin.Dispose();
Console.WriteLine("plug-in disposed");
return 0;
