/*
 * Checks once whether a signaling server accepts the configured user and password and whether its
 * TLS certificate is trusted, and turns the outcome into a ProbeResult. ProbeAsync normalizes the
 * address to host:port, picks pinned or system certificate validation, creates a live streamer and
 * hands it to ProbeConnectionAsync. ProbeConnectionAsync maps each SDK exception type to
 * connected, untrusted certificate, permanent failure or retryable failure. The streamer is
 * disposed on every path, and cancellation is the only exception passed back to the caller.
 */
using SollaNex.Services;
using Telvonex.LoggerRegistryConfig;
using BwSDKHelper.Config;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.BodyWornLive;

namespace SollaNex.SignalingServer
{
    /// <summary>
    /// Opens a short-lived connection to verify signaling server reachability and credentials.
    /// </summary>
    internal class SignalingServerProber : ISignalingServerProber
    {
        public async Task<ProbeResult> ProbeAsync(BwLiveConfig config, string password, CancellationToken cancellationToken)
        {
            // Computed before the try so that log lines and error messages can name the normalized
            // address even when creating the streamer fails.
            var address = ExtractHostPort(config.SignalingServerAddress);
            ILiveStreamer liveStreamer = null;
            try
            {
                Log.Debug($"Creating live streamer for {address}...");
                liveStreamer = SelfHosted.Create(
                    address,
                    GetTlsOptions(config),
                    Authentication.WithUsernamePassword(config.SignalingServerUserName, password));
                return await ProbeConnectionAsync(liveStreamer, address, config.SignalingServerUserName, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of becoming a Failed result, so a cancelled
                // probe is not reported to the user as a connection problem.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to create live streamer for {address}: {ex}");
                // Any other failure, whether from creating the streamer or an exception type that
                // ProbeConnectionAsync does not catch, becomes a non-retryable failure.
                return ProbeResult.Failed($"Could not connect to signaling server {address}: {ex.Message}");
            }
            finally
            {
                (liveStreamer as IDisposable)?.Dispose();
            }
        }

        private static TlsOptions GetTlsOptions(BwLiveConfig config)
        {
            // With no stored PEM, the server is validated against system certificates; once a PEM
            // is stored, validation is pinned to that exact certificate.
            if (string.IsNullOrWhiteSpace(config.CertificatePem))
            {
                return TlsOptions.SystemCertificates();
            }

            return TlsOptions.InsecurePinnedServerCertificate(config.CertificatePem);
        }

        /// <summary>
        /// The SDK expects a host:port pair because it opens a TCP connection to it. The configured
        /// address may be a full URL (scheme/path are ignored): the host is kept and the port defaults
        /// to 443 when it is not specified. A host:port pair is kept as it is.
        /// </summary>
        private static string ExtractHostPort(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            {
                var port = uri.IsDefaultPort ? 443 : uri.Port;
                return $"{uri.Host}:{port}";
            }

            // Strings that do not parse as absolute URIs with a host, such as host:port (which
            // parses with the host as its scheme), are passed to the SDK unchanged.
            return url;
        }

        private async Task<ProbeResult> ProbeConnectionAsync(
            ILiveStreamer liveStreamer,
            string address,
            string userName,
            CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug($"Calling SDK ProbeConnectionAsync against {address}...");
                // The timing covers only the SDK probe call and is reported as an anonymous event
                // on success.
                var probeStopwatch = Stopwatch.StartNew();
                using (var logStream = new LiveSdkLogStream())
                {
                    await liveStreamer.ProbeConnectionAsync(options: null, logStream, cancellationToken);
                }
                Tracker.Instance.TrackEvent("Signaling Server Probe Connected",
                    "ConnectionTimeMs", probeStopwatch.ElapsedMilliseconds);
                return ProbeResult.Connected();
            }
            catch (UntrustedCertificateException ex)
            {
                Log.Debug($"Signaling server probe trust failure {ex.Message}");
                // Only the first certificate presented is kept; a missing list or a blank first
                // entry gives a non-retryable failure instead of an UntrustedCertificate result.
                var pem = ex.CertificatesPem?.FirstOrDefault() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(pem))
                {
                    return ProbeResult.Failed(
                        $"Certificate of signaling server {address} is not trusted and no certificate was presented: {ex.Message}");
                }

                return ProbeResult.UntrustedCertificate(pem);
            }
            catch (TlsException ex)
            {
                Log.Error($"Signaling server probe TLS error {ex.Message}");
                // TLS errors, lost contact and other SDK streaming errors are marked retryable,
                // while a rejected login is not, because waiting will not fix wrong credentials.
                return ProbeResult.RetryableFailure($"TLS handshake against {address} failed: {ex.Message}");
            }
            catch (AuthenticationException ex)
            {
                Log.Error($"Signaling server probe access denied {ex.Message}");
                return ProbeResult.Failed(
                    $"Access denied for user '{userName}' on {address}. Check the user name and password. ({ex.Message})");
            }
            catch (AddressException ex)
            {
                Log.Error($"Signaling server probe no contact {ex.Message}");
                return ProbeResult.RetryableFailure(
                    $"No contact with signaling server {address}. Check the address, DNS and firewall. ({ex.Message})");
            }
            catch (LiveStreamingException ex)
            {
                Log.Error($"Signaling server probe failed against {address}: {ex}");
                return ProbeResult.RetryableFailure($"Signaling server probe failed against {address}: {ex.Message}");
            }
        }
    }
}
