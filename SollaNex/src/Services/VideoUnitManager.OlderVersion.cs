/*
 * Builds the whole service graph in the constructor, all on the same engine, and forwards each
 * add-unit call to the enroller. The stream and recording configurators are shared between the
 * settings verifier and the unit configurator, and the enroller receives the configurator, area
 * manager and lookup. Dispose disposes the enroller when it is disposable, then the configurator.
 */
using Telvonex.BodyWornLive;
using SollaNex.Services.Areas;
using SollaNex.Services.Configuration;
using SollaNex.Services.Configuration.Streams;
using SollaNex.Services.Enrollment;
using SollaNex.Services.Lookup;
using BwSDKHelper.Config;
using Genetec.Sdk;
using System;
using System.Threading.Tasks;
using Log = Telvonex.LoggerRegistryConfig.Log;

namespace SollaNex.Services
{
    /// <summary>
    /// Facade for the Security Center integration. Delegates the per-stream work
    /// (video-unit lookup, creation, user, stream-integration configuration and
    /// area placement) to focused services: lookup, <see cref="VideoUnitEnroller"/>,
    /// <see cref="VideoUnitConfigurator"/> and <see cref="AreaManager"/>.
    /// </summary>
    public sealed class VideoUnitManager : IVideoUnitManager
    {
        private readonly IVideoUnitEnroller enroller;
        private readonly IVideoUnitConfigurator configurator;

        public VideoUnitManager(IEngine engine, BwLiveConfig bwLiveConfig)
        {
            // Logged before any service is created, so it appears even if one of the constructors
            // below throws.
            Log.Info("VideoUnitManager initialized successfully");

            var lookup = new VideoUnitLookup(engine);
            var areaManager = new AreaManager(engine);
            var cameraStreamConfigurator = new CameraStreamConfigurator(engine);
            var cameraRecordingConfigurator = new CameraRecordingConfigurator();
            var cameraSettingsVerifier = new CameraSettingsVerifier(
                engine, cameraStreamConfigurator, cameraRecordingConfigurator);

            configurator = new VideoUnitConfigurator(
                engine, cameraStreamConfigurator, cameraRecordingConfigurator, cameraSettingsVerifier);
            // Created last because it depends on every other service built above.
            enroller = new VideoUnitEnroller(engine, bwLiveConfig, configurator, areaManager, lookup);
        }

        public async Task AddVideoUnitAsync(string systemId, string wearerId, string wearerName)
        {
            // Exceptions from enrollment propagate to the caller; BwEventHandler catches and logs
            // them per event.
            await enroller.EnrollAsync(systemId, wearerId, wearerName);
        }

        public void Dispose()
        {
            (enroller as IDisposable)?.Dispose();
            // The configurator's interface exposes Dispose directly, so no cast is needed.
            configurator?.Dispose();
        }
    }
}
