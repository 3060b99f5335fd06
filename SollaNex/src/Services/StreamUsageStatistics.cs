/*
 * Tracks open streaming sessions per wearer key under one lock and turns them into two anonymous
 * events: a session duration when a stream stops, and the peak number of concurrent sessions once
 * a fixed 24-hour UTC period has passed. Period rollover is checked lazily on each start or stop
 * call, so a peak is reported only when the next event arrives in a later period.
 */
using Telvonex.BodyWornLive;
using Telvonex.LoggerRegistryConfig;
using SollaNex.Services.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SollaNex.Services
{
    /// <summary>
    /// Collects anonymous product-usage statistics about live streaming, derived from the stream
    /// lifecycle events reported by the signaling server. Only aggregate figures are reported
    /// (a simultaneous wearers high-water mark and stream session durations); no wearer or system
    /// identifiers are reported.
    /// </summary>
    public class StreamUsageStatistics
    {
        /// <summary>
        /// Periods are aligned to multiples of this interval counted from tick zero, so with 24
        /// hours each period starts at UTC midnight.
        /// </summary>
        private static readonly TimeSpan MaxSimultaneousReportInterval = TimeSpan.FromHours(24);
        //1 day - safeguard against a stream that never sends a stop event
        private static readonly TimeSpan MaxSessionDuration = TimeSpan.FromHours(24);
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, DateTime> activeSessionStartTimes = new Dictionary<string, DateTime>();
        private int maxSimultaneousWearers;
        private DateTime currentPeriodStart = GetPeriodStart(DateTime.UtcNow);

        public void OnStreamStarted(BodyWornCamera camera)
        {
            lock (syncRoot)
            {
                var now = DateTime.UtcNow;
                ReportMaxIfPeriodChanged(now);
                DiscardExpiredSessions(now);

                var sessionKey = GetSessionKey(camera);
                if (activeSessionStartTimes.ContainsKey(sessionKey))
                {
                    Log.Debug($"Stream session for {sessionKey} restarted without a stop, previous session discarded.");
                }
                // A repeated start for the same key overwrites its start time, so the session is
                // counted once and its earlier duration is never reported.
                activeSessionStartTimes[sessionKey] = now;
                // Example: with sessions for keys A and B open and C starting, the count becomes
                // 3, and the peak rises to 3 if it was lower.
                maxSimultaneousWearers = Math.Max(maxSimultaneousWearers, activeSessionStartTimes.Count);
            }
        }

        public void OnStreamStopped(BodyWornCamera camera)
        {
            lock (syncRoot)
            {
                var now = DateTime.UtcNow;
                ReportMaxIfPeriodChanged(now);

                var sessionKey = GetSessionKey(camera);
                // A stop with no matching start, such as one after Reset or after an expired
                // session was discarded, is ignored.
                if (!activeSessionStartTimes.TryGetValue(sessionKey, out var startTime))
                {
                    return;
                }
                activeSessionStartTimes.Remove(sessionKey);

                var duration = now - startTime;
                if (duration > MaxSessionDuration)
                {
                    Log.Debug($"Stream session for {sessionKey} exceeded {MaxSessionDuration.TotalHours:F0} h - discarded.");
                    return;
                }

                // Durations are rounded to whole seconds; for example, 90.6 s is sent as 91.
                Tracker.Instance.TrackEvent("Stream Session Ended",
                    "DurationSeconds", Math.Round(duration.TotalSeconds));
            }
        }

        /// <summary>
        /// Clears tracked sessions without reporting. Must be called when the signaling server
        /// connection is (re)established, because streams whose stop events were missed would
        /// otherwise be counted again on the next successful event loop.
        /// </summary>
        public void Reset()
        {
            lock (syncRoot)
            {
                activeSessionStartTimes.Clear();
            }
        }

        /// <summary>
        /// Subtracting the ticks modulo one day floors the time to UTC midnight, so every time on
        /// the same day maps to the same value; this is how ReportMaxIfPeriodChanged detects a new
        /// day.
        /// </summary>
        private static DateTime GetPeriodStart(DateTime now)
            => new DateTime(now.Ticks - now.Ticks % MaxSimultaneousReportInterval.Ticks, DateTimeKind.Utc);

        private static string GetSessionKey(BodyWornCamera camera)
            => new UnitUser(camera.SystemId, camera.WearerId, camera.WearerName).EnrollmentKey;

        private void ReportMaxIfPeriodChanged(DateTime now)
        {
            var periodStart = GetPeriodStart(now);
            if (periodStart == currentPeriodStart)
            {
                return;
            }

            // A period with no streaming sends no event.
            if (maxSimultaneousWearers > 0)
            {
                Tracker.Instance.TrackEvent("Daily Max Simultaneous Wearers Streaming",
                    "Count", maxSimultaneousWearers);
            }
            currentPeriodStart = periodStart;
            // The new period's peak starts at the sessions still open, so streams that span
            // midnight count toward both days.
            maxSimultaneousWearers = activeSessionStartTimes.Count;
        }

        /// <summary>
        /// Called only on stream start, so that sessions older than 24 hours with no stop event
        /// stop inflating the concurrent count.
        /// </summary>
        private void DiscardExpiredSessions(DateTime now)
        {
            var expiredSessionKeys = activeSessionStartTimes
                .Where(session => now - session.Value > MaxSessionDuration)
                .Select(session => session.Key)
                .ToList();
            foreach (var sessionKey in expiredSessionKeys)
            {
                activeSessionStartTimes.Remove(sessionKey);
            }
        }
    }
}
