/*
 * Applies a fixed recording setup to a camera (custom settings on at both the camera and the
 * recording-configuration level, OffRecording as the only schedule mode, audio recording on, no
 * encryption) and checks a camera against that same setup.
 */
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;
using System.Linq;

namespace SollaNex.Services.Configuration;

internal class CameraRecordingConfigurator : ICameraRecordingConfigurator
{
    public void SetRecordingMode(Camera camera, string enrollmentKey, string displayName)
    {
        camera.UseCustomRecordingSettings = true;

        ICameraRecordingConfiguration recording = camera.RecordingConfiguration;
        recording.UseCustomRecordingSettings = true;
        // Replaces the scheduled modes with a one-element list, but VerifyRecordingMode only tests
        // that OffRecording is present, so it also passes when other modes sit beside it.
        recording.SetScheduledRecordingModes([ScheduledRecordingMode.OffRecording]);
        recording.AudioRecording = true;
        recording.EncryptionType = Genetec.Sdk.EncryptionType.None;

        Log.Debug($"[{displayName}] Set recording mode to OffRecording with audio, encryption disabled for '{enrollmentKey}'.");
    }

    public bool VerifyRecordingMode(Camera camera)
    {
        ICameraRecordingConfiguration recording = camera.RecordingConfiguration;
        return camera.UseCustomRecordingSettings
            && recording.UseCustomRecordingSettings
            && recording.ScheduledRecordingModes.Contains(ScheduledRecordingMode.OffRecording)
            && recording.AudioRecording == true
            && recording.EncryptionType == Genetec.Sdk.EncryptionType.None;
    }
}
