/*
 * Stand-in for the maker's logging library Telvonex.LoggerRegistryConfig (not served on any
 * registry). Only the members the project calls. Log settings are kept per key in a settings file
 * (the place of the Windows registry); lines are appended to the configured log file when enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvonex.LoggerRegistryConfig
{
	public enum LogType { Debug, Info, Warning, Error }

	public class LogSettings
	{
		public LogSettings(string logFile, bool enable)
		{
			LogFile = logFile;
			Enable = enable;
		}

		public string LogFile { get; }
		public bool Enable { get; }
	}

	public interface ILogWriter
	{
		string Name { get; }
		LogSettings Settings { get; set; }
		void Write(LogType type, string text);
		void Write(LogType type, string text, Exception exception);
	}

	/// <summary>Log settings per key, one line "key|0/1|file" each, in the settings file.</summary>
	public static class LogRegistry
	{
		/// <summary>Folder of the settings file: TELVONEX_SETTINGS_DIR, else the user's application data.</summary>
		public static string SettingsFolder =>
			Environment.GetEnvironmentVariable("TELVONEX_SETTINGS_DIR") is { Length: > 0 } dir
				? dir
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvonex");

		private static string SettingsFile => Path.Combine(SettingsFolder, "LoggerRegistry.txt");

		public static Dictionary<string, string> ReadAll(string file)
		{
			if (!File.Exists(file))
				return new Dictionary<string, string>();
			return File.ReadAllLines(file).Select(l => l.Split('|', 2)).Where(p => p.Length == 2)
				.GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
		}

		public static void WriteAll(string file, Dictionary<string, string> values)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllLines(file, values.Select(kv => kv.Key + "|" + kv.Value));
		}

		public static LogSettings Load(string key)
		{
			if (!ReadAll(SettingsFile).TryGetValue(key, out string value))
				return new LogSettings(string.Empty, false);
			string[] parts = value.Split('|', 2);
			return new LogSettings(parts.Length > 1 ? parts[1] : string.Empty, parts[0] == "1");
		}

		public static void Save(string key, LogSettings settings)
		{
			var all = ReadAll(SettingsFile);
			all[key] = (settings.Enable ? "1" : "0") + "|" + settings.LogFile;
			WriteAll(SettingsFile, all);
		}
	}

	public class RegistryLogWriter : ILogWriter
	{
		private readonly string key;
		private readonly object sync = new object();
		private LogSettings settings;

		public RegistryLogWriter(string key, string name)
		{
			this.key = key;
			Name = name;
			settings = LogRegistry.Load(key);
		}

		public string Name { get; }

		public LogSettings Settings
		{
			get => settings;
			set
			{
				settings = value;
				LogRegistry.Save(key, value);
			}
		}

		public void Write(LogType type, string text) => Write(type, text, null);

		public void Write(LogType type, string text, Exception exception)
		{
			if (!settings.Enable || string.IsNullOrEmpty(settings.LogFile))
				return;
			lock (sync)
			{
				File.AppendAllText(settings.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {Name}: {text}{Environment.NewLine}");
			}
		}
	}

	public static class Log
	{
		private static ILogWriter writer;

		public static LogSettings Settings
		{
			get => writer?.Settings;
			set
			{
				if (writer != null)
					writer.Settings = value;
			}
		}

		public static void Init(string key, string name) => writer = new RegistryLogWriter(key, name);

		public static void Init(ILogWriter logWriter) => writer = logWriter;

		public static void Debug(string text) => writer?.Write(LogType.Debug, text);

		public static void Info(string text) => writer?.Write(LogType.Info, text);

		public static void Warn(string text) => writer?.Write(LogType.Warning, text);

		public static void Error(string text) => writer?.Write(LogType.Error, text);
	}
}
