/*
 * Confirms that a camera's recording mode and the RTSP-over-TCP connection type of its video and
 * audio streams have persisted, and re-applies whichever has not. The video RTSP enforcer runs
 * once, and then up to five attempts each do the following: refresh the camera from the directory,
 * read the engine's entity, check the three settings, and re-apply any that fail. The loop stops
 * as soon as a refresh succeeded and all three checks passed on the same attempt. Attempts are two
 * seconds apart. Results surface only through logs and the tracker, never through an exception or
 * a return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;

namespace SollaNex.Services.Configuration
{
    /// <summary>
    /// Verifies that the persistable recording and RTSP-over-TCP settings are set on the camera
    /// and its streams after the configuration call, and re-applies them
    /// if they have been overwritten.
    /// </summary>
    internal class CameraSettingsVerifier : ICameraSettingsVerifier
    {
        /// <summary>
        /// The positional placeholders follow the argument order passed to TrackError after the
        /// final failed attempt.
        /// </summary>
        private const string SettingsNotConfirmedFormat =
            "RecordingOk={0}, VideoRtspOk={1}, AudioRtspOk={2}, refreshed={3}, EnforceReapplies={4}";

        /// <summary>
        /// With 5 attempts and a 2000 ms pause between them, a run that never confirms spends 4 × 2
        /// s = 8 s in delays, plus the time taken by each attempt's directory refresh.
        /// </summary>
        private const int MaxRetries = 5;

        private const int RetryDelayMs = 2000;

        private readonly IEngine engine;
        private readonly Streams.ICameraStreamConfigurator streamConfigurator;
        private readonly ICameraRecordingConfigurator recordingConfigurator;
        private readonly IVideoRtspOverTcpEnforcer videoRtspEnforcer;
        private readonly IDirectoryEntityRefresher directoryRefresher;

        /// <param name="engine">The Genetec SDK engine used to resolve the camera and its streams.</param>
        /// <param name="streamConfigurator">Applies and verifies the RTSP-over-TCP configuration for camera streams.</param>
        /// <param name="recordingConfigurator">Applies and verifies the camera recording mode.</param>
        /// <param name="videoRtspEnforcer">Ensures the video stream is configured to use RTSP-over-TCP.</param>
        /// <param name="directoryRefresher">Refreshes camera and stream entities from the Genetec directory before verification.</param>
        public CameraSettingsVerifier(
            IEngine engine,
            Streams.ICameraStreamConfigurator streamConfigurator,
            ICameraRecordingConfigurator recordingConfigurator,
            IVideoRtspOverTcpEnforcer videoRtspEnforcer,
            IDirectoryEntityRefresher directoryRefresher)
        {
            this.engine = engine;
            this.streamConfigurator = streamConfigurator;
            this.recordingConfigurator = recordingConfigurator;
            this.videoRtspEnforcer = videoRtspEnforcer;
            this.directoryRefresher = directoryRefresher;
        }

        /// <inheritdoc />
        public async Task VerifyAndFixCameraSettingsAsync(
            Guid cameraGuid,
            string enrollmentKey,
            string displayName)
        {
            // The expected value is boxed as object to match the audio verifier and
            // TryGetConfiguredConnection, both of which handle the connection value as object.
            object expectedRtspValue = StreamConnectionType.RtspStreamOverTcp;

            // The enforcer runs once, before the loop. Its count does not affect control flow and
            // only appears in telemetry and the final error.
            int enforceReapplies = await videoRtspEnforcer.EnforceAsync(
                cameraGuid, enrollmentKey, displayName);

            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                Log.Debug(
                    $"[{displayName}] VerifyLoop: refreshing entities from directory for " +
                    $"'{enrollmentKey}' (attempt {attempt}/{MaxRetries}).");

                bool refreshed = await directoryRefresher.RefreshCameraAsync(
                    cameraGuid, enrollmentKey, displayName);

                // A failed refresh does not end the loop. The checks still run on whatever the
                // engine holds, but this attempt cannot count as confirmed.
                if (!refreshed)
                {
                    Log.Error(
                        $"[{displayName}] Directory refresh failed for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{MaxRetries}).");
                }

                // The camera is fetched again on every attempt so that the checks see the entity
                // as it stands after the refresh.
                var camera = engine.GetEntity<Camera>(cameraGuid);

                // A missing camera ends verification immediately, without the final error log or
                // any telemetry.
                if (camera == null)
                {
                    Log.Error(
                        $"[{displayName}] VerifySettings: Camera {cameraGuid} not found for '{enrollmentKey}'.");

                    return;
                }

                // All three checks run before any re-apply, so the logged state shows the values
                // the attempt started with.
                bool recordingOk = recordingConfigurator.VerifyRecordingMode(camera);
                bool videoRtspOk = streamConfigurator.VerifyVideoRtspOverTcp(camera, enrollmentKey, displayName);
                bool audioRtspOk = streamConfigurator.VerifyAudioRtspOverTcp(
                    camera, expectedRtspValue, enrollmentKey, displayName);

                LogCurrentStreamState(camera, enrollmentKey, displayName, attempt,
                    recordingOk, videoRtspOk, expectedRtspValue);

                if (!recordingOk)
                {
                    Log.Debug(
                        $"[{displayName}] Re-applying RecordingMode for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{MaxRetries}).");

                    recordingConfigurator.SetRecordingMode(camera, enrollmentKey, displayName);
                }

                // A single call re-applies both stream settings, even when only one of them
                // failed.
                if (!videoRtspOk || !audioRtspOk)
                {
                    Log.Debug(
                        $"[{displayName}] Re-applying VideoRtspOverTcp and AudioRtspOverTcp " +
                        $"for '{enrollmentKey}' (attempt {attempt}/{MaxRetries}) - " +
                        $"VideoRtspOk={videoRtspOk}, AudioRtspOk={audioRtspOk}.");

                    streamConfigurator.SetRtspOverTcp(cameraGuid, enrollmentKey, displayName);
                }

                // Success is judged on values read before this attempt's re-applies, so a
                // re-applied setting can only be confirmed on a later attempt. For example, if
                // attempt 1 finds recording wrong, it re-applies it and cannot break. If attempt 2
                // then refreshes and all three checks pass, the loop stops and tracks Attempts=2.
                if (refreshed && recordingOk && videoRtspOk && audioRtspOk)
                {
                    Log.Debug(
                        $"[{displayName}] Persistable settings verified for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{MaxRetries}).");

                    Tracker.Instance.TrackEvent("Camera Settings Verified", properties: null, metrics: new Dictionary<string, double>
                    {
                        { "Attempts", attempt },
                        { "MaxRetries", MaxRetries },
                        { "EnforceReapplies", enforceReapplies }
                    });

                    break;
                }

                Log.Debug(
                    $"[{displayName}] Settings overwritten for '{enrollmentKey}' " +
                    $"(attempt {attempt}/{MaxRetries}) - " +
                    $"RecordingMode={recordingOk}, " +
                    $"VideoRtsp={videoRtspOk}, " +
                    $"AudioRtsp={audioRtspOk}");

                // Only the last attempt skips the delay and records the failure, so anything
                // re-applied on the fifth attempt is not read back.
                if (attempt == MaxRetries)
                {
                    Log.Error(
                        $"[{displayName}] Persistable settings could not " +
                        $"be confirmed on camera {cameraGuid} " +
                        $"for '{enrollmentKey}' after {MaxRetries} attempts.");

                    Tracker.Instance.TrackError("Camera Settings Not Confirmed", null, SettingsNotConfirmedFormat, recordingOk, videoRtspOk, audioRtspOk, refreshed, enforceReapplies);
                }
                else
                {
                    // The pause is fixed, with no growth between attempts.
                    await Task.Delay(RetryDelayMs);
                }
            }
        }

        /// <summary>
        /// Logs the current recording configuration and per-stream connection type for
        /// diagnostic evidence alongside the comparison result.
        /// </summary>
        private void LogCurrentStreamState(
            Camera camera,
            string enrollmentKey,
            string displayName,
            int attempt,
            bool recordingOk,
            bool videoRtspOk,
            object expectedRtspValue)
        {
            // This method is diagnostic only. Any exception goes to the tracker and is swallowed
            // so that it cannot interrupt the verification loop.
            try
            {
                var config = camera.RecordingConfiguration;

                // The null-conditional access prints empty values when the recording configuration
                // is null, instead of throwing.
                Log.Debug(
                    $"[{displayName}] VerifyState (attempt {attempt}/{MaxRetries}) " +
                    $"for '{enrollmentKey}': " +
                    $"RecordingState={camera.RecordingState}, " +
                    $"UseCustomRecording={config?.UseCustomRecordingSettings}, " +
                    $"AudioRecording={config?.AudioRecording}, " +
                    $"RecordingOk={recordingOk}");

                foreach (Guid streamGuid in camera.Streams)
                {
                    var stream = engine.GetEntity<Stream>(streamGuid);

                    // Streams the engine cannot resolve are left out of the log.
                    if (stream == null)
                    {
                        continue;
                    }

                    // Any stream that is not a VideoStream is logged as audio, with its configured
                    // connection read through the audio configurator's helper.
                    if (stream is VideoStream videoStream)
                    {
                        // The line shows this stream's stored connection type next to the
                        // camera-wide VideoRtspOk result; no per-stream comparison is made.
                        Log.Debug(
                            $"[{displayName}] VerifyState (attempt {attempt}/{MaxRetries}) " +
                            $"for '{enrollmentKey}': Video '{videoStream.Name}' " +
                            $"PreferredConnectionType={videoStream.PreferredConnectionType} " +
                            $"(expected=RtspStreamOverTcp), " +
                            $"VideoRtspOk={videoRtspOk}");
                    }
                    else
                    {
                        object configured = Streams.AudioStreamConfigurator.TryGetConfiguredConnection(stream);

                        Log.Debug(
                            $"[{displayName}] VerifyState (attempt {attempt}/{MaxRetries}) " +
                            $"for '{enrollmentKey}': Audio '{stream.Name}' " +
                            $"ConfiguredConnection={configured} " +
                            $"(expected={expectedRtspValue})");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackError("Log Current Stream State Failed", ex, "attempt {0}/{1}", attempt, MaxRetries);
            }
        }
    }
}
