/*
 * Locates the area named "Body Worn Live" by scanning an entity configuration report of areas, and
 * adds the first camera of a given video unit to it. MoveToAreaAsync calls GetAreaAsync, which
 * caches the area Guid behind a one-slot semaphore and reuses it only while the engine still
 * resolves it to an Area. The area is never created here: if it is absent, an error is logged and
 * the camera stays where it is. Exceptions inside MoveToAreaAsync are caught and tracked rather
 * than rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;

using Telvonex.LoggerRegistryConfig;

using BwSDKHelper;

namespace SollaNex.Services.Areas
{
	/// <summary>
	/// Resolves the "Body Worn Live" area and moves the cameras of enrolled units into it.
	/// </summary>
	public class AreaManager : IAreaManager
	{
		private const string GuidColumnName = "Guid";

		/// <summary>
		/// Name of the area the plugin manages.
		/// </summary>
		private const string MonitorAreaName = Globals.BodyWornAreaName;

		private readonly IEngine engine;
		/// <summary>
		/// One slot serializes lookups, so concurrent enrollments share one report query instead of
		/// each running their own, and WaitAsync lets callers await instead of blocking a thread.
		/// </summary>
		private readonly SemaphoreSlim cacheLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Guid.Empty means nothing is cached yet or the cached area became invalid.
		/// </summary>
		private Guid cachedAreaGuid = Guid.Empty;

		public AreaManager(IEngine engine)
		{
			this.engine = engine;
		}

		/// <summary>
		/// Resolves the "Body Worn Live" area. Cached (async-safe).
		/// </summary>
		public async Task<Guid> GetAreaAsync()
		{
			await this.cacheLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// Reuse cached if still valid.
				if (this.cachedAreaGuid != Guid.Empty)
				{
					// A deleted area, or a Guid that no longer resolves to an Area, clears the
					// cache so the name search runs again.
					if (this.engine.GetEntity(this.cachedAreaGuid) is Area)
					{
						return this.cachedAreaGuid;
					}

					this.cachedAreaGuid = Guid.Empty;
				}

				Guid areaGuid = await this.FindAreaByNameAsync(MonitorAreaName).ConfigureAwait(false);
				if (areaGuid != Guid.Empty)
				{
					this.cachedAreaGuid = areaGuid;
					return areaGuid;
				}

				Log.Error($"Area '{MonitorAreaName}' not found. " +
					$"It is created when saving the plugin configuration in Config Tool.");
				return Guid.Empty;
			}
			finally
			{
				// Released in finally so that a failing query does not leave later callers waiting
				// forever.
				this.cacheLock.Release();
			}
		}

		/// <summary>
		/// Moves the camera of <paramref name="videoUnitGuid"/> into the video units area.
		/// Never moves the VideoUnit itself.
		/// </summary>
		public async Task MoveToAreaAsync(Guid videoUnitGuid, string enrollmentKey, string displayName)
		{
			try
			{
				Guid areaGuid = await this.GetAreaAsync().ConfigureAwait(false);
				if (areaGuid == Guid.Empty)
				{
					Log.Error($"[{displayName}] MoveToArea: area '{MonitorAreaName}' not found for '{enrollmentKey}' - unit stays in current location.");
					return;
				}

				Area area = this.engine.GetEntity(areaGuid) as Area;
				if (area == null)
				{
					Log.Error($"[{displayName}] MoveToArea: could not resolve Area entity {areaGuid}.");
					return;
				}

				VideoUnit videoUnit = this.engine.GetEntity<VideoUnit>(videoUnitGuid);
				if (videoUnit == null)
				{
					Log.Error($"[{displayName}] MoveToArea: VideoUnit {videoUnitGuid} not found " +
						$"for '{enrollmentKey}'.");
					return;
				}

				Guid cameraGuid = videoUnit.Cameras.FirstOrDefault();
				if (cameraGuid == Guid.Empty)
				{
					Log.Error($"[{displayName}] MoveToArea: no camera found on VideoUnit " +
						$"{videoUnitGuid} for '{enrollmentKey}'.");
					return;
				}

				Entity camera = this.engine.GetEntity(cameraGuid);
				// The move is skipped when the area is already one of the camera's parents; if the
				// camera entity cannot be resolved, the add is still attempted.
				if (camera != null && camera.HierarchicalParents.Any(p => p == areaGuid))
				{
					Log.Debug($"[{displayName}] MoveToArea: camera {cameraGuid} " +
						$"already in area '{MonitorAreaName}' for '{enrollmentKey}' - skipping.");
					return;
				}

				// Only the camera is placed in the area, and the VideoUnit keeps its current
				// location.
				area.AddCamera(cameraGuid);
				Log.Debug($"[{displayName}] MoveToArea: added camera {cameraGuid} " +
					$"of '{enrollmentKey}' to area '{MonitorAreaName}' ({areaGuid}).");
			}
			catch (Exception e)
			{
				Tracker.Instance.TrackError("Move To Area Failed", e, null);
			}
		}

		/// <summary>
		/// Finds an area entity by its name by querying entity configuration.
		/// </summary>
		private async Task<Guid> FindAreaByNameAsync(string areaName)
		{
			var query = this.engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
			if (query == null)
			{
				return Guid.Empty;
			}

			query.EntityTypeFilter.Add(EntityType.Area);

			var result = await Task.Factory
				.FromAsync(query.BeginQuery, query.EndQuery, null)
				.ConfigureAwait(false);

			// Without a Guid column no row can be resolved, so Guid.Empty is returned, which
			// GetAreaAsync treats as not found.
			if (!result.Data.Columns.Contains(GuidColumnName))
			{
				Tracker.Instance.TrackError("Area Query Missing Guid Column",
					null, "EntityConfiguration result has no '{0}' column", GuidColumnName);
				return Guid.Empty;
			}

			Guid areaGuid = result.Data.Rows
				.Cast<System.Data.DataRow>()
				.Select(row => row[GuidColumnName] as Guid?)
				.Where(guid => guid.HasValue)
				.Select(guid => guid.Value)
				.FirstOrDefault(guid =>
				{
					// Matching is by name, ignoring case, and if several areas share the name, the
					// first one in report order wins.
					var area = this.engine.GetEntity(guid) as Area;
					return string.Equals(area?.Name, areaName, StringComparison.OrdinalIgnoreCase);
				});

			if (areaGuid != Guid.Empty)
			{
				Log.Debug($"Found area '{areaName}' ({areaGuid}).");
			}

			return areaGuid;
		}
	}
}
