/*
 * Declares one async check-and-correct of a camera's settings, found by camera guid.
 */
using System;
using System.Threading.Tasks;

namespace SollaNex.Services.Configuration
{
    internal interface ICameraSettingsVerifier
    {
        Task VerifyAndFixCameraSettingsAsync(
            Guid cameraGuid,
            string enrollmentKey,
            string displayName);
    }
}
