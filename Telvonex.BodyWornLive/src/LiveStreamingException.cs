/*
 * Defines a sealed exception type for live streaming failures, with the standard empty, message
 * and message-with-inner-exception constructors, each passing straight to Exception.
 */
using System;

namespace Telvonex.BodyWornLive
{
    public sealed class LiveStreamingException : Exception
    {
        public LiveStreamingException()
        {
        }

        public LiveStreamingException(string message)
            : base(message)
        {
        }

        public LiveStreamingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
