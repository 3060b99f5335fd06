namespace SollaNex.Services.Enrollment;

using System;

/// <summary>
/// Subscribes to the BwEnrollment localised notification event and drives
/// the enrollment dialog through the underlying <see cref="IVideoUnitEnroller"/>.
/// </summary>
public interface IEnrollmentEventHandler : IDisposable
{
    /// <summary>
    /// Subscribes to the LocalizedNotificationEvent for the BwEnrollment assembly.
    /// </summary>
    void Subscribe();
}
