/*
 * Starts two copies of /bin/sleep that have the same file name in different folders. It checks
 * that OrphanProcessCleaner, given one full path, kills only that process and reports a count of
 * one. The other copy is killed at the end so it does not outlive the test.
 */
using System.Diagnostics;
using System.IO;
using BwSDKHelper.Process;
using Xunit;

namespace BackEnd.Tests
{
	public class OrphanProcessCleanerTests
	{
		[Fact]
		public void KillsOnlyTheProcessStartedFromTheExpectedPath()
		{
			// The plug-in names the Windows connector (.exe); here a copy of sleep takes its name.
			string folder = Directory.CreateTempSubdirectory().FullName;
			string expected = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "plugin")).FullName, "bws-live-connector");
			string other = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "other")).FullName, "bws-live-connector");
			File.Copy("/bin/sleep", expected);
			File.Copy("/bin/sleep", other);
			using var orphan = Process.Start(expected, "60");
			using var kept = Process.Start(other, "60");

			Assert.Equal(1, new OrphanProcessCleaner(expected).KillOrphanedProcesses());
			Assert.True(orphan.HasExited);
			Assert.False(kept.HasExited);
			kept.Kill();
		}
	}
}
