/*
 * Applies the plugin's setup to a video unit and its cameras, and renames units that are already
 * set up. ConfigureNewUnitAsync names the unit and each camera the engine resolves after the
 * wearer and sets each camera's recording mode. It then applies RTSP over TCP and awaits the
 * settings verifier camera by camera, strips the pending suffix from the username and dumps the
 * resulting state to the log. RenameUnitAsync rewrites only names and the username. Both public
 * methods hold one SemaphoreSlim for their whole body, so their runs never interleave, and both
 * swallow exceptions instead of rethrowing them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper;
using SollaNex.Services.Configuration.Streams;
using SollaNex.Services.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;

namespace SollaNex.Services.Configuration
{
    /// <summary>
    /// Configures a VideoUnit and its cameras for streaming via the Genetec.Sdk.
    /// A SemaphoreSlim serializes all configuration calls.
    /// </summary>
    public sealed class VideoUnitConfigurator : IVideoUnitConfigurator
    {
        /// <summary>
        /// Configuration-shape version stamped into the VideoUnit description, giving the
        /// entity a distinct value so the update fires - bump it whenever the configured
        /// shape changes.
        /// </summary>
        private const int ConfigVersion = 1;

        private readonly IEngine               engine;
        private readonly ICameraStreamConfigurator streamConfigurator;
        private readonly ICameraRecordingConfigurator recordingConfigurator;
        private readonly ICameraSettingsVerifier settingsVerifier;

        // Configuration has to be serialised: the first-time configure and the rename can
        // overlap, so each holds this lock across its whole configure-and-save.
        private readonly SemaphoreSlim                   configureLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Creates a <see cref="VideoUnitConfigurator"/>.
        /// </summary>
        /// <param name="engine">The Security Desk engine.</param>
        /// <param name="streamConfigurator">Configures the unit's video and audio streams for RTSP-over-TCP.</param>
        /// <param name="recordingConfigurator">Configures each camera's recording (continuous recording with audio).</param>
        /// <param name="settingsVerifier">Verifies and fixes the configured camera settings.</param>
        internal VideoUnitConfigurator(
            IEngine                   engine,
            ICameraStreamConfigurator streamConfigurator,
            ICameraRecordingConfigurator recordingConfigurator,
            ICameraSettingsVerifier settingsVerifier)
        {
            this.engine                = engine;
            this.streamConfigurator    = streamConfigurator;
            this.recordingConfigurator = recordingConfigurator;
            this.settingsVerifier      = settingsVerifier;
        }

        /// <summary>
        /// First-time configuration of a VideoUnit and its cameras: renames, sets a
        /// distinctive description, and applies the video/audio stream configuration
        /// (video in RTSP-over-TCP mode, audio enabled).
        /// </summary>
        public async Task ConfigureNewUnitAsync(VideoUnit videoUnit, UnitUser unitUser)
        {
            // unitUser is read before the lock is taken, so a null unitUser throws to the caller
            // without acquiring or releasing configureLock.
            string wearerName = unitUser.WearerName;
            string enrollmentKey = unitUser.EnrollmentKey;
            // Example: a WearerName of "Unit7" gives "Unit7_LIVE". That becomes the name of the
            // unit and of every resolved camera, and it prefixes every log line.
            string trackerContext = $"{wearerName}{Globals.LiveSuffix}";

            // A SemaphoreSlim is used here because the body awaits the verifier, and a lock
            // statement cannot be held across an await. It is not reentrant, so the private
            // helpers called inside must not take it.
            await configureLock.WaitAsync();
            try
            {
                // Records whether the username still carries the pending suffix before anything is
                // changed; a null username is checked as empty.
                Log.Info(
                    $"[{trackerContext}] Configuring unit '{enrollmentKey}' " +
                    $"({videoUnit.Guid}) - pending={UnitUser.HasPendingSuffix(videoUnit.Username ?? string.Empty)}.");

                videoUnit.Name = trackerContext;
                Log.Debug($"[{trackerContext}] VideoUnit renamed for key '{enrollmentKey}'.");

                // Each camera is renamed, given its recording mode, switched to TCP and verified
                // before the next one starts.
                foreach (var cameraGuid in videoUnit.Cameras)
                {
                    var camera = engine.GetEntity<Camera>(cameraGuid);
                    // Cameras the engine cannot resolve are skipped without failing the run, so
                    // the unit can still end up marked configured with fewer cameras handled.
                    if (camera == null)
                    {
                        Log.Debug(
                            $"[{trackerContext}] Camera {cameraGuid} not found " +
                            $"for '{enrollmentKey}', skipping.");
                        continue;
                    }

                    camera.Name = trackerContext;
                    Log.Debug($"[{trackerContext}] Camera renamed for key '{enrollmentKey}'.");
                    recordingConfigurator.SetRecordingMode(camera, enrollmentKey, trackerContext);

                    // A change of VideoUnit.Description forces the entity to be invalidated.
                    videoUnit.Description =
                        $"ConfigVersion={ConfigVersion} Configured {DateTime.UtcNow:s}Z";
                    // The ':s' format has no zone designator, so the appended Z is what marks the
                    // stamp as UTC. The stamp is rewritten once per camera in this loop.
                    Log.Debug(
                        $"[{trackerContext}] Updated description to force entity invalidation for '{enrollmentKey}'.");

                    streamConfigurator.SetRtspOverTcp(cameraGuid, enrollmentKey, trackerContext);
                    // Awaited while the lock is held, so a slow verification delays any queued
                    // rename or configure, whatever unit it is for.
                    await settingsVerifier.VerifyAndFixCameraSettingsAsync(cameraGuid, enrollmentKey, trackerContext);
                }

                // Reached only after the loop finishes. An exception anywhere earlier jumps to the
                // catch and leaves the pending suffix in place, so the unit still reads as
                // pending.
                RemovePendingSuffix(videoUnit, enrollmentKey, trackerContext);

                // Stamp description AFTER the suffix rename so the final state also
                // forces an entity invalidation.
                videoUnit.Description =
                    $"ConfigVersion={ConfigVersion} Configured {DateTime.UtcNow:s}Z";
                Log.Debug(
                    $"[{trackerContext}] Updated Final description to force entity invalidation for '{enrollmentKey}'.");

                // Re-reads the unit by Guid from the engine rather than using the local reference.
                // Failures inside it are swallowed there, so they never reach the TrackException
                // below.
                LogUnitConfiguration("Final", videoUnit.Guid, enrollmentKey, trackerContext);
                Log.Info($"[{trackerContext}] Configuration complete for '{enrollmentKey}' " +
                         $"({videoUnit.Guid}).");
            }
            catch (Exception ex)
            {
                // The exception is recorded and not rethrown, so the returned task completes
                // normally even when configuration stopped partway.
                Tracker.Instance.TrackException(ex, $"[{trackerContext}] ConfigureNewUnitAsync Failed For Key '{enrollmentKey}'");
            }
            finally
            {
                Log.Debug($"[{trackerContext}] Released configuration lock for '{enrollmentKey}'.");
                // Released in finally so a failed run does not block every later configure and
                // rename.
                configureLock.Release();
            }
        }

        /// <summary>
        /// Re-applies display name and username to an existing already-configured VideoUnit
        /// and renames its cameras. Does not touch streams, audio, or recording.
        /// </summary>
        /// <param name="videoUnit">Live SDK entity to rename.</param>
        /// <param name="unitUser">Expected user derived from the live enrollment.</param>
        public async Task RenameUnitAsync(VideoUnit videoUnit, UnitUser unitUser)
        {
            // Uses the same lock and naming scheme as ConfigureNewUnitAsync. Description, streams
            // and recording stay as they were.
            string enrollmentKey = unitUser.EnrollmentKey;
            string wearerName = unitUser.WearerName;
            string trackerContext = $"{wearerName}{Globals.LiveSuffix}";

            await configureLock.WaitAsync();
            try
            {
                string previousName = videoUnit.Name;
                videoUnit.Name = trackerContext;
                // The username is replaced outright with UserNameConfigured, rather than having a
                // suffix stripped as RemovePendingSuffix does.
                videoUnit.Username = unitUser.UserNameConfigured;
                Log.Info($"[{trackerContext}] VideoUnit for key '{enrollmentKey}' renamed " +
                         $"from '{previousName}', Username updated to '{unitUser.UserNameConfigured}'.");

                foreach (var cameraGuid in videoUnit.Cameras)
                {
                    var camera = engine.GetEntity<Camera>(cameraGuid);
                    if (camera == null)
                    {
                        Log.Debug(
                            $"[{trackerContext}] Camera {cameraGuid} not found " +
                            $"for '{enrollmentKey}', skipping rename.");
                        continue;
                    }

                    camera.Name = trackerContext;
                    Log.Debug($"[{trackerContext}] Camera renamed for key '{enrollmentKey}'.");
                }
            }
            catch (Exception ex)
            {
                // Failures here go to the log rather than the tracker and are not rethrown.
                // Renames applied before the failure stay applied.
                Log.Error(
                    $"[{trackerContext}] RenameUnitAsync failed for key '{enrollmentKey}': {ex.Message} stack trace {ex.StackTrace}");
            }
            finally
            {
                configureLock.Release();
            }
        }

        /// <summary>
        /// Removes the pending suffix from the VideoUnit's username so the unit counts
        /// as configured.
        /// </summary>
        /// <remarks>
        /// Caller must hold configureLock.
        /// </remarks>
        private void RemovePendingSuffix(VideoUnit videoUnit, string enrollmentKey, string trackerContext)
        {
            string currentUsername = videoUnit.Username ?? string.Empty;
            // The property is written only when the suffix is present, so a username without it
            // gets no write.
            if (UnitUser.HasPendingSuffix(currentUsername))
            {
                videoUnit.Username = UnitUser.StripPendingSuffix(currentUsername);
                Log.Debug(
                    $"[{trackerContext}] Removed pending suffix from '{enrollmentKey}' - unit is now configured.");
            }
        }

        /// <summary>
        /// Logs the effective configuration of a VideoUnit we just configured: the unit,
        /// its cameras (incl. recording mode and event-to-action lists), and every stream
        /// (including the preferred connection type we force to RTSP-over-TCP).
        /// </summary>
        /// <param name="videoUnitGuid">The VideoUnit to dump.</param>
        /// <param name="prefix">Prefixed to every line (e.g. "Final") to distinguish dumps.</param>
        private void LogUnitConfiguration(
            string prefix,
            Guid videoUnitGuid,
            string enrollmentKey,
            string trackerContext)
        {
            try
            {
                // Reads fresh entities from the engine rather than the caller's references, so the
                // dump shows what the engine holds after the saves.
                var videoUnit = engine.GetEntity<VideoUnit>(videoUnitGuid);
                if (videoUnit == null)
                {
                    Log.Debug(
                        $"[{trackerContext}] {prefix}=== Configuration for '{enrollmentKey}': " +
                        $"VideoUnit {videoUnitGuid} not found ===");
                    return;
                }

                Log.Debug($"[{trackerContext}] {prefix}=== Configuration for '{enrollmentKey}' ===");
                Log.Debug(
                    $"[{trackerContext}] {prefix}  VideoUnit: " +
                    $"Guid={videoUnit.Guid} " +
                    $"Username='{videoUnit.Username}'");

                foreach (var cameraGuid in videoUnit.Cameras)
                {
                    var camera = engine.GetEntity<Camera>(cameraGuid);
                    if (camera == null)
                    {
                        Log.Debug($"[{trackerContext}] {prefix}  Camera {cameraGuid}: not found");
                        continue;
                    }

                    var recordingConfiguration = camera.RecordingConfiguration;
                    // A null configuration or mode list prints as an empty value or as the text
                    // "null" below instead of throwing.
                    var recordingModes = recordingConfiguration?.ScheduledRecordingModes;

                    Log.Debug(
                        $"[{trackerContext}] {prefix}  Camera: " +
                        $"Guid={camera.Guid} " +
                        $"RecordingState={camera.RecordingState} ");
                    Log.Debug(
                        $"[{trackerContext}] {prefix}  RecordingConfig: " +
                        $"UseCustomRecordingSettings={recordingConfiguration?.UseCustomRecordingSettings} " +
                        $"ScheduledRecordingModes={(recordingModes != null ? string.Join(", ", recordingModes) : "null")}");

                    foreach (var eventToAction in camera.EventToActions)
                    {
                        Log.Debug(
                            $"[{trackerContext}] {prefix}    EventToAction: " +
                            $"EventType={eventToAction.EventType} " +
                            $"ActionType={eventToAction.Action}");
                    }

                    foreach (var streamGuid in camera.Streams)
                    {
                        var stream = engine.GetEntity<Stream>(streamGuid);
                        if (stream == null)
                        {
                            Log.Debug(
                                $"[{trackerContext}] {prefix}   Stream {streamGuid}: not found");
                            continue;
                        }

                        // Any stream that is not a VideoStream is logged as audio and its
                        // transport is read by reflection. A null result interpolates as an empty
                        // ConfiguredConnection value.
                        if (stream is VideoStream videoStream)
                        {
                            Log.Debug(
                                $"[{trackerContext}] {prefix}    Stream (video): Name='{videoStream.Name}' " +
                                $"Guid={videoStream.Guid} " +
                                $"PreferredConnectionType={videoStream.PreferredConnectionType}");
                        }
                        else
                        {
                            var configuredConnection = AudioStreamConfigurator.TryGetConfiguredConnection(stream);
                            Log.Debug(
                                $"[{trackerContext}] {prefix}    Stream (audio): Name='{stream.Name}' " +
                                $"Guid={stream.Guid} " +
                                $"ConfiguredConnection={configuredConnection}");
                        }
                    }
                }

                Log.Debug($"[{trackerContext}] {prefix}=== End configuration for '{enrollmentKey}' ===");
            }
            catch (Exception ex)
            {
                // Swallowed so a failed dump never changes the outcome of the configure run that
                // called it.
                Log.Error(
                    $"[{trackerContext}] LogUnitConfiguration failed for '{enrollmentKey}': {ex.Message} stack trace {ex.StackTrace}");
            }
        }
    }
}
