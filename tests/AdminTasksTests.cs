using System;
using System.IO;
using Telvonex.LoggerRegistryConfig;
using Xunit;

namespace BackEnd.Tests
{
	public class AdminTasksTests
	{
		[Fact]
		public void UlSetsLogSettingsPerKey()
		{
			string dir = Path.Combine(Path.GetTempPath(), "bwtests-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("TELVONEX_SETTINGS_DIR", dir);
			AdminTasks.Program.Main(new[] { "/ul", "KeyA|1|/tmp/a.log", "KeyA|0|/tmp/other.log", "bad-entry" });

			LogSettings settings = LogRegistry.Load("KeyA");
			Assert.False(settings.Enable);
			Assert.Equal("/tmp/a.log", settings.LogFile);
		}
	}
}
