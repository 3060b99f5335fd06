/*
 * Wires up one enroller and its collaborators from the engine and configuration, then forwards
 * each add request to that enroller. The settings verifier and the unit configurator share one
 * stream configurator and one recording configurator instance, and the enroller uses that
 * configurator together with the area manager and the unit lookup.
 */
using Telvonex.LoggerRegistryConfig;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BwSDKHelper.Config;
using Genetec.Sdk;

namespace SollaNex.Services;

/// <summary>
/// Handles the entire BWM video unit lifecycle: create, re-enroll, configure, and activate.
/// </summary>
public sealed class VideoUnitManager : IVideoUnitManager, IDisposable
{
    private readonly Enrollment.IVideoUnitEnroller enroller;
    private readonly Configuration.IVideoUnitConfigurator configurator;

    public VideoUnitManager(IEngine engine, BwLiveConfig bwLiveConfig)
    {
        // The message is logged before any collaborator is built, so it appears even if
        // construction below throws.
        Log.Info("VideoUnitManager initialized successfully");

        var videoUnitLookup = new Lookup.VideoUnitLookup(engine);
        var areaManager = new Areas.AreaManager(engine);
        var streamConfigurator = new Configuration.Streams.CameraStreamConfigurator(engine);
        var recordingConfigurator = new Configuration.CameraRecordingConfigurator();
        var settingsVerifier = new Configuration.CameraSettingsVerifier(
            engine,
            streamConfigurator,
            recordingConfigurator,
            new Configuration.VideoRtspOverTcpEnforcer(engine, streamConfigurator),
            new Configuration.DirectoryEntityRefresher(engine));

        configurator = new Configuration.VideoUnitConfigurator(
            engine,
            streamConfigurator,
            recordingConfigurator,
            settingsVerifier);

        enroller = new Enrollment.VideoUnitEnroller(
            engine,
            bwLiveConfig,
            configurator,
            areaManager,
            videoUnitLookup);
    }

    public async Task AddVideoUnitAsync(string systemId, string wearerId, string wearerName)
    {
        await enroller.EnrollAsync(systemId, wearerId, wearerName);
    }

    /// <summary>
    /// Only the enroller is disposed, and only when it implements IDisposable; the other objects
    /// built in the constructor are not released here.
    /// </summary>
    public void Dispose()
    {
        (enroller as IDisposable)?.Dispose();
    }
}
