/*
 * Finds AdminTasks.exe in the same folder as the running assembly and starts it elevated and
 * hidden with command-line arguments. It waits up to a timeout and turns a nonzero exit code into
 * an exception that carries the text of a shared log file under the common application data
 * folder. UpdateUsageDataSetting builds the /uuds command for that process. Separate public
 * methods clear and write the log, and it is read back only after a failed run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Telvonex.LoggerRegistryConfig;

namespace AdminTasks
{
	[Localizable(false)]
	public class AdminTasksHelper
	{
		public static FileInfo AdminTasksExecutable
		{
			get
			{
				// CodeBase is a URI, so its path is unescaped before the directory is taken from
				// it.
				UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
				var directory = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
				return new FileInfo(directory + @"\AdminTasks.exe");
			}
		}

		private static FileInfo RemoteLogFile => new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Contoso Systems\Components\DebugLogs\BWAdminTask.log");

		public static bool UpdateUsageDataSetting(string type, bool enable)
		{
			// Quotes are removed and trailing backslashes trimmed so the value stays one quoted
			// argument, because a backslash just before the closing quote would escape it. For
			// example, a\" becomes a.
			string safeType = (type ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
			return RunCommand($"/uuds \"{safeType}\" {(enable ? 1 : 0)}", TimeSpan.FromSeconds(10));
		}

		public static void ClearRemoteLog()
		{
			if (File.Exists(RemoteLogFile.FullName))
			{
				File.Delete(RemoteLogFile.FullName);
			}
		}

		public static void WriteRemoteLog(string text)
		{
			Console.WriteLine(text);
			if (!RemoteLogFile.Directory.Exists)
			{
				Directory.CreateDirectory(RemoteLogFile.DirectoryName);
			}

			// Overwrites any earlier content, so the file only ever holds the latest message.
			File.WriteAllText(RemoteLogFile.FullName, text);
		}

		private static string ReadRemoteLog()
		{
			if (!RemoteLogFile.Exists)
			{
				return string.Empty;
			}

			return File.ReadAllText(RemoteLogFile.FullName);
		}

		private static bool RunCommand(string arguments, TimeSpan timeout, bool isDownloadsManager = false)
		{
			FileInfo exe = AdminTasksExecutable;
			if (!exe.Exists)
			{
				throw new Exception("AdminTasks.exe not found");
			}

			try
			{
				Log.Debug($"{exe.FullName} {arguments}");
				using Process process = Process.Start(new ProcessStartInfo(exe.FullName, arguments)
				{
					WindowStyle = ProcessWindowStyle.Hidden,
					Verb = "runas"
				});

				// The timeout is cast to whole milliseconds, so 10 seconds becomes 10000.
				if (!process.WaitForExit((int)timeout.TotalMilliseconds))
				{
					throw new TimeoutException($"The operation didn't complete within the set timeout period: {timeout.TotalSeconds}");
				}

				if (process.ExitCode != 0)
				{
					// Adds the log text, so a message written by the elevated process reaches the
					// caller.
					throw new Exception($"Error, exitcode: {process.ExitCode} {ReadRemoteLog()}");
				}

				return true;
			}
			catch (Exception exception)
			{
				// Native error 1223 means the user cancelled the elevation prompt, which is
				// reported as false instead of an exception.
				if (exception is Win32Exception win32Exception && win32Exception.NativeErrorCode == 1223)
				{
					Log.Debug("AdminTasks was aborted by user");
					return false;
				}

				throw;
			}
		}
	}
}
