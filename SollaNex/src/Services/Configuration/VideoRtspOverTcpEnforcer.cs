/*
 * Holds a camera's video stream on RTSP over TCP until a server refresh confirms it. EnforceAsync
 * finds the camera's first video stream and counts server-side invalidations of it in a
 * SemaphoreSlim fed by an engine event handler. Each time the value reads otherwise, it re-applies
 * TCP to video and audio through the stream configurator. It stops when an invalidation leaves TCP
 * in place, the re-apply budget runs out or the time bound passes, and it detaches the handler in
 * a finally block.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.WeakEventManagers;

namespace SollaNex.Services.Configuration
{
    /// <summary>
    /// Imposes the camera's video stream RTSP-over-TCP transport requirement after the
    /// unit is already configured, so the requirement holds on every launch.
    ///
    /// A later entity refresh from the server can replace the video stream's value and
    /// wipe what was set locally. This enforcer waits until the video stream is
    /// invalidated by a non-local update and re-applies the requirement at that point,
    /// instead of gambling on a settling time.
    /// </summary>
    internal class VideoRtspOverTcpEnforcer : IVideoRtspOverTcpEnforcer
    {
        /// <summary>
        /// Safety bound for one enforcement sweep, measured from the start of
        /// enforcement.
        /// </summary>
        private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Maximum re-applies per sweep.
        /// </summary>
        private const int MaxReapplies = 5;

        private readonly IEngine engine;
        private readonly Streams.ICameraStreamConfigurator streamConfigurator;

        /// <summary>
        /// Creates the enforcer.
        /// </summary>
        /// <param name="engine">The Security Desk engine.</param>
        /// <param name="streamConfigurator">Configures RTSP-over-TCP on the video and audio streams.</param>
        public VideoRtspOverTcpEnforcer(IEngine engine, Streams.ICameraStreamConfigurator streamConfigurator)
        {
            this.engine = engine;
            this.streamConfigurator = streamConfigurator;
        }

        /// <summary>
        /// Waits until the camera's video stream is invalidated by the server and re-applies
        /// RTSP over TCP, until an invalidation leaves the value TCP or the sweep times out.
        /// </summary>
        /// <param name="cameraGuid">The camera whose video stream is observed.</param>
        /// <param name="enrollmentKey">The unit's enrollment key.</param>
        /// <param name="displayName">Tracker context.</param>
        /// <returns>The number of re-applies made.</returns>
        public async Task<int> EnforceAsync(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            var stopwatch = Stopwatch.StartNew();
            var reapplies = 0;

            // A missing camera and a camera with no VideoStream both yield Guid.Empty, so the
            // method returns 0 before subscribing. Only the first stream that resolves to a
            // VideoStream is observed.
            var camera = engine.GetEntity<Camera>(cameraGuid);
            var videoStreamGuid = camera?.Streams.FirstOrDefault(streamGuid => engine.GetEntity(streamGuid) is VideoStream) ?? Guid.Empty;
            if (videoStreamGuid == Guid.Empty)
            {
                Log.Debug(
                    $"[{displayName}] EnforceVideoRtsp: no video stream found for '{enrollmentKey}'.");
                return reapplies;
            }

            // Starts at zero, so WaitAsync blocks until the handler releases. Counts raised while
            // no wait is pending are kept for the next wait.
            var invalidated = new SemaphoreSlim(0);
            EventHandler<EntitiesInvalidatedEventArgs> onEntitiesInvalidated = (sender, e) =>
            {
                // Local updates are ignored, so the re-applies made here never count as
                // confirmation. Only a server-side refresh that touches the observed video stream
                // signals.
                if (e?.Entities != null && !e.IsLocalUpdate &&
                    e.Entities.Any(entity => entity.EntityGuid == videoStreamGuid))
                {
                    invalidated.Release();
                }
            };

            // The cast requires the engine to implement INotifyEntityInvalidated, or it throws
            // before the handler is attached. Subscribing before the first read means an
            // invalidation arriving between that read and the first wait is still counted.
            var notifier = (INotifyEntityInvalidated)engine;
            notifier.EntitiesInvalidated += onEntitiesInvalidated;
            try
            {
                // The initial re-apply counts toward MaxReapplies. When the value already reads
                // TCP nothing is written, but the loop still waits for an invalidation to show the
                // value survives the refresh.
                if (!IsVideoRtspOverTcp(videoStreamGuid))
                {
                    reapplies++;
                    Log.Debug(
                        $"[{displayName}] EnforceVideoRtsp: local value is not TCP after {stopwatch.ElapsedMilliseconds} ms - re-applying video and audio " +
                        $"({reapplies}/{MaxReapplies}) for '{enrollmentKey}'.");
                    ReapplyRtspOverTcp(cameraGuid, enrollmentKey, displayName);
                }

                while (stopwatch.Elapsed < ConfirmTimeout)
                {
                    // Confirmed only when an invalidation arrives and the value is TCP;
                    // a revert after an invalidation is re-applied and waited on again.
                    var remaining = ConfirmTimeout - stopwatch.Elapsed;
                    // With no time left, the short-circuit skips the wait and yields false, so the
                    // loop exits. ConfirmTimeout runs from method start, so the lookup and the
                    // first re-apply use up part of it.
                    var invalidatedInTime = remaining > TimeSpan.Zero &&
                           await invalidated.WaitAsync(remaining);
                    if (!invalidatedInTime)
                    {
                        break;
                    }

                    // Several invalidations from one refresh collapse into one check. Without
                    // draining, leftover counts would make the next waits return at once, before
                    // any new refresh.
                    DrainPendingSignals(invalidated);
                    if (IsVideoRtspOverTcp(videoStreamGuid))
                    {
                        Log.Debug(
                            $"[{displayName}] EnforceVideoRtsp: TCP confirmed by invalidation after {stopwatch.ElapsedMilliseconds} ms " +
                            $"({reapplies} re-applies) for '{enrollmentKey}'.");
                        return reapplies;
                    }

                    // Example: the initial re-apply makes reapplies 1 and four reverts raise it to
                    // 5, so a fifth revert breaks here. At most five re-applies are made per call.
                    if (reapplies >= MaxReapplies)
                    {
                        break;
                    }
                    reapplies++;
                    Log.Debug(
                        $"[{displayName}] EnforceVideoRtsp: setting reverted after invalidation at {stopwatch.ElapsedMilliseconds} ms - re-applying " +
                        $"video and audio ({reapplies}/{MaxReapplies}) for '{enrollmentKey}'.");
                    ReapplyRtspOverTcp(cameraGuid, enrollmentKey, displayName);
                }

                Log.Warn(
                    $"[{displayName}] EnforceVideoRtsp: not confirmed after {stopwatch.ElapsedMilliseconds} ms ({reapplies} re-applies) " +
                    $"for '{enrollmentKey}' - falling back to verify loop.");
                return reapplies;
            }
            finally
            {
                notifier.EntitiesInvalidated -= onEntitiesInvalidated;
            }
        }

        /// <summary>
        /// Discards invalidations that arrived while waiting for the current sweep.
        /// </summary>
        private static void DrainPendingSignals(SemaphoreSlim semaphore)
        {
            // Wait(0) takes one count without blocking and returns false once the count is zero,
            // so this empties the semaphore. Signals released afterwards stay for the next wait.
            while (semaphore.Wait(0))
            {
            }
        }

        /// <summary>
        /// Re-applies RTSP over TCP to the video stream and the audio stream.
        /// </summary>
        /// <param name="cameraGuid">The camera whose streams are re-saved for the transport requirement.</param>
        /// <param name="enrollmentKey">The unit's enrollment key.</param>
        /// <param name="displayName">Tracker context.</param>
        private void ReapplyRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            // Video is written before audio; both are re-applied even though only the video stream
            // is read back.
            streamConfigurator.SetVideoRtspOverTcp(cameraGuid, enrollmentKey, displayName);
            streamConfigurator.SetAudioRtspOverTcp(cameraGuid, enrollmentKey, displayName);
        }

        /// <summary>
        /// Whether the camera's video stream currently reads as RTSP-over-TCP.
        /// </summary>
        /// <param name="videoStreamGuid">The video stream to read.</param>
        private bool IsVideoRtspOverTcp(Guid videoStreamGuid)
        {
            // Re-resolves the entity on every call so the read reflects the latest refresh. A
            // missing entity, or one that is not a VideoStream, reads as not TCP.
            return engine.GetEntity(videoStreamGuid) is VideoStream stream &&
                   stream.PreferredConnectionType == StreamConnectionType.RtspStreamOverTcp;
        }
    }
}
