/*
 * Declares the live-streaming operations: an event feed, a connection probe, activation of a
 * device's streaming, and a device session's media, either as MKV streams or as frames with their
 * source list.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Live streaming from body-worn cameras through a signaling server.
    /// </summary>
    public interface ILiveStreamer
    {
        /// <summary>
        /// GetEventsAsync takes only a debug stream, while GetEventsWithOptionsAsync takes
        /// EventsOptions, which also carries the debug stream and the connected and reconnecting
        /// callbacks.
        /// </summary>
        IAsyncEnumerable<LiveEvent> GetEventsAsync(Stream debugOutput = default, CancellationToken cancellationToken = default);

        IAsyncEnumerable<LiveEvent> GetEventsWithOptionsAsync(EventsOptions options, CancellationToken cancellationToken = default);

        Task ProbeConnectionAsync(EventsOptions options, Stream debugOutput = default, CancellationToken cancellationToken = default);

        IAsyncEnumerable<Stream> GetMkvStreamAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = default, CancellationToken cancellationToken = default);

        Task<IFrames> GetFramesAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = default, CancellationToken cancellationToken = default);

        Task ActivateStreamingAsync(Device device, Stream debugOutput = default, CancellationToken cancellationToken = default);
    }
}
