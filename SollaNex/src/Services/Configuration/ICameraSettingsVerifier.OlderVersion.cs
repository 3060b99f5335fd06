namespace SollaNex.Services.Configuration;

using System;
using System.Threading.Tasks;

using Genetec.Sdk.Entities;

using global::Telvonex.LoggerRegistryConfig;

using SollaNex.Services.Configuration.Streams;

/// <summary>
/// Verifies and re-applies stream, recording mode, and event-to-action settings
/// on a camera until Directory reflects all changes. Handles the asynchronous
/// nature of the SDK's Directory-backed entity model.
/// </summary>
internal interface ICameraSettingsVerifier
{
    /// <summary>
    /// Verifies that the camera's streams, recording mode, and event-to-action rules
    /// all match the expected configuration. Re-applies only settings that have not
    /// yet persisted, up to MaxVerificationAttempts, then logs a warning.
    /// This accommodates the asynchronous nature of the SDK's Directory-backed entity
    /// model where a write may not be immediately readable on any given call.
    /// </summary>
    Task VerifyAndFixCameraSettingsAsync(Guid cameraGuid, string enrollmentKey, string displayName);
}
