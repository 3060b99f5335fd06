/*
 * Registers a body-worn camera as a live video unit in Security Center, or reconciles a unit that
 * is already registered. EnrollAsync builds a UnitUser from the three identifiers and looks up a
 * unit by its enrollment key. An existing unit goes to HandleExistingUnitAsync, which either
 * configures it in place or renames it. If no unit is found, EnrollNewUnitAsync adds one through
 * the engine's VideoUnitManager, but only after confirming that the archiver's RTSP server plugin
 * is running. The constructor subscribes an enrollment event handler right away, and that
 * subscription lasts until Dispose, after which EnrollAsync refuses to run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper;
using BwSDKHelper.Config;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workflows.UnitManager;
using SDKHelper;
using SollaNex.Services.Areas;
using SollaNex.Services.Configuration;
using SollaNex.Services.Lookup;
using SollaNex.Services.Models;

namespace SollaNex.Services.Enrollment
{
    /// <summary>
    /// Enrolls a body-worn camera into the Genetec enrollment system after it has been identified.
    /// </summary>
    public class VideoUnitEnroller : IVideoUnitEnroller, IDisposable
    {
        private readonly IEngine engine;
        private readonly BwLiveConfig bwLiveConfig;
        private readonly IVideoUnitConfigurator configurator;
        private readonly IAreaManager areaManager;
        private readonly IVideoUnitLookup lookup;
        private readonly EnrollmentRequestBuilder requestBuilder;
        private readonly IEnrollmentEventHandler enrollmentEventHandler;
        /// <summary>
        /// Set once by Dispose(bool) and checked by both EnrollAsync and Dispose, so the handler is
        /// released at most once and is never used after release.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoUnitEnroller"/> class.
        /// </summary>
        /// <param name="engine">The Genetec SDK engine used to check the archiver and add video units.</param>
        /// <param name="bwLiveConfig">Configuration containing the archiver.</param>
        /// <param name="configurator">Applies camera settings to a newly added or renamed video unit.</param>
        /// <param name="areaManager">Resolves the target enrollment area and moves video units into it.</param>
        /// <param name="lookup">Finds an existing video unit by its enrollment key.</param>
        public VideoUnitEnroller(
            IEngine engine,
            BwLiveConfig bwLiveConfig,
            IVideoUnitConfigurator configurator,
            IAreaManager areaManager,
            IVideoUnitLookup lookup)
        {
            this.engine = engine;
            this.bwLiveConfig = bwLiveConfig;
            this.configurator = configurator;
            this.areaManager = areaManager;
            this.lookup = lookup;
            // The request builder and event handler are created here rather than injected, and
            // they share this instance's engine; the handler also receives the same configurator
            // and area manager.
            requestBuilder = new EnrollmentRequestBuilder(engine);
            enrollmentEventHandler = new EnrollmentEventHandler(engine, configurator, areaManager);
            // The subscription starts with construction, not with the first enrollment, and is
            // ended only through Dispose.
            enrollmentEventHandler.Subscribe();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here, so SuppressFinalize only has an effect if a derived
            // class adds one.
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        /// <summary>
        /// Enrolls a body-worn camera into the Genetec enrollment system, or reuses an existing video unit when one is found.
        /// </summary>
        /// <param name="systemId">The system identifier.</param>
        /// <param name="wearerId">The wearer identifier.</param>
        /// <param name="wearerName">The wearer's display name.</param>
        public async Task EnrollAsync(string systemId, string wearerId, string wearerName)
        {
            // Enrolling after Dispose throws, because the event handler has already been disposed
            // by then.
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(VideoUnitEnroller));
            }

            var unitUser = new UnitUser(systemId, wearerId, wearerName);
            // For example, wearerName "Unit7" gives "Unit7_LIVE". That value prefixes every log
            // line and is also the name passed to the add request and to the area move.
            string displayName = wearerName + Globals.LiveSuffix;
            // Both branches use this derived key rather than the raw identifiers, so lookup,
            // logging and the area move all refer to the same value.
            string enrollmentKey = unitUser.EnrollmentKey;

            // A null result selects the new-unit path. Any non-null unit, whatever its state, is
            // handled as existing and is never added a second time.
            var existingUnit = await lookup.FindVideoUnitAsync(enrollmentKey);

            if (existingUnit != null)
            {
                Log.Info($"[{displayName}] Already exists '{enrollmentKey}'");

                await HandleExistingUnitAsync(
                    existingUnit,
                    unitUser,
                    wearerName,
                    enrollmentKey,
                    displayName);
            }
            else
            {
                await EnrollNewUnitAsync(unitUser, systemId, wearerId, enrollmentKey, displayName);
            }
        }

        /// <summary>
        /// Disposes the instance of <see cref="VideoUnitEnroller"/>.
        /// </summary>
        /// <param name="disposing">Indicates whether this is called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second call returns here, so the event handler is disposed at most once.
            if (disposed)
            {
                return;
            }

            // Only the explicit Dispose path releases the event handler, but the flag is set on
            // both paths.
            if (disposing)
            {
                enrollmentEventHandler?.Dispose();
            }

            disposed = true;
        }

        // ── Existing-unit handling ────────────────────────────────────────

        /// <summary>
        /// Handles an existing video unit: resumes configuration if the pending suffix is
        /// still present, or renames it if the wearer's name has changed since last enroll.
        /// </summary>
        private async Task HandleExistingUnitAsync(
            VideoUnit existingUnit,
            UnitUser unitUser,
            string wearerName,
            string enrollmentKey,
            string displayName)
        {
            // A null Username is treated as empty, so neither the suffix check nor Parse ever
            // receives null.
            string existingUsername = existingUnit.Username ?? string.Empty;

            // A unit whose username still carries the pending suffix did not finish an earlier
            // enrollment, so the configure-and-move sequence is run again on the same unit.
            if (UnitUser.HasPendingSuffix(existingUsername))
            {
                Log.Info(
                    $"[{displayName}] Unit '{enrollmentKey}' ({existingUnit.Guid}) " +
                    "has pending suffix - configuring in place.");

                await configurator.ConfigureNewUnitAsync(existingUnit, unitUser);

                // The move runs after configuration and uses the unit's own Guid together with the
                // same key and display name as a new enrollment.
                await areaManager.MoveToAreaAsync(
                    existingUnit.Guid,
                    enrollmentKey,
                    displayName);
            }
            else
            {
                // No pending suffix - configuration was previously completed.  Check
                // whether the wearer's name has changed and rename if so.
                Log.Debug($"[{displayName}] Unit already exists for key '{enrollmentKey}'.");

                // When Parse returns null for a username it cannot read, the check below fails and
                // the unit is left as it is.
                var existingInfo = UnitUser.Parse(existingUsername);

                // The comparison is ordinal, so a case-only change such as "smith" to "Smith"
                // still counts as a rename. An unchanged name leads to no call at all.
                if (existingInfo != null &&
                    !string.Equals(existingInfo.WearerName, wearerName, StringComparison.Ordinal))
                {
                    Log.Info(
                        $"[{displayName}] Wearer name changed for '{enrollmentKey}': " +
                        $"'{existingInfo.WearerName}' -> '{wearerName}' -- renaming.");

                    await configurator.RenameUnitAsync(existingUnit, unitUser);
                }
            }
        }

        // ── New-unit enrollment ───────────────────────────────────────────

        /// <summary>
        /// Adds a brand-new video unit to the Genetec system and logs the response.
        /// </summary>
        private async Task EnrollNewUnitAsync(
            UnitUser unitUser,
            string systemId,
            string wearerId,
            string enrollmentKey,
            string displayName)
        {
            Log.Debug(
                $"[{displayName}] IsRtspServerRunningOnArchiver: checking for enrollmentKey '{enrollmentKey}' " +
                $"archiver {bwLiveConfig.Archiver}.");

            // This check runs before any request is built. If the plugin is not running, the
            // method logs an error and returns, and the caller receives no exception and no
            // indication that nothing was added.
            if (!RoleHelper.IsRtspServerRunningOnArchiver(
                    engine, bwLiveConfig.Archiver))
            {
                Log.Error(
                    $"[{displayName}] Cannot add unit enrollmentKey '{enrollmentKey}': RTSP server plugin on archiver " +
                    $"{bwLiveConfig.Archiver} server is not running.");

                return;
            }

            // The stream URI is built from the system and wearer identifiers and then embedded in
            // the add request.
            string streamUri = requestBuilder.BuildStreamUri(systemId, wearerId);

            var addInfo = requestBuilder.CreateAddVideoUnitInfo(unitUser, streamUri, displayName);

            // A null request ends the method here without any log line of its own.
            if (addInfo == null)
            {
                return;
            }

            // Resolve the Genetec area to assign the new video unit to.
            Guid areaGuid = await areaManager.GetAreaAsync();

            // Guid.Empty is the value that signals area resolution failed. Enrollment still
            // continues without an area instead of being abandoned.
            if (areaGuid == Guid.Empty)
            {
                Log.Error(
                    $"[{displayName}] Could not resolve area 'Body Worn Live' -- enrolling without area for key '{enrollmentKey}'.");
            }

            // The overload that takes an area is used only when a real area Guid was resolved.
            var response = areaGuid != Guid.Empty
                ? await engine.VideoUnitManager.AddVideoUnit(addInfo, bwLiveConfig.Archiver, areaGuid)
                : await engine.VideoUnitManager.AddVideoUnit(addInfo, bwLiveConfig.Archiver);

            // The response is only logged, and at debug level even when it carries an error. No
            // branch acts on its content, so a rejected add is neither retried nor reported to the
            // caller.
            if (response != null)
            {
                Log.Debug(
                    $"[{displayName}] Error Response: {response.Error} " +
                    $"Information: {response.MissingInformation} " +
                    $"enrollmentKey {enrollmentKey}");
            }
            else
            {
                Log.Debug($"[{displayName}] No response enrollmentKey {enrollmentKey}.");
            }
        }
    }
}
