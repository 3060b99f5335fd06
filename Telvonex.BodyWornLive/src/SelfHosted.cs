/*
 * Runs an external connector process for each request and talks to it over its standard streams.
 * One JSON command line goes to its stdin, and stdin is then closed. Its stdout then carries the
 * reply: newline-delimited JSON for events and probing, a raw byte stream for MKV, or a
 * length-prefixed JSON header followed by binary frame records for frames. Stderr can be copied to
 * a caller-supplied debug stream. Cancelling the token a connector was started with kills it after
 * a one-second grace period if it is still running. For MKV and frames the exit code decides what
 * follows: 1 starts a new connector, 2 throws, and any other code ends the sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Specifies how BWL connector should connect to API server.
    /// </summary>
    public class SelfHosted : ILiveStreamer
    {
        /// <summary>
        /// Built once by Create with the keys "addr", "tls" and "auth", and sent unchanged as the
        /// "config" entry of every command.
        /// </summary>
        private readonly Dictionary<string, object> _config;

        /// <summary>
        /// Null runs the connector at the default location with no arguments. Otherwise the first
        /// item is the executable and the rest are quoted arguments. Create rejects an empty list,
        /// so index 0 always exists.
        /// </summary>
        private readonly IReadOnlyList<string> _connectorCommand;

        /// <summary>
        /// Each pair becomes a numbered BWL_HTTP_HEADER_n environment variable of the connector;
        /// null adds none.
        /// </summary>
        private readonly IDictionary<string, string> _httpHeaders;

        /// <summary>
        /// Holds the redirected streams of one started connector process and a task that completes
        /// with its exit code when the process exits.
        /// </summary>
        private class ConnectorExecution
        {
            /// <exclude/>
            public StreamWriter StdInWriter { get; }

            /// <exclude/>
            public Stream StdOut { get; }

            /// <exclude/>
            public Stream StdErr { get; }

            /// <exclude/>
            public Task<int> Completion { get; }

            /// <exclude/>
            public ConnectorExecution(StreamWriter stdinWriter, Stream stdout, Stream stderr, Task<int> completion)
            {
                StdInWriter = stdinWriter;
                StdOut = stdout;
                StdErr = stderr;
                Completion = completion;
            }
        }

        /// <exclude/>
        internal class FrameProvider : IFrames
        {
            private readonly IReadOnlyList<Source> _sources;

            private readonly IAsyncEnumerable<Frame> _frames;

            /// <exclude/>
            public IReadOnlyList<Source> Sources => _sources;

            /// <exclude/>
            public IAsyncEnumerable<Frame> Frames => _frames;

            /// <exclude/>
            public FrameProvider(IReadOnlyList<Source> sources, IAsyncEnumerable<Frame> frames)
            {
                _sources = sources;
                _frames = frames;
            }
        }

        /// <summary>
        /// One connector run in frames mode: the parsed sources header, the stdout already
        /// positioned just after that header, and what is needed to stop the process and wait for
        /// it. Its frames come from this one stream only, so each reconnection needs a new
        /// instance.
        /// </summary>
        private class InternalFrameProvider
        {
            private readonly Source[] _sources;

            private readonly Stream _stream;

            private readonly Task<int> _completion;

            /// <summary>
            /// The caller's token rather than the stop token; frame reads end when the caller
            /// cancels.
            /// </summary>
            private readonly CancellationToken _cancellationToken;

            private readonly Task _debugOutputTask;

            /// <summary>
            /// Linked to the caller's token. GetFramesWithReconnectionAsync cancels it to stop this
            /// connector and disposes it once the process has exited.
            /// </summary>
            private readonly CancellationTokenSource _stop;

            public IReadOnlyList<Source> Sources => _sources;

            /// <summary>
            /// Each access starts a new iterator over the same shared stream, so a second
            /// enumeration continues from wherever the first stopped reading.
            /// </summary>
            public IAsyncEnumerable<Frame> Frames => GetFramesAsync();

            public Task<int> Completion => _completion;

            public Task DebugOutputTask => _debugOutputTask;

            /// <summary>
            /// Cancelling it stops the connector as a cancellation by the caller does.
            /// </summary>
            public CancellationTokenSource Stop => _stop;

            public InternalFrameProvider(Source[] sources, Stream stream, Task<int> completion, Task debugOutputTask, CancellationTokenSource stop, CancellationToken cancellationToken)
            {
                _sources = sources;
                _stream = stream;
                _completion = completion;
                _debugOutputTask = debugOutputTask;
                _stop = stop;
                _cancellationToken = cancellationToken;
            }

            private async IAsyncEnumerable<Frame> GetFramesAsync()
            {
                // Header layout: byte 0 is the media key, bytes 1 to 8 a big-endian timestamp in
                // nanoseconds, and bytes 9 to 12 a big-endian payload length. The buffer is reused
                // because each header is fully decoded before the next read.
                var header = new byte[13];
                // The connector may have exited with frames still unread in the pipe, so only the
                // end of the stream ends the sequence.
                while (!_cancellationToken.IsCancellationRequested)
                {
                    // The end of stream before a whole header ends the sequence, so a header cut
                    // off partway does not become a frame.
                    if (await ReadExactlyAsync(_stream, header, _cancellationToken).ConfigureAwait(false) < header.Length)
                    {
                        break;
                    }
                    var key = (MediaKey)header[0];
                    var tsBytes = new byte[8];
                    Array.Copy(header, 1, tsBytes, 0, 8);
                    // The wire order is big-endian, so on little-endian machines the bytes are
                    // reversed before BitConverter reads them. For example, 00 00 00 00 3B 9A CA
                    // 00 gives 1,000,000,000 ns.
                    if (BitConverter.IsLittleEndian) Array.Reverse(tsBytes);
                    var ts = BitConverter.ToUInt64(tsBytes, 0);
                    // Integer division truncates, so 1,000,000,999 ns becomes 1,000,000 µs.
                    var us = ts / 1000;  // ns to us
                    var frameSizeBytes = new byte[4];
                    Array.Copy(header, 9, frameSizeBytes, 0, 4);
                    if (BitConverter.IsLittleEndian) Array.Reverse(frameSizeBytes);
                    // A length of 0 gives an empty payload. ReadExactlyAsync then returns 0
                    // without reading, which equals the length, so an empty frame is still
                    // yielded.
                    var frameSize = BitConverter.ToUInt32(frameSizeBytes, 0);
                    // A fresh array per frame, so each yielded Frame gets its own payload rather
                    // than a shared buffer.
                    var data = new byte[frameSize];
                    // A payload cut off by the end of the stream is dropped and ends the sequence.
                    if (await ReadExactlyAsync(_stream, data, _cancellationToken).ConfigureAwait(false) < data.Length)
                    {
                        break;
                    }
                    // The timestamp passed on is in microseconds, not the nanoseconds sent on the
                    // wire.
                    yield return new Frame(key, us, data);
                }
            }
        }

        /// <summary>
        /// Private so that instances come only from Create, which validates the arguments and
        /// builds the config map.
        /// </summary>
        private SelfHosted(Dictionary<string, object> config, IReadOnlyList<string> connectorCommand, IDictionary<string, string> httpHeaders)
        {
            _config = config;
            _connectorCommand = connectorCommand;
            _httpHeaders = httpHeaders;
        }

        /// <summary>
        /// Create instance.
        /// </summary>
        public static ILiveStreamer Create(
            string apiServerAddress,
            TlsOptions tlsOptions,
            Authentication authentication,
            IReadOnlyList<string> connectorCommand = null,
            IDictionary<string, string> httpHeaders = null)
        {
            if (apiServerAddress == null)
            {
                throw new ArgumentNullException(nameof(apiServerAddress));
            }
            if (tlsOptions == null)
            {
                throw new ArgumentNullException(nameof(tlsOptions));
            }
            if (authentication == null)
            {
                throw new ArgumentNullException(nameof(authentication));
            }
            // A null list selects the default connector. An empty one would leave no executable
            // name, so it is rejected here rather than when a process is started.
            if (connectorCommand != null && !connectorCommand.Any())
            {
                throw new ArgumentException("Connector command list must not be empty.", nameof(connectorCommand));
            }

            // The TLS and authentication objects are turned into plain maps here, so
            // JsonSerializer can write them into every command without further conversion.
            return new SelfHosted(
                new Dictionary<string, object>
                {
                    ["addr"] = apiServerAddress,
                    ["tls"] = tlsOptions.ToSelfHostedTlsMap(),
                    ["auth"] = authentication.ToSelfHostedAuthMap()
                },
                connectorCommand,
                httpHeaders);
        }

        /// <summary>
        /// Get BWL events.
        /// </summary>
        /// <param name="debugOutput">Stream to write connector debug output to.</param>
        /// <exception cref="AddressException">The server address could not be reached.</exception>
        /// <exception cref="TlsException">The TLS handshake with the server failed.</exception>
        /// <exception cref="UntrustedCertificateException">The server presented a certificate that is not trusted.</exception>
        /// <exception cref="AuthenticationException">The server refused the credentials.</exception>
        /// <exception cref="LiveStreamingException">Error received from connector process.</exception>
        public IAsyncEnumerable<LiveEvent> GetEventsAsync(Stream debugOutput = default, CancellationToken cancellationToken = default)
        {
            // Wraps the debug stream in options that carry no connection callbacks.
            return GetEventsWithOptionsAsync(new EventsOptions { DebugOutput = debugOutput }, cancellationToken);
        }

        /// <summary>
        /// Get BWL events, calling the options' callbacks when the events connection is
        /// established or lost.
        /// </summary>
        /// <param name="options">Where connector debug output goes and the connection callbacks.</param>
        /// <exception cref="AddressException">The server address could not be reached.</exception>
        /// <exception cref="TlsException">The TLS handshake with the server failed.</exception>
        /// <exception cref="UntrustedCertificateException">The server presented a certificate that is not trusted.</exception>
        /// <exception cref="AuthenticationException">The server refused the credentials.</exception>
        /// <exception cref="LiveStreamingException">Error received from connector process.</exception>
        public async IAsyncEnumerable<LiveEvent> GetEventsWithOptionsAsync(EventsOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Null options mean no debug copying and no callbacks.
            var debugOutput = options?.DebugOutput;
            // Its token drives the termination of the connector, while reads still use the
            // caller's token. It is disposed when the iterator finishes.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The process starts before the try, so any failure in the later steps still reaches
            // the finally block that waits for it to exit.
            var connectorExecution = CreateConnectorExecution(stop.Token);
            Task debugOutputTask = null;
            int exitCode;
            try
            {
                debugOutputTask = GetDebugOutputTaskOrNull(debugOutput, connectorExecution);
                // Writes the single command and closes stdin; the connector gets no further input.
                SendEventsCommand(connectorExecution);
                using (var connectorStdOutReader = new StreamReader(connectorExecution.StdOut))
                {
                    // The first line must be an EventsConnection without an error. Otherwise a
                    // typed exception is thrown, and the finally block stops the connector.
                    await WaitForEventsConnectionAsync(connectorStdOutReader, cancellationToken).ConfigureAwait(false);
                    options?.OnEventsConnected?.Invoke();
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var line = await ReadLineAsync(connectorStdOutReader, cancellationToken).ConfigureAwait(false);
                        // Null means the connector closed its stdout, which ends the sequence
                        // normally; the exit code is judged afterwards.
                        if (line == null)
                        {
                            break;
                        }
                        LiveEvent liveEvent = default;
                        try
                        {
                            // The connector reports a lost connection and its re-establishment
                            // between events.
                            var element = JsonSerializer.Deserialize<JsonElement>(line);
                            // k.ToString() gives the raw text for non-string values, so only a
                            // string kind can match the two names below.
                            var kind = element.TryGetProperty("kind", out var k) ? k.ToString() : null;
                            // Connection notices are turned into callbacks and not yielded:
                            // "EventsConnection" calls OnEventsConnected again and
                            // "EventsReconnecting" calls OnEventsReconnecting.
                            if (kind == "EventsReconnecting" || kind == "EventsConnection")
                            {
                                (kind == "EventsConnection" ? options?.OnEventsConnected : options?.OnEventsReconnecting)?.Invoke();
                                continue;
                            }
                            // ParseEvent returns the boxed JsonElement for an unknown kind or for
                            // data without a parseable last_updated. The as-cast then yields null,
                            // so such lines throw instead of being skipped.
                            liveEvent = ParseEvent(element) as LiveEvent;
                            if (liveEvent == null)
                            {
                                throw new LiveStreamingException("Received data is not a valid LiveEvent: " + line);
                            }
                        }
                        catch (JsonException e)
                        {
                            // A malformed line is wrapped together with its text, for diagnosis.
                            throw new LiveStreamingException("Received data does not contain valid JSON: " + line, e);
                        }
                        // Kept outside the try/catch because C# forbids yield return inside a try
                        // block that has a catch clause.
                        yield return liveEvent;
                    }
                }
            }
            finally
            {
                // This runs even when the consumer stops early or an exception is thrown, and it
                // waits for the process to exit. A connector still running then is stopped as on
                // cancellation; one that closed its output exits on its own.
                stop.Cancel();
                // Completion finishes only when the Exited event fires, so this waits for the
                // process to end before the method returns.
                exitCode = await connectorExecution.Completion.ConfigureAwait(false);
                // Debug copying ends when the connector closes stderr; awaiting it ensures all of
                // that output has been written to debugOutput.
                if (debugOutputTask is not null)
                {
                    try
                    {
                        await debugOutputTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
            // Reached only when the loop ends by itself. If the consumer stops early, disposal
            // runs just the finally block and skips this check.
            if (exitCode != 0)
            {
                throw new LiveStreamingException("Failed to get live streaming events.");
            }
        }

        /// <summary>
        /// Get a stream of MKV streams.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="device"/>, <paramref name="session"/>, <paramref name="videoOptions"/>, <paramref name="audioOptions"/> is <see langword="null"/>.</exception>
        /// <exception cref="LiveStreamingException">Error received from connector process.</exception>
        public async IAsyncEnumerable<Stream> GetMkvStreamAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = default, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Because this is an async iterator, these checks run on the first MoveNextAsync
            // rather than when the method is called.
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            if (videoOptions == null)
            {
                throw new ArgumentNullException(nameof(videoOptions));
            }
            if (audioOptions == null)
            {
                throw new ArgumentNullException(nameof(audioOptions));
            }

            // Each pass runs one connector and yields its stdout once. The consumer reads that
            // stream and then asks for the next item.
            var reconnect = true;
            while (reconnect)
            {
                ConnectorExecution connectorExecution = null;
                Task debugOutputTask = null;
                var exitCode = -1;
                // A fresh linked source for each connector run, disposed at the end of that pass.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    connectorExecution = CreateConnectorExecution(stop.Token);
                    debugOutputTask = GetDebugOutputTaskOrNull(debugOutput, connectorExecution);
                    SendAttachCommand(connectorExecution, "mkv", device, session, videoOptions, audioOptions);
                    // The raw stdout is handed over as it is. The connector is stopped only when
                    // the consumer advances or disposes the sequence, and it is killed about a
                    // second after that, so the stream should be read to its end first.
                    yield return connectorExecution.StdOut;
                }
                finally
                {
                    // Null when CreateConnectorExecution threw, in which case there is no process
                    // to wait for.
                    if (connectorExecution is not null)
                    {
                        // A consumer that stops early leaves the connector running; it is stopped
                        // as on cancellation. One that closed its output exits on its own.
                        stop.Cancel();
                        exitCode = await connectorExecution.Completion.ConfigureAwait(false);
                    }
                    if (debugOutputTask is not null)
                    {
                        try
                        {
                            await debugOutputTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }

                // Exit code 1 asks for a new connector and another stream, and 2 is a failure.
                // Code 0 and every other code end the sequence. If the consumer disposed the
                // sequence during the yield, this switch is not reached.
                switch (exitCode)
                {
                    case 1:
                        reconnect = true;
                        break;

                    case 2:
                        throw new LiveStreamingException(string.Format(
                            "Failed to stream MKV from system {0}, serial {1}, session {2}, {3}, {4}.",
                            device.SystemId, device.Serial, session, videoOptions, audioOptions));

                    default:
                        reconnect = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Get a stream of frames.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="device"/>, <paramref name="session"/>, <paramref name="videoOptions"/>, <paramref name="audioOptions"/> is <see langword="null"/>.</exception>
        /// <exception cref="LiveStreamingException">Error received from connector process.</exception>
        public async Task<IFrames> GetFramesAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = default, CancellationToken cancellationToken = default)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            if (videoOptions == null)
            {
                throw new ArgumentNullException(nameof(videoOptions));
            }
            if (audioOptions == null)
            {
                throw new ArgumentNullException(nameof(audioOptions));
            }

            // Unlike the MKV method, the first connector is started and its sources header is read
            // before returning, so the sources are known up front.
            var internalFrameProvider = await GetInternalFrameProviderAsync(device, session, videoOptions, audioOptions, debugOutput, cancellationToken)
                .ConfigureAwait(false);
            return new FrameProvider(internalFrameProvider.Sources,
                GetFramesWithReconnectionAsync(device, session, videoOptions, audioOptions, debugOutput, internalFrameProvider, cancellationToken));
        }

        /// <summary>
        /// Yields frames from the current connector. When its output ends, the connector is stopped
        /// and awaited, and exit code 1 starts a new connector whose frames continue the same
        /// sequence.
        /// </summary>
        private async IAsyncEnumerable<Frame> GetFramesWithReconnectionAsync(Device device, string session, VideoOptions videoOptions,
            AudioOptions audioOptions, Stream debugOutput, InternalFrameProvider internalFrameProvider,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var reconnect = true;
            while (reconnect)
            {
                var exitCode = -1;
                try
                {
                    await foreach (var frame in internalFrameProvider.Frames.WithCancellation(cancellationToken)
                        .ConfigureAwait(false))
                    {
                        yield return frame;
                    }
                }
                finally
                {
                    // A consumer that stops early leaves the connector running; it is stopped as
                    // on cancellation. One that closed its output exits on its own.
                    internalFrameProvider.Stop.Cancel();
                    // Waiting for the exit code here also bounds the process lifetime: a connector
                    // that is still running is killed about a second after the cancel.
                    exitCode = await internalFrameProvider.Completion.ConfigureAwait(false);
                    // Disposed only after the process has exited, so the kill that depends on its
                    // token has already had its chance to run.
                    internalFrameProvider.Stop.Dispose();
                    if (internalFrameProvider.DebugOutputTask is not null)
                    {
                        try
                        {
                            await internalFrameProvider.DebugOutputTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }

                // Same exit-code rules as the MKV stream: 1 reconnects, 2 throws, and anything
                // else ends the sequence.
                switch (exitCode)
                {
                    case 1:
                        reconnect = true;
                        break;

                    case 2:
                        throw new LiveStreamingException(string.Format(
                            "Failed to provide frames from system {0}, serial {1}, session {2}, {3}, {4}.",
                            device.SystemId, device.Serial, session, videoOptions, audioOptions));

                    default:
                        reconnect = false;
                        break;
                }
                if (reconnect)
                {
                    // The new connector's header is read again to position its stream, but its
                    // sources are not exposed; FrameProvider keeps those of the first run.
                    internalFrameProvider = await GetInternalFrameProviderAsync(device, session, videoOptions,
                            audioOptions, debugOutput, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The linked stop source created here is handed to the returned provider, which owns it
        /// from then on.
        /// </summary>
        private async Task<InternalFrameProvider> GetInternalFrameProviderAsync(Device device, string session, VideoOptions videoOptions,
            AudioOptions audioOptions, Stream debugOutput, CancellationToken cancellationToken)
        {
            var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var connectorExecution = CreateConnectorExecution(stop.Token);
            var debugOutputTask = GetDebugOutputTaskOrNull(debugOutput, connectorExecution);
            SendAttachCommand(connectorExecution, "frames", device, session, videoOptions, audioOptions);
            // The header precedes the frames on stdout, so it must be consumed before the provider
            // reads any frame records.
            return new InternalFrameProvider(
                await ReadFramesHeaderAsync(connectorExecution.StdOut, cancellationToken).ConfigureAwait(false),
                connectorExecution.StdOut, connectorExecution.Completion, debugOutputTask, stop, cancellationToken);
        }

        /// <summary>
        /// Returns null when no debug stream was given, so every caller checks for null before
        /// awaiting.
        /// </summary>
        private Task GetDebugOutputTaskOrNull(Stream debugOutput, ConnectorExecution connectorExecution)
        {
            return debugOutput is not null ? ProcessDebugOutputAsync(connectorExecution.StdErr, debugOutput) : null;
        }

        /// <summary>
        /// Header format: a 4-byte big-endian length, then that many bytes of UTF-8 JSON with a
        /// "sources" array. For example, the length bytes 00 00 00 2A announce 42 bytes of JSON.
        /// </summary>
        private async Task<Source[]> ReadFramesHeaderAsync(Stream stream, CancellationToken cancellationToken)
        {
            var headerLenBytes = new byte[4];
            await ReadExactlyAsync(stream, headerLenBytes, cancellationToken).ConfigureAwait(false);
            if (BitConverter.IsLittleEndian) Array.Reverse(headerLenBytes);
            var headerLen = BitConverter.ToUInt32(headerLenBytes, 0);
            var headerBytes = new byte[headerLen];
            await ReadExactlyAsync(stream, headerBytes, cancellationToken).ConfigureAwait(false);

            var headerJson = Encoding.UTF8.GetString(headerBytes);
            var header = JsonSerializer.Deserialize<JsonElement>(headerJson);
            var sourcesJson = header.GetProperty("sources");
            var sourceList = new List<Source>();
            foreach (var elem in sourcesJson.EnumerateArray())
            {
                // Any media value other than "video", including a missing one, is treated as
                // audio.
                var key = GetStringProperty(elem, "media") == "video" ? MediaKey.Video : MediaKey.Audio;
                var encoding = GetStringProperty(elem, "encoding");
                // A missing encoding becomes an empty string through GetStringProperty.
                sourceList.Add(new Source(key, encoding));
            }
            return sourceList.ToArray();
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than asked for. The count
        /// returned is below the buffer length only when the stream ended first: a 13-byte buffer
        /// with reads of 5 and then 0 returns 5.
        /// </summary>
        private static async Task<int> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            var totalRead = 0;
            while (totalRead < buffer.Length)
            {
                var readNum = await stream.ReadAsync(buffer, totalRead, buffer.Length - totalRead, cancellationToken).ConfigureAwait(false);
                if (readNum == 0)
                {
                    return totalRead;
                }
                totalRead += readNum;
            }

            return totalRead;
        }

        /// <summary>
        /// Copies stderr in chunks of up to 4096 bytes until it ends, flushing after each chunk so
        /// output appears as it arrives. It takes no token, so it ends only when the connector
        /// closes stderr.
        /// </summary>
        private async Task ProcessDebugOutputAsync(Stream connectorStdErr, Stream debugOutput)
        {
            var buffer = new byte[4096];
            while (true)
            {
                var readNum = await connectorStdErr.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (readNum == 0)
                {
                    break;
                }
                await debugOutput.WriteAsync(buffer, 0, readNum).ConfigureAwait(false);
                await debugOutput.FlushAsync().ConfigureAwait(false);
            }
        }

        private void SendAttachCommand(
            ConnectorExecution connectorExecution,
            string format,
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions)
        {
            // Parameters that pick the device, the session and the output format ("mkv" or
            // "frames"), plus the receive settings as plain maps.
            var commandParams = new Dictionary<string, object>
            {
                ["system"] = device.SystemId,
                ["serial"] = device.Serial,
                ["session"] = session,
                ["format"] = format,
                ["video_rx"] = videoOptions.ToSelfHostedVideoRxMap(),
                ["audio_rx"] = audioOptions.ToSelfHostedAudioRxMap(),
            };
            var command = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedAttach",
                ["config"] = _config,
                ["params"] = commandParams,
            };

            // One command per connector process: SendCommand closes stdin after writing.
            SendCommand(connectorExecution.StdInWriter, command);
        }

        private void SendEventsCommand(ConnectorExecution connectorExecution)
        {
            var command = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedEvents",
                ["config"] = _config,
            };

            SendCommand(connectorExecution.StdInWriter, command);
        }

        private void SendActivateCommand(ConnectorExecution connectorExecution, Device device)
        {
            // Activation carries only the system and serial of the device, besides the shared
            // config.
            var commandParams = new Dictionary<string, object>
            {
                ["system"] = device.SystemId,
                ["serial"] = device.Serial,
            };
            var command = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedActivate",
                ["config"] = _config,
                ["params"] = commandParams,
            };

            SendCommand(connectorExecution.StdInWriter, command);
        }

        /// <summary>
        /// Make sure streamming is activated.
        /// </summary>
        public async Task ActivateStreamingAsync(Device device, Stream debugOutput = default, CancellationToken cancellationToken = default)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            // No linked stop source here, so the connector is killed only through the caller's
            // token.
            var connectorExecution = CreateConnectorExecution(cancellationToken);
            var debugOutputTask = GetDebugOutputTaskOrNull(debugOutput, connectorExecution);

            SendActivateCommand(connectorExecution, device);

            try
            {
                // Success is judged by the exit code alone; stdout is not read for this command.
                if (await connectorExecution.Completion.ConfigureAwait(false) != 0)
                {
                    throw new LiveStreamingException($"Failed to activate streaming on system {device.SystemId}, serial {device.Serial}.");
                }
            }
            finally
            {
                await connectorExecution.Completion.ConfigureAwait(false);
                if (debugOutputTask is not null)
                {
                    try
                    {
                        await debugOutputTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Connect to the server once and return when it acknowledges the connection.
        /// </summary>
        /// <param name="options">OnEventsConnected is called once the connection is acknowledged.</param>
        /// <param name="debugOutput">Stream to write connector debug output to.</param>
        /// <exception cref="AddressException">The server address could not be reached.</exception>
        /// <exception cref="TlsException">The TLS handshake with the server failed.</exception>
        /// <exception cref="UntrustedCertificateException">The server presented a certificate that is not trusted.</exception>
        /// <exception cref="AuthenticationException">The server refused the credentials.</exception>
        /// <exception cref="LiveStreamingException">Error received from connector process.</exception>
        public async Task ProbeConnectionAsync(EventsOptions options, Stream debugOutput = default, CancellationToken cancellationToken = default)
        {
            // Same connection handshake as the events stream, but only the first line is read
            // before the connector is left to exit.
            var connectorExecution = CreateConnectorExecution(cancellationToken);
            var debugOutputTask = GetDebugOutputTaskOrNull(debugOutput, connectorExecution);
            SendCommand(connectorExecution.StdInWriter, new Dictionary<string, object>
            {
                ["command"] = "SelfHostedProbe",
                ["config"] = _config,
            });
            try
            {
                // Disposing the reader also closes the connector's stdout; the finally block then
                // waits for the process to exit.
                using (var reader = new StreamReader(connectorExecution.StdOut))
                {
                    // The probe succeeds once the server acknowledges the connection.
                    await WaitForEventsConnectionAsync(reader, cancellationToken).ConfigureAwait(false);
                    options?.OnEventsConnected?.Invoke();
                }
            }
            finally
            {
                await connectorExecution.Completion.ConfigureAwait(false);
                if (debugOutputTask is not null)
                {
                    try
                    {
                        await debugOutputTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
        }

        private ConnectorExecution CreateConnectorExecution(CancellationToken cancellationToken)
        {
            // Stdin, stdout and stderr are all redirected, since each command is sent and answered
            // through them. EnableRaisingEvents makes Exited fire, which completes the exit-code
            // task.
            var connectorProcess = new Process
            {
                StartInfo =
                {
                    FileName = _connectorCommand != null ? _connectorCommand[0] : ConnectorLocation.DefaultPath.Value,
                    Arguments = _connectorCommand != null ? string.Join(" ", _connectorCommand.Skip(1).Select(QuoteArgument)) : "",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            // Completed from the Exited handler with the process exit code; this is the task every
            // caller awaits.
            var completionSource = new TaskCompletionSource<int>();

            // Set to the directory of the default connector location even when a custom command is
            // used. An empty directory becomes ".".
            var gstPluginPath = Path.GetDirectoryName(ConnectorLocation.DefaultPath.Value);
            gstPluginPath = string.IsNullOrEmpty(gstPluginPath) ? "." : gstPluginPath;
            connectorProcess.StartInfo.EnvironmentVariables["GST_PLUGIN_PATH"] = gstPluginPath;

            if (_httpHeaders is not null)
            {
                // Numbering starts at 1 in enumeration order, so {"X-A": "1"} gives
                // BWL_HTTP_HEADER_1 = "X-A: 1".
                for (int i = 0; i < _httpHeaders.Count; ++i)
                {
                    var header = _httpHeaders.ElementAt(i);
                    connectorProcess.StartInfo.EnvironmentVariables[$"BWL_HTTP_HEADER_{i + 1}"] = header.Key + ": " + header.Value;
                }
            }

            // Registered before Start so that an early exit still completes the task.
            connectorProcess.Exited += (sender, e) =>
            {
                completionSource.SetResult(connectorProcess.ExitCode);
            };

            // Can't pass cancellationToken to Process.ExitAsync because it requires .Kill() call.
            _ = TerminateProcessOnCancellationAsync(connectorProcess, cancellationToken);

            connectorProcess.Start();

            // Streams are exposed as raw bytes, because the frames format is binary while the
            // events reply is read through a StreamReader.
            return new ConnectorExecution(connectorProcess.StandardInput, connectorProcess.StandardOutput.BaseStream,
                connectorProcess.StandardError.BaseStream, completionSource.Task);
        }

        /// <summary>
        /// Backslashes are doubled only where they precede a quote or the end of the value, and
        /// inner quotes get a backslash. For example, a"b becomes "a\"b", C:\dir\ becomes
        /// "C:\dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            var escaped = Regex.Replace(arg ?? "", @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Writes the command as one JSON line, flushes it, and closes stdin, so each connector
        /// process receives exactly one command.
        /// </summary>
        private void SendCommand(StreamWriter standardInput, Dictionary<string, object> command)
        {
            var commandJson = JsonSerializer.Serialize(command);
            standardInput.WriteLine(commandJson);
            standardInput.Flush();
            standardInput.Close();
        }

        /// <summary>
        /// Waits for cancellation, then gives the process one second to exit on its own before
        /// killing it. A token that is already cancelled fires the registration at once; a token
        /// that is never cancelled leaves this task pending.
        /// </summary>
        private async Task TerminateProcessOnCancellationAsync(Process process, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => tcs.TrySetResult(true)))
            {
                // Wait for the cancellation.
                await tcs.Task.ConfigureAwait(false);

                // After cancellation is requested, terminate the process if it's still running.
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// The first line must be JSON whose string "kind" is "EventsConnection". A string
        /// data.error means failure, and data.error_kind picks a typed exception. A line without an
        /// error is success.
        /// </summary>
        private static async Task WaitForEventsConnectionAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            var connectionLine = await ReadLineAsync(reader, cancellationToken).ConfigureAwait(false);
            if (connectionLine == null)
            {
                throw new LiveStreamingException($"Expected EventsConnection but connection closed.");
            }
            JsonElement connection;
            try
            {
                connection = JsonSerializer.Deserialize<JsonElement>(connectionLine);
            }
            catch (JsonException e)
            {
                throw new LiveStreamingException($"Failed to parse EventsConnection: {connectionLine}", e);
            }
            if (!connection.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String || kind.GetString() != "EventsConnection")
            {
                throw new LiveStreamingException($"Expected EventsConnection.");
            }
            if (connection.TryGetProperty("data", out var data) && data.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                var message = $"Connection error: {error.GetString()}";
                // For example, {"kind":"EventsConnection","data":{"error":"x","error_kind":"tls"}}
                // throws a TlsException with the message "Connection error: x". Unknown or missing
                // kinds fall through to LiveStreamingException.
                switch (data.TryGetProperty("error_kind", out var errorKind) ? errorKind.ToString() : null)
                {
                    case "address": throw new AddressException(message);
                    case "tls": throw new TlsException(message);
                    case "authentication": throw new AuthenticationException(message);
                    case "untrusted_certificate":
                        // The certificates_pem array becomes the exception's certificate list; an
                        // absent array gives an empty list.
                        throw new UntrustedCertificateException(message, data.TryGetProperty("certificates_pem", out var pems)
                            ? pems.EnumerateArray().Select(p => p.GetString()).ToArray() : Array.Empty<string>());
                }
                throw new LiveStreamingException(message);
            }
        }

        /// <summary>
        /// Returns a LiveEvent for the four known kinds and the element itself otherwise. Elements
        /// that lack kind or data, or lack a parseable last_updated, also come back unchanged.
        /// </summary>
        private static object ParseEvent(JsonElement element)
        {
            if (!element.TryGetProperty("kind", out var kind) || !element.TryGetProperty("data", out var data))
            {
                // Unknown.
                return element;
            }

            var kindStr = kind.GetString();
            // Missing device fields become empty strings rather than causing a failure.
            var device = ParseDevice(data);
            var lastUpdated = TryGetDateTimeProperty(data, "last_updated");
            if (lastUpdated is null)
            {
                return element;
            }
            return kindStr switch
            {
                "Stream" => new StreamActiveEvent(device, lastUpdated.Value, GetStringProperty(data, "session_id"),
                    GetStringProperty(data, "trigger_type")),
                "StreamAvailable" => new StreamAvailableEvent(device, lastUpdated.Value),
                "StreamUnavailable" => new StreamUnavailableEvent(device, lastUpdated.Value),
                "Position" => new PositionEvent(device, lastUpdated.Value, GetDoubleProperty(data, "lat"), GetDoubleProperty(data, "lon"),
                    GetDoubleProperty(data, "eph")),
                _ => element,
            };
        }

        private static Device ParseDevice(JsonElement data)
        {
            return new BodyWornCamera(
                GetStringProperty(data, "system_id"),
                GetStringProperty(data, "serial"),
                GetStringProperty(data, "wearer_id"),
                GetStringProperty(data, "wearer_name"));
        }

        private static string GetStringProperty(JsonElement element, string propertyName)
        {
            // A missing property or a JSON null gives ""; any other non-string value makes
            // GetString throw.
            return element.TryGetProperty(propertyName, out var value) ? value.GetString() ?? "" : "";
        }

        private static double GetDoubleProperty(JsonElement element, string propertyName)
        {
            // A missing property gives 0.0; a value that is not a JSON number makes GetDouble
            // throw.
            return element.TryGetProperty(propertyName, out var value) ? value.GetDouble() : 0.0;
        }

        private static int GetInt32Property(JsonElement element, string propertyName)
        {
            // A missing property gives 0.
            return element.TryGetProperty(propertyName, out var value) ? value.GetInt32() : 0;
        }

        private static DateTime? TryGetDateTimeProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            // A value carrying an offset is converted to UTC, so +02:00 comes back two hours
            // earlier. A string that cannot be parsed gives null, which makes ParseEvent return
            // the raw element.
            if (!DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateTime))
            {
                return null;
            }

            return dateTime.UtcDateTime;
        }

        /// <summary>
        /// Races the line read against an infinite delay tied to the token. If cancellation wins,
        /// OperationCanceledException is thrown while the underlying read stays pending on the
        /// reader.
        /// </summary>
        private static async Task<string> ReadLineAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            // A token that is already cancelled throws before any read starts.
            cancellationToken.ThrowIfCancellationRequested();

            // ReadLineAsync() doesn't accept cancellationToken yet.
            // https://github.com/dotnet/aspnetcore/issues/28154
            // https://github.com/dotnet/runtime/issues/29233
            var task = reader.ReadLineAsync();

            if (task != await Task.WhenAny(task,
#pragma warning disable PC003
                    Task.Delay(Timeout.Infinite, cancellationToken)
#pragma warning restore PC003
                )
                .ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Awaiting the finished read returns its line, or null at the end of the stream, and
            // rethrows any exception it raised.
            return await task.ConfigureAwait(false);
        }
    }
}
