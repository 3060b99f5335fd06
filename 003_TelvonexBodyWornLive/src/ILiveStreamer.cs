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
        IAsyncEnumerable<LiveEvent> GetEventsAsync(Stream debugOutput = default, CancellationToken cancellationToken = default);

        IAsyncEnumerable<LiveEvent> GetEventsWithOptionsAsync(EventsOptions options, CancellationToken cancellationToken = default);

        Task ProbeConnectionAsync(EventsOptions options, Stream debugOutput = default, CancellationToken cancellationToken = default);

        IAsyncEnumerable<Stream> GetMkvStreamAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = default, CancellationToken cancellationToken = default);

        Task<IFrames> GetFramesAsync(Device device, string session, VideoOptions videoOptions, AudioOptions audioOptions, Stream debugOutput = default, CancellationToken cancellationToken = default);

        Task ActivateStreamingAsync(Device device, Stream debugOutput = default, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The sources announced by the frames header and the frames that follow it.
    /// </summary>
    public interface IFrames
    {
        IReadOnlyList<Source> Sources { get; }

        IAsyncEnumerable<Frame> Frames { get; }
    }

    /// <summary>
    /// Settings of an events connection: where the connector's diagnostics go and what is called
    /// when the connection is (re)established or lost.
    /// </summary>
    public class EventsOptions
    {
        public Stream DebugOutput { get; set; }

        public System.Action OnEventsConnected { get; set; }

        public System.Action OnEventsReconnecting { get; set; }
    }

    /// <summary>Media kind of a frame or source, as its key byte on the wire.</summary>
    public enum MediaKey : byte
    {
        Video = 0,
        Audio = 1,
    }

    public enum AudioCodec
    {
        None,
        Opus,
        Aac,
    }
}
