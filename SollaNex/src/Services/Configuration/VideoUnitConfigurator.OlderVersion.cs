/*
 * Applies body-worn unit configuration to Security Center entities. ConfigureNewUnitAsync renames
 * the unit and each camera to the wearer name plus "_LIVE". For every camera it then asks the
 * stream configurator for TCP, the recording configurator for the recording mode, and the settings
 * verifier to confirm and reapply. Afterwards it clears the pending marker from Username and logs
 * what Directory returns. RenameUnitAsync only renames and resets Username, and
 * IsVideoSetToTcpAsync reads video stream connection types. All three public methods share one
 * single-slot semaphore, so on one instance they never overlap.
 */
namespace SollaNex.Services.Configuration;

using System;
using System.Threading;
using System.Threading.Tasks;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Collections;
using Genetec.Sdk.Entities.Video;

using global::Telvonex.LoggerRegistryConfig;

using SollaNex.Services.Configuration.Streams;
using SollaNex.Services.Models;

// ---------------------------------------------------------------------------
// VideoUnitConfigurator
// ---------------------------------------------------------------------------

/// <summary>
/// Single instance that serialises all configuration calls through a
/// <see cref="SemaphoreSlim"/> so only one VideoUnit is ever being modified
/// against the Security Center SDK at a time.
/// </summary>
public sealed class VideoUnitConfigurator : IVideoUnitConfigurator
{
    /// <summary>
    /// Written into each Description stamp as text; nothing in this class reads it back.
    /// </summary>
    private const int ConfigVersion = 1;

    private readonly IEngine engine;
    private readonly ICameraStreamConfigurator streamConfigurator;
    private readonly ICameraRecordingConfigurator recordingConfigurator;
    private readonly ICameraSettingsVerifier settingsVerifier;
    /// <summary>
    /// With a single slot, every public operation waits for the previous one to finish; each
    /// successful WaitAsync is paired with exactly one Release in a finally block.
    /// </summary>
    private readonly SemaphoreSlim configureLock = new(1, 1);

    /// <summary>
    /// None of the collaborators is null-checked here, and the constructor is internal, so
    /// instances are built inside this assembly.
    /// </summary>
    internal VideoUnitConfigurator(
        IEngine engine,
        ICameraStreamConfigurator streamConfigurator,
        ICameraRecordingConfigurator recordingConfigurator,
        ICameraSettingsVerifier settingsVerifier)
    {
        this.engine = engine;
        this.streamConfigurator = streamConfigurator;
        this.recordingConfigurator = recordingConfigurator;
        this.settingsVerifier = settingsVerifier;
    }

    public void Dispose()
    {
        // After disposal, any further call fails at WaitAsync with ObjectDisposedException.
        this.configureLock.Dispose();
    }

    // =========================================================================
    // ConfigureNewUnitAsync — called after enrollment dialog completes
    // =========================================================================

    public async Task ConfigureNewUnitAsync(VideoUnit videoUnit, UnitUser unitUser)
    {
        // The wearer name serves as the serial number, so a wearer "BW1234" gives the unit and its
        // cameras the name "BW1234_LIVE".
        var serialNumber = unitUser.WearerName;
        var enrollmentKey = unitUser.EnrollmentKey;
        var displayName = serialNumber + "_LIVE";
        // The lock is acquired before the try, so the finally only releases a slot this call
        // actually holds.
        await this.configureLock.WaitAsync();
        try
        {
            Log.Info("[" + displayName + $"] Configuring unit '{enrollmentKey}' " +
                     $"({videoUnit.Guid}) - " +
                     $"pending={UnitUser.HasPendingSuffix(videoUnit.Username ?? string.Empty)}.");

            // The unit is renamed before any camera is touched, so a failure later in the loop
            // still leaves the new unit name in place.
            videoUnit.Name = displayName;
            Log.Debug("[" + displayName + $"] VideoUnit renamed for key '{enrollmentKey}'.");

            // Cameras the engine cannot resolve are skipped and do not stop the loop or the steps
            // after it.
            foreach (var cameraGuid in videoUnit.Cameras)
            {
                var camera = this.engine.GetEntity<Camera>(cameraGuid);
                if (camera == null)
                {
                    Log.Debug("[" + displayName + $"] Camera {cameraGuid} not found " +
                        $"for '{enrollmentKey}', skipping.");
                    continue;
                }

                camera.Name = displayName;
                Log.Debug("[" + displayName + $"] Camera renamed for key '{enrollmentKey}'.");

                // Stream and recording settings are written first, so the verification at the end
                // of this iteration has something to check and, where needed, reapply.
                this.streamConfigurator.SetRtspOverTcp(cameraGuid, enrollmentKey, displayName);
                this.recordingConfigurator.SetRecordingMode(camera, enrollmentKey, displayName);

                // Force SDK cache invalidation so the entity is re-read from
                // Directory on the next GetEntity call.
                videoUnit.Description = $"ConfigVersion={ConfigVersion} Configured {DateTime.UtcNow:s}Z";
                Log.Debug("[" + displayName + $"] Updated description to force entity invalidation for '{enrollmentKey}'.");

                // This is awaited inside the loop while the lock is held, so cameras are verified
                // one at a time; an exception here skips the remaining cameras and the
                // pending-suffix removal.
                await this.settingsVerifier.VerifyAndFixCameraSettingsAsync(cameraGuid, enrollmentKey, displayName);
            }

            // Runs after all camera work; an exception before it leaves the pending suffix, so the
            // unit is configured again on its next event. The suffix is stripped only when present,
            // so repeating the call changes nothing.
            this.RemovePendingSuffix(videoUnit, enrollmentKey, displayName);

            // Final description write.
            videoUnit.Description = $"ConfigVersion={ConfigVersion} Configured {DateTime.UtcNow:s}Z";
            Log.Debug("[" + displayName + $"] Updated Final description to force entity invalidation for '{enrollmentKey}'.");

            // Dump full configuration.
            this.LogUnitConfiguration(
                "Final",
                videoUnit.Guid,
                enrollmentKey,
                displayName);

            // Exceptions are logged and not rethrown, so callers always see a completed task even
            // when configuration stopped partway; such a unit keeps its pending suffix.
            Log.Info("[" + displayName + $"] Configuration complete for '{enrollmentKey}' " +
                     $"({videoUnit.Guid}).");
        }
        catch (Exception ex)
        {
            Log.Error("[" + displayName + $"] ConfigureNewUnitAsync failed for key '{enrollmentKey}': " +
                      $"{ex.Message} stack trace {ex.StackTrace}");
        }
        finally
        {
            Log.Debug("[" + displayName + $"] Released configuration lock for '{enrollmentKey}'.");
            // Released in the finally, so a failed configuration does not leave later calls
            // waiting forever.
            this.configureLock.Release();
        }
    }

    // =========================================================================
    // RenameUnitAsync
    // =========================================================================

    public async Task RenameUnitAsync(VideoUnit videoUnit, UnitUser unitUser)
    {
        var enrollmentKey = unitUser.EnrollmentKey;
        var serialNumber = unitUser.WearerName;
        var displayName = serialNumber + "_LIVE";
        await this.configureLock.WaitAsync();
        try
        {
            // Captured only for the log line below.
            var previousName = videoUnit.Name;
            videoUnit.Name = displayName;
            // Unlike ConfigureNewUnitAsync, this overwrites Username with the configured value
            // instead of stripping a suffix, and it leaves streams and recording mode as they are.
            videoUnit.Username = unitUser.UserNameConfigured;
            Log.Info("[" + displayName + $"] VideoUnit for key '{enrollmentKey}' renamed from '{previousName}', " +
                     $"Username updated to '{unitUser.UserNameConfigured}'.");

            foreach (var cameraGuid in videoUnit.Cameras)
            {
                var camera = this.engine.GetEntity<Camera>(cameraGuid);
                if (camera == null)
                {
                    Log.Debug("[" + displayName + $"] Camera {cameraGuid} not found " +
                        $"for '{enrollmentKey}', skipping rename.");
                    continue;
                }

                camera.Name = displayName;
                Log.Debug("[" + displayName + $"] Camera renamed for key '{enrollmentKey}'.");
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers see a completed task even when some
            // cameras were not renamed.
            Log.Error("[" + displayName + $"] RenameUnitAsync failed for key '{enrollmentKey}': " +
                      $"{ex.Message} stack trace {ex.StackTrace}");
        }
        finally
        {
            this.configureLock.Release();
        }
    }

    // =========================================================================
    // IsVideoSetToTcpAsync
    // =========================================================================

    public async Task<bool> IsVideoSetToTcpAsync(VideoUnit videoUnit)
    {
        // Returns before taking the lock, so a null unit never waits behind a running
        // configuration.
        if (videoUnit == null)
        {
            return false;
        }

        // Holding the lock means this check cannot interleave with a configuration or rename
        // running on the same instance.
        await this.configureLock.WaitAsync();
        try
        {
            // Unlike the other public methods, there is no catch here: SDK exceptions reach the
            // caller, and the finally still releases the lock.
            foreach (var cameraGuid in videoUnit.Cameras)
            {
                var camera = this.engine.GetEntity<Camera>(cameraGuid);
                if (camera == null)
                {
                    continue;
                }

                foreach (var streamGuid in camera.Streams)
                {
                    // The cast turns non-video streams into null, which is ignored, so audio
                    // connection settings never affect the result.
                    var stream = this.engine.GetEntity<Stream>(streamGuid) as VideoStream;
                    if (stream != null && stream.PreferredConnectionType != StreamConnectionType.RtspStreamOverTcp)
                    {
                        return false;
                    }
                }
            }

            // A unit with no cameras reports false. If a unit lists two camera GUIDs and neither
            // resolves, no stream is checked and the result is true.
            return videoUnit.Cameras.Count > 0;
        }
        finally
        {
            this.configureLock.Release();
        }
    }

    // =========================================================================
    // Pending suffix removal
    // =========================================================================

    private void RemovePendingSuffix(VideoUnit videoUnit, string enrollmentKey, string displayName)
    {
        var username = videoUnit.Username ?? string.Empty;
        if (UnitUser.HasPendingSuffix(username))
        {
            videoUnit.Username = UnitUser.StripPendingSuffix(username);
            Log.Debug("[" + displayName + $"] Removed pending suffix from '{enrollmentKey}' " +
                      $"- unit is now configured.");
        }
    }

    // =========================================================================
    // LogUnitConfiguration — full configuration dump
    // =========================================================================

    /// <summary>
    /// Re-retrieves the VideoUnit from Directory and logs its full configuration
    /// with the given prefix. Called as the last step of ConfigureNewUnitAsync so the log
    /// reflects what Directory actually persisted rather than in-memory state.
    /// </summary>
    private void LogUnitConfiguration(
        string prefix, Guid videoUnitGuid, string enrollmentKey, string displayName)
    {
        try
        {
            var videoUnit = this.engine.GetEntity<VideoUnit>(videoUnitGuid);
            if (videoUnit == null)
            {
                Log.Debug("[" + displayName + $"] {prefix}=== Configuration for '{enrollmentKey}': " +
                          $"VideoUnit {videoUnitGuid} not found ===");
                return;
            }

            Log.Debug("[" + displayName + $"] {prefix}=== Configuration for '{enrollmentKey}' ===");
            Log.Debug("[" + displayName + $"] {prefix}  VideoUnit: " +
                      $"Guid={videoUnit.Guid} " +
                      $"Username='{videoUnit.Username}'");

            foreach (var cameraGuid in videoUnit.Cameras)
            {
                var camera = this.engine.GetEntity<Camera>(cameraGuid);
                if (camera == null)
                {
                    Log.Debug("[" + displayName + $"] {prefix}  Camera {cameraGuid}: not found");
                    continue;
                }

                var config = camera.RecordingConfiguration;
                // Either value may be null; both are still printed, with a missing mode list shown
                // as the text "null".
                var modes  = config?.ScheduledRecordingModes;

                Log.Debug("[" + displayName + $"] {prefix}  Camera: " +
                          $"Guid={camera.Guid} " +
                          $"RecordingState={camera.RecordingState} ");
                Log.Debug("[" + displayName + $"] {prefix}  RecordingConfig: " +
                          $"UseCustomRecordingSettings=" +
                          $"{config?.UseCustomRecordingSettings} " +
                          $"ScheduledRecordingModes=" +
                          $"{(modes != null ? string.Join(", ", modes) : "null")}");

                // Event-to-action rules are only listed here and are not compared against
                // anything.
                foreach (var eta in camera.EventToActions)
                {
                    Log.Debug("[" + displayName + $"] {prefix}    EventToAction: " +
                              $"EventType={eta.EventType} " +
                              $"ActionType={eta.Action}");
                }

                foreach (var streamGuid in camera.Streams)
                {
                    var stream = this.engine.GetEntity<Stream>(streamGuid);
                    if (stream == null)
                    {
                        Log.Debug("[" + displayName + $"] {prefix}   Stream {streamGuid}: not found");
                        continue;
                    }

                    var videoStream = stream as VideoStream;
                    if (videoStream != null)
                    {
                        Log.Debug("[" + displayName + $"] {prefix}    Stream (video): " +
                                  $"Name='{videoStream.Name}' " +
                                  $"Guid={videoStream.Guid} " +
                                  $"PreferredConnectionType=" +
                                  $"{videoStream.PreferredConnectionType}");
                    }
                    else
                    {
                        // Every non-video stream is logged as audio with the value read by
                        // reflection; a value that cannot be read prints as empty.
                        var audioConfiguredConnection = AudioStreamConfigurator.TryGetConfiguredConnection(stream);
                        Log.Debug("[" + displayName + $"] {prefix}    Stream (audio): " +
                                  $"Name='{stream.Name}' " +
                                  $"Guid={stream.Guid} " +
                                  $"ConfiguredConnection={audioConfiguredConnection}");
                    }
                }
            }

            Log.Debug("[" + displayName + $"] {prefix}=== End configuration for '{enrollmentKey}' ===");
        }
        catch (Exception ex)
        {
            // Errors during the dump are caught here, so a logging failure never reaches
            // ConfigureNewUnitAsync's catch and is not reported as a configuration failure.
            Log.Error("[" + displayName + $"] LogUnitConfiguration failed for '{enrollmentKey}': " +
                      $"{ex.Message} stack trace {ex.StackTrace}");
        }
    }
}
