/*
 * Enrolls a wearer's live stream as a video unit, or brings an existing unit up to date.
 * EnrollAsync looks the unit up by its enrollment key. An existing unit that still has the pending
 * suffix is configured and moved to the "Body Worn Live" area. Any other existing unit is renamed
 * when the wearer name changed and reconnected when it is set to TCP. A missing unit is added to
 * the archiver once the archiver's RTSP server is confirmed running. Configuring newly added units
 * is left to the EnrollmentEventHandler that the constructor creates and subscribes.
 */
using Telvonex.LoggerRegistryConfig;
using SollaNex.Services.Areas;
using SollaNex.Services.Configuration;
using SollaNex.Services.Lookup;
using SollaNex.Services.Models;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using System;
using System.Threading.Tasks;

namespace SollaNex.Services.Enrollment;

public class VideoUnitEnroller : IVideoUnitEnroller
{
    private readonly IEngine engine;
    private readonly BwLiveConfig bwLiveConfig;
    private readonly IVideoUnitConfigurator configurator;
    private readonly IAreaManager areaManager;
    private readonly IVideoUnitLookup lookup;
    private readonly EnrollmentRequestBuilder requestBuilder;
    private readonly IEnrollmentEventHandler enrollmentEventHandler;

    public VideoUnitEnroller(IEngine engine, BwLiveConfig bwLiveConfig, IVideoUnitConfigurator configurator, IAreaManager areaManager, IVideoUnitLookup lookup)
    {
        this.engine         = engine;
        this.bwLiveConfig   = bwLiveConfig;
        this.configurator   = configurator;
        this.areaManager    = areaManager;
        this.lookup         = lookup;
        // The event handler is subscribed here, so enrollment events are processed from
        // construction until Dispose detaches it.
        requestBuilder      = new EnrollmentRequestBuilder(engine);
        enrollmentEventHandler = new EnrollmentEventHandler(engine, configurator, areaManager);
        enrollmentEventHandler.Subscribe();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public async Task EnrollAsync(string systemId, string wearerId, string wearerName)
    {
       // The display name is built the same way EnrollmentEventHandler builds it, so log prefixes
       // for one wearer match across both classes.
       var unitUser     = new UnitUser(systemId, wearerId, wearerName);
       string displayName = wearerName + "_LIVE";
       string enrollmentKey = unitUser.EnrollmentKey;
       var existingUnit    = await lookup.FindVideoUnitAsync(enrollmentKey);

       if (existingUnit != null)
       {
          Log.Info($"[{displayName}] Already exists '{enrollmentKey}'");
          await HandleExistingUnitAsync(existingUnit, unitUser, wearerName, enrollmentKey, displayName);
          return;
       }

       await EnrollNewUnitAsync(unitUser, systemId, wearerId, enrollmentKey, displayName);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing &&enrollmentEventHandler != null)
        {
            enrollmentEventHandler.Dispose();
        }
    }

    /// <summary>
    /// Pending units take the same configure-then-move path as a fresh enrollment and return before
    /// the rename and reconnect steps.
    /// </summary>
    private async Task HandleExistingUnitAsync(VideoUnit existingUnit, UnitUser unitUser, string wearerName, string enrollmentKey, string displayName)
    {
        string existingUsername = existingUnit.Username ?? string.Empty;
        if (UnitUser.HasPendingSuffix(existingUsername))
        {
            Log.Info($"[{displayName}] Unit '{enrollmentKey}' ({existingUnit.Guid}) " +
                     $"has pending suffix - configuring in place.");

            await configurator.ConfigureNewUnitAsync(existingUnit, unitUser);

            // Move to area after configure
            await areaManager.MoveToAreaAsync("Body Worn Live", existingUnit.Guid, enrollmentKey, displayName);
            return;
        }

        Log.Debug($"[{displayName}] Unit already exists for key '{enrollmentKey}'.");
        var existingUser = UnitUser.Parse(existingUsername);
        // The rename happens only when the stored username parses and its wearer name differs
        // case-sensitively; an unparsable username skips it.
        if (existingUser != null && !string.Equals(existingUser.WearerName, wearerName, StringComparison.Ordinal))
        {
            Log.Info($"[{displayName}] Wearer name changed for '{enrollmentKey}': " +
                     $"'{existingUser.WearerName}' -> '{wearerName}' -- renaming.");

            await configurator.RenameUnitAsync(existingUnit, unitUser);
        }

        // Reconnect failures are logged and swallowed, so a failed reconnect does not fail the
        // EnrollAsync call.
        try
        {
            bool isTcp = await configurator.IsVideoSetToTcpAsync(existingUnit);
            if (isTcp)
            {
                engine.ActionManager.ReconnectVideoUnit(existingUnit.Guid);
                Log.Info($"[{displayName}] Reconnect issued for " +
                         $"'{enrollmentKey}' ({existingUnit.Guid}).");
            }
            else
            {
                Log.Debug($"[{displayName}] Skipping reconnect for " +
                          $"'{enrollmentKey}' ({existingUnit.Guid}) " +
                          $"-- camera is not set to TCP.");
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[{displayName}] Reconnect failed for '{enrollmentKey}' " +
                       $"({existingUnit.Guid}): {ex.Message}");
        }
    }

    private async Task EnrollNewUnitAsync(UnitUser unitUser, string systemId, string wearerId, string enrollmentKey, string displayName)
    {
        Log.Debug($"[{displayName}] IsRtspServerRunningOnArchiver: checking for enrollmentKey '{enrollmentKey}' " +
                    $"archiver {bwLiveConfig.Archiver}.");

        // If the archiver's RTSP server is not running, the unit is not added at all; the method
        // logs an error and returns.
        if (!BwSDKHelper.RoleHelper.IsRtspServerRunningOnArchiver(engine, bwLiveConfig.Archiver))
        {
            Log.Error($"[{displayName}] Cannot add unit enrollmentKey '{enrollmentKey}': " +
                          $"RTSP server plugin on archiver {bwLiveConfig.Archiver} server is not running.");
            return;
        }

        string unitStreamUri = requestBuilder.BuildStreamUri(systemId, wearerId);
        var requestInfo = requestBuilder.CreateAddVideoUnitInfo(unitUser, unitStreamUri, displayName);

        // The builder has already logged why it returned null.
        if (requestInfo == null)
        {
            return;
        }

        var areaGuid = await areaManager.GetAreaAsync("Body Worn Live");
        if (areaGuid == Guid.Empty)
        {
            Log.Error($"[{displayName}] Could not resolve area 'Body Worn Live' -- enrolling without area for key '{enrollmentKey}'.");
        }

        // An unresolved area (Guid.Empty) does not stop enrollment; the overload without an area
        // is used instead.
        var response = areaGuid != Guid.Empty
            ? await engine.VideoUnitManager.AddVideoUnit(requestInfo, bwLiveConfig.Archiver, areaGuid)
            : await engine.VideoUnitManager.AddVideoUnit(requestInfo, bwLiveConfig.Archiver);

        // The response is only logged, whatever its Error value, and is not acted on here.
        // Follow-up configuration comes from the enrollment event.
        if (response != null)
        {
            Log.Debug($"[{displayName}] Error Response: {response.Error} " +
                      $"Information: {response.MissingInformation} " +
                      $"enrollmentKey {enrollmentKey}");
        }
        else
        {
            Log.Debug($"[{displayName}] No response enrollmentKey {enrollmentKey}.");
        }
    }
}
