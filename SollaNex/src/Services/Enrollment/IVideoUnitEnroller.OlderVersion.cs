namespace SollaNex.Services.Enrollment;

using System.Threading.Tasks;

/// <summary>
/// Waits on a user-driven dialog, so completion can take as long as the user does.
/// </summary>
public interface IVideoUnitEnroller
{
    /// <summary>
    /// Enrolls a body-worn device into a Security Center VideoUnit by presenting
    /// the BwSDKHelper enrollment dialog. This is a user-driven operation.
    /// </summary>
    /// <param name="systemId">Enrollment system identifier.</param>
    /// <param name="wearerId">Unique wearer identifier.</param>
    /// <param name="wearerName">Human-readable wearer name.</param>
    /// <returns>A task that completes once the enrollment dialog finishes and the VideoUnit has been updated.</returns>
    Task EnrollAsync(string systemId, string wearerId, string wearerName);
}
