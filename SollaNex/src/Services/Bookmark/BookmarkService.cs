/*
 * Turns position events from body-worn devices into camera bookmarks, with a throttle for each
 * wearer. Each event becomes a wearer key, which is checked against the time of that key's last
 * successful bookmark. The key is then resolved to a camera through the video-unit lookup, and the
 * bookmark is written through the engine's action manager. The timestamps for each key are the
 * only state shared between calls.
 */
namespace SollaNex.Services.Bookmark;

using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Genetec.Sdk;
using Genetec.Sdk.Entities;

using global::Telvonex.LoggerRegistryConfig;

using SollaNex.Services.Lookup;

/// <summary>
/// Implements camera bookmark functionality for body-worn devices.
/// Position bookmarks are suppressed for 1 minute after each bookmark to avoid
/// spamming the server with frequent events.
/// </summary>
public class BookmarkService : IBookmarkService
{
    private static readonly TimeSpan BookmarkInterval = TimeSpan.FromMinutes(1);

    private readonly IEngine engine;
    private readonly IVideoUnitLookup lookup;
    /// <summary>
    /// Maps each enrollment key to the UTC time of its last successful bookmark; entries are never
    /// removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> lastBookmarkTimes = new ConcurrentDictionary<string, DateTime>();

    public BookmarkService(IEngine engine)
    {
        this.engine = engine;
        this.lookup = new VideoUnitLookup(engine);
    }

    public async Task TryAddPositionBookmarkAsync(
        string systemId,
        string wearerId,
        string wearerName,
        double latitude,
        double longitude,
        DateTime eventTime)
    {
        var unitUser = new SollaNex.Services.Models.UnitUser(systemId, wearerId, wearerName);
        var now = DateTime.UtcNow;

        // The comparison is strictly less-than, so after a bookmark at 10:00:00 an event arriving
        // at 10:00:59 is dropped and one at 10:01:00 proceeds; the throttle uses receive time, not
        // eventTime.
        if (this.lastBookmarkTimes.TryGetValue(unitUser.EnrollmentKey, out var lastTime) &&
            (now - lastTime) < BookmarkInterval)
        {
            return;
        }

        var camera = await this.lookup.FindCameraAsync(unitUser.EnrollmentKey);
        if (camera == null)
        {
            Log.Debug($"BookmarkService: no camera found for system {systemId} wearerId {wearerId} - skipping bookmark.");
            // No timestamp is stored on this path, so the next event for the wearer repeats the
            // lookup.
            return;
        }

        try
        {
            var description = $"Position: Lat={latitude}, Lon={longitude}";
            this.engine.ActionManager.AddCameraBookmark(camera.Guid, eventTime, description);
            // Recorded only after AddCameraBookmark returns; if it throws, the old time stays and
            // the next event retries.
            this.lastBookmarkTimes[unitUser.EnrollmentKey] = now;
            Log.Debug($"BookmarkService: bookmark added for '{wearerName}' ({unitUser.EnrollmentKey}) at " +
                      $"Lat={latitude}, Lon={longitude}.");
        }
        catch (Exception ex)
        {
            Log.Error($"BookmarkService: failed to add bookmark for '{wearerName}' ({unitUser.EnrollmentKey}): " +
                      $"{ex.Message} stack trace {ex.StackTrace}");
        }
    }
}
