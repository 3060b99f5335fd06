/*
 * Switches a camera's streams to RTSP over TCP and checks the result. Both setting and verifying
 * walk the camera's stream GUIDs through the engine and split them by type. VideoStream entities
 * go through the typed PreferredConnectionType property. Every other stream is treated as audio
 * and handed to AudioStreamConfigurator's reflection helpers. Streams the engine cannot resolve
 * are skipped in both directions.
 */
namespace SollaNex.Services.Configuration.Streams;

using System;

using Genetec.Sdk;
using Genetec.Sdk.Entities;

using global::Telvonex.LoggerRegistryConfig;

internal class CameraStreamConfigurator : ICameraStreamConfigurator
{
    private readonly IEngine engine;

    public CameraStreamConfigurator(IEngine engine)
    {
        this.engine = engine;
    }

    /// <summary>
    /// Runs the video pass, then the audio pass, and each pass looks the camera up again; a missing
    /// camera is logged and skipped rather than reported to the caller.
    /// </summary>
    public void SetRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
    {
        this.SetVideoRtspOverTcp(cameraGuid, enrollmentKey, displayName);
        this.SetAudioRtspOverTcp(cameraGuid, enrollmentKey, displayName);
    }

    public void SetVideoRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
    {
        this.ApplyRtspOverTcp(cameraGuid, enrollmentKey, displayName, isVideo: true);
    }

    public void SetAudioRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
    {
        this.ApplyRtspOverTcp(cameraGuid, enrollmentKey, displayName, isVideo: false);
    }

    public bool VerifyVideoRtspOverTcp(Genetec.Sdk.Entities.Camera camera, string enrollmentKey, string displayName)
    {
        // A null expected value does no harm here, because the video pass never reaches the audio
        // comparison.
        return this.VerifyStreams(camera, enrollmentKey, displayName, isVideo: true, expectedRtspValue: null);
    }

    public bool VerifyAudioRtspOverTcp(Genetec.Sdk.Entities.Camera camera, object expectedRtspValue, string enrollmentKey, string displayName)
    {
        return this.VerifyStreams(camera, enrollmentKey, displayName, isVideo: false, expectedRtspValue);
    }

    // =========================================================================
    // Private helpers
    // =========================================================================

    private void ApplyRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName, bool isVideo)
    {
        // Only labels log lines with the public entry point that asked for the change.
        var methodName = isVideo ? nameof(SetVideoRtspOverTcp) : nameof(SetAudioRtspOverTcp);
        var camera = this.engine.GetEntity<Camera>(cameraGuid);
        if (camera == null)
        {
            Log.Debug("[" + displayName + $"] {methodName}: Camera {cameraGuid} " +
                      $"not found for '{enrollmentKey}'.");
            return;
        }

        foreach (var streamGuid in camera.Streams)
        {
            var stream = this.engine.GetEntity<Stream>(streamGuid);
            if (stream == null)
            {
                continue;
            }

            // In the video pass, a non-video stream falls through both branches and is left
            // untouched.
            if (isVideo)
            {
                var videoStream = stream as VideoStream;
                if (videoStream != null)
                {
                    videoStream.PreferredConnectionType = StreamConnectionType.RtspStreamOverTcp;
                    Log.Debug("[" + displayName + $"] Set RtspStreamOverTcp on '{videoStream.Name}' (video) " +
                              $"for '{enrollmentKey}'.");
                    continue;
                }
            }

            // Audio: skip VideoStream, use reflection for everything else.
            if (!isVideo && stream is not VideoStream)
            {
                // The helper catches and logs its own failures, so one stream that cannot be set
                // does not stop the loop over the rest.
                AudioStreamConfigurator.TrySetRtspOverTcp(stream, enrollmentKey, displayName);
            }
        }
    }

    // =========================================================================
    // Verification helpers
    // =========================================================================

    private bool VerifyStreams(Genetec.Sdk.Entities.Camera camera, string enrollmentKey, string displayName,
        bool isVideo, object expectedRtspValue)
    {
        // Returns false at the first mismatching stream of the requested kind. Streams of the
        // other kind and unresolved streams are ignored, so a camera with no stream of that kind
        // verifies as true.
        foreach (var streamGuid in camera.Streams)
        {
            var stream = this.engine.GetEntity<Stream>(streamGuid);
            if (stream == null)
            {
                continue;
            }

            var videoStream = stream as VideoStream;
            if (isVideo && videoStream != null)
            {
                if (videoStream.PreferredConnectionType == StreamConnectionType.RtspStreamOverTcp)
                {
                    continue;
                }

                Log.Debug("[" + displayName + $"] VerifySettings: video stream '{videoStream.Name}' " +
                          $"has {videoStream.PreferredConnectionType} " +
                          $"for '{enrollmentKey}'.");
                return false;
            }

            if (!isVideo && videoStream == null)
            {
                // A value that cannot be read comes back as null, and ConfiguredConnectionEquals
                // treats null as a mismatch, so an unreadable audio stream fails verification
                // instead of passing.
                var configuredConnection = AudioStreamConfigurator.TryGetConfiguredConnection(stream);
                if (!AudioStreamConfigurator.ConfiguredConnectionEquals(configuredConnection, expectedRtspValue!))
                {
                    Log.Debug("[" + displayName + $"] VerifySettings: audio stream '{stream.Name}' " +
                              $"has ConfiguredConnection={configuredConnection} " +
                              $"(expected={expectedRtspValue}) " +
                              $"for '{enrollmentKey}'.");
                    return false;
                }
            }
        }

        return true;
    }
}
