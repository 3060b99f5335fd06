namespace SollaNex.Services.Bookmark;

using System;
using System.Threading.Tasks;

/// <summary>
/// Adds a camera bookmark with lat/lon when a position event arrives.
/// </summary>
public interface IBookmarkService
{
    /// <summary>
    /// Bookmarks after the first are dropped inside the per-wearer interval; a missing camera or an
    /// SDK failure is logged, not thrown.
    /// </summary>
    Task TryAddPositionBookmarkAsync(
        string systemId,
        string wearerId,
        string wearerName,
        double latitude,
        double longitude,
        DateTime eventTime);
}
