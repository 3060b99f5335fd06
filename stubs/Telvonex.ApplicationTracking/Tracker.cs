/*
 * Stand-in for the maker's usage-tracking library Telvonex.ApplicationTracking (not served on any
 * registry; the real one sends usage data to the maker's service, which is not rebuilt). Only the
 * members the project calls: tracked events are written to the log, and the usage-data setting per
 * type is kept in the settings file beside the log settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.ApplicationTracking
{
	public interface ITracker
	{
		bool ThrowOnError { get; set; }
		IDictionary<string, string> GlobalProperties { get; }
		void TrackEvent(string name);
		void TrackEvent(string name, string property, double value);
		void TrackEvent(string name, IDictionary<string, string> properties, IDictionary<string, double> metrics);
		void TrackException(Exception exception, string context);
		void TrackException(Exception exception, string context, IDictionary<string, string> properties, IDictionary<string, double> metrics);
		void TrackError(string name);
		void TrackError(string name, Exception exception, string format, params object[] args);
	}

	public static class TrackerFactory
	{
		public static ITracker Instance { get; } = new LogTracker(string.Empty);

		public static ITracker Create(string prefix) => new LogTracker(prefix);
	}

	/// <summary>Usage-data setting per type, "type|0/1" lines in the settings file.</summary>
	public static class UsageDataSettings
	{
		private static string File => Path.Combine(LogRegistry.SettingsFolder, "UsageData.txt");

		public static void Set(string type, bool enable)
		{
			var all = LogRegistry.ReadAll(File);
			all[type] = enable ? "1" : "0";
			LogRegistry.WriteAll(File, all);
		}

		public static bool IsEnabled(string type) => !LogRegistry.ReadAll(File).TryGetValue(type, out string v) || v == "1";
	}

	internal class LogTracker : ITracker
	{
		public LogTracker(string prefix) => Prefix = prefix;

		public string Prefix { get; }
		public bool ThrowOnError { get; set; }
		public IDictionary<string, string> GlobalProperties { get; } = new Dictionary<string, string>();

		public void TrackEvent(string name) => TrackEvent(name, null, null);

		public void TrackEvent(string name, string property, double value) =>
			TrackEvent(name, null, new Dictionary<string, double> { [property] = value });

		public void TrackEvent(string name, IDictionary<string, string> properties, IDictionary<string, double> metrics) =>
			Write("Event", name, properties?.Select(p => p.Key + "=" + p.Value), metrics?.Select(m => m.Key + "=" + m.Value));

		public void TrackException(Exception exception, string context) => TrackException(exception, context, null, null);

		public void TrackException(Exception exception, string context, IDictionary<string, string> properties, IDictionary<string, double> metrics) =>
			Write("Exception", context, new[] { exception?.GetType().Name + ": " + exception?.Message });

		public void TrackError(string name) => Write("Error", name);

		public void TrackError(string name, Exception exception, string format, params object[] args) =>
			Write("Error", name, new[] { format == null ? null : string.Format(format, args), exception?.Message });

		private void Write(string kind, string name, params IEnumerable<string>[] details)
		{
			string text = string.Join(" ", details.Where(d => d != null).SelectMany(d => d).Where(d => d != null));
			Log.Info($"[Tracking {kind}] {Prefix}{name} {text}".TrimEnd());
		}
	}
}
