/*
 * Turns the SDK's byte output into debug log lines. Bytes are decoded as UTF-8 and buffered, each
 * complete line is stripped of ANSI color codes and logged with a fixed prefix, and Flush logs
 * whatever partial line remains. Reading, seeking and length queries throw NotSupportedException.
 */
using Telvonex.LoggerRegistryConfig;
using SollaNex.Services.Models;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SollaNex.Services
{
    /// <summary>
    /// A write-only stream that routes raw bytes from the Telvonex SDK into the plugin logger.
    /// </summary>
    internal sealed class LiveSdkLogStream : Stream
    {
        /// <summary>
        /// Matches escape sequences such as ESC[0m or ESC[1;31m, so terminal colors do not reach
        /// the log.
        /// </summary>
        private static readonly Regex AnsiEscape = new Regex(@"\x1B\[[0-9;]*[a-zA-Z]", RegexOptions.Compiled);
        private readonly StringBuilder logBuffer = new StringBuilder();
        /// <summary>
        /// Keeps the first bytes of a UTF-8 character that a write ends in the middle of, so the
        /// next write completes it.
        /// </summary>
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

        public override void Write(byte[] buffer, int offset, int count)
        {
            var chunk = new char[utf8Decoder.GetCharCount(buffer, offset, count)];
            utf8Decoder.GetChars(buffer, offset, count, chunk, 0);
            // Text is buffered because a write may end mid-line; the loop logs every complete line
            // and keeps the remainder for the next write or for Flush.
            logBuffer.Append(chunk);

            while (logBuffer.ToString().IndexOf('\n') is var newLine && newLine >= 0)
            {
                // Example: a buffer holding "a\r\nb" logs "a" and keeps "b"; blank lines and lines
                // made only of escape codes are dropped.
                var line = logBuffer.ToString(0, newLine).TrimEnd('\r');
                logBuffer.Remove(0, newLine + 1);
                line = StripAnsi(line);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    Log.Debug($"[Telvonex.BodyWornLive] {line}");
                }
            }
        }

        public override void Flush()
        {
            // Flush trims the remainder and logs it without waiting for a newline, then empties
            // the buffer.
            if (logBuffer.Length > 0)
            {
                var line = StripAnsi(logBuffer.ToString().Trim());
                if (!string.IsNullOrWhiteSpace(line))
                {
                    Log.Debug($"[Telvonex.BodyWornLive] {line}");
                }
                logBuffer.Clear();
            }
        }

        public override void SetLength(long value) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        private static string StripAnsi(string input) => AnsiEscape.Replace(input, string.Empty);
    }
}
