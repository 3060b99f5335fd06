using Telvonex.LoggerRegistryConfig;
using SollaNex.Services.Configuration.Streams;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;
using Genetec.Sdk.Queries;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SollaNex.Services.Configuration
{
    /// <summary>
    /// Verifies recording mode plus video and audio RTSP-over-TCP after enrollment. Each setting is
    /// re-applied only when its own check fails, and every attempt is logged.
    /// </summary>
    internal class CameraSettingsVerifier : ICameraSettingsVerifier
    {
        private const int MaxRetries = 5;
        private const int RetryDelayMs = 2000;
        /// <summary>
        /// Timeout for one Directory refresh. With 5 attempts and a 2 s delay between them, the
        /// verify loop can wait up to about 5 × 120 s + 4 × 2 s = 608 s in the worst case.
        /// </summary>
        private const int QueryTimeoutMs = 120000; // 2 min

        private readonly IEngine engine;
        private readonly ICameraStreamConfigurator streamConfigurator;
        private readonly ICameraRecordingConfigurator recordingConfigurator;

        public CameraSettingsVerifier(
            IEngine engine,
            ICameraStreamConfigurator streamConfigurator,
            ICameraRecordingConfigurator recordingConfigurator)
        {
            this.engine = engine;
            this.streamConfigurator = streamConfigurator;
            this.recordingConfigurator = recordingConfigurator;
        }

        public async Task VerifyAndFixCameraSettingsAsync(System.Guid cameraGuid, string enrollmentKey, string displayName)
        {
            // Audio is checked both before and after the verify loop: a video or recording
            // re-apply inside the loop may reset the audio stream, so the final pass catches that.
            object expectedRtspValue = StreamConnectionType.RtspStreamOverTcp;// 32,

            // Apply and verify Audio first — independent of the video/recording settings,
            // so it should not be blocked by recording state or Directory lag.
            this.SetAndVerifyAudioRtspOverTcp(cameraGuid, expectedRtspValue, enrollmentKey, displayName);

            // Optimistic approach: don't pre-check. Apply settings, let the camera
            // goes through a PTZ init, then verify. Only re-apply if verification fails.
            for (int attempt = 1; attempt <= CameraSettingsVerifier.MaxRetries; attempt++)
            {
                Log.Debug($"[{displayName}] VerifyLoop: refreshing entities from directory for '{enrollmentKey}' " + $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                // A failed or timed-out refresh does not stop the attempt. The entity is still
                // read and checked, which may use stale cached values.
                bool refreshOk = await this.RefreshEntitiesFromDirectoryAsync(cameraGuid, enrollmentKey, displayName);
                if (!refreshOk)
                {
                    Log.Error($"[{displayName}] Directory refresh failed for '{enrollmentKey}' " + $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                    // Continue anyway — SDK cache may have updated despite the query failing.
                }

                // The camera is fetched again after each refresh so the checks read the refreshed
                // cache, not an entity captured on an earlier attempt.
                var camera = this.engine.GetEntity<Camera>(cameraGuid);
                if (camera == null)
                {
                    Log.Error($"[{displayName}] VerifySettings: Camera {cameraGuid} " +
                        $"not found for '{enrollmentKey}'.");
                    // A missing camera ends the whole method, so the final audio pass is skipped
                    // too.
                    return;
                }                    

                // Both checks run before either re-apply, so the logged state and the break
                // decision reflect what was read, not what was just written.
                var recordingOk = this.recordingConfigurator.VerifyRecordingMode(camera);
                var videoRtspOk = this.streamConfigurator.VerifyVideoRtspOverTcp(camera, enrollmentKey, displayName);

                // Diagnostic: log the actual current values on each attempt so
                // we can see whether settings are being overwritten or just not
                // being set in the first place (important for production logs).
                this.LogCurrentStreamState(camera, enrollmentKey, displayName, attempt, recordingOk, videoRtspOk, expectedRtspValue);
                                
                if (!recordingOk)
                {
                    Log.Debug($"[{displayName}] Re-applying RecordingMode for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                    this.recordingConfigurator.SetRecordingMode(camera, enrollmentKey, displayName);
                }

                if (!videoRtspOk)
                {
                    Log.Debug($"[{displayName}] Re-applying VideoRtspOverTcp for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                    // Video is re-applied by GUID, unlike recording, which takes the fetched
                    // entity. A re-apply is only confirmed by the next attempt's refresh and
                    // check.
                    this.streamConfigurator.SetVideoRtspOverTcp(cameraGuid, enrollmentKey, displayName);
                }

                // The loop only exits early when both settings read as persisted on the same
                // attempt.
                if (recordingOk && videoRtspOk)
                {
                    Log.Debug($"[{displayName}] Persistable settings verified for '{enrollmentKey}' " + $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                    break;
                }

                Log.Debug($"[{displayName}] Settings overwritten for '{enrollmentKey}' " +
                    $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}) - " +
                    $"RecordingMode={recordingOk}, " +
                    $"VideoRtsp={videoRtspOk}");

                // No delay after the last attempt. On failure the method still falls through to
                // the audio pass instead of throwing.
                if (attempt == CameraSettingsVerifier.MaxRetries)
                {
                    Log.Error($"[{displayName}] Persistable settings could not " +
                        $"be confirmed on camera {cameraGuid} " +
                        $"for '{enrollmentKey}' after {CameraSettingsVerifier.MaxRetries} attempts.");
                }
                else
                {
                    await Task.Delay(RetryDelayMs);
                }
            }

            this.SetAndVerifyAudioRtspOverTcp(cameraGuid, expectedRtspValue, enrollmentKey, displayName);
        }

        /// <summary>
        /// Forces a Directory refresh of the Camera + its streams, so
        /// <see cref="IEngine.GetEntity{TEntity}"/> returns values the Directory has
        /// actually persisted (rather than endpoint-reported, lag-prone live values).
        /// </summary>
        /// <remarks>
        /// Without this, <c>VerifySettings</c> samples can hit a window where the camera
        /// is mid PTZ-init (returning <c>RecordingState=0, UseCustomRecording=null,
        /// AudioRecording=null, PreferredConnectionType=Unknown</c>), produce false
        /// "not persisted" readings, and consume all retries without actually fixing anything.
        /// </remarks>
        private async Task<bool> RefreshEntitiesFromDirectoryAsync(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            try
            {
                // The "as" cast yields null instead of throwing if the report manager returns
                // another query type, so this is handled as a refresh failure.
                var query = this.engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
                if (query == null)
                {                    
                    Log.Error($"[{displayName}] Failed to create EntityConfigurationQuery for '{enrollmentKey}'.");
                    return false;
                }

                query.EntityTypeFilter.Add(EntityType.Camera);
                query.EntityTypeFilter.Add(EntityType.VideoStream);
                query.DownloadAllRelatedData = true;
                query.EntityGuids.Add(cameraGuid);

                // Include stream GUIDs so the refreshed cache has current stream state too.
                var cameraEntity = this.engine.GetEntity<Camera>(cameraGuid);
                if (cameraEntity != null)
                {
                    foreach (Guid streamGuid in cameraEntity.Streams)
                    {
                        query.EntityGuids.Add(streamGuid);
                    }
                }
                // Wraps the Begin/End pair as a Task so it can be raced against the timeout. On
                // timeout the query is not cancelled and may still complete later.
                var queryTask = Task.Factory.FromAsync<QueryCompletedEventArgs>(query.BeginQuery, query.EndQuery, null);
                var timeoutTask = Task.Delay(CameraSettingsVerifier.QueryTimeoutMs);
                var completed = await Task.WhenAny(queryTask, timeoutTask);

                if (completed != queryTask)
                {
                    Log.Error($"[{displayName}] RefreshEntitiesFromDirectoryAsync timed out " +
                        $"after {CameraSettingsVerifier.QueryTimeoutMs}ms for camera {cameraGuid} " +
                        $"('{enrollmentKey}').");
                    return false;
                }


                // Awaiting the completed task rethrows any query fault, which the catch below
                // turns into a false result.
                await queryTask;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"[{displayName}] RefreshEntitiesFromDirectoryAsync failed for camera {cameraGuid} " +
                    $"('{enrollmentKey}'): {ex}.");
                return false;
            }
        }

        /// <summary>
        /// Logs the camera's current state (recording + per-stream connection types)
        /// for diagnostics. Called once per verify loop iteration so transient
        /// per-attempt readings can be correlated to the verification outcome.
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
            try
            {
                var recordingConfig = camera.RecordingConfiguration;
                Log.Debug(
                    $"[{displayName}] VerifyState (attempt {attempt}/{CameraSettingsVerifier.MaxRetries}) " +
                    $"for '{enrollmentKey}': " +
                    $"RecordingState={camera.RecordingState}, " +
                    $"UseCustomRecording={recordingConfig?.UseCustomRecordingSettings}, " +
                    $"AudioRecording={recordingConfig?.AudioRecording}, " +
                    $"RecordingOk={recordingOk}");

                foreach (Guid streamGuid in camera.Streams)
                {
                    // Streams that are not in the cache are skipped silently; this method is
                    // diagnostic only.
                    var stream = this.engine.GetEntity<Stream>(streamGuid);
                    if (stream == null)
                    {
                        continue;
                    }

                    // Any stream that is not a VideoStream is logged as audio here, whatever its
                    // actual type.
                    if (stream is VideoStream videoStreamEntity)
                    {
                        Log.Debug(
                            $"[{displayName}] VerifyState (attempt {attempt}/{CameraSettingsVerifier.MaxRetries}) " +
                            $"for '{enrollmentKey}': Video '{videoStreamEntity.Name}' " +
                            $"PreferredConnectionType={videoStreamEntity.PreferredConnectionType} " +
                            $"(expected=RtspStreamOverTcp), VideoRtspOk={videoRtspOk}");
                    }
                    else
                    {
                        var configuredConnection = AudioStreamConfigurator.TryGetConfiguredConnection(stream);
                        Log.Debug(
                            $"[{displayName}] VerifyState (attempt {attempt}/{CameraSettingsVerifier.MaxRetries}) " +
                            $"for '{enrollmentKey}': Audio '{stream.Name}' " +
                            $"ConfiguredConnection={configuredConnection} " +
                            $"(expected={expectedRtspValue})");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Debug and swallowed so a diagnostic failure never interrupts
                // verification.
                Log.Debug($"[{displayName}] LogCurrentStreamState failed for '{enrollmentKey}': {ex.Message} stack trace {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Forces the audio stream to <c>RtspStreamOverTcp</c> and retries
        /// - re-applying the setting and re-verifying -
        /// up to <see cref="MaxRetries"/> times if it does not persist.
        /// Independent of the video/recording settings verification loop:
        /// if the camera is busy on the video stream's <c>AudioRecording</c>/
        /// <c>RecordingState</c> dimension, the success-exit of the video loop
        /// would otherwise skip this fix entirely.
        /// </summary>
        private void SetAndVerifyAudioRtspOverTcp(Guid cameraGuid, object expectedRtspValue, string enrollmentKey, string displayName)
        {
            for (int attempt = 1; attempt <= CameraSettingsVerifier.MaxRetries; attempt++)
            {
                // No Directory refresh happens here, so the first check reads whatever the SDK
                // cache currently holds.
                var currentCamera = this.engine.GetEntity<Camera>(cameraGuid);
                if (currentCamera == null)
                {
                    Log.Debug($"[{displayName}] SetAndVerifyAudioRtspOverTcp: " +
                        $"Camera {cameraGuid} not found for '{enrollmentKey}'.");
                    return;
                }

                // Re-verify against the freshly fetched entity.
                if (this.streamConfigurator.VerifyAudioRtspOverTcp(currentCamera, expectedRtspValue, enrollmentKey, displayName))
                {
                    Log.Debug($"[{displayName}] Audio RtspOverTcp verified for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                    return;
                }

                Log.Debug($"[{displayName}] Re-applying AudioRtspOverTcp for '{enrollmentKey}' " +
                         $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                // The result is checked straight away, with no delay or refresh. A write that
                // lands later is only seen on the next attempt.
                this.streamConfigurator.SetAudioRtspOverTcp(cameraGuid, enrollmentKey, displayName);

                // Re-fetch and re-verify after the apply.
                currentCamera = this.engine.GetEntity<Camera>(cameraGuid);
                if (currentCamera == null)
                {
                    Log.Debug($"[{displayName}] SetAndVerifyAudioRtspOverTcp: " +
                        $"Camera {cameraGuid} not found after apply " +
                        $"for '{enrollmentKey}'.");
                    return;
                }

                if (this.streamConfigurator.VerifyAudioRtspOverTcp(currentCamera, expectedRtspValue, enrollmentKey, displayName))
                {
                    Log.Debug($"[{displayName}] Audio RtspOverTcp set for '{enrollmentKey}' " +
                        $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
                    return;
                }

                Log.Debug($"[{displayName}] Audio RtspOverTcp re-apply failed for '{enrollmentKey}' " +
                         $"(attempt {attempt}/{CameraSettingsVerifier.MaxRetries}).");
            }

            // Reached only when all attempts fail. It is logged but not reported to the caller,
            // which carries on regardless.
            Log.Error($"[{displayName}] Audio RtspOverTcp could not be set " +
                $"for '{enrollmentKey}' after {CameraSettingsVerifier.MaxRetries} attempts.");
        }
    }
}
