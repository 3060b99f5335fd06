/*
 * Declares setting a camera's recording mode and a boolean check of it.
 */
using Genetec.Sdk.Entities;

namespace SollaNex.Services.Configuration
{
    internal interface ICameraRecordingConfigurator
    {
        void SetRecordingMode(Camera camera, string enrollmentKey, string displayName);

        bool VerifyRecordingMode(Camera camera);
    }
}
