/*
 * Keeps a long-running subscription to the signaling server's event stream and reacts to stream
 * lifecycle events from body-worn cameras. The constructor starts the outer ListenForEventsAsync
 * loop at once. Each pass creates a fresh live streamer, runs the inner loop over events until the
 * stream ends or fails, disposes the streamer and waits before reconnecting. Transient connection
 * errors report Reconnecting and retry, other errors invoke onError and end the loop, and
 * cancellation from Dispose stops it. Stream-active events feed usage statistics and enroll the
 * wearer's video unit; stream-unavailable events close statistics sessions.
 */
using Telvonex.BodyWornLive;
using BwSDKHelper.Config;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SollaNex.Services
{
    public class BwEventHandler : IBwEventHandler, IDisposable
    {
        /// <summary>
        /// The pause between one pass and the next connection attempt; it also applies after the
        /// event stream ends normally.
        /// </summary>
        private static readonly TimeSpan EventReconnectDelay = TimeSpan.FromSeconds(15);

        private readonly StreamUsageStatistics streamUsageStatistics;
        /// <summary>
        /// The outer event loop's task; Dispose waits on it briefly so the loop can stop before its
        /// streamer and the video unit manager are released.
        /// </summary>
        private readonly Task eventTask;
        private readonly Action<string> onError;
        private readonly Action<SignalingServerStatus> onStatusChanged;
        private CancellationTokenSource cts;
        private IVideoUnitManager videoUnitManager;

        /// <summary>
        /// The streamer of the current pass only; the outer loop replaces and disposes it on each
        /// iteration, and Dispose releases whatever is left.
        /// </summary>
        private ILiveStreamer liveStreamer;

        public BwEventHandler(
            IEngine engine,
            BwLiveConfig bwLiveConfig,
            string signalingServerPassword,
            StreamUsageStatistics streamUsageStatistics,
            Action<string> onError = null,
            Action<SignalingServerStatus> onStatusChanged = null)
        {
            this.streamUsageStatistics = streamUsageStatistics ?? throw new ArgumentNullException(nameof(streamUsageStatistics));
            cts = new CancellationTokenSource();
            this.onError = onError;
            this.onStatusChanged = onStatusChanged;
            videoUnitManager = new VideoUnitManager(engine, bwLiveConfig);
            // cts and videoUnitManager are assigned before this call because the loop reads
            // cts.Token synchronously and its event handling uses the manager.
            eventTask = ListenForEventsAsync(bwLiveConfig, signalingServerPassword);
        }

        public void Stop()
        {
            Log.Debug("BwEventHandler stopping...");
            Dispose();
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (cts != null)
                    {
                        Log.Debug("Cancelling CancellationTokenSource.");
                        // Cancel first so the loop's awaits end, then wait up to five seconds for
                        // it to finish before disposing the token source it reads; if the loop
                        // does not finish in time, disposal continues anyway.
                        cts.Cancel();
                        eventTask?.Wait(TimeSpan.FromSeconds(5));
                        cts.Dispose();
                        cts = null;
                    }

                    (liveStreamer as IDisposable)?.Dispose();
                    // The loop's finally block normally disposes and clears the streamer; this
                    // releases one left over if the loop did not finish within the wait.
                    liveStreamer = null;
                    (videoUnitManager as IDisposable)?.Dispose();
                    videoUnitManager = null;
                }

                disposedValue = true;
            }
        }

        // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private static BodyWornCamera AsCamera(Device device)
        {
            // Events may carry other device kinds; returning null lets each event case skip them
            // through the is { } pattern.
            if (device is BodyWornCamera camera)
            {
                return camera;
            }
            Log.Debug($"Device type {device.GetType().FullName} is not BodyWornCamera; skipping.");
            return null;
        }

        private static TlsOptions GetTlsOptions(BwLiveConfig config)
        {
            var certificatePem = config.CertificatePem;
            Log.Debug($"GetTlsOptions: HasPem={!string.IsNullOrWhiteSpace(certificatePem)}");
            if (string.IsNullOrWhiteSpace(certificatePem))
            {
                return TlsOptions.SystemCertificates();
            }
            return TlsOptions.InsecurePinnedServerCertificate(certificatePem);
        }

        /// <summary>
        /// The SDK expects a host:port pair because it opens a TCP connection to it. The configured
        /// signaling server address may be a full URL (the scheme and any path are ignored): the host
        /// is kept and the port defaults to 443 when it is not specified. A host:port pair is kept as
        /// it is.
        /// </summary>
        private static string ExtractHostPort(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            {
                var port = uri.IsDefaultPort ? 443 : uri.Port;
                return $"{uri.Host}:{port}";
            }
            return url;
        }

        /// <summary>
        /// Authentication failures are excluded even if they share a base type with the listed
        /// exceptions, so a rejected password ends the loop instead of retrying every 15 seconds.
        /// </summary>
        private static bool IsTransientConnectionError(Exception ex) => !(ex is AuthenticationException)
            && (ex is TlsException
            || ex is AddressException
            || ex is LiveStreamingException);

        private async Task ListenForEventsAsync(BwLiveConfig bwLiveConfig, string signalingServerPassword)
        {
            var token = cts.Token;
            // Each pass rebuilds TLS options, credentials and the streamer from scratch, so a
            // stream that ends normally also leads to a new connection after the delay.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var tlsOptions = GetTlsOptions(bwLiveConfig);
                    var auth = Authentication.WithUsernamePassword(bwLiveConfig.SignalingServerUserName, signalingServerPassword);
                    Log.Info($"Try connect with {bwLiveConfig.SignalingServerAddress} user {bwLiveConfig.SignalingServerUserName}");
                    liveStreamer = SelfHosted.Create(ExtractHostPort(bwLiveConfig.SignalingServerAddress), tlsOptions, auth);

                    // Returns only when the SDK's event sequence completes; failures and
                    // cancellation reach the catch blocks below as exceptions.
                    await ListenForEventsAsync(liveStreamer, token);

                    Log.Info("Event stream ended - reconnecting.");
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Event listening cancelled.");
                    break;
                }
                catch (Exception ex) when (IsTransientConnectionError(ex))
                {
                    Log.Error($"Event listening connection error: {ex} - " +
                        $"reconnecting in {EventReconnectDelay.TotalSeconds:F0} s.");
                    // Only the status is reported here; onError is kept for errors that stop the
                    // loop.
                    onStatusChanged?.Invoke(SignalingServerStatus.Reconnecting);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("Error listening to events: " + ex.Message);
                    Tracker.Instance.TrackException(ex, "Error Listening To Events");
                    // The loop stops for good here; this handler makes no further connection
                    // attempts.
                    break;
                }
                finally
                {
                    (liveStreamer as IDisposable)?.Dispose();
                    liveStreamer = null;
                    Log.Info($"ListenForEventsAsync iteration finished.");
                }

                try
                {
                    // The delay observes the token, so disposing during the wait ends the loop
                    // without another connection attempt.
                    await Task.Delay(EventReconnectDelay, token);
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Event listening cancelled while waiting to reconnect.");
                    break;
                }
            }
        }

        private async Task ListenForEventsAsync(ILiveStreamer liveStreamer, CancellationToken cancellationToken)
        {
            Log.Debug($"Starting event listening");

            // Cleared at the start of each pass and again in each connection callback, because
            // stop events missed while disconnected would otherwise leave stale sessions.
            streamUsageStatistics.Reset();

            using (var logStream = new LiveSdkLogStream())
            {
                var options = new EventsOptions
                {
                    DebugOutput = logStream,
                    OnEventsConnected = () =>
                    {
                        Log.Debug($"Live event connection established");
                        streamUsageStatistics.Reset();
                        onStatusChanged?.Invoke(SignalingServerStatus.Connected);
                    },
                    OnEventsReconnecting = () =>
                    {
                        Log.Debug($"Live event connection lost, connector is reconnecting");
                        onStatusChanged?.Invoke(SignalingServerStatus.Reconnecting);
                    },
                };

                // WithCancellation hands the token to the async enumerator as well as to the SDK
                // call.
                await foreach (var @event in liveStreamer.GetEventsWithOptionsAsync(options, cancellationToken).WithCancellation(cancellationToken))
                {
                    switch (@event)
                    {
                        case StreamActiveEvent streamActiveEvent:
                            if (AsCamera(streamActiveEvent.Device) is { } starting)
                            {
                                LogEvent(nameof(StreamActiveEvent), starting);
                                // Statistics are updated before enrollment, so a failed enrollment
                                // still counts as a started stream.
                                streamUsageStatistics.OnStreamStarted(starting);
                                // Enrollment failures are only tracked, so one wearer's failure
                                // does not end the event loop or force a reconnect.
                                try
                                {
                                    await videoUnitManager.AddVideoUnitAsync(
                                        starting.SystemId, starting.WearerId, starting.WearerName);
                                }
                                catch (Exception ex)
                                {
                                    Tracker.Instance.TrackException(ex, "Add Video Unit Failed");	
                                }
                            }
                            break;

                        // Available streams are only logged; neither statistics nor video units
                        // change.
                        case StreamAvailableEvent streamAvailableEvent:
                            if (AsCamera(streamAvailableEvent.Device) is { } available)
                            {
                                LogEvent(nameof(StreamAvailableEvent), available);
                            }
                            break;

                        case StreamUnavailableEvent streamUnavailableEvent:
                            if (AsCamera(streamUnavailableEvent.Device) is { } stopped)
                            {
                                LogEvent(nameof(StreamUnavailableEvent), stopped);
                                streamUsageStatistics.OnStreamStopped(stopped);
                            }
                            break;
                    }
                }
            }
        }

        private void LogEvent(string eventName, BodyWornCamera camera)
        {
            Log.Debug($"{eventName} received system {camera.SystemId} " +
                $"WearerId {camera.WearerId} WearerName {camera.WearerName}");
        }
    }
}
