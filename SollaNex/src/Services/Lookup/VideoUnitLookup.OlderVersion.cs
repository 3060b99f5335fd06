/*
 * Finds a video unit by running an entity configuration report over every video unit and comparing
 * the enrollment key parsed from each unit's username, ignoring case; the first match in row order
 * is returned. FindCameraAsync reuses that scan and returns the matched unit's first camera. Both
 * return null when the query cannot be created, no unit matches or the camera cannot be resolved.
 */
using SollaNex.Services.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SollaNex.Services.Lookup
{
    /// <summary>
    /// Locates existing video units and cameras by <see cref="UnitUser"/>.
    /// All members are asynchronous.
    /// </summary>
    public class VideoUnitLookup : IVideoUnitLookup
    {
        private readonly IEngine engine;

        public VideoUnitLookup(IEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>Locates the video unit for <see cref="UnitUser.EnrollmentKey"/>, or null.</summary>
        public async Task<VideoUnit> FindVideoUnitAsync(string enrollmentKey)
        {
            // The cast gives null if the report manager returns another query type, and the lookup
            // then reports no match.
            var query = engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration)
                                    as EntityConfigurationQuery;
            if (query == null)
                return null;

            query.EntityTypeFilter.Add(EntityType.VideoUnit);

            // No ConfigureAwait here, so the loop resumes on any captured context.
            var result = await Task.Factory
                .FromAsync(query.BeginQuery, query.EndQuery, null);

            foreach (System.Data.DataRow row in result.Data.Rows)
            {
                // The first column is expected to hold the entity GUID; rows where it is not a
                // Guid are skipped.
                var guid = row[0] as Guid?;
                if (guid == null)
                    continue;

                var videoUnit = engine.GetEntity<VideoUnit>(guid.Value);
                if (videoUnit == null)
                    continue;

                // Parse drops the pending suffix, so "S1,W7,Ann,toBeConfigured" yields key "S1,W7"
                // and a still-pending unit matches too; usernames with no comma give null and are
                // skipped.
                var identity = UnitUser.Parse(videoUnit.Username);
                if (identity != null &&
                    string.Equals(identity.EnrollmentKey, enrollmentKey, StringComparison.OrdinalIgnoreCase))
                {
                    return videoUnit;
                }
            }

            return null;
        }

        /// <summary>Locates the camera for <see cref="UnitUser.EnrollmentKey"/>, or null.</summary>
        public async Task<Camera> FindCameraAsync(string enrollmentKey)
        {
            var videoUnit = await FindVideoUnitAsync(enrollmentKey);
            if (videoUnit == null)
                return null;

            // FirstOrDefault on a list of GUIDs yields Guid.Empty when the unit has no cameras.
            var cameraGuid = videoUnit.Cameras.FirstOrDefault();
            return cameraGuid == Guid.Empty ? null : engine.GetEntity<Camera>(cameraGuid);
        }
    }
}
