/*
 * Builds a video-unit manager and a bookmark service, then immediately starts a background
 * listener task. The listener builds TLS options and username/password authentication from the
 * config, creates a self-hosted live streamer for the server's host:port, and reads its event
 * stream until it is cancelled or fails. Stream-active events enroll a video unit, position events
 * add a bookmark, stream-available and stream-unavailable events are only logged, and each event's
 * failure is caught on its own so the loop keeps running. Dispose cancels the shared token source,
 * waits up to five seconds for the listener, then disposes the streamer and the manager.
 */
using Telvonex.BodyWornLive;
using SollaNex.Services.Bookmark;
using BwSDKHelper.Config;
using Genetec.Sdk;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LoggerRegistry = Telvonex.LoggerRegistryConfig.Log;

namespace SollaNex.Services
{
    /// <summary>
    /// Connects to the Telvonex signaling server, listens for stream events and dispatches
    /// them to the <see cref="IVideoUnitManager"/> (stream lifecycle) and
    /// <see cref="IBookmarkService"/> (position bookmarks).
    /// </summary>
    public class BwEventHandler : IBwEventHandler
    {
        /// <summary>
        /// Holds the listener started in the constructor; Dispose waits on it after cancelling so
        /// the loop can wind down before the token source is disposed.
        /// </summary>
        private readonly Task eventTask;
        /// <summary>
        /// Optional callback, invoked only when the listener ends with an exception other than
        /// cancellation.
        /// </summary>
        private readonly Action<string> onError;

        /// <summary>
        /// Shared by the constructor, the listener (which reads its token) and Dispose; it is
        /// nulled after disposal so later disposal calls skip this block.
        /// </summary>
        private CancellationTokenSource cts;
        private IVideoUnitManager videoUnitManager;
        private IBookmarkService bookmarkService;
        /// <summary>
        /// Assigned by the listener task, then disposed and nulled both in the listener's finally
        /// block and in Dispose.
        /// </summary>
        private ILiveStreamer liveStreamer;

        private bool disposedValue;

        public BwEventHandler(IEngine engine, BwLiveConfig bwLiveConfig, string signalingServerPassword,
            Action<string> onError = null)
        {
            // Must exist before ListenForEventsAsync is called below, because the listener reads
            // cts.Token on its first line.
            cts = new CancellationTokenSource();
            this.onError = onError;

            videoUnitManager = new VideoUnitManager(engine, bwLiveConfig);
            bookmarkService = new BookmarkService(engine);

            // The async method runs on this thread up to its first await, so TLS, authentication
            // and streamer creation happen during construction; any exception there is caught
            // inside the listener and never escapes the constructor.
            eventTask = ListenForEventsAsync(bwLiveConfig, signalingServerPassword);
        }

        public void Stop()
        {
            LoggerRegistry.Debug("BwEventHandler stopping...");
            // Stop only adds a log line; because of disposedValue, calling Stop and then Dispose
            // does the work once.
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls no-ops.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (cts != null)
                    {
                        LoggerRegistry.Debug("Cancelling CancellationTokenSource.");
                        // Cancelling ends the await foreach in the listener with an
                        // OperationCanceledException, which is logged at Debug level rather than
                        // reported through onError.
                        cts.Cancel();
                        // Blocks for at most five seconds; if the listener has not finished by
                        // then, disposal carries on anyway.
                        eventTask?.Wait(TimeSpan.FromSeconds(5));
                        cts.Dispose();
                        cts = null;
                    }

                    (liveStreamer as IDisposable)?.Dispose();
                    liveStreamer = null;

                    (videoUnitManager as IDisposable)?.Dispose();
                    videoUnitManager = null;
                    // The bookmark service is only dropped, not disposed.
                    bookmarkService = null;
                }

                disposedValue = true;
            }
        }

        private static BodyWornCamera AsCamera(Device device)
        {
            // Only a BodyWornCamera carries the SystemId, WearerId and WearerName used downstream;
            // for any other device this returns null and the caller skips the event.
            if (device is BodyWornCamera camera)
                return camera;

            LoggerRegistry.Debug($"Device type {device.GetType().FullName} is not BodyWornCamera; skipping.");
            return null;
        }

        private static TlsOptions GetTlsOptions(BwLiveConfig config)
        {
            var p = config.CertificatePem;
            LoggerRegistry.Debug($"GetTlsOptions: AcceptedCnMismatch={config.AcceptedCnMismatch}, " +
                $"HasPem={!string.IsNullOrWhiteSpace(p)}");
            // With AcceptedCnMismatch set, the PEM CA is used with the server-name check ignored;
            // otherwise the same PEM CA is used with the name checked.
            return config.AcceptedCnMismatch
                ? TlsOptions.InsecureCustomCACertificatesIgnoreServerName(p)
                : TlsOptions.CustomCACertificates(p);
        }

        private static string ExtractHostPort(string url)
        {
            // An absolute URL with an explicit port of 8443 yields host:8443, and one on its
            // scheme's default port yields host:443 (for http's port 80 as well); a string such as
            // "host:9000" parses with "host" as the scheme and an empty Host, so it is returned
            // unchanged.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            {
                var port = uri.IsDefaultPort ? 443 : uri.Port;
                return $"{uri.Host}:{port}";
            }
            return url;
        }

        private async Task ListenForEventsAsync(BwLiveConfig bwLiveConfig, string signalingServerPassword)
        {
            // The token is copied once, so nulling cts in Dispose later does not affect the
            // running loop.
            var token = cts.Token;
            try
            {
                var tls = GetTlsOptions(bwLiveConfig);
                var auth = Authentication.WithUsernamePassword(bwLiveConfig.SignalingServerUserName, signalingServerPassword);
                LoggerRegistry.Info("Try connect with " + bwLiveConfig.SignalingServerAddress + " user " + bwLiveConfig.SignalingServerUserName);
                liveStreamer = SelfHosted.Create(
                    ExtractHostPort(bwLiveConfig.SignalingServerAddress),
                    tls,
                    auth,
                    null,
                    null);

                // Returns only when the event stream ends or throws.
                await ListenForEventsAsync(liveStreamer, token);
            }
            catch (OperationCanceledException)
            {
                LoggerRegistry.Debug("Event listening cancelled.");
            }
            catch (Exception ex)
            {
                LoggerRegistry.Error(
                    "Error while listening for events: " + ex.Message + " stack trace " + ex.StackTrace);
                onError?.Invoke("Error listening to events: " + ex.Message);
            }
            finally
            {
                (liveStreamer as IDisposable)?.Dispose();
                liveStreamer = null;
                LoggerRegistry.Info("ListenForEventsAsync finished.");
            }
        }

        private async Task ListenForEventsAsync(ILiveStreamer liveStreamer, CancellationToken cancellationToken)
        {
            LoggerRegistry.Debug("Starting event listening");
            // Receives the SDK's log output for the lifetime of the enumeration and is disposed
            // when the loop exits.
            using var logStream = new LiveSdkLogStream();

            // The token is passed both to GetEventsAsync and through WithCancellation, so
            // cancellation stops both the producer and the enumeration.
            await foreach (var liveEvent in liveStreamer.GetEventsAsync(logStream, cancellationToken).WithCancellation(cancellationToken))
            {
                switch (liveEvent)
                {
                    // A body-worn unit has started streaming. Create its video
                    // unit (first time) so it can be inspected in Security Center.
                    case StreamActiveEvent stream:
                        var activeCamera = AsCamera(stream.Device);
                        if (activeCamera == null)
                            break;
                        LogEvent(nameof(StreamActiveEvent), activeCamera);
                        try
                        {
                            // Awaited inline, so later events wait until this enrollment finishes;
                            // its failure is only logged.
                            await videoUnitManager.AddVideoUnitAsync(
                                activeCamera.SystemId, activeCamera.WearerId, activeCamera.WearerName);
                        }
                        catch (Exception ex)
                        {
                            LoggerRegistry.Error($"AddVideoUnitAsync failed for '{activeCamera.WearerName}': {ex.Message} stack trace " + ex.StackTrace);
                        }
                        break;

                    case StreamAvailableEvent streamAvailable:
                        var streamAvailableCamera = AsCamera(streamAvailable.Device);
                        if (streamAvailableCamera != null)
                            LogEvent(nameof(StreamAvailableEvent), streamAvailableCamera);
                        break;

                    case StreamUnavailableEvent streamUnavailable:
                        var streamUnavailableCamera = AsCamera(streamUnavailable.Device);
                        if (streamUnavailableCamera != null)
                            LogEvent(nameof(StreamUnavailableEvent), streamUnavailableCamera);
                        break;

                    case PositionEvent positionEvent:
                        var positionCamera = AsCamera(positionEvent.Device);
                        if (positionCamera == null)
                            break;
                        try
                        {
                            // The bookmark uses the time carried by the event, not the time it was
                            // received.
                            await bookmarkService.TryAddPositionBookmarkAsync(
                                positionCamera.SystemId, positionCamera.WearerId, positionCamera.WearerName,
                                positionEvent.Latitude, positionEvent.Longitude, positionEvent.Time);
                        }
                        catch (Exception ex)
                        {
                            LoggerRegistry.Error($"BookmarkService failed for '{positionCamera.WearerName}': {ex.Message} stack trace " + ex.StackTrace);
                        }
                        break;

                    default:
                        // Unrecognised event types are logged and ignored, keeping the loop alive.
                        LoggerRegistry.Debug($"Unknown event received: {liveEvent}");
                        break;
                }
            }
        }

        private void LogEvent(string eventName, BodyWornCamera camera)
        {
            LoggerRegistry.Debug(eventName + $" received system {camera.SystemId} " +
            $"WearerId {camera.WearerId} " +
            $"WearerName {camera.WearerName}");
        }
    }
}
