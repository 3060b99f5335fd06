namespace SollaNex.Services;

using System;

/// <summary>
/// Handles incoming messages from the body-worn device event broker and
/// marks synced entity icons as live or dead for body-worn devices.
/// </summary>
public interface IBwEventHandler : IDisposable
{
    /// <summary>
    /// Stops handling broker messages; Dispose comes separately from IDisposable.
    /// </summary>
    void Stop();
}
