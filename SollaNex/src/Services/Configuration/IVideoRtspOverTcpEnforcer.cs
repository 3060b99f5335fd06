/*
 * Declares an async enforcement on a camera by guid that yields an int.
 */
using System;
using System.Threading.Tasks;

namespace SollaNex.Services.Configuration
{
    internal interface IVideoRtspOverTcpEnforcer
    {
        Task<int> EnforceAsync(Guid cameraGuid, string enrollmentKey, string displayName);
    }
}
