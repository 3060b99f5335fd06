using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Log = Telvonex.LoggerRegistryConfig.Log;

namespace SollaNex.Services.Areas
{
    /// <summary>
    /// Resolves and moves cameras/entities into a configured Security Center area.
    /// Owns the area cache (sole writer) under a SemaphoreSlim.
    /// </summary>
    public class AreaManager : IAreaManager
    {
        private readonly IEngine engine;
        private readonly SemaphoreSlim cacheLock = new SemaphoreSlim(1, 1);
        private Guid cachedAreaGuid = Guid.Empty;

        public AreaManager(IEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>Returns the area GUID for <paramref name="areaName"/>; empty if not found.</summary>
        public async Task<Guid> GetAreaAsync(string areaName)
        {
            // One caller at a time: without the lock, concurrent enrollments could each run the
            // area query and overwrite the cache.
            await cacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (cachedAreaGuid != Guid.Empty)
                {
                    // The cached GUID is re-checked on every call, so a deleted area, or a call
                    // for another area name, looks the area up again by name.
                    if (engine.GetEntity(cachedAreaGuid) is Area cachedArea
                        && string.Equals(cachedArea.Name, areaName, StringComparison.OrdinalIgnoreCase))
                        return cachedAreaGuid;                   // cache hit
                    cachedAreaGuid = Guid.Empty;                   // stale - fall through
                }

                var found = await FindAreaByNameAsync(areaName).ConfigureAwait(false);
                if (found != Guid.Empty)
                {
                    cachedAreaGuid = found;
                    return found;
                }

                Log.Error($"Area '{areaName}' not found. It is created when saving the plugin configuration in Config Tool.");
                // A miss is not cached, so an area created later is found on the next call.
                return Guid.Empty;                                 // not cached - retry next time
            }
            finally
            {
                cacheLock.Release();
            }
        }

        /// <summary>
        /// Moves the unit's camera into the configured area. Resolves the area GUID by
        /// name, the camera via its VideoUnit, adds it to the area if not already a member,
        /// and logs every step. Throw-free - a move failure must not ripple the enrollment.
        /// </summary>
        public async Task MoveToAreaAsync(string areaName, Guid videoUnitGuid, string enrollmentKey, string displayName)
        {
            try
            {
                var areaGuid = await GetAreaAsync(areaName).ConfigureAwait(false);
                if (areaGuid == Guid.Empty)
                {
                    Log.Error($"[{displayName}] MoveToArea: area '{areaName}' not found for '{enrollmentKey}' - unit stays in current location.");
                    return;
                }

                var area = engine.GetEntity(areaGuid) as Area;
                if (area == null)
                {
                    Log.Error($"[{displayName}] MoveToArea: could not resolve Area entity {areaGuid}.");
                    return;
                }

                var videoUnit = engine.GetEntity<VideoUnit>(videoUnitGuid);
                if (videoUnit == null)
                {
                    Log.Error($"[{displayName}] MoveToArea: VideoUnit {videoUnitGuid} not found " +
                                        $"for '{enrollmentKey}'.");
                    return;
                }

                var cameraGuid = videoUnit.Cameras.FirstOrDefault();
                if (cameraGuid == Guid.Empty)
                {
                    Log.Error($"[{displayName}] MoveToArea: no camera found on VideoUnit " +
                                        $"{videoUnitGuid} for '{enrollmentKey}'.");
                    return;
                }

                // Already a member of the target area - nothing to do (idempotent).
                var camera = engine.GetEntity(cameraGuid);
                // Only direct hierarchical parents are compared, so a camera reached through a
                // nested area is still added to this area.
                if (camera != null && camera.HierarchicalParents.Any(p => p == areaGuid))
                {
                    Log.Debug($"[{displayName}] MoveToArea: camera {cameraGuid} " +
                                    $"already in area '{areaName}' for '{enrollmentKey}' - skipping.");
                    return;
                }

                area.AddCamera(cameraGuid);
                Log.Debug($"[{displayName}] MoveToArea: added camera {cameraGuid} " +
                                $"of '{enrollmentKey}' to area '{areaName}' ({areaGuid}).");
            }
            catch (Exception ex)
            {
                Log.Error($"[{displayName}] MoveToArea failed for '{enrollmentKey}': {ex.Message} stack trace " + ex.StackTrace);
            }
        }

        /// <summary>Finds an area by name with a manual Configuration query.</summary>
        private async Task<Guid> FindAreaByNameAsync(string areaName)
        {
            var query = engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration)
                                    as EntityConfigurationQuery;
            if (query == null)
                return Guid.Empty;

            query.EntityTypeFilter.Add(EntityType.Area);

            var result = await Task.Factory
                .FromAsync(query.BeginQuery, query.EndQuery, null)
                .ConfigureAwait(false);

            foreach (System.Data.DataRow row in result.Data.Rows)
            {
                var guid = row[0] as Guid?;
                if (guid == null)
                    continue;

                var area = engine.GetEntity(guid.Value) as Area;
                if (area == null)
                    continue;

                // The first area whose name matches without regard to case wins when several share
                // the name.
                if (string.Equals(area.Name, areaName, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug($"Found area '{areaName}' ({guid.Value}).");
                    return guid.Value;
                }
            }

            return Guid.Empty;
        }
    }
}
