namespace SollaNex.Services.Configuration;


using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;

using global::Telvonex.LoggerRegistryConfig;

/// <summary>
/// Sets the recording mode on a camera of a VideoUnit and verifies it.
/// </summary>
internal interface ICameraRecordingConfigurator
{
    /// <summary>
    /// Writes the mode only; checking that it persisted is a separate call.
    /// </summary>
    void SetRecordingMode(Camera camera, string enrollmentKey, string displayName);

    /// <summary>
    /// Returns false when the camera's mode does not match.
    /// </summary>
    bool VerifyRecordingMode(Camera camera);
}
