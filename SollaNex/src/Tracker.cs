/*
 * Holds the process-wide usage tracker: it starts as the factory's default instance, and Init
 * replaces it with a prefixed, configured one and records a session start.
 */
using Telvonex.ApplicationTracking;
using SDKHelper.Tracking;
using System.ComponentModel;

namespace SollaNex
{
    [Localizable(false)]
    internal class Tracker
    {
        public static ITracker Instance { get; private set; } = TrackerFactory.Instance;

        public static void Init(string prefix, bool throwOnError = true)
        {
            Instance = TrackerHelper.Init(prefix);
            TrackerHelper.Configure(Instance, throwOnError);
            TrackerHelper.AddGlobalProperties(Instance);
            Instance.TrackEvent("Session Started");
        }
    }
}
