/*
 * Contract for setting and checking RTSP over TCP on a camera's streams. The setters take a camera
 * GUID and resolve it themselves, while the verifiers take a loaded Camera and return true when
 * every relevant stream matches.
 */
namespace SollaNex.Services.Configuration.Streams;

using System;

using Genetec.Sdk;
using Genetec.Sdk.Entities;

internal interface ICameraStreamConfigurator
{
    void SetRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName);

    void SetVideoRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName);

    void SetAudioRtspOverTcp(Guid cameraGuid, string enrollmentKey, string displayName);

    bool VerifyVideoRtspOverTcp(Camera camera, string enrollmentKey, string displayName);

    bool VerifyAudioRtspOverTcp(Camera camera, object expectedRtspValue, string enrollmentKey, string displayName);
}
