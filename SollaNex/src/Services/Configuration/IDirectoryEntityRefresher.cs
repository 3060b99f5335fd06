/*
 * Declares an async camera refresh by guid that yields a bool.
 */
using System;
using System.Threading.Tasks;

namespace SollaNex.Services.Configuration
{
    internal interface IDirectoryEntityRefresher
    {
        Task<bool> RefreshCameraAsync(Guid cameraGuid, string enrollmentKey, string displayName);
    }
}
