using Telvonex.LoggerRegistryConfig;
using System;
using System.ComponentModel;

namespace BwSDKHelper.Logging
{
    /// <summary>
    /// Logger class that writes messages to Security Center's Log Viewer.
    /// </summary>
    [Localizable(false)]
    public class BwLiveLogger : ILogWriter
    {
        /// <summary>
        /// Shared across all BwLiveLogger instances and separate from the writer of
        /// SecurityCenterLogger.
        /// </summary>
        private static ILogWriter telvonexLogWriter;

        /// <summary>
        /// Creates a new instance of the <see cref="BwLiveLogger"/> class.
        /// </summary>
        public BwLiveLogger(bool reloadSettings = false)
        {
            //Create the log writer for TELVONEX log
            if (telvonexLogWriter == null || reloadSettings)
            {
                try
                {
                    telvonexLogWriter = new RegistryLogWriter("BwLiveLogger", "TELVONEX BwLive");
                }
                catch (Exception ex)
                {
                    // Reaches the writer only when a previous one exists; on first creation the
                    // error is lost.
                    Write(LogType.Error, "Error Telvonex logging", ex);
                }
            }
        }
        /// <summary>
        /// Gets the name of this logger.
        /// </summary>
        public string Name
        {
            get { return telvonexLogWriter == null ? string.Empty : telvonexLogWriter.Name; }
        }

        /// <summary>
        /// Gets or sets the logger settings.
        /// </summary>
        public LogSettings Settings
        {
            get { return telvonexLogWriter?.Settings; }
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
            if(exception != null)
            {
                text += "\n" + exception.Message + "\n" + exception.StackTrace;
            }
            telvonexLogWriter?.Write(type, text, exception);
        }
    }
}
