using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// The sources announced by the frames header and the frames that follow it.
    /// </summary>
    public interface IFrames
    {
        IReadOnlyList<Source> Sources { get; }

        IAsyncEnumerable<Frame> Frames { get; }
    }
}
