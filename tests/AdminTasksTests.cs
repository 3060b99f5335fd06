/*
 * Runs the AdminTasks command-line entry point with /ul and /uuds arguments and checks what it
 * leaves in the settings files read by LogRegistry and UsageDataSettings. Each test instance
 * points TELVONEX_SETTINGS_DIR at a new temporary folder, so every test starts with no settings
 * files.
 */
using System;
using System.IO;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Xunit;

namespace BackEnd.Tests
{
	// Not run beside the plug-in tests: both set the process-wide Log and settings folder.
	[Collection("connector")]
	public class AdminTasksTests
	{
		public AdminTasksTests()
		{
			// A new folder name for each test: LogRegistry.SettingsFolder reads this variable on
			// every access, so no test sees another's files.
			Environment.SetEnvironmentVariable("TELVONEX_SETTINGS_DIR", Path.Combine(Path.GetTempPath(), "bwtests-" + Guid.NewGuid().ToString("N")));
		}

		[Fact]
		public void UlSetsLogSettingsPerKey()
		{
			AdminTasks.Program.Main(new[] { "/ul", "KeyA|1|/tmp/a.log", "KeyA|0|/tmp/other.log" });

			LogSettings settings = LogRegistry.Load("KeyA");
			Assert.False(settings.Enable);
			Assert.Equal("/tmp/a.log", settings.LogFile);
		}

		[Fact]
		public void UlEntryInWrongFormatPrintsFormatAndChangesNothing()
		{
			var output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				AdminTasks.Program.Main(new[] { "/ul", "KeyB|1" });
			}
			finally
			{
				Console.SetOut(console);
			}

			Assert.Contains("Expected format: <key>|<enable(0/1)>|<logFilePath>", output.ToString());
			// No settings file at all shows that the malformed entry wrote nothing, not even an
			// empty file.
			Assert.False(File.Exists(Path.Combine(LogRegistry.SettingsFolder, "LoggerRegistry.txt")));
		}

		[Fact]
		public void UudsStoresUsageDataSetting()
		{
			// Once with quotes and once without: IsEnabled gives true for a type with no stored
			// value, so the false result proves the quotes were removed before the type was
			// stored.
			AdminTasks.Program.Main(new[] { "/uuds", "\"Live\"", "0" });
			Assert.False(UsageDataSettings.IsEnabled("Live"));

			AdminTasks.Program.Main(new[] { "/uuds", "Live", "1" });
			Assert.True(UsageDataSettings.IsEnabled("Live"));
		}
	}
}
