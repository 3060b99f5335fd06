/*
 * Writes and checks a camera's recording settings: custom recording enabled on both the camera and
 * its recording configuration, continuous scheduled recording, and audio recording.
 * VerifyRecordingMode reads back exactly what SetRecordingMode writes, so changing one requires
 * changing the other.
 */
using System;
using System.Linq;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;

namespace SollaNex.Services.Configuration
{
    /// <summary>
    /// Configures recording mode settings on Genetec cameras.
    /// </summary>
    internal class CameraRecordingConfigurator : ICameraRecordingConfigurator
    {
        /// <inheritdoc />
        public void SetRecordingMode(Camera camera, string enrollmentKey, string displayName)
        {
            // The custom-settings flag is set on both the camera and its configuration because
            // VerifyRecordingMode requires both to be true.
            camera.UseCustomRecordingSettings = true;

            var config = camera.RecordingConfiguration;

            config.UseCustomRecordingSettings = true;
            config.SetScheduledRecordingModes(new[]
            {
                ScheduledRecordingMode.ContinuousRecording
            });

            config.AudioRecording = true;

            Log.Debug($"[{displayName}] Set recording mode to ContinuousRecording for '{enrollmentKey}'.");
        }

        /// <inheritdoc />
        public bool VerifyRecordingMode(Camera camera)
        {
            var config = camera.RecordingConfiguration;

            bool usesCustomSettings = camera.UseCustomRecordingSettings
                && config.UseCustomRecordingSettings;

            // The check uses Contains rather than an exact match, so other scheduled modes
            // alongside continuous recording still pass.
            bool hasContinuousRecording = config.ScheduledRecordingModes
                .Contains(ScheduledRecordingMode.ContinuousRecording);

            bool audioRecording = config.AudioRecording;

            return usesCustomSettings
                && hasContinuousRecording
                && audioRecording;
        }
    }
}
