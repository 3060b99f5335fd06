/*
 * Makes a camera's streams prefer RTSP over TCP and checks that they do. Set calls resolve the
 * camera and each of its streams through the engine. Video streams get PreferredConnectionType set
 * directly, while every other stream goes to AudioStreamConfigurator, which reads, writes and
 * compares the audio setting. Verify calls walk the same stream list and stop at the first stream
 * of the requested kind that differs. A missing camera is logged and a missing stream is skipped;
 * neither throws.
 */
using System;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;

namespace SollaNex.Services.Configuration.Streams
{
    /// <summary>
    /// <see cref="ICameraStreamConfigurator"/> implementation.
    /// </summary>
    internal class CameraStreamConfigurator : ICameraStreamConfigurator
    {
        /// <summary>
        /// Engine used for every camera and stream lookup; no entity is cached between calls.
        /// </summary>
        private readonly IEngine engine;

        public CameraStreamConfigurator(IEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Runs the video pass and then the audio pass. Each pass fetches the camera again, so a
        /// missing camera is logged twice.
        /// </summary>
        public void SetRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            SetVideoRtspOverTcp(cameraGuid, enrollmentKey, displayName);
            SetAudioRtspOverTcp(cameraGuid, enrollmentKey, displayName);
        }

        public void SetVideoRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            ApplyRtspOverTcp(cameraGuid, enrollmentKey, displayName, isVideo: true);
        }

        public void SetAudioRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            ApplyRtspOverTcp(cameraGuid, enrollmentKey, displayName, isVideo: false);
        }

        public bool VerifyVideoRtspOverTcp(Camera camera, string enrollmentKey, string displayName)
        {
            // Null is passed because the video branch compares against RtspStreamOverTcp and never
            // reads the expected value.
            return VerifyStreams(camera, enrollmentKey, displayName, isVideo: true, expectedRtspValue: null);
        }

        public bool VerifyAudioRtspOverTcp(Camera camera, object expectedRtspValue, string enrollmentKey, string displayName)
        {
            return VerifyStreams(camera, enrollmentKey, displayName, isVideo: false, expectedRtspValue);
        }

        private void ApplyRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName, bool isVideo)
        {
            string kind = isVideo ? "SetVideoRtspOverTcp" : "SetAudioRtspOverTcp";

            Camera camera = engine.GetEntity<Camera>(cameraGuid);
            // A missing camera ends the call with only a debug log, so the caller cannot tell it
            // apart from success.
            if (camera == null)
            {
                Log.Debug(
                    $"[{displayName}] {kind}: Camera {cameraGuid} " +
                    $"not found for '{enrollmentKey}'.");
                return;
            }

            foreach (Guid streamGuid in camera.Streams)
            {
                Genetec.Sdk.Entities.Stream stream =
                    engine.GetEntity<Genetec.Sdk.Entities.Stream>(streamGuid);
                if (stream == null)
                {
                    // Stream guids that no longer resolve are skipped rather than failing the
                    // whole pass.
                    continue;
                }

                if (isVideo)
                {
                    if (stream is VideoStream videoStream)
                    {
                        videoStream.PreferredConnectionType =
                            StreamConnectionType.RtspStreamOverTcp;
                        Log.Debug(
                            $"[{displayName}] Set RtspStreamOverTcp on " +
                            $"'{videoStream.Name}' (video) for '{enrollmentKey}'.");
                    }
                }
                else
                {
                    // Anything that is not a VideoStream counts as audio, so video streams must be
                    // filtered out before the audio helper sees them.
                    if (stream is VideoStream)
                    {
                        continue;
                    }

                    AudioStreamConfigurator.TrySetRtspOverTcp(stream, enrollmentKey, displayName);
                }
            }
        }

        /// <summary>
        /// Returns true when no stream of the requested kind differs, which includes a camera with
        /// no streams. For example, with two video streams where the first uses another connection
        /// type, it logs once and returns false without reading the second.
        /// </summary>
        private bool VerifyStreams(Camera camera, string enrollmentKey, string displayName, bool isVideo, object expectedRtspValue)
        {
            foreach (Guid streamGuid in camera.Streams)
            {
                Genetec.Sdk.Entities.Stream stream =
                    engine.GetEntity<Genetec.Sdk.Entities.Stream>(streamGuid);
                if (stream == null)
                {
                    continue;
                }

                // A stream of the other kind matches neither branch below and goes unchecked.
                bool isVideoStream = stream is VideoStream;

                if (isVideo && isVideoStream)
                {
                    VideoStream videoStream = (VideoStream)stream;
                    if (videoStream.PreferredConnectionType == StreamConnectionType.RtspStreamOverTcp)
                    {
                        continue;
                    }

                    Log.Debug(
                        $"[{displayName}] VerifySettings: video stream " +
                        $"'{videoStream.Name}' has " +
                        $"{videoStream.PreferredConnectionType} " +
                        $"for '{enrollmentKey}'.");
                    return false;
                }

                if (!isVideo && !isVideoStream)
                {
                    object actual = AudioStreamConfigurator.TryGetConfiguredConnection(stream);
                    // Both values are typed object, so the helper does the comparison; == here
                    // would compare references.
                    if (!AudioStreamConfigurator.ConfiguredConnectionEquals(actual, expectedRtspValue))
                    {
                        Log.Debug(
                            $"[{displayName}] VerifySettings: audio stream " +
                            $"'{stream.Name}' has " +
                            $"ConfiguredConnection={actual} " +
                            $"(expected={expectedRtspValue}) " +
                            $"for '{enrollmentKey}'.");
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
