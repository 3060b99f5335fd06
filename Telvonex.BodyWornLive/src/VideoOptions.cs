using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// The video asked of the device.
    /// </summary>
    public class VideoOptions
    {
        private VideoOptions()
        {
        }

        /// <summary>The video as the device sends it.</summary>
        public static VideoOptions Original { get; } = new VideoOptions();

        public override string ToString() => "Original video requested";

        internal Dictionary<string, object> ToSelfHostedVideoRxMap()
        {
            return new Dictionary<string, object>
            {
                ["transcode"] = false
            };
        }
    }
}
