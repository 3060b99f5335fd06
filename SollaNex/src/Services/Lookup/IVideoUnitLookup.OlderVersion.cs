namespace SollaNex.Services.Lookup;

using System.Threading.Tasks;

using Genetec.Sdk.Entities;

/// <summary>
/// Shared lookup helpers for resolving a VideoUnit or Camera for a body-worn
/// device from its enrollment key.
/// </summary>
public interface IVideoUnitLookup
{
    /// <summary>
    /// Null when no unit matches the enrollment key.
    /// </summary>
    Task<VideoUnit?> FindVideoUnitAsync(string enrollmentKey);

    /// <summary>
    /// Null when no camera matches; BookmarkService then skips the bookmark.
    /// </summary>
    Task<Camera?> FindCameraAsync(string enrollmentKey);
}
