using System;
using System.Reflection;
using Telvonex.ApplicationTracking;

namespace SDKHelper.Tracking
{
    /// <summary>
    /// Creates and prepares the usage tracker of a plugin.
    /// </summary>
    public static class TrackerHelper
    {
        /// <summary>Creates a tracker whose event names start with the given prefix.</summary>
        public static ITracker Init(string prefix)
        {
            return TrackerFactory.Create(prefix);
        }

        /// <summary>Sets whether tracking failures are thrown to the caller.</summary>
        public static void Configure(ITracker tracker, bool throwOnError)
        {
            tracker.ThrowOnError = throwOnError;
        }

        /// <summary>Adds the properties sent with every event: version of the calling assembly and OS.</summary>
        public static void AddGlobalProperties(ITracker tracker)
        {
            tracker.GlobalProperties["Version"] = Assembly.GetCallingAssembly().GetName().Version?.ToString();
            tracker.GlobalProperties["OS"] = Environment.OSVersion.ToString();
        }
    }
}
