using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LoggerRegistry = Telvonex.LoggerRegistryConfig.Log;

namespace SollaNex.Services
{
    /// <summary>
    /// A write-only <see cref="Stream"/> that accumulates bytes written by the
    /// live streamer into a line-buffer and forwards complete lines to
    /// <see cref="LoggerRegistry"/> at Debug level.
    ///
    /// ANSI escape sequences (<c>ESC [ … m</c>) are stripped before logging so
    /// the Telvonex SDK's colour codes
    /// do not corrupt log files.
    /// </summary>
    internal sealed class LiveSdkLogStream : Stream
    {
        // Strips ANSI colour / style codes from the log output of the Telvonex SDK.
        private static readonly Regex AnsiEscape =
            new Regex(@"\x1B\[[0-9;]*[a-zA-Z]", RegexOptions.Compiled);

        private readonly StringBuilder logBuffer = new StringBuilder();

        // Keeps the first bytes of a UTF-8 character split across two writes for the next write.
        private readonly Decoder utf8Decoder = Encoding.UTF8.GetDecoder();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Bytes are decoded with one decoder for the whole stream, so a multi-byte UTF-8 character
        /// split across two writes is decoded whole.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            var chunk = new char[utf8Decoder.GetCharCount(buffer, offset, count)];
            utf8Decoder.GetChars(buffer, offset, count, chunk, 0);
            logBuffer.Append(chunk);

            int idx;
            // Emits every complete line in the chunk; text after the last '\n' stays buffered
            // until a later write or Flush.
            while ((idx = logBuffer.ToString().IndexOf('\n')) >= 0)
            {
                // TrimEnd('\r') makes CRLF and LF line endings log the same way.
                var line = logBuffer.ToString(0, idx).TrimEnd('\r');
                logBuffer.Remove(0, idx + 1);

                // Strip ANSI escape codes before logging so they don't appear
                // as binary garbage in log files.
                line = StripAnsi(line);

                // Lines that are empty after stripping, such as bare colour resets, are dropped.
                if (!string.IsNullOrWhiteSpace(line))
                    LoggerRegistry.Debug($"[Telvonex.BodyWornLive] {line}");
            }
        }

        /// <summary>
        /// Emits a trailing partial line; disposing the stream runs Flush through Stream.Dispose.
        /// </summary>
        public override void Flush()
        {
            if (logBuffer.Length > 0)
            {
                var remaining = StripAnsi(logBuffer.ToString().Trim());
                if (!string.IsNullOrWhiteSpace(remaining))
                    LoggerRegistry.Debug($"[Telvonex.BodyWornLive] {remaining}");
                logBuffer.Clear();
            }
        }

        /// <summary>Removes ANSI CSI escape sequences from a string.</summary>
        private static string StripAnsi(string input) =>
            AnsiEscape.Replace(input, string.Empty);

        public override void SetLength(long value) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
