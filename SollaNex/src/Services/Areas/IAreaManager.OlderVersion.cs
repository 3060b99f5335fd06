namespace SollaNex.Services.Areas;

using System;
using System.Threading.Tasks;

/// <summary>
/// Manages lookup of and moves into the per-instance "BWLive" area.
/// </summary>
public interface IAreaManager
{
    /// <summary>
    /// Returns the GUID of the named area, creating it if it does not already exist.
    /// </summary>
    Task<Guid> GetAreaAsync(string areaName);

    /// <summary>
    /// Moves the entity identified by videoUnitGuid into the named area.
    /// No-ops if the entity is already a member.
    /// </summary>
    Task MoveToAreaAsync(string areaName, Guid videoUnitGuid, string enrollmentKey, string displayName);
}
