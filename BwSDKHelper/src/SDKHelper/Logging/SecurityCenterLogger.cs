using Telvonex.LoggerRegistryConfig;
using System;
using System.ComponentModel;

namespace SDKHelper.Logging
{
    /// <summary>
    /// Logger class that writes messages to Security Center's Log Viewer.
    /// </summary>
    [Localizable(false)]
    public class SecurityCenterLogger : ILogWriter
    {
        /// <summary>
        /// Static, so every instance shares one writer, and a later instance replaces it only when
        /// reloadSettings is true.
        /// </summary>
        private static ILogWriter telvonexLogWriter;

        /// <summary>
        /// Creates a new instance of the <see cref="SecurityCenterLogger"/> class.
        /// </summary>
        /// <param name="reloadSettings">Whether to reload settings or not.</param>
        public SecurityCenterLogger(bool reloadSettings = false)
        {
            //Create the log writer for TELVONEX log
            if (telvonexLogWriter == null || reloadSettings)
            {
                try
                {
                    telvonexLogWriter = new RegistryLogWriter("TelvonexSecurityCenterPlugins", "TELVONEX Security Center Plugins");
                }
                catch (Exception ex)
                {
                    // If the writer could not be created, telvonexLogWriter may still be null and this
                    // write is then silently dropped.
                    Write(LogType.Error, "Error Telvonex logging", ex);
                }
            }
        }
        /// <summary>
        /// Gets the name of this logger.
        /// </summary>
        public string Name
        {
            // An empty name stands for a logger whose underlying writer was never created.
            get { return telvonexLogWriter == null ? string.Empty : telvonexLogWriter.Name; }
        }

        /// <summary>
        /// Gets or sets the logger settings.
        /// </summary>
        public LogSettings Settings
        {
            get { return telvonexLogWriter?.Settings; }
            // Settings assigned before the writer exists are discarded, not kept for later.
            set
            {
                if (telvonexLogWriter != null)
                    telvonexLogWriter.Settings = value;
            }
        }

        /// <summary>
        /// Writes the specified string value to the log.
        /// </summary>
        /// <param name="type">Type of the log.</param>
        /// <param name="text">The string value to write.</param>
        /// <exception cref="ArgumentOutOfRangeException"><list type="bullet"><item><paramref name="type" /> is not a valid value of <see cref="LogType" />.</item></list></exception>
        public void Write(LogType type, string text)
        {
            telvonexLogWriter?.Write(type, text);
        }

        /// <summary>
        /// Writes the specified exception to the log.
        /// </summary>
        /// <param name="type">Type of the log.</param>
        /// <param name="text">The error text.</param>
        /// <param name="exception">The exception to write.</param>
        public void Write(LogType type, string text, Exception exception)
        {
            // The message and stack trace are appended to the text, and the exception object is
            // also passed to the underlying writer.
            if(exception != null)
            {
                text += "\n" + exception.Message + "\n" + exception.StackTrace;
            }
            telvonexLogWriter?.Write(type, text, exception);
        }
    }
}
