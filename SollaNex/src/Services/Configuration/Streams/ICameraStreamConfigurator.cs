/*
 * Set methods take a camera guid and return nothing, while verify methods take an already resolved
 * Camera and return a bool. The combined set covers video and audio. Only the audio check takes an
 * expected connection value, and that value is typed object.
 */
using System;
using Genetec.Sdk.Entities;

namespace SollaNex.Services.Configuration.Streams
{
    /// <summary>
    /// Reads and mutates the body cam's audio/video stream media configuration, and
    /// verifies it matches what we expect.
    /// </summary>
    internal interface ICameraStreamConfigurator
    {
        void SetRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName);

        void SetVideoRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName);

        void SetAudioRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName);

        bool VerifyVideoRtspOverTcp(Camera camera, string enrollmentKey, string displayName);

        bool VerifyAudioRtspOverTcp(Camera camera, object expectedRtspValue, string enrollmentKey, string displayName);
    }
}
