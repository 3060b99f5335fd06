/*
 * Reacts to the engine's video unit enrollment events. After Subscribe attaches the handler, each
 * successful enrollment is handled if its unit entity can be loaded and its username parses into a
 * UnitUser: the unit is configured through IVideoUnitConfigurator and then moved to the "Body Worn
 * Live" area. Dispose detaches the handler again. Each event runs as a detached task whose
 * failures are logged and never rethrown.
 */
using Telvonex.LoggerRegistryConfig;
using SollaNex.Services.Areas;
using SollaNex.Services.Configuration;
using SollaNex.Services.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.EventsArgs;
using System;
using System.Threading.Tasks;

namespace SollaNex.Services.Enrollment;

public sealed class EnrollmentEventHandler : IEnrollmentEventHandler
{
    private readonly IEngine engine;
    private readonly IVideoUnitConfigurator configurator;
    private readonly IAreaManager areaManager;

    public EnrollmentEventHandler(IEngine engine, IVideoUnitConfigurator configurator, IAreaManager areaManager)
    {
        this.engine         = engine;
        this.configurator   = configurator;
        this.areaManager    = areaManager;
    }

    /// <summary>
    /// Each call adds another subscription, so calling it twice would handle every event twice,
    /// while Dispose removes only one.
    /// </summary>
    public void Subscribe()
    {
        engine.VideoUnitManager.EnrollmentStatusChanged += OnEnrollmentStatusChanged;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            engine.VideoUnitManager.EnrollmentStatusChanged -= OnEnrollmentStatusChanged;
        }
    }

    /// <summary>
    /// The task is discarded so the event thread does not wait. HandleEnrollmentStatusChangedAsync
    /// wraps its whole body in a try/catch, so no exception escapes unobserved.
    /// </summary>
    private void OnEnrollmentStatusChanged(object? sender, UnitEnrolledEventArgs e) => _ = HandleEnrollmentStatusChangedAsync(e);

    private async Task HandleEnrollmentStatusChangedAsync(UnitEnrolledEventArgs e)
    {
        try
        {
            Log.Debug($"Enrollment status changed: port {e.Port} " +
                      $"Unit={e.Unit} Result={e.EnrollmentResult}");

            if (e.EnrollmentResult == EnrollmentResult.NoAgentRunning)
            {
                Log.Debug("NoAgentRunning return");
                return;
            }

            if (e.EnrollmentResult != EnrollmentResult.Success)
            {
                return;
            }

            // The entity may not be loaded yet when the event fires. In that case the unit is
            // skipped, and nothing here retries it.
            var videoUnit = engine.GetEntity<VideoUnit>(e.Unit);
            if (videoUnit == null)
            {
                Log.Debug($"VideoUnit entity not yet available for {e.Unit}.");
                return;
            }

            string username = videoUnit.Username ?? string.Empty;
            var unitUser    = UnitUser.Parse(username);
            // Units whose username does not parse into a UnitUser are left untouched.
            if (unitUser == null)
            {
                Log.Debug($"Ignoring Added event - could not parse username '{username}'.");
                return;
            }

            string displayName = unitUser.WearerName + "_LIVE";
            Log.Debug($"[{displayName}] Resolved wearerName for key '{unitUser.EnrollmentKey}'");
            Log.Info($"[{displayName}] Configuring unit '{unitUser.EnrollmentKey}' " +
                     $"({videoUnit.Guid}) - " +
                     $"pending={UnitUser.HasPendingSuffix(videoUnit.Username ?? string.Empty)}.");

            // Configuration runs before the area move. If configuration throws, the move is
            // skipped and the error is logged below.
            await configurator.ConfigureNewUnitAsync(videoUnit, unitUser);
            await areaManager.MoveToAreaAsync("Body Worn Live", videoUnit.Guid, unitUser.EnrollmentKey, displayName);
        }
        catch (Exception ex)
        {
            Log.Error($"OnEnrollmentStatusChanged failed: {ex.Message} stack trace {ex.StackTrace}");
        }
    }
}
