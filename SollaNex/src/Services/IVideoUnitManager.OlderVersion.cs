namespace SollaNex.Services;

using System.Threading.Tasks;

using Genetec.Sdk.Entities;

/// <summary>
/// Lookup and logging only; nothing here says the entities are created or changed.
/// </summary>
public interface IVideoUnitManager
{
    /// <summary>
    /// Handles an EnrollableUnitAdded event from the event broker.
    /// Looks up the matching VideoUnit and Camera in the Genetec SDK and
    /// logs whether they were found or not.
    /// </summary>
    /// <param name="systemId">Enrollment system identifier.</param>
    /// <param name="wearerId">Unique wearer identifier.</param>
    /// <param name="wearerName">Human-readable wearer name.</param>
    /// <returns>A task that completes once the lookup and logging have finished.</returns>
    Task AddVideoUnitAsync(string systemId, string wearerId, string wearerName);
}
