/*
 * Makes the SDK re-read a camera and its streams from the directory by running an
 * entity-configuration report query for their Guids. The query's Begin/End pair is wrapped as a
 * task and raced against a fixed two-minute delay. The result is true when the query finishes and
 * false when it could not be created or timed out.
 */
using System;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;

namespace SollaNex.Services.Configuration
{
    /// <summary>
    /// Concrete implementation of <see cref="IDirectoryEntityRefresher"/> that queries the Genetec directory via the SDK.
    /// </summary>
    internal class DirectoryEntityRefresher : IDirectoryEntityRefresher
    {
        /// <summary>
        /// Safety timeout for the directory query.
        /// </summary>
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromMinutes(2);

        private readonly IEngine engine;

        public DirectoryEntityRefresher(IEngine engine)
        {
            this.engine = engine;
        }

        /// <inheritdoc />
        /// <summary>
        /// Queries the Genetec directory for the specified camera and its streams, downloading all related data.
        /// </summary>
        /// <param name="cameraGuid">The GUID of the camera entity to refresh.</param>
        /// <param name="enrollmentKey">The enrollment key used for logging context.</param>
        /// <param name="displayName">The resolved display name used for log context.</param>
        /// <returns>
        /// A task whose result is <c>true</c> when the query completed, or <c>false</c> when it
        /// could not be created or timed out.
        /// </returns>
        public async Task<bool> RefreshCameraAsync(Guid cameraGuid, string enrollmentKey, string displayName)
        {
            // The as-cast produces null if the report manager returns a different query type, and
            // that case is reported as false rather than thrown.
            var query = engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;

            if (query == null)
            {
                Log.Error($"[{displayName}] Failed to create EntityConfigurationQuery for '{enrollmentKey}'.");

                return false;
            }

            // Both Camera and Stream types are allowed so that the camera Guid and the stream
            // Guids added below fall inside the filter.
            query.EntityTypeFilter.Add(EntityType.Camera, Array.Empty<byte>());
            query.EntityTypeFilter.Add(EntityType.Stream, Array.Empty<byte>());
            query.DownloadAllRelatedData = true;
            query.EntityGuids.Add(cameraGuid);

            // The stream Guids come from the engine's copy of the camera. If GetEntity returns
            // null, only the camera Guid is queried.
            var camera = engine.GetEntity<Camera>(cameraGuid);

            if (camera != null)
            {
                foreach (var streamGuid in camera.Streams)
                {
                    query.EntityGuids.Add(streamGuid);
                }
            }

            var queryTask = Task.Factory.FromAsync(query.BeginQuery, query.EndQuery, null);

            // On timeout the query is not cancelled; it keeps running while false is returned.
            var completed = await Task.WhenAny(queryTask, Task.Delay(QueryTimeout));

            if (completed != queryTask)
            {
                Log.Error(
                    $"[{displayName}] RefreshCameraAsync timed out " +
                    $"after {QueryTimeout.TotalMilliseconds} ms for camera {cameraGuid} " +
                    $"('{enrollmentKey}').");

                return false;
            }

            // Awaiting the completed task rethrows any exception raised by the query, instead of
            // returning true for a failed query.
            await queryTask;

            return true;
        }
    }
}
