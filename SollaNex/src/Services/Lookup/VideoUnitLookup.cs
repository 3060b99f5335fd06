/*
 * Runs an entity configuration report over all video units, resolves each row's first column as a
 * Guid into a VideoUnit, and returns the first unit whose parsed username key matches the
 * requested key, ignoring case. FindCameraAsync builds on that lookup and returns the first camera
 * of the matched unit. A null result means there was no match, no camera, or the report query
 * could not be created.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;

using Telvonex.LoggerRegistryConfig;

using SollaNex.Services.Models;

namespace SollaNex.Services.Lookup
{
	/// <summary>
	/// Finds registered VideoUnit entities by the enrollment key encoded in Username.
	/// </summary>
	public class VideoUnitLookup : IVideoUnitLookup
	{
		private readonly IEngine engine;

		public VideoUnitLookup(IEngine engine)
		{
			this.engine = engine;
		}

		public async Task<VideoUnit> FindVideoUnitAsync(string enrollmentKey)
		{
			var query = this.engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
			if (query == null)
			{
				return null;
			}

			query.EntityTypeFilter.Add(EntityType.VideoUnit);

			var result = await Task.Factory.FromAsync(query.BeginQuery, query.EndQuery, null);

			foreach (System.Data.DataRow row in result.Data.Rows)
			{
				// The first column of each row is taken as the entity Guid, and rows whose value
				// is not a Guid are skipped.
				if (!(row[0] is Guid guid))
				{
					continue;
				}

				VideoUnit unit = this.engine.GetEntity<VideoUnit>(guid);
				if (unit == null)
				{
					continue;
				}

				Log.Debug($"Lookup '{enrollmentKey}': unit {unit.Guid} '{unit.Name}' " +
					$"Username='{unit.Username}' parsedKey='{UnitUser.Parse(unit.Username)?.EnrollmentKey}'");
				// Parse strips the pending suffix, so a unit pushed as "S1,W7,Ann,toBeConfigured"
				// yields key "S1,W7" and still matches a request for "s1,w7".
				var unitUser = UnitUser.Parse(unit.Username);
				if (unitUser != null && string.Equals(unitUser.EnrollmentKey, enrollmentKey, StringComparison.OrdinalIgnoreCase))
				{
					return unit;
				}
			}

			return null;
		}

		public async Task<Camera> FindCameraAsync(string enrollmentKey)
		{
			VideoUnit unit = await this.FindVideoUnitAsync(enrollmentKey);
			if (unit == null)
			{
				return null;
			}

			// FirstOrDefault over Guids gives Guid.Empty when the unit has no camera, which is why
			// that value is checked.
			Guid cameraGuid = unit.Cameras.FirstOrDefault();
			return cameraGuid != Guid.Empty ? this.engine.GetEntity<Camera>(cameraGuid) : null;
		}
	}
}
