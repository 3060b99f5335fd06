using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;


namespace Telvonex.BodyWornLive.Rtsp
{
    /// <summary>
    /// Manages the RTSP server process. The instance may get disposed automatically in
    /// scenarios where the native server unexpectedly shuts down.
    /// </summary>
    public class RtspServer : IDisposable
    {
        private Process _process;
        private Action _onUnexpectedExit;
        private Action<string> _onDebugOutput;
        private Action _cleanup;

        private readonly object _lock = new object();


        private RtspServer(
            Process process,
            Action onUnexpectedExit,
            Action<string> onDebugOutput,
            Action cleanup)
        {
            _onUnexpectedExit = onUnexpectedExit;
            _onDebugOutput = onDebugOutput;
            _cleanup = cleanup;
            _process = process;
            _process.Exited += OnProcessExited;
            _process.OutputDataReceived += OnDebugOutput;
            _process.ErrorDataReceived += OnDebugOutput;

            _process.Start();

            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
        }


        /// <summary>
        /// Starts the native RTSP connector.
        /// </summary>
        /// <param name="apiServerAddress">
        /// URL of the API server such as https://127.0.0.1:443 or http://127.0.0.1:80
        /// </param>
        /// <param name="tlsOptions">TLS options. Applies to both cloud and LAN</param>
        /// <param name="authentication">Authentication for the bridge account</param>
        /// <param name="onUnexpectedExit">
        /// Called if the RTSP server crashes. Upon unexpected exit, the instance is disposed.
        /// </param>
        /// <param name="onDebugOutput">Give the method to receive debug output</param>
        /// <param name="verbose">
        /// Output verbose messages. Does not have an impact if an no onDebugOutput-method is given.
        /// </param>
        /// <exception cref="RtspException"></exception>
        /// <returns>New instance of the RTSP server</returns>
        public static RtspServer Start(
            string apiServerAddress,
            TlsOptions tlsOptions,
            Authentication authentication,
            Action onUnexpectedExit,
            Action<string> onDebugOutput = null,
            bool verbose = false)
        {
            if (apiServerAddress == null)
            {
                throw new ArgumentNullException("apiServerAddress");
            }

            if (tlsOptions == null)
            {
                throw new ArgumentNullException("tlsOptions");
            }

            if (authentication == null)
            {
                throw new ArgumentNullException("authentication");
            }

            string runtimeFilePath = AssemblyRuntimes.GetFilePath(
                Assembly.GetExecutingAssembly(),
                "bws-live-rtsp-server*");

            string connectorRuntimeFilePath = AssemblyRuntimes.GetFilePath(
                typeof(TlsOptions).Assembly,
                "bws-live-connector*");

            string gstPluginPath = AssemblyRuntimes.GetDirectoryPath(
                typeof(TlsOptions).Assembly,
                "gst");

            Credentials credentials = authentication.Credentials;

            List<string> arguments = new List<string>
            {
                "--address", apiServerAddress,
                "--connector-path", connectorRuntimeFilePath,
                "--username", credentials.Username,
                "--password", credentials.Password
            };

            if (verbose)
            {
                arguments.Add("--verbose"); 
            }

            string caCertificatesPath;
            arguments.AddRange(ToRtspFlags(tlsOptions, out caCertificatesPath));

            // Arguments are joined into one command line, so every value goes through
            // QuoteArgument to survive spaces, quotes and trailing backslashes.
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = runtimeFilePath,
                    Arguments = string.Join(" ", arguments.Select(a => QuoteArgument(a))),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true
            };
            // Points the native server at the bundled plugin directory found next to the assembly.
            process.StartInfo.EnvironmentVariables["GST_PLUGIN_PATH"] = gstPluginPath;

            Action cleanup = null;
            // A cleanup action exists only when a CA bundle was written to disk; otherwise it
            // stays null and every call site uses null-conditional invocation.
            if (caCertificatesPath != null)
            {
                cleanup = () =>
                {
                    try
                    {
                        File.Delete(caCertificatesPath);
                    }
                    catch
                    {
                    }
                };
            }

            try
            {
                // The constructor starts the process; if starting throws, the temporary CA file
                // would be orphaned, so it is deleted here before rethrowing.
                return new RtspServer(
                    process,
                    onUnexpectedExit,
                    onDebugOutput,
                    cleanup);
            }
            catch
            {
                cleanup?.Invoke();
                throw;
            }
        }


        /// <summary>
        /// Wraps an argument in double quotes using the Windows command-line escaping rules.
        /// Backslashes are literal unless they precede a quote: e.g. a\"b becomes "a\\\"b" (two
        /// backslashes for the literal one, one for the quote), and a trailing c:\dir\ becomes
        /// "c:\dir\\" so the closing quote is not escaped. A null argument becomes "".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;

            // Backslashes are counted and emitted only once the next character is known, since
            // their escaping depends on it.
            foreach (char c in argument ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so they do not escape the closing quote.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }


        /// <summary>
        /// Returns no flags and a null path when no CA bundle is given; otherwise writes the PEM to
        /// a uniquely named temp file and returns the verify flags pointing at it.
        /// </summary>
        private static List<string> ToRtspFlags(
            TlsOptions tlsOptions,
            out string caCertificatesPath)
        {
            caCertificatesPath = null;

            if (tlsOptions.CaCertificatesPem == null)
            {
                return new List<string>();
            }

            // Drop the trusted bundle in the temp directory; it's removed
            // once the server process exits (see cleanup wiring at call
            // site).
            caCertificatesPath = Path.Combine(
                Path.GetTempPath(),
                $"bws-live-rtsp-ca-{Guid.NewGuid():N}.pem");
            File.WriteAllText(caCertificatesPath, tlsOptions.CaCertificatesPem);

            var args = new List<string>
            {
                "--tls-verify", caCertificatesPath,
            };

            // The name check can only be disabled together with a custom CA bundle, since this
            // branch is reached only when one is supplied.
            if (!tlsOptions.VerifyServerName)
            {
                args.Add("--insecure-tls-ignore-name");
            }

            return args;
        }


        /// <summary>
        /// Raised on a thread-pool thread. The cleanup action is taken and cleared under the lock
        /// so it runs at most once even if Dispose runs concurrently; the callbacks are invoked
        /// outside the lock to avoid holding it during user code.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            Action cleanup, onUnexpectedExit;

            lock (_lock)
            {
                cleanup = _cleanup;
                _cleanup = null;
                onUnexpectedExit = _onUnexpectedExit;
            }

            cleanup?.Invoke();
            onUnexpectedExit?.Invoke();
        }


        private void OnDebugOutput(object sender, DataReceivedEventArgs e)
        {
            // Null data marks end of stream and empty lines carry nothing, so neither is
            // forwarded.
            if (!string.IsNullOrEmpty(e.Data))
            {
                _onDebugOutput?.Invoke(e.Data);
            }
        }


        /// <summary>
        /// Disposes the instance by stopping the RTSP server if the process
        /// is still running.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Clearing the callback first means an exit caused by Kill below is not reported
                // as unexpected.
                _onUnexpectedExit = null;

                if (_process != null)
                {
                    // Unsubscribing before Kill keeps OnProcessExited from running for this
                    // intentional shutdown.
                    _process.Exited -= OnProcessExited;
                    try
                    {
                        // Kill may throw when the process has already exited; that is caught, and
                        // the finally block still deletes the CA file and releases the process.
                        _process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    finally
                    {
                        _cleanup?.Invoke();
                        _cleanup = null;
                        _process.Dispose();
                        // A null process makes repeated Dispose calls no-ops.
                        _process = null;
                    }
                }
            }
        }
    }
}
